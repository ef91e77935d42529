/*
 * Keeps one SQL connection and one transaction for callers that open, commit or roll back, and
 * release them. InitializeTransaction opens a connection from the given connection string, or from
 * the configured "ConnectionString" entry when none is given, and begins a transaction on it.
 * Callers then work through the public sqlConnection and sqlTransaction fields, end with
 * CommitTranscation or RollBackTranscation, and call Dispose, which releases the transaction
 * before the connection.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;

namespace Brabefen.ContentAnalysis.Data
{
    public class BulkCopyManager : IDisposable
    {
        /// <summary>
        /// Read once when the instance is constructed, and used only when InitializeTransaction
        /// receives a null or empty string.
        /// </summary>
        private readonly string _connectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;

        public SqlConnection sqlConnection;
        public SqlTransaction sqlTransaction;
        private bool _disposed;




        /// <summary>
        /// Method to Initilaize Transaction, create instance of transaction
        /// </summary>
        public void InitializeTransaction(string connectionString)
        {
            // A connection is created only when there is none or it is Closed, so an already open
            // connection is reused even if a different connection string is passed.
            if (sqlConnection == null || (sqlConnection != null && sqlConnection.State == System.Data.ConnectionState.Closed))
            {
                sqlConnection = string.IsNullOrEmpty(connectionString) ? new SqlConnection(_connectionString) : new SqlConnection(connectionString);                
                sqlConnection.Open();
            }
            // After a commit or rollback the transaction's Connection becomes null, so it no
            // longer matches and the next call begins a fresh transaction on the same connection.
            if (sqlTransaction == null || sqlTransaction.Connection != sqlConnection)
            {
                sqlTransaction = sqlConnection.BeginTransaction();
            }
        }

        /// <summary>
        /// Method to Initilaize Transaction, create instance of transaction
        /// </summary>
        public void InitializeTransaction()
        {
            // Passing null selects the configured connection string.
            InitializeTransaction(null);
        }

        /// <summary>
        /// The field is kept, and a disposed connection reports Closed, so a later
        /// InitializeTransaction builds a new connection.
        /// </summary>
        public void CloseConnection()
        {
            if (sqlConnection != null)
            {
                sqlConnection.Dispose();
            }
        }

        /// <summary>
        /// Roll Back Transaction
        /// </summary>
        public void RollBackTranscation()
        {
            if (sqlTransaction != null)
            {
                sqlTransaction.Rollback();                
            }
        }

        /// <summary>
        /// Commit on Transaction
        /// </summary>
        public void CommitTranscation()
        {
            if (sqlTransaction != null)
            {
                sqlTransaction.Commit();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing, and nulling both fields stops the
        /// other methods from acting on released objects.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing) // free other managed objects that implement
                {
                    // IDisposable only
                    if (sqlTransaction != null)
                    {
                        sqlTransaction.Dispose();
                        sqlTransaction = null;
                    }

                    if (sqlConnection != null)
                    {
                        sqlConnection.Dispose();
                        sqlConnection = null;
                    }
                }

                _disposed = true;
            }
        }
    }
}
