// Stand-in for SQL Server (see Instancia.cs): one client session, its TDS messages and the
// statements that the program sends, in the forms that it sends them. Any other statement is run by
// SQLite on the session's current database, with the instance's other databases attached by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace ServidorSql
{
    /// <summary>
    /// What one statement gives back: rows (when Columnas is set), a count, or a new current database.
    /// </summary>
    class Resultado
    {
        public string[] Columnas;
        public List<string[]> Filas = new List<string[]>();
        public long Cuenta = -1;
        public string Base;
    }

    class Sesion
    {
        const string Literal = @"N?'((?:[^']|'')*)'";
        const string Nombre = @"\[?(\w+)\]?";
        const string Opcion = @"\w+(?:\s*=\s*(?:N?'(?:[^']|'')*'|\w+))?";
        static readonly Regex usar = Patron(@"USE\s+" + Nombre);
        static readonly Regex consultarBase = Patron(@"Select\s+\*\s+From\s+Sys\.Databases\s+Where\s+name\s*=\s*" + Literal);
        static readonly Regex borrarHistorial = Patron(@"EXEC\s+msdb\.dbo\.sp_delete_database_backuphistory\s+@database_name\s*=\s*" + Literal);
        static readonly Regex respaldar = Patron(@"BACKUP\s+DATABASE\s+" + Nombre + @"\s+TO\s+DISK\s*=\s*" + Literal + @"(?:\s+WITH\s+" + Opcion + @"(?:\s*,\s*" + Opcion + ")*)?");
        static readonly Regex restaurar = Patron(@"RESTORE\s+DATABASE\s+" + Nombre + @"\s+FROM\s+DISK\s*=\s*" + Literal +
            @"\s*WITH\s+MOVE\s+" + Literal + @"\s+TO\s+" + Literal + @"\s*,\s*MOVE\s+" + Literal + @"\s+TO\s+" + Literal);
        static readonly Regex adjuntar = Patron(@"CREATE\s+DATABASE\s+" + Nombre + @"\s+ON\s*\(\s*FILENAME\s*=\s*" + Literal +
            @"\s*\)\s*,\s*\(\s*FILENAME\s*=\s*" + Literal + @"\s*\)\s*FOR\s+ATTACH");
        static readonly Regex crearBase = Patron(@"CREATE\s+DATABASE\s+" + Nombre);
        static readonly Regex borrarBase = Patron(@"DROP\s+DATABASE\s+" + Nombre);
        static readonly Regex cambiarClaveSa = Patron(@"ALTER\s+LOGIN\s+\[?sa\]?\s+WITH\s+PASSWORD\s*=\s*" + Literal + @"(?:\s+UNLOCK)?(?:\s*,\s*" + Opcion + ")*");
        static readonly Regex cambiarNivel = Patron(@"ALTER\s+DATABASE\s+" + Nombre + @"\s+SET\s+COMPATIBILITY_LEVEL\s*=\s*(\d+)");
        static readonly Regex crearAsimetrica = Patron(@"CREATE\s+ASYMMETRIC\s+KEY\s+(\w+)\s+WITH\s+ALGORITHM\s*=\s*\w+\s+ENCRYPTION\s+BY\s+PASSWORD\s*=\s*" + Literal);
        static readonly Regex crearSimetrica = Patron(@"CREATE\s+SYMMETRIC\s+KEY\s+(\w+)\s+WITH\s+" + Opcion + @"(?:\s*,\s*" + Opcion + @")*\s+ENCRYPTION\s+BY\s+ASYMMETRIC\s+KEY\s+(\w+)");
        static readonly Regex abrirSimetrica = Patron(@"OPEN\s+SYMMETRIC\s+KEY\s+(\w+)\s+DECRYPTION\s+BY\s+ASYMMETRIC\s+KEY\s+(\w+)\s+WITH\s+PASSWORD\s*=\s*" + Literal);
        static readonly Regex cerrarSimetrica = Patron(@"CLOSE\s+SYMMETRIC\s+KEY\s+(\w+)");
        static readonly Regex entreSentencias = new Regex(@"\G[\s;]*");
        // TDS 7.4 for the login, and the collation that text columns carry.
        static readonly byte[] version = { 0x74, 0x00, 0x00, 0x04 };
        static readonly byte[] intercalacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly Instancia instancia;
        readonly TcpClient cliente;
        string baseLogin = "master";
        string baseActual = "master";
        bool enTransaccion;
        long transaccion;
        // Opened for one batch, or kept for the whole transaction, on the database that it began in.
        SqliteConnection conexion;
        string baseConexion;
        int tamanoPaquete = 4096;

        public Sesion(Instancia instancia, TcpClient cliente)
        {
            this.instancia = instancia;
            this.cliente = cliente;
        }

        static Regex Patron(string patron)
        {
            return new Regex(@"\G" + patron, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public void Cortar()
        {
            cliente.Close();
        }

        public void Atender()
        {
            try
            {
                Stream red = cliente.GetStream();
                while (true)
                {
                    byte tipo, estado;
                    byte[] mensaje = Leer(red, out tipo, out estado);
                    // A pooled connection handed on to a new user asks for its session to be reset.
                    if ((estado & 0x18) != 0)
                    {
                        // Both reset bits roll back the open transaction here, while SQL Server
                        // keeps that transaction when only the reset-keeping-transaction bit
                        // (0x10) is set.
                        Deshacer();
                        baseActual = baseLogin;
                    }
                    MemoryStream respuesta = new MemoryStream();
                    BinaryWriter salida = new BinaryWriter(respuesta, Encoding.Unicode);
                    bool seguir = true;
                    if (tipo == 0x12)
                        // PRELOGIN: version 10.50.1600, encryption not supported, so the login comes in clear.
                        salida.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 10, 50, 6, 64, 0, 0, 2, 0, 0 });
                    else if (tipo == 0x10)
                        seguir = Login(mensaje, salida);
                    else if (tipo == 0x01)
                        Lote(Encoding.Unicode.GetString(mensaje, BitConverter.ToInt32(mensaje, 0), mensaje.Length - BitConverter.ToInt32(mensaje, 0)), salida);
                    else if (tipo == 0x0E)
                        Transaccion(BitConverter.ToUInt16(mensaje, BitConverter.ToInt32(mensaje, 0)), salida);
                    else if (tipo == 0x06)
                        Hecho(salida, 0x20, 0);
                    Enviar(red, respuesta.ToArray());
                    if (!seguir)
                        break;
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                Deshacer();
                cliente.Close();
            }
        }

        static byte[] Leer(Stream red, out byte tipo, out byte estado)
        {
            MemoryStream mensaje = new MemoryStream();
            byte[] cabecera = new byte[8];
            tipo = estado = 0;
            do
            {
                LeerTodo(red, cabecera);
                if (mensaje.Length == 0)
                {
                    tipo = cabecera[0];
                    estado = cabecera[1];
                }
                byte[] cuerpo = new byte[(cabecera[2] << 8 | cabecera[3]) - 8];
                LeerTodo(red, cuerpo);
                mensaje.Write(cuerpo, 0, cuerpo.Length);
            }
            while ((cabecera[1] & 0x01) == 0);
            return mensaje.ToArray();
        }

        static void LeerTodo(Stream red, byte[] destino)
        {
            for (int leidos = 0, n; leidos < destino.Length; leidos += n)
                if ((n = red.Read(destino, leidos, destino.Length - leidos)) == 0)
                    throw new IOException("Connection closed");
        }

        void Enviar(Stream red, byte[] mensaje)
        {
            byte numero = 1;
            int posicion = 0;
            do
            {
                int largo = Math.Min(tamanoPaquete - 8, mensaje.Length - posicion);
                bool ultimo = posicion + largo == mensaje.Length;
                red.Write(new byte[] { 0x04, (byte)(ultimo ? 1 : 0), (byte)((largo + 8) >> 8), (byte)(largo + 8), 0, 0, numero++, 0 }, 0, 8);
                red.Write(mensaje, posicion, largo);
                posicion += largo;
            }
            while (posicion < mensaje.Length);
        }

        /// <summary>
        /// LOGIN7: sa with the instance's current password, on a database that exists.
        /// </summary>
        bool Login(byte[] mensaje, BinaryWriter salida)
        {
            Func<int, byte[]> campo = posicion =>
            {
                byte[] bytes = new byte[BitConverter.ToUInt16(mensaje, posicion + 2) * 2];
                Array.Copy(mensaje, BitConverter.ToUInt16(mensaje, posicion), bytes, 0, bytes.Length);
                return bytes;
            };
            string usuario = Encoding.Unicode.GetString(campo(40));
            byte[] clave = campo(44);
            // The password arrives with each byte's halves swapped and then XORed with 0xA5.
            for (int i = 0; i < clave.Length; i++)
                clave[i] = (byte)(((clave[i] ^ 0xA5) << 4 | (clave[i] ^ 0xA5) >> 4) & 0xFF);
            string nombreBase = Encoding.Unicode.GetString(campo(68));
            string[] registrada = instancia.Base(nombreBase == "" ? "master" : nombreBase);

            // Only the sa login is accepted here, whereas SQL Server also has other SQL logins and
            // Windows authentication.
            if (!usuario.Equals("sa", StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(clave) != instancia.ClaveSa)
                Error(salida, new ErrorSql(18456, "Login failed for user '" + usuario + "'."), 14);
            else if (registrada == null)
                Error(salida, new ErrorSql(4060, "Cannot open database \"" + nombreBase + "\" requested by the login. The login failed."), 11);
            else
            {
                tamanoPaquete = BitConverter.ToInt32(mensaje, 8);
                baseLogin = baseActual = registrada[0];
                Token(salida, 0xAD, cuerpo =>
                {
                    cuerpo.Write((byte)1);
                    cuerpo.Write(version);
                    cuerpo.Write(TextoCorto("ServidorSql"));
                    // Every instance reports 10.50.1600 here, the SQLEXPRESS (2005) one too, while
                    // SQL Server 2005 reports a 9.x version.
                    cuerpo.Write(new byte[] { 10, 50, 6, 64 });
                });
                CambioEntorno(salida, 1, TextoCorto(baseActual), TextoCorto("master"));
                CambioEntorno(salida, 4, TextoCorto(tamanoPaquete.ToString()), TextoCorto("4096"));
                CambioEntorno(salida, 7, new byte[] { 5 }.Concat(intercalacion).ToArray(), new byte[] { 0 });
                Hecho(salida, 0, 0);
                return true;
            }
            Hecho(salida, 0x02, 0);
            return false;
        }

        void Lote(string texto, BinaryWriter salida)
        {
            List<Resultado> resultados = new List<Resultado>();
            ErrorSql error = null;
            try
            {
                Ejecutar(texto, resultados);
            }
            catch (ErrorSql e)
            {
                error = e;
            }
            foreach (Resultado resultado in resultados)
            {
                if (resultado.Base != null)
                    CambioEntorno(salida, 1, TextoCorto(resultado.Base), TextoCorto(resultado.Base));
                if (resultado.Columnas != null)
                {
                    salida.Write((byte)0x81);
                    salida.Write((ushort)resultado.Columnas.Length);
                    foreach (string columna in resultado.Columnas)
                    {
                        // Every column is a nullable NVARCHAR(4000).
                        salida.Write(0);
                        salida.Write((ushort)0x0001);
                        salida.Write((byte)0xE7);
                        salida.Write((ushort)8000);
                        salida.Write(intercalacion);
                        salida.Write(TextoCorto(columna));
                    }
                    foreach (string[] fila in resultado.Filas)
                    {
                        salida.Write((byte)0xD1);
                        foreach (string valor in fila)
                        {
                            if (valor == null)
                            {
                                salida.Write((ushort)0xFFFF);
                                continue;
                            }
                            // Values longer than 4000 characters are cut off here, while SQL
                            // Server sends each column with its own type and its whole value.
                            byte[] bytes = Encoding.Unicode.GetBytes(valor.Substring(0, Math.Min(valor.Length, 4000)));
                            salida.Write((ushort)bytes.Length);
                            salida.Write(bytes);
                        }
                    }
                }
                Hecho(salida, (ushort)(resultado.Cuenta >= 0 ? 0x11 : 0x01), Math.Max(resultado.Cuenta, 0));
            }
            if (error != null)
                Error(salida, error, 16);
            Hecho(salida, (ushort)(error != null ? 0x02 : 0), 0);
        }

        void Transaccion(ushort pedido, BinaryWriter salida)
        {
            byte[] descriptor = new byte[9];
            descriptor[0] = 8;
            // Only begin, commit and rollback requests act here; any other transaction request,
            // such as a savepoint, just gets a DONE, where SQL Server carries it out.
            if (pedido == 5)
            {
                enTransaccion = true;
                BitConverter.GetBytes(++transaccion).CopyTo(descriptor, 1);
                CambioEntorno(salida, 8, descriptor, new byte[] { 0 });
            }
            else if (pedido == 7 || pedido == 8)
            {
                BitConverter.GetBytes(transaccion).CopyTo(descriptor, 1);
                if (pedido == 7)
                    Terminar("COMMIT");
                else
                    Deshacer();
                CambioEntorno(salida, (byte)(pedido == 7 ? 9 : 10), new byte[] { 0 }, descriptor);
            }
            Hecho(salida, 0, 0);
        }

        static void Token(BinaryWriter salida, byte tipo, Action<BinaryWriter> escribir)
        {
            MemoryStream cuerpo = new MemoryStream();
            escribir(new BinaryWriter(cuerpo, Encoding.Unicode));
            salida.Write(tipo);
            salida.Write((ushort)cuerpo.Length);
            salida.Write(cuerpo.ToArray());
        }

        static void CambioEntorno(BinaryWriter salida, byte tipo, byte[] nuevo, byte[] anterior)
        {
            Token(salida, 0xE3, cuerpo =>
            {
                cuerpo.Write(tipo);
                cuerpo.Write(nuevo);
                cuerpo.Write(anterior);
            });
        }

        void Error(BinaryWriter salida, ErrorSql error, byte clase)
        {
            Token(salida, 0xAA, cuerpo =>
            {
                cuerpo.Write(error.Numero);
                cuerpo.Write((byte)1);
                cuerpo.Write(clase);
                cuerpo.Write((ushort)error.Message.Length);
                cuerpo.Write(Encoding.Unicode.GetBytes(error.Message));
                cuerpo.Write(TextoCorto(instancia.Nombre));
                cuerpo.Write((byte)0);
                cuerpo.Write(1);
            });
        }

        static void Hecho(BinaryWriter salida, ushort estado, long cuenta)
        {
            salida.Write((byte)0xFD);
            salida.Write(estado);
            salida.Write((ushort)0);
            salida.Write(cuenta);
        }

        static byte[] TextoCorto(string texto)
        {
            byte[] bytes = new byte[texto.Length * 2 + 1];
            bytes[0] = (byte)texto.Length;
            Encoding.Unicode.GetBytes(texto, 0, texto.Length, bytes, 1);
            return bytes;
        }

        /// <summary>
        /// Runs one batch, statement by statement; the first error ends it.
        /// </summary>
        public void Ejecutar(string texto, List<Resultado> resultados)
        {
            try
            {
                int posicion = 0;
                Match m;
                while ((posicion += entreSentencias.Match(texto, posicion).Length) < texto.Length)
                {
                    if ((m = Coincide(usar, texto, ref posicion)) != null)
                    {
                        baseActual = Existente(m.Groups[1].Value)[0];
                        resultados.Add(new Resultado { Base = baseActual });
                    }
                    else if ((m = Coincide(consultarBase, texto, ref posicion)) != null)
                    {
                        // Only these two columns come back here, while SQL Server's sys.databases
                        // has many more for SELECT *.
                        Resultado resultado = new Resultado { Columnas = new[] { "name", "compatibility_level" }, Cuenta = 0 };
                        string[] encontrada = instancia.Base(Valor(m, 1));
                        if (encontrada != null)
                        {
                            resultado.Filas.Add(new[] { encontrada[0], Nivel(encontrada[1]) });
                            resultado.Cuenta = 1;
                        }
                        resultados.Add(resultado);
                    }
                    else if (Coincide(borrarHistorial, texto, ref posicion) != null)
                        // The stand-in keeps no backup history.
                        resultados.Add(new Resultado());
                    else if ((m = Coincide(respaldar, texto, ref posicion)) != null)
                        Respaldar(Existente(m.Groups[1].Value), Ruta(Valor(m, 2)));
                    else if ((m = Coincide(restaurar, texto, ref posicion)) != null)
                        Restaurar(m);
                    else if ((m = Coincide(adjuntar, texto, ref posicion)) != null)
                    {
                        FueraDeTransaccion("CREATE DATABASE");
                        Nueva(m.Groups[1].Value);
                        foreach (int grupo in new[] { 2, 3 })
                            if (!File.Exists(Ruta(Valor(m, grupo))))
                                throw new ErrorSql(5120, "Unable to open the physical file \"" + Valor(m, grupo) + "\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
                        // The logical names are built from the database name here (database X gets
                        // X_Data and X_Log), while SQL Server reads them from the attached files.
                        instancia.Registrar(m.Groups[1].Value, Ruta(Valor(m, 2)), Ruta(Valor(m, 3)), m.Groups[1].Value + "_Data", m.Groups[1].Value + "_Log");
                    }
                    else if ((m = Coincide(crearBase, texto, ref posicion)) != null)
                    {
                        FueraDeTransaccion("CREATE DATABASE");
                        string nombre = m.Groups[1].Value;
                        string datos = Path.Combine(instancia.CarpetaDatos, nombre + ".MDF");
                        string log = Path.Combine(instancia.CarpetaDatos, nombre + ".LDF");
                        Nueva(nombre);
                        using (SqliteConnection nueva = Instancia.Abrir(datos))
                            Instancia.Sql(nueva, "PRAGMA user_version = " + instancia.Nivel);
                        File.WriteAllBytes(log, new byte[0]);
                        instancia.Registrar(nombre, datos, log, nombre + "_Data", nombre + "_Log");
                    }
                    else if ((m = Coincide(borrarBase, texto, ref posicion)) != null)
                    {
                        // Nothing here checks whether another session is using the database, while
                        // SQL Server refuses to drop a database in use.
                        FueraDeTransaccion("DROP DATABASE");
                        string[] borrada = BaseRegistrada(m.Groups[1].Value, 3701, "Cannot drop the database '{0}', because it does not exist or you do not have permission.");
                        instancia.Quitar(borrada[0]);
                        File.Delete(borrada[1]);
                        File.Delete(borrada[2]);
                    }
                    else if ((m = Coincide(cambiarClaveSa, texto, ref posicion)) != null)
                        instancia.ClaveSa = Valor(m, 1);
                    else if ((m = Coincide(cambiarNivel, texto, ref posicion)) != null)
                    {
                        // Any integer is stored as the level here, while SQL Server 2008 R2
                        // accepts only 80, 90 and 100.
                        using (SqliteConnection cambiada = Instancia.Abrir(Existente(m.Groups[1].Value)[1]))
                            Instancia.Sql(cambiada, "PRAGMA user_version = " + int.Parse(m.Groups[2].Value));
                    }
                    else if ((m = Coincide(crearAsimetrica, texto, ref posicion)) != null)
                        CrearClave(m.Groups[1].Value, null, Valor(m, 2));
                    else if ((m = Coincide(crearSimetrica, texto, ref posicion)) != null)
                    {
                        string[] asimetrica = Clave(m.Groups[2].Value);
                        if (asimetrica == null || asimetrica[0] != null)
                            throw new ErrorSql(15151, "Cannot find the asymmetric key '" + m.Groups[2].Value + "', because it does not exist or you do not have permission.");
                        CrearClave(m.Groups[1].Value, m.Groups[2].Value, null);
                    }
                    else if ((m = Coincide(abrirSimetrica, texto, ref posicion)) != null)
                    {
                        string[] simetrica = Clave(m.Groups[1].Value);
                        string[] asimetrica = Clave(m.Groups[2].Value);
                        if (simetrica == null || simetrica[0] == null || asimetrica == null)
                            throw SimetricaNoEncontrada(m.Groups[1].Value);
                        // Opening only checks the names and the password and records nothing, so
                        // CLOSE only checks that the key exists; SQL Server keeps the key open in
                        // the session for ENCRYPTBYKEY and DECRYPTBYKEY.
                        if (!simetrica[0].Equals(m.Groups[2].Value, StringComparison.OrdinalIgnoreCase) || asimetrica[1] != Valor(m, 3))
                            throw new ErrorSql(15466, "An error occurred during decryption.");
                    }
                    else if ((m = Coincide(cerrarSimetrica, texto, ref posicion)) != null)
                    {
                        if (Clave(m.Groups[1].Value) == null)
                            throw SimetricaNoEncontrada(m.Groups[1].Value);
                    }
                    else
                    {
                        // The rest of the batch goes to SQLite as it stands, in SQLite's dialect,
                        // with no translation from T-SQL.
                        EjecutarSqlite(texto.Substring(posicion), resultados);
                        break;
                    }
                }
            }
            catch (SqliteException e)
            {
                // Every SQLite error goes back as number 50000 here, while SQL Server gives each
                // error its own number.
                throw new ErrorSql(50000, e.Message);
            }
            finally
            {
                if (!enTransaccion)
                    CerrarConexion();
            }
        }

        static ErrorSql SimetricaNoEncontrada(string nombre)
        {
            return new ErrorSql(15151, "Cannot find the symmetric key '" + nombre + "', because it does not exist or you do not have permission.");
        }

        static Match Coincide(Regex patron, string texto, ref int posicion)
        {
            Match m = patron.Match(texto, posicion);
            if (!m.Success)
                return null;
            posicion += m.Length;
            return m;
        }

        static string Valor(Match m, int grupo)
        {
            return m.Groups[grupo].Value.Replace("''", "'");
        }

        /// <summary>
        /// Paths arrive with Windows' separators.
        /// </summary>
        static string Ruta(string ruta)
        {
            return ruta.Replace('\\', Path.DirectorySeparatorChar);
        }

        static string Nivel(string archivo)
        {
            using (SqliteConnection conexion = Instancia.Abrir(archivo))
            using (SqliteCommand comando = Instancia.Comando(conexion, "PRAGMA user_version"))
                return Convert.ToString(comando.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        string[] BaseRegistrada(string nombre, int numero, string mensaje)
        {
            string[] encontrada = instancia.Base(nombre);
            if (encontrada == null)
                throw new ErrorSql(numero, string.Format(mensaje, nombre));
            return encontrada;
        }

        string[] Existente(string nombre)
        {
            return BaseRegistrada(nombre, 911, "Database '{0}' does not exist. Make sure that the name is entered correctly.");
        }

        void Nueva(string nombre)
        {
            if (instancia.Base(nombre) != null)
                throw new ErrorSql(1801, "Database '" + nombre + "' already exists. Choose a different database name.");
        }

        void FueraDeTransaccion(string sentencia)
        {
            if (enTransaccion)
                throw new ErrorSql(226, sentencia + " statement not allowed within multi-statement transaction.");
        }

        /// <summary>
        /// Appends a backup set to the file: the name, the logical names, then the data and log files.
        /// </summary>
        void Respaldar(string[] respaldada, string archivo)
        {
            FueraDeTransaccion("BACKUP DATABASE");
            // WITH options such as INIT are matched but ignored, so each backup appends a set in
            // this stub's own layout; SQL Server overwrites earlier sets under INIT and writes its
            // own backup format.
            using (BinaryWriter salida = new BinaryWriter(new FileStream(archivo, FileMode.Append)))
            {
                salida.Write(respaldada[0]);
                salida.Write(respaldada[3]);
                salida.Write(respaldada[4]);
                foreach (string parte in new[] { respaldada[1], respaldada[2] })
                {
                    byte[] bytes = File.ReadAllBytes(parte);
                    salida.Write(bytes.Length);
                    salida.Write(bytes);
                }
            }
        }

        /// <summary>
        /// Restores the file's first backup set, each logical file moved to its new path.
        /// </summary>
        void Restaurar(Match m)
        {
            FueraDeTransaccion("RESTORE DATABASE");
            string nombre = m.Groups[1].Value;
            Nueva(nombre);
            if (!File.Exists(Ruta(Valor(m, 2))))
                throw new ErrorSql(3201, "Cannot open backup device '" + Valor(m, 2) + "'. Operating system error 2(The system cannot find the file specified.).");
            using (BinaryReader entrada = new BinaryReader(File.OpenRead(Ruta(Valor(m, 2)))))
            {
                entrada.ReadString();
                string[] logicos = { entrada.ReadString(), entrada.ReadString() };
                string[] destinos = new string[2];
                foreach (int grupo in new[] { 3, 5 })
                {
                    int indice = Array.FindIndex(logicos, logico => logico.Equals(Valor(m, grupo), StringComparison.OrdinalIgnoreCase));
                    if (indice < 0)
                        throw new ErrorSql(3234, "Logical file '" + Valor(m, grupo) + "' is not part of database '" + nombre + "'. Use RESTORE FILELISTONLY to list the logical file names.");
                    destinos[indice] = Ruta(Valor(m, grupo + 1));
                }
                if (destinos[0] == null || destinos[1] == null)
                    throw new ErrorSql(3234, "Both logical files of database '" + nombre + "' must be moved.");
                foreach (string destino in destinos)
                    File.WriteAllBytes(destino, entrada.ReadBytes(entrada.ReadInt32()));
                instancia.Registrar(nombre, destinos[0], destinos[1], logicos[0], logicos[1]);
            }
        }

        /// <summary>
        /// Keys live in the current database's table claves_cifrado: a symmetric key with the
        /// asymmetric key that encrypts it, an asymmetric key with its password.
        /// </summary>
        string[] Clave(string nombre)
        {
            SqliteConnection actual = Conexion();
            Instancia.Sql(actual, "CREATE TABLE IF NOT EXISTS claves_cifrado (nombre TEXT PRIMARY KEY COLLATE NOCASE, cifrada_por TEXT, clave TEXT)");
            using (SqliteDataReader lector = Instancia.Comando(actual, "SELECT cifrada_por, clave FROM claves_cifrado WHERE nombre = @p0", nombre).ExecuteReader())
            {
                List<string[]> filas = Filas(lector);
                return filas.Count == 0 ? null : filas[0];
            }
        }

        void CrearClave(string nombre, string cifradaPor, string clave)
        {
            if (Clave(nombre) != null)
                throw new ErrorSql(15282, "A key with name '" + nombre + "' or user defined unique identifier already exists or you do not have permissions to create it.");
            Instancia.Sql(Conexion(), "INSERT INTO claves_cifrado VALUES (@p0, @p1, @p2)", nombre, cifradaPor, clave);
        }

        void EjecutarSqlite(string sql, List<Resultado> resultados)
        {
            using (SqliteCommand comando = new SqliteCommand(sql, Conexion()))
            using (SqliteDataReader lector = comando.ExecuteReader())
            {
                do
                {
                    if (lector.FieldCount > 0)
                    {
                        Resultado resultado = new Resultado { Columnas = new string[lector.FieldCount] };
                        for (int i = 0; i < lector.FieldCount; i++)
                            resultado.Columnas[i] = lector.GetName(i);
                        resultado.Filas = Filas(lector);
                        resultado.Cuenta = resultado.Filas.Count;
                        resultados.Add(resultado);
                    }
                }
                while (lector.NextResult());
                resultados.Add(new Resultado { Cuenta = Math.Max(lector.RecordsAffected, 0) });
            }
        }

        public static List<string[]> Filas(SqliteDataReader lector)
        {
            List<string[]> filas = new List<string[]>();
            while (lector.Read())
            {
                string[] fila = new string[lector.FieldCount];
                for (int i = 0; i < fila.Length; i++)
                    fila[i] = lector.IsDBNull(i) ? null : Convert.ToString(lector.GetValue(i), CultureInfo.InvariantCulture);
                filas.Add(fila);
            }
            return filas;
        }

        /// <summary>
        /// The current database as SQLite's main, the instance's other databases attached by name.
        /// A transaction begins on its first statement and stays in that database.
        /// </summary>
        SqliteConnection Conexion()
        {
            if (conexion != null && !baseConexion.Equals(baseActual, StringComparison.OrdinalIgnoreCase))
            {
                if (enTransaccion)
                    throw new ErrorSql(50000, "The stand-in keeps a transaction in the database where it began (" + baseConexion + ").");
                CerrarConexion();
            }
            if (conexion == null)
            {
                conexion = Instancia.Abrir(instancia.Base(baseActual)[1]);
                baseConexion = baseActual;
                foreach (string[] otra in instancia.Bases())
                    if (!otra[0].Equals(baseActual, StringComparison.OrdinalIgnoreCase) && File.Exists(otra[1]))
                        Instancia.Sql(conexion, "ATTACH DATABASE @p0 AS [" + otra[0] + "]", otra[1]);
                if (enTransaccion)
                    Instancia.Sql(conexion, "BEGIN");
            }
            return conexion;
        }

        void CerrarConexion()
        {
            if (conexion != null)
                conexion.Dispose();
            conexion = null;
        }

        void Terminar(string fin)
        {
            if (enTransaccion && conexion != null)
                Instancia.Sql(conexion, fin);
            enTransaccion = false;
            CerrarConexion();
        }

        void Deshacer()
        {
            Terminar("ROLLBACK");
        }
    }
}
