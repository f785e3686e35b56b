/*
 * Checks the pilot run of MigracionPilotoEjemplo.exe against one shared EntornoPiloto, whose
 * seeding leaves BDSIAG_2005.BAK beside the program and Unidades empty. Each test writes the
 * pilot's XML script and runs the program. It then checks the printed output, the rows of
 * BDSIAG.Unidades on SQLEXPRESS, whether a BDSIAG_2005 database was left behind, and the service
 * file. Because xUnit shares the fixture across these tests, whatever state one test leaves is
 * seen by the others.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MigracionEncryptedBDSIAG.Tests
{
    /// <summary>
    /// The stand-in with BDSIAG_2005.BAK beside the pilot's example; each run takes about a minute of
    /// the pilot's own waits.
    /// </summary>
    public class EntornoPiloto : Entorno
    {
        public EntornoPiloto() : base(true)
        {
        }

        public string MigrarPiloto(string xml)
        {
            // Overwrites ScriptMigracionPiloto.xml on each call, so every test supplies the whole
            // script it needs.
            return Ejecutar("MigracionPilotoEjemplo.exe", "ScriptMigracionPiloto.xml", xml);
        }
    }

    public class MigracionPilotoTests : IClassFixture<EntornoPiloto>
    {
        const string ConsultaUnidades = "SELECT Id, Nombre FROM BDSIAG.Unidades ORDER BY Id";
        readonly EntornoPiloto entorno;

        public MigracionPilotoTests(EntornoPiloto entorno)
        {
            this.entorno = entorno;
        }

        static bool ExisteBDSIAG2005()
        {
            // Any row from Sys.Databases named BDSIAG_2005 means the restored copy was left behind
            // after the run.
            return Entorno.Consultar("SQLEXPRESS", Entorno.ClaveSa2005, "USE [master] Select * From Sys.Databases Where name = 'BDSIAG_2005'").Any();
        }

        [Fact]
        public void MigracionPiloto_CopiaLasFilasDeBDSIAG2005ABDSIAGYDejaElServicioEnMarcha()
        {
            string salida = entorno.MigrarPiloto("<Script><Sentencia>INSERT INTO Unidades SELECT * FROM BDSIAG_2005.Unidades</Sentencia></Script>");

            Assert.Contains("Finalización de Proceso de Restauración de BD Terminado Exitosamente", salida);
            // Each row's columns are joined with spaces, so Id 1 with Nombre Unidad Norte becomes
            // "1 Unidad Norte". These rows can only come from the backup, since the seeding
            // emptied Unidades after taking it.
            Assert.Equal(new[] { "1 Unidad Norte", "2 Unidad Sur" },
                Entorno.Consultar("SQLEXPRESS", Entorno.ClaveSa2005, ConsultaUnidades).Select(fila => string.Join(" ", fila)));
            Assert.False(ExisteBDSIAG2005());
            Assert.Equal("Running", entorno.Servicio("SIAGSyncWindowsService"));
        }

        [Fact]
        public void MigracionPiloto_ConUnaSentenciaFallida_DejaBDSIAGSinCambiosYBorraBDSIAG2005()
        {
            // Read before the run rather than assumed empty, because an earlier test on the same
            // fixture may already have filled Unidades.
            var antes = Entorno.Consultar("SQLEXPRESS", Entorno.ClaveSa2005, ConsultaUnidades);

            // The first statement could succeed on its own, but the second names a missing table,
            // so the whole script has to be rolled back.
            string salida = entorno.MigrarPiloto("<Script><Sentencia>INSERT INTO Unidades (Nombre) SELECT Nombre FROM BDSIAG_2005.Unidades</Sentencia>" +
                "<Sentencia>INSERT INTO NoExiste VALUES (1)</Sentencia></Script>");

            Assert.Contains("Haciendo RollBack...", salida);
            Assert.Contains("Terminado con Incidencias", salida);
            Assert.Equal(antes, Entorno.Consultar("SQLEXPRESS", Entorno.ClaveSa2005, ConsultaUnidades));
            Assert.False(ExisteBDSIAG2005());
        }

        [Fact]
        public void MigracionPiloto_SinRespaldo_LoInformaYDejaElServicioEnMarcha()
        {
            string respaldo = Path.Combine(entorno.Programa, "BDSIAG_2005.BAK");
            // Moving the backup aside rather than deleting it lets the finally block put it back
            // for later tests on the same fixture.
            File.Move(respaldo, respaldo + ".aparte");
            try
            {
                Assert.Contains("No existe el archivo de recuperacion!", entorno.MigrarPiloto("<Script/>"));
                Assert.Equal("Running", entorno.Servicio("SIAGSyncWindowsService"));
            }
            finally
            {
                File.Move(respaldo + ".aparte", respaldo);
            }
        }
    }
}
