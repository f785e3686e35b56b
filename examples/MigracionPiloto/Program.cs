using MigracionEncryptedBDSIAG;

namespace MigracionPilotoEjemplo
{
    /// <summary>
    /// Starts the pilot encrypted migration the way a caller does. It reads ScriptMigracionPiloto.xml
    /// and BDSIAG_2005.BAK beside this executable, and writes log.txt there.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            MigracionPiloto migracionPiloto = new MigracionPiloto();
            migracionPiloto.EjecutaMigracionPiloto();
        }
    }
}
