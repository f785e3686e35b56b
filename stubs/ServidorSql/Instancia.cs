// Stand-in for SQL Server, not SQL Server itself: the SQLEXPRESS (2005) and SIAG (2008 R2)
// instances that the program reaches through System.Data.SqlClient, on machines that cannot have
// SQL Server. It answers SQL Server Browser requests on UDP 127.0.0.1:1434 and speaks TDS on one
// loopback port per instance (Sesion.cs). Each database is a SQLite file.
//
// mono ServidorSql.exe CARPETA -instancia NOMBRE NIVEL CLAVE_SA ... [-sql NOMBRE ARCHIVO] ...
//   CARPETA    holds one folder per instance (its SQLPath, registered as SQL Server's setup does),
//              whose Data folder holds master.mdf (the catalog: databases and the sa password)
//              and the data files; all of it is kept across restarts.
//   -instancia NOMBRE is served as the service MSSQL$NOMBRE (in the folder of SIAG_SERVICIOS); NIVEL
//              is the compatibility level of the databases it creates and CLAVE_SA its first sa
//              password.
//   -sql       runs the file's statements (batches split by GO lines) on the instance before it
//              serves.
// It prints "Servidor listo" once it serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Mono.Data.Sqlite;

namespace ServidorSql
{
    /// <summary>
    /// An error that goes back to the client as a SQL Server error.
    /// </summary>
    class ErrorSql : Exception
    {
        public readonly int Numero;

        public ErrorSql(int numero, string mensaje) : base(mensaje)
        {
            Numero = numero;
        }
    }

    class Programa
    {
        static void Main(string[] args)
        {
            var instancias = new Dictionary<string, Instancia>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "-instancia")
                {
                    instancias[args[i + 1]] = new Instancia(args[i + 1], Path.Combine(Path.GetFullPath(args[0]), args[i + 1]), int.Parse(args[i + 2]), args[i + 3]);
                    i += 3;
                }
                else if (args[i] == "-sql")
                {
                    instancias[args[i + 1]].EjecutarArchivo(args[i + 2]);
                    i += 2;
                }
            }
            foreach (Instancia instancia in instancias.Values)
                instancia.Servir();

            UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            Console.WriteLine("Servidor listo");
            while (true)
            {
                // Request: 0x04 and the instance name; answer: 0x05, the length, then the instance's details.
                IPEndPoint remoto = null;
                byte[] pedido = browser.Receive(ref remoto);
                Instancia instancia;
                if (pedido.Length < 2 || pedido[0] != 0x04 || !instancias.TryGetValue(Encoding.ASCII.GetString(pedido, 1, pedido.Length - 1).TrimEnd('\0'), out instancia))
                    continue;
                byte[] texto = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instancia.Nombre +
                    ";IsClustered;No;Version;10.50.1600.1;tcp;" + instancia.Puerto + ";;");
                byte[] respuesta = new byte[texto.Length + 3];
                respuesta[0] = 0x05;
                respuesta[1] = (byte)texto.Length;
                respuesta[2] = (byte)(texto.Length >> 8);
                texto.CopyTo(respuesta, 3);
                browser.Send(respuesta, respuesta.Length, remoto);
            }
        }
    }

    /// <summary>
    /// One instance: its catalog in master.mdf, its port and its sessions. A database's
    /// compatibility level is its file's user_version, so that it travels with the file.
    /// </summary>
    class Instancia
    {
        public readonly string Nombre;
        public readonly string CarpetaDatos;
        public readonly int Nivel;
        public int Puerto;
        readonly string master;
        readonly List<Sesion> sesiones = new List<Sesion>();

        public Instancia(string nombre, string carpeta, int nivel, string claveSa)
        {
            Nombre = nombre;
            Nivel = nivel;
            CarpetaDatos = Path.Combine(carpeta, "Data");
            master = Path.Combine(CarpetaDatos, "master.mdf");
            Directory.CreateDirectory(CarpetaDatos);
            if (!File.Exists(master))
            {
                using (SqliteConnection conexion = Abrir(master))
                {
                    Sql(conexion, "PRAGMA user_version = " + nivel);
                    Sql(conexion, "CREATE TABLE bases (nombre TEXT PRIMARY KEY COLLATE NOCASE, datos TEXT, log TEXT, logico_datos TEXT, logico_log TEXT);" +
                        " CREATE TABLE logins (nombre TEXT PRIMARY KEY, clave TEXT);" +
                        " INSERT INTO logins VALUES ('sa', @p0)", claveSa);
                }
                File.WriteAllBytes(Path.Combine(CarpetaDatos, "mastlog.ldf"), new byte[0]);
                Registrar("master", master, Path.Combine(CarpetaDatos, "mastlog.ldf"), "master", "mastlog");
            }
            using (RegistryKey clave = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + nombre + @"\Setup"))
            {
                clave.SetValue("SQLPath", carpeta);
            }
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("SIAG_SERVICIOS"), Servicio), ServiceControllerStatus.Running.ToString());
        }

        string Servicio
        {
            get { return "MSSQL$" + Nombre; }
        }

        bool EnMarcha
        {
            get { return new ServiceController(Servicio).Status == ServiceControllerStatus.Running; }
        }

        public string ClaveSa
        {
            get { return Consultar("SELECT clave FROM logins WHERE nombre = 'sa'")[0][0]; }
            set { Ejecutar("UPDATE logins SET clave = @p0 WHERE nombre = 'sa'", value); }
        }

        /// <summary>
        /// The database's name as registered, data file, log file and logical names; null if missing.
        /// </summary>
        public string[] Base(string nombre)
        {
            List<string[]> filas = Consultar("SELECT nombre, datos, log, logico_datos, logico_log FROM bases WHERE nombre = @p0", nombre);
            return filas.Count == 0 ? null : filas[0];
        }

        public List<string[]> Bases()
        {
            return Consultar("SELECT nombre, datos, log FROM bases");
        }

        public void Registrar(string nombre, string datos, string log, string logicoDatos, string logicoLog)
        {
            Ejecutar("INSERT INTO bases VALUES (@p0, @p1, @p2, @p3, @p4)", nombre, datos, log, logicoDatos, logicoLog);
        }

        public void Quitar(string nombre)
        {
            Ejecutar("DELETE FROM bases WHERE nombre = @p0", nombre);
        }

        public void EjecutarArchivo(string archivo)
        {
            Sesion sesion = new Sesion(this, null);
            StringBuilder lote = new StringBuilder();
            foreach (string linea in File.ReadAllLines(archivo))
            {
                if (linea.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    sesion.Ejecutar(lote.ToString(), new List<Resultado>());
                    lote.Clear();
                }
                else if (!linea.TrimStart().StartsWith("--"))
                    lote.AppendLine(linea);
            }
            sesion.Ejecutar(lote.ToString(), new List<Resultado>());
        }

        public void Servir()
        {
            TcpListener escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            Puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient cliente = escucha.AcceptTcpClient();
                    // A stopped instance refuses connections.
                    if (!EnMarcha)
                    {
                        cliente.Close();
                        continue;
                    }
                    Sesion sesion = new Sesion(this, cliente);
                    lock (sesiones)
                        sesiones.Add(sesion);
                    new Thread(() =>
                    {
                        sesion.Atender();
                        lock (sesiones)
                            sesiones.Remove(sesion);
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();

            // Follows the instance's service: once it is stopped, its sessions are closed.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(200);
                    if (!EnMarcha)
                        lock (sesiones)
                            sesiones.ForEach(sesion => sesion.Cortar());
                }
            }) { IsBackground = true }.Start();
        }

        public static SqliteConnection Abrir(string archivo)
        {
            SqliteConnection conexion = new SqliteConnection("Data Source=" + archivo + ";Default Timeout=30");
            conexion.Open();
            return conexion;
        }

        /// <summary>
        /// Runs SQLite statements with the values as parameters @p0, @p1...
        /// </summary>
        public static SqliteCommand Comando(SqliteConnection conexion, string sql, params object[] valores)
        {
            SqliteCommand comando = new SqliteCommand(sql, conexion);
            for (int i = 0; i < valores.Length; i++)
                comando.Parameters.AddWithValue("@p" + i, valores[i]);
            return comando;
        }

        public static void Sql(SqliteConnection conexion, string sql, params object[] valores)
        {
            using (SqliteCommand comando = Comando(conexion, sql, valores))
                comando.ExecuteNonQuery();
        }

        void Ejecutar(string sql, params object[] valores)
        {
            lock (this)
                using (SqliteConnection conexion = Abrir(master))
                    Sql(conexion, sql, valores);
        }

        List<string[]> Consultar(string sql, params object[] valores)
        {
            lock (this)
                using (SqliteConnection conexion = Abrir(master))
                using (SqliteDataReader lector = Comando(conexion, sql, valores).ExecuteReader())
                    return Sesion.Filas(lector);
        }
    }
}
