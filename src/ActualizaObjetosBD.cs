/*
 * Runs follow-up changes against BDSIAG on the SIAG instance. One method raises BDSIAG's
 * compatibility level. The other applies the SQL statements listed in ActualizaUnidadesBD.xml.
 * EjecutaActualizacionObjetosBD opens one connection and one transaction, opens the BDSIAG
 * symmetric key through OPEN_KEY, and runs the statements in document order. It then closes the
 * key through CLOSE_KEY and commits, or rolls back if a statement failed. Each statement's text
 * and any error are appended to log.txt beside the executable.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;

namespace MigracionEncryptedBDSIAG
{
    public class ActualizaObjetosBD
    {

        public ActualizaObjetosBD()
        {

        }

        public void CambiarNivelCompatibilidad2008()

        {

            DataAccess da = new DataAccess();

            da.BeginConection2008R2();
            try
            {
                // BDSIAG is named here because BeginConection2008R2 connects to master, not to
                // BDSIAG.
                da.ExecuteQuery("ALTER DATABASE BDSIAG SET COMPATIBILITY_LEVEL = 100");
            }
            finally
            {
                da.CloseConn();
            }
            da = null;
        }



        public void EjecutaActualizacionObjetosBD()
        {

            DataAccess da = null;
            Boolean errores = false;
            StreamWriter escribeEnArchivo = null;
            try
            {

                Console.WriteLine("Actualización de Objetos de BD");
                
                // Opens log.txt in append mode, so output from earlier runs, including the
                // migration step that writes the same file, is kept.
                escribeEnArchivo = new StreamWriter(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\log.txt", true, System.Text.Encoding.UTF8);
                escribeEnArchivo.WriteLine("Log de salida de actualización de objetos de BD [" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "] \n\n");
               
                XmlDocument doc = new XmlDocument();

                string myXMLfile = "";
                string archivoXML = "";
                archivoXML = "ActualizaUnidadesBD.xml";
                // The folder two levels above the executable is tried first, then the executable's
                // own folder. If neither has the file, Load throws and the outer catch reports it.
                myXMLfile = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\..\..\" + archivoXML;

                if(!File.Exists(myXMLfile))
                    myXMLfile = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\" + archivoXML;

                doc.Load(myXMLfile);
                XmlNodeList listaTagsScript = doc.GetElementsByTagName("Script");
                // Only Sentencia elements under the first Script element are run. With no Script
                // element, listaTagsScript[0] is null and the cast throws, which the outer catch
                // reports.
                XmlNodeList listaSentenciasScript = ((XmlElement)listaTagsScript[0]).GetElementsByTagName("Sentencia");

                Console.WriteLine("Iniciando Proceso de Actualización de BD ...  ");
                da = new DataAccess();
                da.BeginConection2008R2();
                // The key commands and every statement share this transaction, so a rollback
                // undoes all statements that already ran.
                da.BeginTransaction();
                Console.WriteLine("Abriendo Llaves ...  ");
                // The USE [BDSIAG] inside the key statement moves the session out of master. The
                // XML statements then run in BDSIAG unless they switch databases themselves, and
                // the open key stays available to them for the rest of the session.
                OPEN_KEY(da);
                
                Console.WriteLine("Ejecutando Sentencias ...  ");
                foreach (XmlElement sentencia in listaSentenciasScript)
                {
                    try
                    {
                        // The text is logged before it runs, so the failing statement is the last
                        // text in the log ahead of its error message.
                        escribeEnArchivo.WriteLine(sentencia.InnerText);
                        da.ExecuteQuery(sentencia.InnerText);

                    }
                    catch (System.Exception ee)
                    {
                        escribeEnArchivo.WriteLine(ee.Message + System.Environment.NewLine);
                        escribeEnArchivo.WriteLine(" ... " + System.Environment.NewLine);
                        Console.WriteLine(ee.Message + System.Environment.NewLine);

                        // Execution stops at the first failure, later statements never run, and
                        // the batch is rolled back below.
                        errores = true;
                        break;
                    }
                }

                // The log is closed before the commit or rollback, so their outcome shows only on
                // the console. The second Close in finally has no effect.
                escribeEnArchivo.Close();
                Console.WriteLine("Fin de Sentencias ...  ");
                Console.WriteLine("Cerrando Llaves ...  ");
                CLOSE_KEY(da);

                if (errores)
                {
                    Console.WriteLine("Proceso de Actualización de Objetos de BD Terminado con Incidencias... Verificar log  ");
                    Console.WriteLine("Haciendo RollBack...");
                    da.RollBackTransaction();
                    Console.WriteLine("Presione una tecla para terminar...  ");
                }
                else
                {
                    da.CommitTransaction();
                    Console.WriteLine("Ejecutando commit de las sentencias");
                    Console.WriteLine("Finalización de Actualización de Objetos de BD Terminado Exitosamente...  ");
                    Console.WriteLine("-- ------------------------------------------------------------");
                    Console.WriteLine("-- El proceso ha Finalizado...");
                    Console.WriteLine("-- ------------------------------------------------------------");
                    Console.WriteLine("Presione cualquier tecla para terminar...");
                }
                da.CloseConn();

            }
            catch (System.Exception ex)
            {
                // When errores is set, the rollback already ran in the try block, and
                // RollBackTransaction skips a transaction that has already finished.
                if (da != null)
                    if(!errores)
                        da.RollBackTransaction();

                System.Console.WriteLine("Error en la ejecución de la Actualización de Objetos: " + ex.Message);
                System.Console.WriteLine("Presione una tecla para terminar...  ");

            }
            finally
            {
                if (da != null)
                    da.CloseConn();

                if (escribeEnArchivo != null)
                    escribeEnArchivo.Close();

                // Waits for Enter before returning, on success and on failure alike.
                System.Console.ReadLine();
            }



        }

        /// <summary>
        /// Opens BDSIAG_SKEY, decrypting it with BDSIAG_ASKEY and the password in
        /// Utils.gsPasswordEncriptacion. It returns true, or throws.
        /// </summary>
        private bool OPEN_KEY(DataAccess conexionDao)
        {

            string sSql;
            sSql = "use [BDSIAG] OPEN SYMMETRIC KEY BDSIAG_SKEY DECRYPTION BY ASYMMETRIC KEY BDSIAG_ASKEY WITH PASSWORD = '" + Utils.gsPasswordEncriptacion + "'";                            
            try
            {
                conexionDao.ExecuteQuery(sSql);
            }
            catch (System.Exception ex)
            {
                // The message from ExecuteQuery holds the whole statement, password included.
                // Replacing that text leaves only the key name in the exception.
                throw new System.Exception(ex.Message.Replace(sSql, "OPEN SYMMETRIC KEY BDSIAG_SKEY"));
            }
            return true;
        }

        private bool CLOSE_KEY(DataAccess conexionDao)
        {
            string sSql;
            sSql = "USE [BDSIAG] CLOSE SYMMETRIC KEY BDSIAG_SKEY";
            // A failure here propagates with the statement text from ExecuteQuery and is reported
            // by the outer catch of EjecutaActualizacionObjetosBD.
            conexionDao.ExecuteQuery(sSql);
            return true;
        }
    }
}
