/*
 * Runs stored procedures through Enterprise Library's Database, in one of two modes: a single call
 * with a Polly retry policy, or every call inside one explicit transaction that lasts for the
 * object's lifetime. The constructor chosen fixes the mode. The transactional one opens a
 * connection and begins a transaction, and CreateDatabase then skips building the retry policy, so
 * transactional calls are never retried. Each public method picks retried or direct execution,
 * then delegates to a private Execute helper that routes through _transaction when enabled. In
 * transactional mode the caller must call CommitTransaction or RollbackTransaction and then
 * CloseConnection, as FileAnalysisJobData does.
 */
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Utility;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Brabefen.ContentAnalysis.Data
{
    /// <summary>
    /// Database connection wrapper for ADO.Net
    /// </summary>
    public class DBConnection
    {
        #region Private Fields

        /// <summary>
        /// Set by CreateDatabase in both constructors; every Execute helper goes through it.
        /// </summary>
        private Database _dbInstance;
        /// <summary>
        /// _transaction and _connection are set only by the transactional constructor and stay null
        /// otherwise, which is why each use of them sits behind an _isTransactionEnabled check.
        /// </summary>
        private readonly DbTransaction _transaction;
        private readonly DbConnection _connection;
        private readonly bool _isTransactionEnabled;
        /// <summary>
        /// Null for transactional instances, so on those every public method falls through to
        /// direct execution.
        /// </summary>
        private RetryPolicy _retryPolicy;

        /// <summary>
        /// little opinionated, but retry policy is always enabled
        /// </summary>
        private readonly bool _isRetryPolicyEnable = true;

        #endregion Private Fields

        #region Constructor

        /// <summary>
        ///Initializing with database instance 
        /// </summary>
        internal DBConnection(string connectionString = null)
        {
            CreateDatabase(connectionString);
        }

        /// <summary>
        ///Initializing with database instance 
        /// </summary>
        internal DBConnection(bool isTransactionEnabled, string connectionString = null)
        {
            // Must be assigned before CreateDatabase, which reads it to decide whether to build a
            // retry policy; assigning it later would give transactional instances a retry policy.
            _isTransactionEnabled = isTransactionEnabled;
            CreateDatabase(connectionString);

            if (isTransactionEnabled)
            {
                // The connection opened here stays open until CloseConnection, and every call on
                // this instance joins the same transaction.
                _connection = _dbInstance.CreateConnection();
                _connection.Open();
                _transaction = _connection.BeginTransaction();
            }
        }
        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Commit Transaction
        /// </summary>
        internal void CommitTransaction()
        {
            // Does nothing for a non-transactional instance.
            if (_isTransactionEnabled)
            {
                _transaction.Commit();
            }
        }

        /// <summary>
        /// RollBack Transaction
        /// </summary>
        internal void RollbackTransaction()
        {
            if (_isTransactionEnabled)
            {
                _transaction.Rollback();
            }
        }

        /// <summary>
        /// Close the connection of database
        /// </summary>
        internal void CloseConnection()
        {
            // Only a transactional instance owns a connection; the transaction is disposed first,
            // and the connection is closed and disposed only while it is still open.
            if (_isTransactionEnabled && _connection != null)
            {
                _transaction.Dispose();
                if (_connection.State == ConnectionState.Open)
                {
                    _connection.Close();
                    _connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Get Record or Records according to Store Procedure
        /// </summary>
        /// <param name="storedProcedure">Name of Store Procedure</param>
        /// <param name="parameterValues">Stored Procedure Variable Names & Values</param>
        /// <returns>Record or Records</returns>
        internal IDataReader GetDataReader(string storedProcedure, params object[] parameterValues)
        {
            // CreateParamDic is evaluated before Execute on every call, not only when a retry is
            // logged, so the parameters are serialized to JSON each time. The dictionary becomes
            // the Polly context read by the retry logger, and a retry reruns the whole call, so a
            // reader comes only from an attempt that succeeded.
            if (_retryPolicy != null)
            {
                return _retryPolicy.Execute(_ => ExecuteDataReader(storedProcedure, parameterValues), CreateParamDic(storedProcedure, parameterValues));
            }

            // With no policy, as on transactional instances, the call runs once.
            return ExecuteDataReader(storedProcedure, parameterValues);
        }

        /// <summary>
        /// Get Datareader ussing Command object, used for MERGE stored procedure
        /// </summary>
        internal IDataReader GetDataReaderUsingCommand(string storedProcedure, params object[] parameterValues)
        {
            // Builds an explicit command with no timeout instead of using the Database overload;
            // the retry context is the same as in GetDataReader.
            if (_retryPolicy != null)
            {
                return _retryPolicy.Execute(_ => ExecuteDataReaderUsingCommand(storedProcedure, parameterValues), CreateParamDic(storedProcedure, parameterValues));
            }

            return ExecuteDataReaderUsingCommand(storedProcedure, parameterValues);
        }

        /// <summary>
        /// Insert Records into Database
        /// </summary>
        /// <param name="storedProcedure">Name of Store Procedure</param>
        /// <param name="parameterValues">Stored Procedure Variable Names & Values</param>
        internal object InsertRecord(string storedProcedure, params object[] parameterValues)
        {
            // Takes the same scalar path as GetValue; the result is the first column of the first
            // row the procedure returns.
            if (_retryPolicy != null)
            {
                return _retryPolicy.Execute(_ => ExecuteScalar(storedProcedure, parameterValues), CreateParamDic(storedProcedure, parameterValues));
            }

            return ExecuteScalar(storedProcedure, parameterValues);
        }

        /// <summary>
        /// Insert Records into Database using Command object, included for proper TVP handling 
        /// </summary>
        internal object InsertRecordUsingCommand(string storedProcedure, params object[] parameterValues)
        {
            if (_retryPolicy != null)
            {
                return _retryPolicy.Execute(_ => ExecuteScalarUsingCommand(storedProcedure, parameterValues), CreateParamDic(storedProcedure, parameterValues));
            }

            return ExecuteScalarUsingCommand(storedProcedure, parameterValues);
        }

        /// <summary>
        /// Passes each DataTable as a table-valued parameter and each string pair as a plain
        /// parameter, then runs a non-query. Both collections are serialized into the retry
        /// context.
        /// </summary>
        internal void UpsertRecordUsingDataTables(string storedProcedure, List<KeyValuePair<string, DataTable>> tableParameterCollection, List<KeyValuePair<string, string>> parameterCollection = null)
        {
            if (_retryPolicy != null)
            {
                _retryPolicy.Execute(_ => ExecuteUpsertRecordUsingDataTables(storedProcedure, tableParameterCollection, parameterCollection), CreateParamDic(storedProcedure, tableParameterCollection, parameterCollection));
            }
            else
            {
                ExecuteUpsertRecordUsingDataTables(storedProcedure, tableParameterCollection, parameterCollection);
            }
        }

        /// <summary>
        /// Update table and additional parameters
        /// </summary>
        internal void UpsertRecordUsingDataTable(string storedProcedure, DataTable tableParameter, string tableParaName, List<KeyValuePair<string, string>> parameterCollection = null)
        {
            // Wrapping the single table in a list lets this overload share
            // ExecuteUpsertRecordUsingDataTables with the plural one.
            var tableParameterCollection = new List<KeyValuePair<string, DataTable>>
            {
                new KeyValuePair<string, DataTable>(tableParaName, tableParameter)
            };

            if (_retryPolicy != null)
            {
                _retryPolicy.Execute(_ => ExecuteUpsertRecordUsingDataTables(storedProcedure, tableParameterCollection, parameterCollection), CreateParamDic(storedProcedure, tableParameterCollection, parameterCollection));
            }
            else
            {
                ExecuteUpsertRecordUsingDataTables(storedProcedure, tableParameterCollection, parameterCollection);
            }
        }

        /// <summary>
        /// Update Table based on stored procedure
        /// </summary>
        /// <param name="storedProcedure">Name of Store Procedure</param>
        /// <param name="parameterValues">Stored Procedure Variable Names & Values</param>
        /// <returns>Number of records Updated</returns>
        internal int UpdateRecord(string storedProcedure, params object[] parameterValues)
        {
            // Returns the row count from ExecuteNonQuery, unlike the command-based variants, which
            // return true.
            if (_retryPolicy != null)
            {
                return _retryPolicy.Execute(_ => ExecuteNonQuery(storedProcedure, parameterValues), CreateParamDic(storedProcedure, parameterValues));
            }

            return ExecuteNonQuery(storedProcedure, parameterValues);
        }

        /// <summary>
        ///  Update Records into Database using Command object, included for proper TVP handling
        /// </summary>
        internal bool UpdateRecordUsingCommand(string storedProcedure, params object[] parameterValues)
        {
            // The row count is discarded; true comes back whenever the call does not throw.
            if (_retryPolicy != null)
            {
                return _retryPolicy.Execute(_ => ExecuteNonQueryUsingCommand(storedProcedure, parameterValues), CreateParamDic(storedProcedure, parameterValues));
            }

            return ExecuteNonQueryUsingCommand(storedProcedure, parameterValues);
        }

        /// <summary>
        /// Delete Records in Database  based on stored procedure
        /// </summary>
        /// <param name="storedProcedure">Name of Store Procedure</param>
        /// <param name="parameterValues">Stored Procedure Variable Names & Values</param>
        /// <returns>Always true</returns>
        internal bool DeleteRecord(string storedProcedure, params object[] parameterValues)
        {
            // The row count is ignored, so the true result says nothing about whether any row was
            // deleted.
            if (_retryPolicy != null)
            {
                _retryPolicy.Execute(_ => ExecuteNonQuery(storedProcedure, parameterValues), CreateParamDic(storedProcedure, parameterValues));
            }
            else
            {
                ExecuteNonQuery(storedProcedure, parameterValues);
            }
            return true;
        }

        /// <summary>
        /// Delete Records into Database using Command object, included for proper TVP handling
        /// </summary>
        internal void DeleteRecordUsingCommand(string storedProcedure, params object[] parameterValues)
        {
            if (_retryPolicy != null)
            {
                _retryPolicy.Execute(_ => ExecuteNonQueryUsingCommand(storedProcedure, parameterValues), CreateParamDic(storedProcedure, parameterValues));
            }
            else
            {
                ExecuteNonQueryUsingCommand(storedProcedure, parameterValues);
            }
        }

        /// <summary>
        /// Get value based on stored procedure
        /// </summary>
        /// <param name="storedProcedure">Name of Store Procedure</param>
        /// <param name="parameterValues">Stored Procedure Variable Names & Values</param>
        internal object GetValue(string storedProcedure, params object[] parameterValues)
        {
            if (_retryPolicy != null)
            {
                // Identical to InsertRecord.
                return _retryPolicy.Execute(_ => ExecuteScalar(storedProcedure, parameterValues), CreateParamDic(storedProcedure, parameterValues));
            }

            return ExecuteScalar(storedProcedure, parameterValues);
        }

        /// <summary>
        /// Get  a value using Command object, included for proper TVP handling 
        /// </summary>
        internal object GetValueUsingCommand(string storedProcedure, params object[] parameterValues)
        {
            if (_retryPolicy != null)
            {
                return _retryPolicy.Execute(_ => ExecuteScalarUsingCommand(storedProcedure, parameterValues), CreateParamDic(storedProcedure, parameterValues));
            }

            return ExecuteScalarUsingCommand(storedProcedure, parameterValues);
        }

        /// <summary>
        /// Get record using datatable 
        /// </summary>
        /// <param name="storedProcedure">Name of Store Procedure</param>
        /// <param name="tableParameter">TableParameter</param>
        /// <param name="tableParaName">TableParameter Name</param>
        /// <param name="parameterCollection">Parameter Collection</param>
        /// <returns>Record or Records</returns>
        internal IDataReader GetDataReaderUsingDataTable(string storedProcedure, DataTable tableParameter, string tableParaName, List<KeyValuePair<string, string>> parameterCollection = null)
        {
            // The DataTable, its parameter name and the extra parameters are all serialized into
            // the retry context, so a large table means a large JSON string on every call.
            if (_retryPolicy != null)
            {
                return _retryPolicy.Execute(_ => ExecuteDataReaderUsingDataTable(storedProcedure, tableParameter, tableParaName, parameterCollection), CreateParamDic(storedProcedure, tableParameter, tableParaName, parameterCollection));
            }

            return ExecuteDataReaderUsingDataTable(storedProcedure, tableParameter, tableParaName, parameterCollection);
        }

        /// <summary>
        /// Same path as UpdateRecordUsingCommand: a command-based non-query with no timeout,
        /// returning true when no exception is thrown.
        /// </summary>
        internal bool TableOperationUsingCommand(string storedProcedure, params object[] parameterValues)
        {
            if (_retryPolicy != null)
            {
                return _retryPolicy.Execute(_ => ExecuteNonQueryUsingCommand(storedProcedure, parameterValues), CreateParamDic(storedProcedure, parameterValues));
            }

            return ExecuteNonQueryUsingCommand(storedProcedure, parameterValues);
        }

        #endregion Public Methods

        #region Private Method

        /// <summary>
        /// Create database instance
        /// </summary>
        private void CreateDatabase(string connectionString = null)
        {
            // Passing false keeps an already-set factory instead of raising an error, so many
            // DBConnection instances can be constructed one after another.
            DatabaseFactory.SetDatabaseProviderFactory(new DatabaseProviderFactory(), false);
            // A null, empty or whitespace string falls back to the default database from
            // configuration; any other value is used as a SQL Server connection string.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                _dbInstance = DatabaseFactory.CreateDatabase();
            }
            else
            {
                _dbInstance = new SqlDatabase(connectionString);
            }

            // _isRetryPolicyEnable is always true, so only the transaction flag decides, and
            // transactional instances get no policy.
            if (_isRetryPolicyEnable && !_isTransactionEnabled)
            {
                _retryPolicy = GetRetryPolicy();
            }
        }

        /// <summary>
        /// Create Param Dictionary
        /// </summary>
        private IDictionary<string, object> CreateParamDic(string storedProcedure, params object[] parameters)
        {
            // These keys must match the ones read in the onRetry callback of GetRetryPolicy.
            // Example: CreateParamDic("proc_X", 5, "t") gives Parameters = [5,"t"], and a call
            // with no values gives [].
            return new Dictionary<string, object>
            {
                {"StoredProcedure", storedProcedure},
                {"Parameters", JsonConvert.SerializeObject(parameters)}
            };
        }

        private RetryPolicy GetRetryPolicy()
        {
            var retryAttempts = 0;

            // If the SqlRetryAttempts value does not parse as an int, 5 retries are used.
            if (!int.TryParse(SettingHelper.GetSettingValue("SqlRetryAttempts"), out retryAttempts))
            {
                retryAttempts = 5;
            }

            // Retries only a SqlException with Number 1205 or -2, or with Class 20 and above; any
            // other exception propagates at once. Retry n waits 2^n seconds, so with 5 retries the
            // waits are 2, 4, 8, 16 and 32 seconds (62 in total) before the last failure is
            // rethrown.
            return Policy.Handle<SqlException>(ex => ex.Number == 1205 || ex.Number == -2 || ex.Class >= 20)
                    .WaitAndRetry(retryAttempts, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)),
                        (exception, timeSpan, retryAttempt, context) =>
                        {
                            // Each retry is logged as an error with the attempt number, the wait
                            // in milliseconds, and the procedure and parameters from the context.
                            Logger.Instance.Error(new Exception($"Retry Attempt : {retryAttempt}, Time Span : {timeSpan.TotalMilliseconds}, Stored Procedure : {context["StoredProcedure"]}, Parameters : {context["Parameters"]}", exception));
                        });
        }

        /// <summary>
        /// Uses the Database overloads that take the procedure name and values directly, so the
        /// default command timeout applies, not the unlimited one the command-based paths set.
        /// </summary>
        private IDataReader ExecuteDataReader(string storedProcedure, params object[] parameterValues)
        {
            IDataReader dataReader;

            if (_isTransactionEnabled)
            {
                dataReader = _dbInstance.ExecuteReader(_transaction, storedProcedure, parameterValues);
            }
            else
            {
                dataReader = _dbInstance.ExecuteReader(storedProcedure, parameterValues);
            }

            return dataReader;
        }

        private IDataReader ExecuteDataReaderUsingCommand(string storedProcedure, params object[] parameterValues)
        {
            // The using disposes the command as the method returns, while the reader it produced
            // is handed to the caller to close.
            using (DbCommand cmd = _dbInstance.GetStoredProcCommand(storedProcedure, parameterValues))
            {
                // A CommandTimeout of 0 removes the time limit for command-based calls.
                cmd.CommandTimeout = 0;

                return ExecuteReaderUsingCommand(cmd);
            }
        }

        /// <summary>
        /// Builds the command without parameter values, then adds the table-valued parameter
        /// followed by the string parameters, each by name.
        /// </summary>
        private IDataReader ExecuteDataReaderUsingDataTable(string storedProcedure, DataTable tableParameter, string tableParaName, List<KeyValuePair<string, string>> parameterCollection = null)
        {
            using (DbCommand cmd = _dbInstance.GetStoredProcCommand(storedProcedure))
            {
                cmd.CommandTimeout = 0;

                //Add Datatable as parameter in stored procedure
                cmd.Parameters.Add(new SqlParameter(tableParaName, tableParameter) { SqlDbType = System.Data.SqlDbType.Structured });

                //Parameter collection
                if (parameterCollection != null)
                {
                    foreach (var parameter in parameterCollection)
                    {
                        cmd.Parameters.Add(new SqlParameter(parameter.Key, parameter.Value));
                    }
                }
                return ExecuteReaderUsingCommand(cmd);
            }
        }

        /// <summary>
        /// Shared by both command-based reader paths, so the choice of transaction or no
        /// transaction is made in one place.
        /// </summary>
        private IDataReader ExecuteReaderUsingCommand(DbCommand cmd)
        {
            IDataReader dataReader;

            if (_isTransactionEnabled)
            {
                dataReader = _dbInstance.ExecuteReader(cmd, _transaction);
            }
            else
            {
                dataReader = _dbInstance.ExecuteReader(cmd);
            }

            return dataReader;
        }

        /// <summary>
        /// A null collection is skipped, so a call with no tables and no extra parameters runs the
        /// procedure without any parameters.
        /// </summary>
        private void ExecuteUpsertRecordUsingDataTables(string storedProcedure, List<KeyValuePair<string, DataTable>> tableParameterCollection, List<KeyValuePair<string, string>> parameterCollection = null)
        {
            using (DbCommand cmd = _dbInstance.GetStoredProcCommand(storedProcedure))
            {
                cmd.CommandTimeout = 0;

                //Add Datatable as parameter in stored procedure
                if (tableParameterCollection != null)
                {
                    foreach (var tableParameter in tableParameterCollection)
                    {
                        // SqlDbType.Structured makes ADO.NET send the DataTable as a table-valued
                        // parameter.
                        cmd.Parameters.Add(new SqlParameter(tableParameter.Key, tableParameter.Value) { SqlDbType = System.Data.SqlDbType.Structured });
                    }
                }

                //Parameter collection
                if (parameterCollection != null)
                {
                    foreach (var parameter in parameterCollection)
                    {
                        // The values are strings, so each extra parameter reaches the server as a
                        // string and the procedure has to convert it.
                        cmd.Parameters.Add(new SqlParameter(parameter.Key, parameter.Value));
                    }
                }

                ExecuteNonQueryUsingCommand(cmd);
            }
        }

        /// <summary>
        /// Returns the affected-row count reported by the server.
        /// </summary>
        private int ExecuteNonQuery(string storedProcedure, params object[] parameterValues)
        {
            if (_isTransactionEnabled)
            {
                return _dbInstance.ExecuteNonQuery(_transaction, storedProcedure, parameterValues);
            }

            return _dbInstance.ExecuteNonQuery(storedProcedure, parameterValues);
        }

        private bool ExecuteNonQueryUsingCommand(string storedProcedure, params object[] parameterValues)
        {
            using (DbCommand cmd = _dbInstance.GetStoredProcCommand(storedProcedure, parameterValues))
            {
                cmd.CommandTimeout = 0;
                // The DbCommand overload below drops the row count, which is why this method
                // returns a constant true.
                ExecuteNonQueryUsingCommand(cmd);
                return true;
            }
        }

        private void ExecuteNonQueryUsingCommand(DbCommand cmd)
        {
            if (_isTransactionEnabled)
            {
                _dbInstance.ExecuteNonQuery(cmd, _transaction);
            }
            else
            {
                _dbInstance.ExecuteNonQuery(cmd);
            }
        }

        private object ExecuteScalar(string storedProcedure, params object[] parameterValues)
        {
            if (_isTransactionEnabled)
            {
                return _dbInstance.ExecuteScalar(_transaction, storedProcedure, parameterValues);
            }
            return _dbInstance.ExecuteScalar(storedProcedure, parameterValues);
        }

        private object ExecuteScalarUsingCommand(string storedProcedure, params object[] parameterValues)
        {
            using (DbCommand cmd = _dbInstance.GetStoredProcCommand(storedProcedure, parameterValues))
            {
                cmd.CommandTimeout = 0;
                // Returns from inside the using, so the command is disposed after the scalar has
                // been read.
                if (_isTransactionEnabled)
                {
                    return _dbInstance.ExecuteScalar(cmd, _transaction);
                }

                return _dbInstance.ExecuteScalar(cmd);
            }
        }

        #endregion Private Method
    }
}
