/*
 * Restores BDSIAG_2005.BAK from the executable's folder as a side database named BDSIAG_2005. It
 * then runs the Sentencia statements of ScriptMigracionPiloto.xml in one transaction with the
 * BDSIAG symmetric key open, and finally drops the side database. EjecutaMigracionPiloto drives
 * the run: it toggles SIAGSyncWindowsService, restarts the SQLEXPRESS instance, restores,
 * executes, commits or rolls back, drops, and toggles the sync service back. The flags errores,
 * servicioCambiado and restaurada record how far the run got, so the catch and finally blocks undo
 * only the steps already taken. Statements and their errors are appended to log.txt beside the
 * executable.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml;

namespace MigracionEncryptedBDSIAG
{
    public class MigracionPiloto
    {
        /// <summary>
        /// Controlling Windows services, reading HKLM and restoring or dropping databases all need
        /// enough rights. Any failure outside the per-statement loop lands in the catch below.
        /// </summary>
        public void EjecutaMigracionPiloto()
        {
            // Runs OPEN_KEY, the script statements and CLOSE_KEY inside its own transaction,
            // because an opened symmetric key belongs only to the session that opened it.
            DataAccess conexionDao = null;
            // Carries the restore and drop of BDSIAG_2005 outside the script transaction, since
            // SQL Server does not allow RESTORE or DROP DATABASE inside a user transaction.
            DataAccess conexionDaoSuper = null;
            // Set when a script statement throws; it chooses rollback over commit and selects the
            // incidents message.
            bool errores = false;
            // True while the sync service has been toggled once and not yet toggled back; finally
            // toggles it again when set.
            bool servicioCambiado = false;
            // True from a successful restore until the drop, so the catch knows whether
            // BDSIAG_2005 still exists.
            bool restaurada = false;
            StreamWriter wLog = null;

            try
            {
                Console.Title = "Migración Encriptada Piloto";
                // Appends to log.txt beside the executable.
                wLog = new StreamWriter(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + "log.txt", true, Encoding.UTF8);
                wLog.WriteLine("Log de salida migracion [" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "] " + "\n\n");
                XmlDocument xmlDocSentencias = new XmlDocument();
                string ruta = "";
                string archivo = "";
                archivo = "ScriptMigracionPiloto.xml";
                // Looks two folders above the executable's folder first, so C:\App\bin\Debug
                // resolves to C:\App\ScriptMigracionPiloto.xml, then falls back to the
                // executable's own folder. If neither holds the file, Load throws into the catch.
                ruta = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\..\..\" + archivo;
                if (!File.Exists(ruta))
                {
                    ruta = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\" + archivo;
                }
                xmlDocSentencias.Load(ruta);

                // Only the first Script element is used, and its Sentencia descendants run in
                // document order. With no Script element the indexer yields null and the following
                // call throws into the catch.
                XmlNodeList listaTagsScript = xmlDocSentencias.GetElementsByTagName("Script");
                XmlNodeList listaSentenciasScript = ((XmlElement)listaTagsScript[0]).GetElementsByTagName("Sentencia");

                Console.WriteLine("Iniciando Proceso de restauración de BD ...  ");

                Console.WriteLine("Reiniciando Servicio de Windows ...  ");
                // If the sync service is running, this call stops it; the second call after the
                // drop starts it again, or finally does on any other path.
                ReiniciaServicioWin();
                servicioCambiado = true;

                Console.WriteLine("Reiniciando Servicio de SQL ...  ");
                // Stopping and starting the instance ends every open session on it. WaitForStatus
                // without a timeout blocks until each state is reached, and the two 30-second
                // sleeps add a fixed minute on top.
                ServiceController ctl = new ServiceController("MSSQL$SQLEXPRESS");
                ctl.Stop();
                ctl.WaitForStatus(ServiceControllerStatus.Stopped);
                Thread.Sleep(30000);
                ctl.Start();
                ctl.WaitForStatus(ServiceControllerStatus.Running);
                Thread.Sleep(30000);
                // Borra el pooleo de conexiones a la base de datos
                System.Data.SqlClient.SqlConnection.ClearAllPools();


                conexionDaoSuper = new DataAccess();
                // Opened only after the pools are cleared, so it gets a fresh session on the
                // restarted server.
                conexionDaoSuper.BeginConection2005();

                // Without BDSIAG_2005.BAK beside the executable nothing is restored or run, but
                // the sync service toggled above is still toggled back in finally.
                if (File.Exists(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\BDSIAG_2005.BAK"))
                {
                    Console.WriteLine("RESTORE_DATABASE ...  ");
                    // restaurada is set only after the restore returns; if RESTORE throws, the
                    // catch skips the drop.
                    RESTORE_DATABASE_2005(conexionDaoSuper);
                    restaurada = true;

                    conexionDao = new DataAccess();
                    conexionDao.BeginConection2005();
                    // Every script statement shares this one transaction, so a failure can undo
                    // all statements that ran before it.
                    conexionDao.BeginTransaction();
                    Console.WriteLine("Abriendo Llaves ...  ");
                    OPEN_KEY(conexionDao);

                    Console.WriteLine("Ejecutando Sentencias ...  ");
                    // Each statement's text is logged before it runs, so the last text in the log
                    // precedes the error message of the statement that failed. That failure stops
                    // the loop, and later statements are never sent.
                    foreach (XmlElement sentencia in listaSentenciasScript)
                    {
                        try
                        {
                            wLog.WriteLine(sentencia.InnerText);
                            conexionDao.ExecuteQuery(sentencia.InnerText);
                        }
                        catch (Exception e)
                        {
                            wLog.WriteLine(e.Message + Environment.NewLine);
                            wLog.WriteLine(" ... " + Environment.NewLine);
                            Console.WriteLine(e.Message + Environment.NewLine);
                            errores = true;
                            break;
                        }
                    }
                    // The log is closed before the key and transaction steps; the second Close on
                    // the same writer in finally has no effect.
                    wLog.Close();
                    Console.WriteLine("Fin de Sentencias ...  ");
                    Console.WriteLine("Cerrando Llaves ...  ");
                    // The key is closed on the connection that opened it, before the commit or
                    // rollback.
                    CLOSE_KEY(conexionDao);
                    if (errores)
                    {
                        Console.WriteLine("!! Error en la ejecucion de las sentecias, verificar Log !!  ");
                        Console.WriteLine("Haciendo RollBack...");
                        conexionDao.RollBackTransaction();
                    }
                    else
                    {
                        conexionDao.CommitTransaction();
                        Console.WriteLine("Ejecutando commit de las sentencias");
                    }
                    conexionDao.CloseConn();
                    Console.WriteLine("DROP_BDSIAG_2005 ...  ");
                    DROP_BDSIAG_2005(conexionDaoSuper);
                    restaurada = false;

                    // Because ReiniciaServicioWin toggles rather than restarts, this second call
                    // returns the sync service to its state before the run. If it was stopped at
                    // the start, the first call started it and this one stops it. Clearing
                    // servicioCambiado keeps finally from toggling it a third time.
                    ReiniciaServicioWin();
                    servicioCambiado = false;
                    conexionDaoSuper.CloseConn();
                    if (errores)
                    {
                        Console.WriteLine("Proceso de Restauración de BD Terminado con Incidencias... Verificar log  ");
                        Console.WriteLine("Presione una tecla para terminar...  ");
                    }
                    else
                    {
                        Console.WriteLine("Finalización de Proceso de Restauración de BD Terminado Exitosamente...  ");
                        Console.WriteLine("Presione una tecla para terminar...  ");
                    }
                }
                else
                {
                    Console.WriteLine("No existe el archivo de recuperacion!  ");
                    Console.WriteLine("Presione una tecla para terminar...  ");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error en la ejecución de la Migración: " + e.Message);
                Console.WriteLine("Presione una tecla para terminar...  ");
                // Rolls back here only when errores is false; when it is true, the branch after
                // the loop issues the rollback.
                if (conexionDao != null)
                    if (!errores)
                        conexionDao.RollBackTransaction();
                // BDSIAG_2005 is dropped only if it was restored and not yet dropped.
                if (restaurada)
                {
                    Console.WriteLine("Eliminando el Respaldo...  ");
                    DROP_BDSIAG_2005(conexionDaoSuper);
                }
            }
            finally
            {
                // Closes both connections and the log on every path, including the success path
                // where they were already closed.
                if (conexionDaoSuper != null)
                {
                    conexionDaoSuper.CloseConn();
                }
                if (conexionDao != null)
                {
                    conexionDao.CloseConn();
                }
                if (wLog != null)
                {
                    wLog.Close();
                }
                // The sync service stopped at the beginning is started again on every path.
                if (servicioCambiado)
                {
                    ReiniciaServicioWin();
                }
                // Keeps the console open until a line is entered, on every path.
                Console.ReadLine();
            }
        }


        /// <summary>
        /// Opens BDSIAG_SKEY by decrypting it with BDSIAG_ASKEY. The password is the same Utils
        /// constant CREATE_KEY uses to protect that key. The key stays open only for the calling
        /// session, and the USE leaves that session's current database set to BDSIAG.
        /// </summary>
        bool OPEN_KEY(DataAccess conexionDao)
        {
            string sql = "use [BDSIAG] OPEN SYMMETRIC KEY BDSIAG_SKEY DECRYPTION BY ASYMMETRIC KEY BDSIAG_ASKEY WITH PASSWORD = '" + Utils.gsPasswordEncriptacion + "'";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Closes the key for the calling session only; the USE leaves the session in BDSIAG.
        /// </summary>
        bool CLOSE_KEY(DataAccess conexionDao)
        {
            string sql = "USE [BDSIAG] CLOSE SYMMETRIC KEY BDSIAG_SKEY";
            conexionDao.ExecuteQuery(sql);
            return true;
        }


        /// <summary>
        /// Sent as two batches. The first clears BDSIAG's backup history in msdb and moves the
        /// session to master, and that context carries over, so DROP DATABASE does not run from
        /// inside BDSIAG itself.
        /// </summary>
        bool DROP_BDSIAG(DataAccess conexionDao)
        {
            string sql = "EXEC msdb.dbo.sp_delete_database_backuphistory @database_name = N'BDSIAG' " +
                        "USE [master]";
            conexionDao.ExecuteQuery(sql);
            sql = "DROP DATABASE [BDSIAG]";
            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Restores as a new database BDSIAG_2005, moving logical files BDSIAG_Data and BDSIAG_Log
        /// to BDSIAG_2005.MDF and .LDF so they do not collide with BDSIAG's files. Single quotes
        /// are doubled for the T-SQL literal, so C:\Dev's App becomes C:\Dev''s App. With exe
        /// folder C:\App and data folder C:\SQL\Data, it reads C:\App\BDSIAG_2005.BAK and writes
        /// C:\SQL\Data\BDSIAG_2005.MDF.
        /// </summary>
        bool RESTORE_DATABASE_2005(DataAccess conexionDao)
        {
            string sql = "", sqlPathData;
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location).Replace("'", "''");
            sqlPathData = rutaSQL().Replace("'", "''");
            sql = "USE [master] RESTORE DATABASE BDSIAG_2005 FROM DISK = '" + path + "\\BDSIAG_2005.BAK' ";

            sql = sql + "With Move 'BDSIAG_Data' TO '" + sqlPathData + "\\BDSIAG_2005.MDF', ";
            sql = sql + "Move 'BDSIAG_Log' TO '" + sqlPathData + "\\BDSIAG_2005.LDF'";

            conexionDao.ExecuteQuery(sql);
            return true;
        }

        /// <summary>
        /// Same restore as RESTORE_DATABASE_2005 but without switching the session to master first.
        /// </summary>
        bool RESTORE_BAK(DataAccess conexionDao)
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
        /// Clears BDSIAG_2005's backup history, switches to master and drops the database in one
        /// batch. The drop fails while any session is still using BDSIAG_2005.
        /// </summary>
        bool DROP_BDSIAG_2005(DataAccess conexionDao)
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
        /// Toggles SIAGSyncWindowsService: Stopped becomes Running, Paused continues to Running,
        /// Running becomes Stopped, and pending states are left alone. The name match ignores case,
        /// only the first match is acted on, and nothing happens if no such service exists. Each
        /// wait throws System.ServiceProcess.TimeoutException after 10 seconds.
        /// </summary>
        void ReiniciaServicioWin()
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

        /// <summary>
        /// Reads SQLPath from the SQLEXPRESS Setup key under HKLM and appends \Data, so C:\SQL
        /// gives C:\SQL\Data. If the key or the value is absent, the null result makes this throw.
        /// </summary>
        string rutaSQL()
        {
            string sqlInicio = "";
            using (Microsoft.Win32.RegistryKey clave = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\SQLEXPRESS\Setup"))
            {
                sqlInicio = clave.GetValue("SQLPath").ToString() + @"\Data";
            }
            return sqlInicio;
        }
 
        /// <summary>
        /// Restores the same BDSIAG_2005.BAK, but as database BDSIAG with files BDSIAG.MDF and
        /// BDSIAG.LDF in the SQL data folder.
        /// </summary>
        bool RESTORE_BDSIAG(DataAccess conexionDao)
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

      
    }
}
