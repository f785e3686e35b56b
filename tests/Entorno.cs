using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

// The stand-in answers SQL Server Browser requests on UDP 1434, so only one runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MigracionEncryptedBDSIAG.Tests
{
    /// <summary>
    /// A folder of its own with the SQL Server stand-in seeded with BDSIAG on SQLEXPRESS, its
    /// registry and its services, where the built programs run as processes the way a user runs them.
    /// </summary>
    public class Entorno : IDisposable
    {
        public const string ClaveSa2005 = "<PASSWORD_SA_2005>";
        public const string ClaveSa2008R2 = "<PASSWORD_SA_2008R2>";
        static readonly string compilados = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Carpeta = Path.Combine(Path.GetTempPath(), "MigracionEncryptedBDSIAG-" + Guid.NewGuid().ToString("N"));
        readonly Process servidor;

        /// <summary>
        /// Copies the programs into Carpeta\programa, then starts the stand-in. For the pilot, the
        /// seeding also backs BDSIAG up to the programs' BDSIAG_2005.BAK and then empties its table
        /// Unidades, and SIAGSyncWindowsService is registered and running.
        /// </summary>
        public Entorno(bool piloto)
        {
            Directory.CreateDirectory(Path.Combine(Carpeta, "servicios"));
            Directory.CreateDirectory(Programa);
            foreach (string archivo in new[] { "MigracionEncryptedBDSIAG.exe", "MigracionPilotoEjemplo.exe", "ActualizaUnidadesBD.xml", "ScriptMigracionPiloto.xml" })
                File.Copy(Path.Combine(compilados, archivo), Path.Combine(Programa, archivo));
            string argumentos = "\"" + Path.Combine(Carpeta, "servidor") + "\" -instancia SQLEXPRESS 90 " + ClaveSa2005 + " -instancia SIAG 100 " + ClaveSa2008R2 +
                " -sql SQLEXPRESS \"" + Path.Combine(compilados, "semilla.sql") + "\"";
            if (piloto)
            {
                File.WriteAllText(Path.Combine(Carpeta, "servicios", "SIAGSyncWindowsService"), "Running");
                File.WriteAllText(Path.Combine(Carpeta, "piloto.sql"), "BACKUP DATABASE [BDSIAG] TO DISK = N'" + Path.Combine(Programa, "BDSIAG_2005.BAK") +
                    "' WITH NOINIT\nGO\nDELETE FROM Unidades");
                argumentos += " -sql SQLEXPRESS \"" + Path.Combine(Carpeta, "piloto.sql") + "\"";
            }

            servidor = Iniciar(Path.Combine(compilados, "ServidorSql.exe"), argumentos);
            string linea;
            while ((linea = servidor.StandardOutput.ReadLine()) != "Servidor listo")
                Assert.True(linea != null, "The SQL Server stand-in did not start.");
        }

        public string Programa
        {
            get { return Path.Combine(Carpeta, "programa"); }
        }

        public string Servicio(string nombre)
        {
            return File.ReadAllText(Path.Combine(Carpeta, "servicios", nombre));
        }

        /// <summary>
        /// Runs one of the programs in Carpeta\programa with mono and returns what it printed.
        /// </summary>
        public string Ejecutar(string exe)
        {
            Process proceso = Iniciar(Path.Combine(Programa, exe), "");
            proceso.StandardInput.Close();
            string salida = proceso.StandardOutput.ReadToEnd();
            proceso.WaitForExit();
            return salida;
        }

        /// <summary>
        /// Writes one of the programs' XML files beside them, then runs the program.
        /// </summary>
        public string Ejecutar(string exe, string archivoXml, string xml)
        {
            File.WriteAllText(Path.Combine(Programa, archivoXml), xml);
            return Ejecutar(exe);
        }

        Process Iniciar(string exe, string argumentos)
        {
            ProcessStartInfo inicio = new ProcessStartInfo("mono", "\"" + exe + "\" " + argumentos);
            inicio.UseShellExecute = false;
            inicio.RedirectStandardInput = true;
            inicio.RedirectStandardOutput = true;
            inicio.WorkingDirectory = Path.GetDirectoryName(exe);
            inicio.EnvironmentVariables["MONO_IOMAP"] = "all";
            inicio.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Carpeta, "registro");
            inicio.EnvironmentVariables["SIAG_SERVICIOS"] = Path.Combine(Carpeta, "servicios");
            return Process.Start(inicio);
        }

        /// <summary>
        /// Rows of a query on an instance's master database, as text.
        /// </summary>
        public static List<string[]> Consultar(string instancia, string claveSa, string sql)
        {
            List<string[]> filas = new List<string[]>();
            using (SqlConnection conexion = new SqlConnection("Server=(local)\\" + instancia + ";DataBase=master;User ID=sa;Password=" + claveSa + ";Pooling=false"))
            {
                conexion.Open();
                using (SqlDataReader lector = new SqlCommand(sql, conexion).ExecuteReader())
                    while (lector.Read())
                    {
                        string[] fila = new string[lector.FieldCount];
                        for (int i = 0; i < fila.Length; i++)
                            fila[i] = lector[i].ToString();
                        filas.Add(fila);
                    }
            }
            return filas;
        }

        public void Dispose()
        {
            servidor.Kill();
            servidor.WaitForExit();
            Directory.Delete(Carpeta, true);
        }
    }
}
