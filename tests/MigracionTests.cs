/*
 * Checks MigracionEncryptedBDSIAG.exe, which moves BDSIAG from the SQLEXPRESS instance to SIAG
 * and, on later runs, applies the statements in ActualizaUnidadesBD.xml. ProgramaEjecutado runs
 * the migration once in its constructor and keeps its printed output. MigracionTests share that
 * one migrated environment and rerun the program for the cases where BDSIAG is already on SIAG.
 * Tests that change shared state, such as a service file, restore it in finally.
 * MigracionFallidaTests builds its own fresh environment because it needs the very first migration
 * to fail.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MigracionEncryptedBDSIAG.Tests
{
    /// <summary>
    /// Runs MigracionEncryptedBDSIAG.exe once on a fresh stand-in: about three minutes of the
    /// migration's own waits. Later runs find BDSIAG on SIAG and skip the migration.
    /// </summary>
    public class ProgramaEjecutado : Entorno
    {
        public readonly string Salida;

        public ProgramaEjecutado() : base(false)
        {
            Salida = Ejecutar("MigracionEncryptedBDSIAG.exe");
        }

        public string Log
        {
            // Read anew on each access, so it reflects whatever the program has written up to that
            // moment.
            get { return File.ReadAllText(Path.Combine(Programa, "log.txt")); }
        }

        public string ActualizarObjetos(string xml)
        {
            // The XML is written before the exe is rerun, so that run, finding BDSIAG already on
            // SIAG, works on these statements instead of migrating.
            return Ejecutar("MigracionEncryptedBDSIAG.exe", "ActualizaUnidadesBD.xml", xml);
        }
    }

    public class MigracionTests : IClassFixture<ProgramaEjecutado>
    {
        const string ClaveSaMigracion = "<PASSWORD_SA_MIGRACION>";
        readonly ProgramaEjecutado programa;

        public MigracionTests(ProgramaEjecutado programa)
        {
            this.programa = programa;
        }

        [Fact]
        public void Migracion_AdjuntaBDSIAGEnSiagConSusFilasYCambiaLaClaveSa2005()
        {
            Assert.Contains("-- El proceso ha Finalizado...", programa.Salida);
            Assert.Equal(new[] { "1 Unidad Norte", "2 Unidad Sur" },
                Entorno.Consultar("SIAG", Entorno.ClaveSa2008R2, "SELECT Id, Nombre FROM BDSIAG.Unidades ORDER BY Id").Select(fila => string.Join(" ", fila)));
            Assert.True(File.Exists(Path.Combine(programa.Programa, "BDSIAG_2005.BAK")));
            // The old 2005 sa password must now be refused, while the migration's own password
            // opens the same instance on the next line.
            Assert.Throws<System.Data.SqlClient.SqlException>(() => Entorno.Consultar("SQLEXPRESS", Entorno.ClaveSa2005, "SELECT 1"));
            Assert.Single(Entorno.Consultar("SQLEXPRESS", ClaveSaMigracion, "SELECT 1"));
            Assert.Contains("Se copia archivo BDSIAG.MDF", programa.Log);
            Assert.Contains("Se realiza el ATTACH de BDSIAG en SQL 2008", programa.Log);
        }

        [Fact]
        public void Migracion_ConBDSIAGYaEnSiag_NoCopiaNada()
        {
            // Counting copy lines before the rerun and comparing the count afterwards shows the
            // rerun added none, whatever earlier tests logged.
            int copias = Regex.Matches(programa.Log, "Se copia archivo BDSIAG.MDF").Count;

            string salida = programa.Ejecutar("MigracionEncryptedBDSIAG.exe");

            Assert.Contains("-- Ya existe BDSIAG 2008 R2...", salida);
            Assert.DoesNotContain("Respaldando BDSIAG 2005", salida);
            Assert.Equal(copias, Regex.Matches(programa.Log, "Se copia archivo BDSIAG.MDF").Count);
        }

        [Fact]
        public void Migracion_ConRespaldoAnteriorYSiagDetenido_InformaElErrorSinBorrarNada()
        {
            string siag = Path.Combine(programa.Carpeta, "servicios", "MSSQL$SIAG");
            // Iniciar points SIAG_SERVICIOS at this folder, so the file's text is the state the
            // program sees for the SIAG instance. The finally block writes Running back for the
            // other tests.
            File.WriteAllText(siag, "Stopped");
            try
            {
                string salida = programa.Ejecutar("MigracionEncryptedBDSIAG.exe");

                Assert.Contains("Error en la ejecución de la migración", salida);
                Assert.DoesNotContain("Borrando BDSIAG 2008 R2", salida);
                Assert.Contains("Presione una tecla para terminar", salida);
            }
            finally
            {
                File.WriteAllText(siag, "Running");
            }
        }

        [Fact]
        public void NivelCompatibilidad_BDSIAGEnSiagQuedaEn100()
        {
            // Takes the second column of the only row for BDSIAG and expects the text 100,
            // matching the 100 given to the SIAG instance when Entorno starts the server.
            Assert.Equal("100", Entorno.Consultar("SIAG", Entorno.ClaveSa2008R2, "USE [master] Select * From Sys.Databases Where name = 'BDSIAG'").Single()[1]);
        }

        [Fact]
        public void ActualizacionObjetos_ConservaLasSentenciasEnBDSIAGDeSiag()
        {
            string salida = programa.ActualizarObjetos("<Script><Sentencia>CREATE TABLE Objetos (Id INTEGER)</Sentencia>" +
                "<Sentencia>INSERT INTO Objetos VALUES (7)</Sentencia></Script>");

            Assert.Contains("Finalización de Actualización de Objetos de BD Terminado Exitosamente", salida);
            Assert.Equal("7", Entorno.Consultar("SIAG", Entorno.ClaveSa2008R2, "SELECT Id FROM BDSIAG.Objetos").Single()[0]);
        }

        [Fact]
        public void ActualizacionObjetos_ConUnaSentenciaFallida_NoConservaNinguna()
        {
            // The CREATE TABLE succeeds on its own, but the second statement fails, so even the
            // table the first one created must be undone.
            string salida = programa.ActualizarObjetos("<Script><Sentencia>CREATE TABLE Fallida (Id INTEGER)</Sentencia>" +
                "<Sentencia>INSERT INTO NoExiste VALUES (1)</Sentencia><Sentencia>INSERT INTO Fallida VALUES (1)</Sentencia></Script>");

            Assert.Contains("Error al ejecutar la consulta: INSERT INTO NoExiste VALUES (1)", salida);
            Assert.Contains("Haciendo RollBack...", salida);
            Assert.Contains("Error al ejecutar la consulta: INSERT INTO NoExiste VALUES (1)", programa.Log);
            // An empty result for Fallida in the schema catalog shows the CREATE TABLE was rolled
            // back along with the rest.
            Assert.Empty(Entorno.Consultar("SIAG", Entorno.ClaveSa2008R2, "SELECT name FROM BDSIAG.sqlite_master WHERE name = 'Fallida'"));
        }

        [Fact]
        public void ActualizacionObjetos_SinElementoScript_InformaElError()
        {
            // This is well-formed XML without a Script root, so the failure comes from the missing
            // element rather than from parsing.
            string salida = programa.ActualizarObjetos("<Sentencias/>");

            Assert.Contains("Error en la ejecución de la Actualización de Objetos", salida);
        }
    }

    public class MigracionFallidaTests
    {
        [Fact]
        public void Migracion_FallidaAlAdjuntar_DevuelveLaClaveSa2005()
        {
            // A separate Entorno, disposed at the end, keeps this broken server away from the
            // shared fixture.
            using (Entorno entorno = new Entorno(false))
            {
                // A folder where SIAG's BDSIAG.MDF goes makes the attach fail, after the sa password change and the copy.
                Directory.CreateDirectory(Path.Combine(entorno.Carpeta, "servidor", "SIAG", "Data", "BDSIAG.MDF"));

                string salida = entorno.Ejecutar("MigracionEncryptedBDSIAG.exe");

                Assert.Contains("Error en la ejecución de la migración", salida);
                Assert.Contains("Presione una tecla para terminar", salida);
                // Connecting with the original 2005 password shows the program put the sa password
                // back after the failed attach.
                Assert.Single(Entorno.Consultar("SQLEXPRESS", Entorno.ClaveSa2005, "SELECT 1"));
            }
        }
    }
}
