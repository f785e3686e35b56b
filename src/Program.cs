/*
 * Runs the migration as three calls in fixed order: EjecutarMigracion2008R2 on a Migracion2008R2,
 * then CambiarNivelCompatibilidad2008 and EjecutaActualizacionObjetosBD on one ActualizaObjetosBD.
 * There is no try block, so an exception in any call ends the program before the later calls run.
 * The static helpers build T-SQL for key handling, backup, restore, drop and login changes and
 * hand it to DataAccess.ExecuteQuery. They take file locations from the executable's folder and
 * the data path from the SQLEXPRESS registry key.
 */
using System;
using System.ServiceProcess;
using Microsoft.Win32;
using System.IO;
using System.Reflection;

namespace MigracionEncryptedBDSIAG
{
    class Program
    {
        static void Main(string[] args)
        {
            Migracion2008R2 migracion2008R2 = new Migracion2008R2();
            migracion2008R2.EjecutarMigracion2008R2();

            ActualizaObjetosBD actualObjBD = new ActualizaObjetosBD();
            actualObjBD.CambiarNivelCompatibilidad2008();
            actualObjBD.EjecutaActualizacionObjetosBD();
        }

        private static string ReemplazaRutas(string strSentencia)
        {
            return strSentencia.Replace("@Ruta1", Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\BDSIAG_2005.BAK");
        }

        /// <summary>
        /// In one batch, creates in the session's current database an RSA 2048 asymmetric key
        /// protected by the shared password, then a Triple DES symmetric key encrypted by it.
        /// KEY_SOURCE and IDENTITY_VALUE make SQL Server derive the symmetric key from those
        /// phrases, so the same values in another database yield a key that decrypts the same data.
        /// The names from Utils equal the literals in OPEN_KEY and CLOSE_KEY.
        /// </summary>
        static bool CREATE_KEY(DataAccess conexionDao)
        {
            string sql = "CREATE ASYMMETRIC KEY " + Utils.gsNombreLlaveAsimetrica +
            " WITH ALGORITHM = RSA_2048" +
            " ENCRYPTION BY PASSWORD = '" + Utils.gsPasswordEncriptacion + "'" +

             " CREATE SYMMETRIC KEY " + Utils.gsNombreLlaveSimetrica +
             " WITH KEY_SOURCE = 'Encriptacion por llave asimetrica con Triple DES', " +
            " IDENTITY_VALUE = 'SeguridadBDSIAG'," +
				"\t ALGORITHM = TRIPLE_DES ENCRYPTION BY ASYMMETRIC KEY " + Utils.gsNombreLlaveAsimetrica + " ";

            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Opens BDSIAG_SKEY for this session in BDSIAG, using the password CREATE_KEY set on
        /// BDSIAG_ASKEY.
        /// </summary>
        static bool OPEN_KEY(DataAccess conexionDao)
        {
            string sql = "use [BDSIAG] OPEN SYMMETRIC KEY BDSIAG_SKEY DECRYPTION BY ASYMMETRIC KEY BDSIAG_ASKEY WITH PASSWORD = '" + Utils.gsPasswordEncriptacion + "'";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Closes BDSIAG_SKEY for the calling session and leaves it in BDSIAG.
        /// </summary>
        static bool CLOSE_KEY(DataAccess conexionDao)
        {
            string sql = "USE [BDSIAG] CLOSE SYMMETRIC KEY BDSIAG_SKEY";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Writes to the same BDSIAG_2005.BAK the restore methods read. NOINIT appends a backup set
        /// to an existing file and RESTORE without FILE reads the first set, so an earlier file is
        /// deleted first. STATS = 10 reports progress every 10 percent.
        /// </summary>
        static bool BACKUP_DATABASE(DataAccess conexionDao)
        {
            if (File.Exists(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\BDSIAG_2005.BAK"))
                File.Delete(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\BDSIAG_2005.BAK");

            // Single quotes in the path are doubled for the N'' literal. SKIP bypasses the expiry
            // and name checks on backup sets already in the file.
            string path = (System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\BDSIAG_2005.BAK").Replace("'", "''");
            string sql = "BACKUP DATABASE [BDSIAG] TO  DISK = N'" + path + "' WITH NOFORMAT, NOINIT,  NAME = N'bdsiag-Completa Base de datos Copia de seguridad', SKIP, NOREWIND, NOUNLOAD,  STATS = 10 ";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Two batches. The USE [master] ending the first persists for the session, so the DROP in
        /// the second does not run from inside BDSIAG.
        /// </summary>
        static bool DROP_BDSIAG(DataAccess conexionDao)
        {
            string sql = "EXEC msdb.dbo.sp_delete_database_backuphistory @database_name = N'BDSIAG' " +
                        "USE [master]";
            conexionDao.ExecuteQuery(sql);
            sql = "DROP DATABASE [BDSIAG]";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Restores BDSIAG from BDSIAG_Encrypted.BAK, not BDSIAG_2005.BAK, into BDSIAG.MDF and
        /// .LDF. Without WITH REPLACE, SQL Server refuses to overwrite an existing BDSIAG from a
        /// different backup, so DROP_BDSIAG must run first when one exists.
        /// </summary>
        static bool RESTORE_DATABASE(DataAccess conexionDao)
        {
            string sql = "", sqlPathData;
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location).Replace("'", "''");
            sqlPathData = rutaSQL().Replace("'", "''");
            sql = "RESTORE DATABASE BDSIAG FROM DISK = '" + path + "\\BDSIAG_Encrypted.BAK' ";
            sql = sql + "With Move 'BDSIAG_Data' TO '" + sqlPathData + "\\BDSIAG.MDF', ";
            sql = sql + "Move 'BDSIAG_Log' TO '" + sqlPathData + "\\BDSIAG.LDF'";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Restores BDSIAG_2005.BAK as BDSIAG_2005 with _2005 file names, without first switching
        /// the session to master.
        /// </summary>
        static bool RESTORE_BAK(DataAccess conexionDao)
        {
            string sql = "", sqlPathData;
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location).Replace("'", "''");
            sqlPathData = rutaSQL().Replace("'", "''");
            sql = "RESTORE DATABASE [BDSIAG_2005] FROM DISK = '" + path + "\\BDSIAG_2005.BAK' ";
            sql = sql + "With Move 'BDSIAG_Data' TO '" + sqlPathData + "\\BDSIAG_2005.MDF', ";
            sql = sql + "Move 'BDSIAG_Log' TO '" + sqlPathData + "\\BDSIAG_2005.LDF'";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Clears BDSIAG_2005's msdb backup history and drops the database from master in one
        /// batch. The drop fails while any session uses it.
        /// </summary>
        static bool DROP_BDSIAG_2005(DataAccess conexionDao)
        {
            string sql = "", sqlPathData;
            sqlPathData = rutaSQL();
            sql = "EXEC msdb.dbo.sp_delete_database_backuphistory @database_name = N'BDSIAG_2005' " +
                        "USE [master] " +
            "DROP DATABASE [BDSIAG_2005]";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Sets the sa login's password to gsOldPassword_BDSIAG_2005; USE [master] and ALTER LOGIN
        /// go to the server as one batch.
        /// </summary>
        static bool UPDATE_PASS_BDSIAG(DataAccess conexionDao)
        {
            //Origen
            string sql = "USE [master]";
            sql = sql + "ALTER LOGIN [sa] WITH PASSWORD = N'" + Utils.gsOldPassword_BDSIAG_2005 + "'";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Sends four batches, each guarded by IF EXISTS so an absent login is skipped rather than
        /// raising an error. NT AUTHORITY\SYSTEM first leaves sysadmin and is then dropped,
        /// followed by the BUILTIN\Administradores and BUILTIN\Usuarios logins. Each IF governs
        /// only the one statement after its line break.
        /// </summary>
        static bool UPDATE_AUTHORITY(DataAccess conexionDao)
        {
            String sqlPathData = rutaSQL();

            String sql = "USE [master]" + Environment.NewLine;
            sql = sql + "IF  EXISTS (SELECT * FROM sys.server_principals WHERE name = N'NT AUTHORITY\\SYSTEM')" + Environment.NewLine;
            sql = sql + "exec sp_dropsrvrolemember 'NT AUTHORITY\\SYSTEM', sysadmin";
            conexionDao.ExecuteQuery(sql);

            sql = "USE [master]" + Environment.NewLine;
            sql = sql + "IF  EXISTS (SELECT * FROM sys.server_principals WHERE name = N'NT AUTHORITY\\SYSTEM')" + Environment.NewLine;
            sql = sql + "DROP LOGIN [NT AUTHORITY\\SYSTEM]";
            conexionDao.ExecuteQuery(sql);

            sql = "USE [master]" + Environment.NewLine;
            sql = sql + "IF  EXISTS (SELECT * FROM sys.server_principals WHERE name = N'BUILTIN\\Administradores')" + Environment.NewLine;
            sql = sql + "DROP LOGIN [BUILTIN\\Administradores]";
            conexionDao.ExecuteQuery(sql);

            sql = "USE [master]" + Environment.NewLine;
            sql = sql + "IF  EXISTS (SELECT * FROM sys.server_principals WHERE name = N'BUILTIN\\Usuarios')" + Environment.NewLine;
            sql = sql + "DROP LOGIN [BUILTIN\\Usuarios]";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Restores BDSIAG_2005.BAK under the name BDSIAG, with files BDSIAG.MDF and BDSIAG.LDF in
        /// the SQL data folder.
        /// </summary>
        static bool RESTORE_BDSIAG(DataAccess conexionDao)
        {
            string sql = "", sqlPathData;
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location).Replace("'", "''");
            sqlPathData = rutaSQL().Replace("'", "''");
            sql = "RESTORE DATABASE BDSIAG FROM DISK = '" + path + "\\BDSIAG_2005.BAK' ";
            sql = sql + "With Move 'BDSIAG_Data' TO '" + sqlPathData + "\\BDSIAG.MDF', ";
            sql = sql + "Move 'BDSIAG_Log' TO '" + sqlPathData + "\\BDSIAG.LDF'";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Returns SQLPath of the SQLEXPRESS instance plus \Data, and throws if the registry key or
        /// value is missing.
        /// </summary>
        static string rutaSQL()
        {
            string sqlInicio = "";
            using (RegistryKey clave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\SQLEXPRESS\Setup"))
            {
                sqlInicio = clave.GetValue("SQLPath").ToString() + @"\Data";
            }
            return sqlInicio;
        }

        /// <summary>
        /// Toggles SIAGSyncWindowsService between running and stopped, continuing it if paused, so
        /// a pair of calls returns it to its earlier state.
        /// </summary>
        static void ReiniciaServicioWin()
        {
            ServiceController[] scServices;
            scServices = ServiceController.GetServices();

            foreach (ServiceController scTemp in scServices)
            {

                if (scTemp.ServiceName.ToUpper() == "SIAGSyncWindowsService".ToUpper())
                {
                    if (scTemp.Status == ServiceControllerStatus.Stopped)
                    {
                        scTemp.Start();
                        scTemp.WaitForStatus(ServiceControllerStatus.Running,
                            TimeSpan.FromSeconds(10));
                    }
                    else if (scTemp.Status == ServiceControllerStatus.Paused)
                    {
                        // Continue the service if the current status is paused.
                        scTemp.Continue();
                        scTemp.WaitForStatus(ServiceControllerStatus.Running,
                            TimeSpan.FromSeconds(10));
                    }
                    else if (scTemp.Status == ServiceControllerStatus.Running)
                    {
                        // Stop the service if the current status is running.
                        scTemp.Stop();
                        scTemp.WaitForStatus(ServiceControllerStatus.Stopped,
                            TimeSpan.FromSeconds(10));
                    }
                    break;
                }
            }
        }
    }
}
