/*
 * Stages an import as one header record plus its files through a DBConnection kept in a field,
 * then commits or rolls it back; it also reads staged data back, clears it and tests a connection
 * string. Call order matters: ImportSource must run first to create the shared connection from the
 * given connection string, ImportTempFiles then adds files through that same connection, and
 * CommitTransaction or RollbackTransaction ends the work and closes it. The read and delete
 * methods each open their own default DBConnection and do not touch the field. Both insert methods
 * report failure by returning 0 rather than throwing.
 */
namespace Brabefen.ContentAnalysis.Data.SupportService
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using Common.Entities;
    using Utility;

    /// <summary>
    /// To carry out operations for TmpImport.
    /// </summary>
    public class TmpImportData
    {
        /// <summary>
        /// Shared by ImportSource, ImportTempFiles, CommitTransaction and RollbackTransaction; it
        /// stays null until the first ImportSource call on this instance.
        /// </summary>
        private DBConnection _connection;
        /// <summary>
        /// Never assigned, so it holds the int default 0, the value returned when an insert fails
        /// or cannot run.
        /// </summary>
        private readonly int _failedTransaction;

        /// <summary>
        /// Imports the source.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="tmpImportInfo">The tmp import info.</param>
        /// <returns></returns>
        public int ImportSource(string connectionString, TmpImportInfo tmpImportInfo)
        {
            // Built only once per instance; a second ImportSource reuses the existing connection
            // and ignores the new connection string.
            if (_connection == null)
            {
                _connection = new DBConnection(true, connectionString);
            }
            try
            {
                //It will insert record in table
                return _connection.InsertRecord("proc_SS_InsertTmpImport", tmpImportInfo.SourceName, tmpImportInfo.UploadType).ConvertToInt32();
            }
            catch (Exception exp)
            {
                // Logged and swallowed; execution falls through to return 0.
                Logger.Instance.Error(exp);
            }

            return _failedTransaction;
        }

        /// <summary>
        /// Imports the temp files.
        /// </summary>
        /// <param name="tmpImportFileInfo">The tmp import file info.</param>
        /// <returns></returns>
        public int ImportTempFiles(TmpImportFileInfo tmpImportFileInfo)
        {
            // Without an earlier ImportSource there is no connection to add files to, so the call
            // does nothing and returns 0.
            if (_connection == null)
            {
                return _failedTransaction;
            }
            try
            {
                // Goes through the same DBConnection as the header insert; the caller supplies
                // ImportID, and nothing here checks it against the id ImportSource returned.
                return _connection.InsertRecordUsingCommand("proc_SS_InsertTmpImportFiles", tmpImportFileInfo.ImportID, tmpImportFileInfo.FileName, tmpImportFileInfo.Stream).ConvertToInt32();
            }
            catch (Exception exp)
            {
                Logger.Instance.Error(exp);
            }

            return _failedTransaction;
        }

        /// <summary>
        /// Commits the transaction.
        /// </summary>
        public void CommitTransaction()
        {
            // Needs an earlier ImportSource, since _connection is used without a null check; the
            // field stays set after closing, so later calls on this instance reuse the same
            // object.
            _connection.CommitTransaction();
            _connection.CloseConnection();
        }

        /// <summary>
        /// Rollbacks the transaction.
        /// </summary>
        public void RollbackTransaction()
        {
            // Same precondition as CommitTransaction; the connection is closed after the rollback
            // as well.
            _connection.RollbackTransaction();
            _connection.CloseConnection();
        }

        /// <summary>
        /// Tests the connection.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="isSuccess">if set to <c>true</c> [is success].</param>
        /// <returns></returns>
        public string TestConnection(string connectionString, out bool isSuccess)
        {
            SqlConnection connection = null; 
            string resultMessage = string.Empty;
            try
            {
                // Creates the SQL server connection
                connection = new SqlConnection(connectionString);
                
                // Opens the SQL server connection
                connection.Open();
                // The state is checked after Open, so the out flag and message reflect the
                // connection's actual state.
                if (connection.State == ConnectionState.Open)
                {
                    resultMessage = "Successfully connected to '{0}' database!";
                    isSuccess = true;
                }
                else
                {
                    resultMessage = "{0} Database connection is not opened.";
                    isSuccess = false;
                }
            }
            catch (SqlException exp)
            {
                // Only SqlException is caught here; other exception types propagate out of the
                // method. On every path that returns, isSuccess has been assigned.
                resultMessage = string.Format("Connection failed. Error: {0}.", exp.Message);
                isSuccess = false;
            }
            finally
            {
                // Runs on success and failure alike, closing the connection if open and then
                // disposing it, so the probe leaves no connection behind.
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                    connection.Dispose();
                }
            }
            return resultMessage;
        }

        /// <summary>
        /// Gets the imports files information.
        /// </summary>
        /// <param name="tmpImportInfo">The tmp import info.</param>
        /// <param name="fileId">The file id.</param>
        /// <param name="numberOfFileToProccess">The number of file to proccess.</param>
        /// <returns></returns>
        public List<TmpImportFileInfo> GetImportsFilesInfo(TmpImportInfo tmpImportInfo, int fileId, int numberOfFileToProccess)
        {
            DBConnection conn = new DBConnection();
            IDataReader dataReader = null;
            List<TmpImportFileInfo> fileslist = new List<TmpImportFileInfo>();
            try
            {
                // The import id, fileId and numberOfFileToProccess are passed to the procedure in
                // that order; each result row gives one file's id, name and raw bytes.
                dataReader = conn.GetDataReader("proc_SS_GetImportFilesInfo", tmpImportInfo.ImportID, fileId, numberOfFileToProccess);
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        TmpImportFileInfo file = new TmpImportFileInfo();
                        file.FileID = dataReader["FileID"].ConvertToInt32();
                        file.FileName = dataReader["FileName"].ConvertToString();
                        file.Stream = dataReader["Stream"].ConvertToByteArray();
                        fileslist.Add(file);
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error(exp);
                // Rethrown after logging, unlike GetImportInfo and ClearTmpImports, which swallow
                // errors.
                throw;
            }
            finally
            {
                // Closed in finally so the reader is released whether the loop finished or threw.
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return fileslist;
        }

        /// <summary>
        /// Gets the import information.
        /// </summary>
        /// <param name="tmpImportInfo">The tmp import info.</param>
        /// <returns></returns>
        public TmpImportInfo GetImportInfo(TmpImportInfo tmpImportInfo)
        {
            DBConnection conn = new DBConnection();
            IDataReader dataReader = null;
            try
            {
                dataReader = conn.GetDataReader("proc_SS_GetImportInfo", tmpImportInfo.ImportID);
                // Only the first row is read; the passed object is filled in place and returned,
                // so with no row or on an error the caller gets it back holding the values it
                // already had.
                if (dataReader != null && dataReader.Read())
                {
                    tmpImportInfo.SourceName = dataReader["SourceName"].ConvertToString();
                    tmpImportInfo.UploadType = dataReader["UploadType"].ConvertToInt32();
                    tmpImportInfo.TotalFileCount = dataReader["TotalFiles"].ConvertToInt32();
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error(exp);
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return tmpImportInfo;
        }

        /// <summary>
        /// Clears the temporary imports.
        /// </summary>
        /// <param name="tmpImportInfo">The tmp import info.</param>
        public void ClearTmpImports(TmpImportInfo tmpImportInfo)
        {
            DBConnection conn = new DBConnection();
            try
            {
                // Errors are logged and swallowed, so the caller is not told if the staged data
                // remains.
                conn.DeleteRecord("proc_SS_DeleteTmpImportData", tmpImportInfo.ImportID);
            }
            catch (Exception exp)
            {
                Logger.Instance.Error(exp);
            }
        }
    }
}
