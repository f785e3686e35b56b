/*
 * Wraps one SqlConnection and at most one SqlTransaction for the tool's SQL Server work. A caller
 * opens a connection with a Begin method, which picks either the SQLEXPRESS instance's BDSIAG
 * database or the SIAG instance's master database. It may then start a transaction and run
 * statements through ExecuteQuery or ExecuteDataReader, and it finishes with CommitTransaction or
 * RollBackTransaction and CloseConn. Both execute methods build their commands through
 * GetNewCommand, so after BeginTransaction every command joins that transaction.
 */
using System;
using System.Text;
using System.Data.SqlClient;

namespace MigracionEncryptedBDSIAG
{
    public class DataAccess
    {
        /// <summary>
        /// Null until a Begin method runs, so CloseConn and BeginTransaction need a Begin call
        /// first. Each Begin call assigns a new connection here.
        /// </summary>
        protected SqlConnection sqlConnection = null;
        /// <summary>
        /// Kept after a commit or rollback. GetNewCommand attaches it to each later command for as
        /// long as it is non-null.
        /// </summary>
        protected SqlTransaction sqlTransaction = null;

        public DataAccess( )
        {
           
        }

        /// <summary>
        /// Se abre la conexión del sqlConnection
        /// </summary>
        public void BeginConection2005()
        {
            sqlConnection = new SqlConnection(GetConnection2005());
            sqlConnection.Open();
        }
        /// <summary>
        /// The same connection with another sa password, such as the one the migration sets.
        /// </summary>
        public void BeginConection2005(string passwordSa)
        {
            // Parses the fixed connection string and replaces only the password, so the server,
            // database and user stay those of GetConnection2005.
            SqlConnectionStringBuilder sConn = new SqlConnectionStringBuilder(GetConnection2005());
            sConn.Password = passwordSa;
            sqlConnection = new SqlConnection(sConn.ConnectionString);
            sqlConnection.Open();
        }
        public void BeginConection2008R2()
        {
            sqlConnection = new SqlConnection(GetConnection2008R2());
            sqlConnection.Open();
        }


        /// <summary>
        /// Se cierra la conexión del sqlConnection
        /// </summary>
        public void CloseConn()
        {
            // A connection that is not open is left alone, so a second call does nothing. Closing
            // an open connection rolls back any transaction still pending on it.
            if (sqlConnection.State == System.Data.ConnectionState.Open)
                sqlConnection.Close();
        }

        /// <summary>
        /// Inicio de Transacción
        /// </summary>
        public void BeginTransaction()
        {
            // SqlConnection allows one local transaction at a time, so calling this again before a
            // commit or rollback throws.
            sqlTransaction = sqlConnection.BeginTransaction();
        }
        /// <summary>
        /// Confirma la Transacción
        /// </summary>
        public void CommitTransaction()
        {
            sqlTransaction.Commit();
        }
        /// <summary>
        /// Deshace la transacción
        /// </summary>
        public void RollBackTransaction()
        {
            // A committed or rolled-back SqlTransaction has a null Connection. This check
            // therefore turns a rollback after a commit, or on a closed connection, into a no-op
            // instead of an exception.
            if (sqlTransaction != null && sqlTransaction.Connection != null && sqlConnection.State == System.Data.ConnectionState.Open)
                sqlTransaction.Rollback();
        }

        /// <summary>
        /// Metodo para ejecucion de todas aquellas sentencias SQL que realicen insert, update, delete.
        /// </summary>
        public bool ExecuteQuery(string sQuery)
        {
            try
            {
                SqlCommand sqlCommand = GetNewCommand(sQuery);
                sqlCommand.CommandType = System.Data.CommandType.Text;
                // CommandTimeout is in seconds, so 18000 allows five hours instead of the
                // 30-second default.
                sqlCommand.CommandTimeout = 18000;

                sqlCommand.ExecuteNonQuery();

                return true;


            }
            catch (SqlException se)
            {
                // Only SqlException is wrapped. The new message starts with the full statement
                // text, which is why callers that embed a password replace it in the message.
                // Other exception types pass through unchanged.
                throw new System.Exception("Error al ejecutar la consulta: " + sQuery + ". " + se.Message);
            }
        }

        /// <summary>
        /// Metodo para ejecucion de todas aquellas sentencias SELECT de consulta.
        /// </summary>
        public bool ExecuteDataReader(string sQuery)
        {
            
            try
            {
                SqlCommand sqlCommand = GetNewCommand(sQuery);
                sqlCommand.CommandType = System.Data.CommandType.Text;
                sqlCommand.CommandTimeout = 18000;
                SqlDataReader rd; 
                Boolean bEncontrado = false;

                // Only the presence of a first row counts; no row is read.
                rd = sqlCommand.ExecuteReader();

                if (rd.HasRows)
                {
                    bEncontrado = true;
                }
                // Closed here, or the connection refuses its next command.
                rd.Close();

                return bEncontrado; 
            }
            catch (SqlException se)
            {
                throw new System.Exception("Error al ejecutar la consulta: " + sQuery + ". " + se.Message);
            }
        }

        private string GetConnection2005()
        {
            System.Text.StringBuilder sConn = new System.Text.StringBuilder();

            // (local)\SQLEXPRESS is a named instance on this machine. Trusted_Connection = False
            // makes the connection log in as sa with the password given here.
            sConn.Append("Server=(local)\\SQLEXPRESS;");
            sConn.Append("DataBase=BDSIAG;");
            sConn.Append("User ID=sa;");
            sConn.Append("Password=<PASSWORD_SA_2005>;");
            sConn.Append("Trusted_Connection = False;");

            return sConn.ToString();
        }

        private string GetConnection2008R2()
        {
            System.Text.StringBuilder sConn = new System.Text.StringBuilder();

            sConn.Append("Server=(local)\\SIAG;");
            // Points at master because EXIST_DATABASE_2008R2 and the attach run on this connection
            // while BDSIAG does not yet exist on SIAG.
            sConn.Append("DataBase=master;");
            sConn.Append("User ID=sa;");
            sConn.Append("Password=<PASSWORD_SA_2008R2>;");
            sConn.Append("Trusted_Connection = False;");

            return sConn.ToString();
        }

        private SqlCommand GetNewCommand(string sqlStatement)
        {
            // SqlClient refuses to run a command on a connection with a pending local transaction
            // unless the command carries that transaction, so the transaction is attached whenever
            // one was begun.
            if (sqlTransaction == null)
            {
                return new SqlCommand(sqlStatement, sqlConnection);
            }
            else
            {
                return new SqlCommand(sqlStatement, sqlConnection, sqlTransaction);
            }
        }

        

    }

   
    
}
