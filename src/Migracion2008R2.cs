/*
 * Moves the BDSIAG database from the local SQLEXPRESS instance to the local SIAG instance by
 * copying its data and log files and attaching them. EjecutarMigracion2008R2 drives every step and
 * first checks whether SIAG already has BDSIAG; if it does, nothing is moved. Otherwise it
 * uninstalls the sync Windows service, restarts SQLEXPRESS, backs BDSIAG up beside the executable
 * and changes the sa password on SQLEXPRESS. It then stops SQLEXPRESS so the files can be copied,
 * starts it again, restarts SIAG and attaches the copies there. Each private helper wraps one SQL
 * statement, one service operation or one registry lookup.
 */
using System;
using System.Text;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace MigracionEncryptedBDSIAG
{
    public class Migracion2008R2
    {
        /// <summary>
        /// Opened at the start of EjecutarMigracion2008R2 and closed in its finally block. The
        /// catch block writes the error to it.
        /// </summary>
        System.IO.StreamWriter escribeEnArchivo = null;

        public Migracion2008R2()
        {

        }
        public void EjecutarMigracion2008R2()
        {
            // da talks to SQLEXPRESS and stays null when BDSIAG already exists on SIAG. The catch
            // block uses that null to tell whether any migration work began.
            DataAccess da = null;
            DataAccess da2 = null;
            // Read only in the catch block, where it decides the rollback and which sa password
            // UPDATE_PASS_BDSIAG sets.
            Boolean exitoso = false;
            // Set before the stop call, so a failure during the stop or the file copy still makes
            // the catch block check the service and reconnect.
            Boolean sql2005Detenido = false;
            try
            {

                Console.Title = "Migración Upgrade BD 2005 a 2008 R2";

                // Opened before any other step, because every later step and the catch block write
                // to it.
                escribeEnArchivo = new StreamWriter(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\log.txt", true, System.Text.Encoding.UTF8);
                escribeEnArchivo.WriteLine("Log de salida migracion [" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "] \n\n");

                System.Console.WriteLine("-- ------------------------------------------------------------");
                System.Console.WriteLine("-- Iniciando proceso de migración de BD ...");
                System.Console.WriteLine("-- Este proceso puede tardar varios minutos");
                System.Console.WriteLine("-- NO interrumpa el proceso ya que esto puede ocasionar errores");
                System.Console.WriteLine("-- ------------------------------------------------------------");

                escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se establece conexión a SQL 2008. \n\n");
                da2 = new DataAccess();
                da2.BeginConection2008R2();

                escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se valida la existencia de BDSIAG en 2008. \n\n");
                // When BDSIAG is already on SIAG, the whole move is skipped and only the
                // connections are closed.
                if (EXIST_DATABASE_2008R2(da2))
                    System.Console.WriteLine("-- Ya existe BDSIAG 2008 R2...");
                else
                {

                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se desinstala Servicio Windows de Sincronización. \n\n");
                    System.Console.WriteLine("Desinstalar Servicio de Windows ...  ");
                    // Both InstallUtil versions are tried. Each acts only while the service is
                    // still registered, so once one uninstall removes it the other call finds
                    // nothing.
                    DesintalarServicioWin_v20();
                    DesintalarServicioWin_v40();


                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Reiniciar el Servicio de SQL 2005. \n\n");
                    // A restart ends every open session on SQLEXPRESS before the backup runs.
                    ReiniciarServicioSQL2005();

                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Eliminar BDSIAG BAK 2005. \n\n");
                    // The backup uses NOINIT, which appends to an existing file. Deleting it first
                    // leaves only this run's backup set. Once da is set below, the catch block also
                    // treats the file's presence as a sign that the run got past this point.
                    if (File.Exists(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\BDSIAG_2005.BAK"))
                        File.Delete(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\BDSIAG_2005.BAK");

                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se establece conexión a SQL 2005. \n\n");
                    da = new DataAccess();
                    // Logs in as sa with the password from GetConnection2005. From here on da is
                    // non-null, which the catch block relies on.
                    da.BeginConection2005();

                    System.Console.WriteLine("Respaldando BDSIAG 2005...  ");



                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Respaldando BDSIAG 2005. \n\n");
                    // Runs before BeginTransaction because SQL Server does not allow BACKUP inside
                    // a user transaction.
                    BACKUP_DATABASE_2005(da);

                    System.Console.WriteLine("Actualizando Password BDSIAG 2005...  ");

                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Actualizar Password del sa en SQL 2005. \n\n");
                    // Changes the sa login of the whole SQLEXPRESS server. After the commit, the
                    // password in GetConnection2005 no longer opens new connections as sa.
                    da.BeginTransaction();
                    UPDATE_PASS_BDSIAG(da, true);
                    da.CommitTransaction();

                    System.Console.WriteLine("Copiando archivos .MDF y .LDF de la carpeta Data de SQL 2005 a la carpeta Data de SQL 2008 R2...  ");

                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Copiar archivos .MDF y .LDF de la carpeta Data de SQL 2005 a la carpeta Data de SQL 2008. \n\n");
                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se detiene el Servicio de SQL 2005. \n\n");
                    sql2005Detenido = true;
                    // SQL Server keeps the .MDF and .LDF open while the instance runs, so the copy
                    // needs the service stopped. Stopping it also drops da's connection.
                    STOP_SQLSERVICE();

                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se copia archivo BDSIAG.MDF. \n\n");
                    // An older copy is deleted first, because File.Copy without overwrite throws
                    // when the target already exists.
                    if (File.Exists(rutaSQL2008R2() + "\\BDSIAG.MDF"))
                        File.Delete(rutaSQL2008R2() + "\\BDSIAG.MDF");
                    File.Copy(rutaSQL2005() + "\\BDSIAG.MDF", rutaSQL2008R2() + "\\BDSIAG.MDF");

                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se copia archivo BDSIAG.LDF. \n\n");
                    if (File.Exists(rutaSQL2008R2() + "\\BDSIAG.LDF"))
                        File.Delete(rutaSQL2008R2() + "\\BDSIAG.LDF");
                    File.Copy(rutaSQL2005() + "\\BDSIAG.LDF", rutaSQL2008R2() + "\\BDSIAG.LDF");

                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se inicia el Servicio de SQL 2005. \n\n");
                    // SQLEXPRESS comes back up with the changed sa password. On success, da is not
                    // reconnected.
                    START_SQLSERVICE();


                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se reinicia el Servicio de SQL 2008. \n\n");
                    // The restart drops da2's connection, so da2 opens a new one before the
                    // attach.
                    ReiniciaServicioSQL2008R2();


                    da2.BeginConection2008R2();
                    escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se realiza el ATTACH de BDSIAG en SQL 2008. \n\n");
                    System.Console.WriteLine("Restaurando BDSIAG 2008 R2...  ");
                    // If the attach throws, the catch block finds the backup file and drops any
                    // BDSIAG it then sees on SIAG.
                    RESTORE_DATABASE_2008R2(da2);

                }


                escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se cierra conexión de SQL 2005. \n\n");
                // da is null when the move was skipped.
                if (da != null)
                {
                    da.CloseConn();
                }

                escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--. Se cierra conexión de SQL 2008. \n\n");
                if (da2 != null)
                {
                    da2.CloseConn();
                }

            }
            catch (System.Exception ex)
            {

                // Undoes a password change that was not yet committed. RollBackTransaction ignores
                // a transaction that has already finished.
                if (da != null)
                    if (!exitoso)
                        da.RollBackTransaction();

                System.Console.WriteLine("Error en la ejecución de la migración: " + ex.Message);

                escribeEnArchivo.WriteLine("-->>Entrada: [" + DateTime.Now.ToShortTimeString() + "] <<--.  Error en la ejecución de la migración de la BD: " + ex.Message + System.Environment.NewLine);

                // If this run made the backup file, the BDSIAG copy on SIAG is dropped if it was
                // attached. The sa login is then set back to the SQLEXPRESS password, because
                // exitoso is false here.
                if (da != null && File.Exists(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\BDSIAG_2005.BAK"))
                {
                    System.Console.WriteLine("Borrando BDSIAG 2008 R2...  ");
                    // SIAG may have been restarted since da2 connected.
                    da2.CloseConn();
                    da2.BeginConection2008R2();
                    if (EXIST_DATABASE_2008R2(da2))
                        DROP_DATABASE_2008R2(da2);
                    System.Console.WriteLine("Actualizando Password BDSIAG 2005...  ");
                    // Stopping SQLEXPRESS cut da's connection, and sa has had the migration
                    // password since; a failed copy leaves SQLEXPRESS stopped.
                    if (sql2005Detenido)
                    {
                        // ServiceController.Start throws on a service that is already running,
                        // hence the status check.
                        if (new ServiceController("MSSQL$SQLEXPRESS").Status == ServiceControllerStatus.Stopped)
                            START_SQLSERVICE();
                        da.CloseConn();
                        da.BeginConection2005("<PASSWORD_SA_MIGRACION>");
                    }
                    // If the failure came before the password change, this sets sa to the password
                    // it already had.
                    UPDATE_PASS_BDSIAG(da, exitoso);
                }
                System.Console.WriteLine("Presione una tecla para terminar...  ");
                System.Console.ReadLine();
            }
            finally
            {
                if (da != null)
                    da.CloseConn();

                if (da2 != null)
                    da2.CloseConn();

                escribeEnArchivo.Close();
            }
        }

        /// <summary>
        /// Queries sys.databases in master and returns true when a database named BDSIAG exists,
        /// whatever its state.
        /// </summary>
        private bool EXIST_DATABASE_2008R2(DataAccess conexionDao)
        {

            string sSql;
            sSql = "USE [master] Select * From Sys.Databases Where name = 'BDSIAG' ";
            return conexionDao.ExecuteDataReader(sSql);

        }


        /// <summary>
        /// If a service named SIAGSyncWindowsService is registered (compared case-insensitively),
        /// runs the .NET Framework 2.0 InstallUtil with -u on its executable.
        /// </summary>
        private void DesintalarServicioWin_v20()
        {


            String serviceName = "SIAGSyncWindowsService";
            
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.ServiceName.ToUpper() == serviceName.ToUpper())
                {
                    // For example, a System folder of C:\Windows\System32 gives frameworks
                    // C:\Windows, ruta C:\SiagSyncSrvW and servicePath
                    // C:\SiagSyncSrvW\SIAGSyncWindowsService.exe.
                    String frameworks = Path.GetDirectoryName(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System));
                    String ruta = Path.GetPathRoot(frameworks) + "SiagSyncSrvW";
                    String frameworkFolder = frameworks + @"\Microsoft.NET\Framework\v2.0.50727\";
                    String servicePath = ruta + @"\" + serviceName.Trim() + ".exe"; 

                    Process pro = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.CreateNoWindow = true;
                    startInfo.FileName = frameworkFolder + @"Installutil.exe";
                    startInfo.Arguments = "-u " + servicePath; 
                    startInfo.LoadUserProfile = true;
                    startInfo.WorkingDirectory = frameworkFolder;
                    pro.StartInfo = startInfo;
                    pro.Start();
                    // Waits at most 60 seconds and never reads the exit code, so a failed
                    // uninstall does not stop the migration. If InstallUtil.exe is missing, Start
                    // throws instead.
                    pro.WaitForExit(60000);
                    break;
                }
            }
        }

        /// <summary>
        /// Same steps as DesintalarServicioWin_v20, but with the .NET Framework 4.0 InstallUtil.
        /// </summary>
        private void DesintalarServicioWin_v40()
        {


            String serviceName = "SIAGSyncWindowsService";

            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.ServiceName.ToUpper() == serviceName.ToUpper())
                {
                    String frameworks = Path.GetDirectoryName(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System));
                    String ruta = Path.GetPathRoot(frameworks) + "SiagSyncSrvW";
                    String frameworkFolder = frameworks + @"\Microsoft.NET\Framework\v4.0.30319\";
                    String servicePath = ruta + @"\" + serviceName.Trim() + ".exe";

                    Process pro = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.CreateNoWindow = true;
                    startInfo.FileName = frameworkFolder + @"Installutil.exe";
                    startInfo.Arguments = "-u " + servicePath;
                    startInfo.LoadUserProfile = true;
                    startInfo.WorkingDirectory = frameworkFolder;
                    pro.StartInfo = startInfo;
                    pro.Start();
                    pro.WaitForExit(60000);
                    break;
                }
            }
        }

        /// <summary>
        /// Toggles SIAGSyncWindowsService: a stopped or paused service is brought to Running and a
        /// running one is stopped. Pending states are left as they are.
        /// </summary>
        private void ReiniciarServicioWin()
        {
            String serviceName =  "SIAGSyncWindowsService";
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.ServiceName.ToUpper() == serviceName.ToUpper())
                {
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        service.Start();
                        // WaitForStatus throws System.ServiceProcess.TimeoutException if the state
                        // is not reached within 10 seconds.
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    }
                    else if (service.Status == ServiceControllerStatus.Paused)
                    {
                        service.Continue();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    }
                    else if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Each half waits for its state and then 30 more seconds, so the restart takes at least a
        /// minute.
        /// </summary>
        private void ReiniciarServicioSQL2005()
        {
            Console.WriteLine("Reiniciando Servicio de SQL Server 2005...  ");
            STOP_SQLSERVICE();
            START_SQLSERVICE();
        }
        /// <summary>
        /// MSSQL$SIAG must be running, because Stop throws on a stopped service. Both waits have no
        /// time limit, and the two 30-second sleeps come on top of them.
        /// </summary>
        public void ReiniciaServicioSQL2008R2()
        {
            Console.WriteLine("Reiniciando Servicio de SQL Server 2008 R2...  ");
            ServiceController sqlService = new ServiceController("MSSQL$SIAG");
           
            sqlService.Stop();
            sqlService.WaitForStatus(ServiceControllerStatus.Stopped);
            System.Threading.Thread.Sleep(30000);
            sqlService.Start();
            sqlService.WaitForStatus(ServiceControllerStatus.Running);
            System.Threading.Thread.Sleep(30000);
            // Pooled connections to the stopped server process no longer work. Clearing every pool
            // makes the next Open build a new connection.
            System.Data.SqlClient.SqlConnection.ClearAllPools();
        }
        /// <summary>
        /// MSSQL$SQLEXPRESS must be running, because Stop throws on a stopped service. This also
        /// ends da's session.
        /// </summary>
        private void STOP_SQLSERVICE()
        {

            ServiceController sqlService = new ServiceController("MSSQL$SQLEXPRESS");
            sqlService.Stop();
            sqlService.WaitForStatus(ServiceControllerStatus.Stopped);
            System.Threading.Thread.Sleep(30000);
            System.Data.SqlClient.SqlConnection.ClearAllPools();

        }
        /// <summary>
        /// MSSQL$SQLEXPRESS must be stopped, because Start throws on a running service.
        /// </summary>
        private void START_SQLSERVICE()
        {
            ServiceController sqlService = new ServiceController("MSSQL$SQLEXPRESS");
            sqlService.Start();
            sqlService.WaitForStatus(ServiceControllerStatus.Running);
            System.Threading.Thread.Sleep(30000);
            System.Data.SqlClient.SqlConnection.ClearAllPools();

        }
        
        
        /// <summary>
        /// Runs on whichever server conexionDao is connected to, which in EjecutarMigracion2008R2
        /// is SQLEXPRESS. True sets the migration password and false the GetConnection2005 one.
        /// UNLOCK clears a lockout, and the CHECK options turn off password policy and expiration
        /// for sa.
        /// </summary>
        private bool UPDATE_PASS_BDSIAG(DataAccess conexionDao, Boolean bExito)
        {

            string sSql;
            sSql = "USE [master] " + System.Environment.NewLine;
            if(bExito)
                sSql +=  "ALTER LOGIN [sa] WITH PASSWORD = N'<PASSWORD_SA_MIGRACION>' UNLOCK, CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF";
            else
                sSql += "ALTER LOGIN [sa] WITH PASSWORD = N'<PASSWORD_SA_2005>' UNLOCK, CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF";
            
            try
            {
                conexionDao.ExecuteQuery(sSql);
            }
            catch (System.Exception ex)
            {
                // ExecuteQuery's message holds the statement with the password. Replacing it
                // leaves only ALTER LOGIN [sa] in the error.
                throw new System.Exception(ex.Message.Replace(sSql, "ALTER LOGIN [sa]"));
            }
            return true;
        }

        private bool BACKUP_DATABASE_2005(DataAccess conexionDao)
        {

            string sSql;
            // Single quotes are doubled for the SQL literal. For example,
            // C:\O'Neil\app\BDSIAG_2005.BAK becomes C:\O''Neil\app\BDSIAG_2005.BAK.
            string rutaBackup = (Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\BDSIAG_2005.BAK").Replace("'", "''");
            // The path is read by the SQL Server service on this machine. SKIP turns off the
            // backup-set expiry checks, and STATS = 10 reports progress every 10 percent.
            sSql = "BACKUP DATABASE [BDSIAG] TO  DISK = N'" + rutaBackup + "' WITH NOFORMAT, NOINIT,  NAME = N'bdsiag-Completa Base de datos Copia de seguridad', SKIP, NOREWIND, NOUNLOAD,  STATS = 10 " ;
            conexionDao.ExecuteQuery(sSql);
            return true;

        }

        /// <summary>
        /// Restores the backup file as a new database, BDSIAG_2005, and moves the logical files
        /// BDSIAG_Data and BDSIAG_Log to BDSIAG_2005.MDF and .LDF in the SQLEXPRESS data folder, so
        /// BDSIAG's own files keep their names.
        /// </summary>
        private bool RESTORE_DATABASE_2005(DataAccess conexionDao)
        {
            string sSql;
            string rutaBackup = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location).Replace("'", "''");
            string rutaData = rutaSQL2005().Replace("'", "''");

            sSql = "USE [master] RESTORE DATABASE BDSIAG_2005 FROM DISK = '" + rutaBackup + @"\BDSIAG_2005.BAK' ";
            sSql = sSql + "With Move 'BDSIAG_Data' TO '" + rutaData + @"\BDSIAG_2005.MDF', ";
            sSql = sSql + "Move 'BDSIAG_Log' TO '" + rutaData + @"\BDSIAG_2005.LDF'";
            conexionDao.ExecuteQuery(sSql);
            return true;
        }

        private bool RESTORE_DATABASE_2008R2(DataAccess conexionDao)
        {

            string rutaData = rutaSQL2008R2().Replace("'", "''");
            string sSql;
            // Attaches the copied files under the name BDSIAG. CREATE DATABASE FOR ATTACH fails if
            // a database with that name already exists or a file is missing.
            sSql = "USE [master] CREATE DATABASE [BDSIAG] ON (FILENAME = N'" + rutaData + @"\BDSIAG.MDF'), ";
            sSql = sSql + "( FILENAME = N'" + rutaData + @"\BDSIAG.LDF')";
            sSql = sSql + " FOR ATTACH";
            conexionDao.ExecuteQuery(sSql);
            return true;
        }

        private bool DROP_DATABASE_2008R2(DataAccess conexionDao)
        {

            string sSql;
            // Deletes BDSIAG's backup history in msdb before the drop. Both parts run as one
            // batch, so a failure in either reaches the caller as a single exception.
            sSql = "EXEC msdb.dbo.sp_delete_database_backuphistory @database_name = N'BDSIAG' ";
            sSql += "USE [master] ";
            sSql += "DROP DATABASE [BDSIAG]";
            conexionDao.ExecuteQuery(sSql);
            return true;

        }


        /// <summary>
        /// Reads SQLPath from the SQLEXPRESS Setup key under HKLM and appends \Data. OpenSubKey
        /// returns null for a missing key, so GetValue then throws NullReferenceException.
        /// </summary>
        private string rutaSQL2005()
        {
            string rutaData = "";

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\SQLEXPRESS\Setup"))
            {
                rutaData = key.GetValue("SQLPath").ToString() + @"\Data";
            }

            return rutaData;
        }


        /// <summary>
        /// Same lookup as rutaSQL2005, but for the SIAG instance. Each call reads the registry
        /// again.
        /// </summary>
        private string rutaSQL2008R2()
        {
            
            String rutaData = "";

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\SIAG\Setup"))
            {
                rutaData = key.GetValue("SQLPath").ToString() + @"\Data";
            }

            return rutaData;
        }
     
        
    }
}
