/*
 * Wraps an Enterprise Library Database so the data classes can run stored procedures by name,
 * either with positional parameter values or with commands built here that carry table-valued
 * parameters. The constructor resolves the database once through CreateDatabase. Each call method
 * then picks a transactional or a plain execution path from _isTransactionEnabled and
 * _transaction. Methods that return readers hand the open IDataReader to the caller, who owns it
 * and must dispose it. Scalar and non-query methods finish their work before they return.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace Brabefen.Cloud.Scm.Data
{
    public class DBConnection
    {
        /// <summary>
        /// Assigned only in CreateDatabase and used by every call method, so it must be set before
        /// any query runs.
        /// </summary>
        private Database _dbInstance;
        /// <summary>
        /// Used together with _isTransactionEnabled: when that flag is true, each method passes
        /// this transaction to the Enterprise Library overload that takes one.
        /// </summary>
        readonly DbTransaction _transaction;
        readonly bool _isTransactionEnabled;

        /// <summary>
        /// A null or blank connectionString falls back to the default database from configuration;
        /// any other value builds a SqlDatabase directly from the string.
        /// </summary>
        internal DBConnection(string connectionString = null)
        {
            CreateDatabase(connectionString);
        }

        #region "AUTO Calls"

        /// <summary>
        /// Values are bound to the procedure's parameters by position through Enterprise Library
        /// parameter discovery, so their count and order must match the procedure's signature. The
        /// command keeps the default timeout, unlike in GetDataReaderUsingCommand.
        /// </summary>
        internal IDataReader GetDataReader(string storedProcedure, params object[] parameterValues)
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

        /// <summary>
        /// Binds values the same way as GetDataReader, but builds the command first so it can set
        /// CommandTimeout to 0, which ADO.NET treats as no time limit.
        /// </summary>
        internal IDataReader GetDataReaderUsingCommand(string storedProcedure, params object[] parameterValues)
        {
            DbCommand dbCommand = _dbInstance.GetStoredProcCommand(storedProcedure, parameterValues);
            dbCommand.CommandTimeout = 0;
            IDataReader dataReader;
            if (_isTransactionEnabled)
            {
                dataReader = _dbInstance.ExecuteReader(dbCommand, _transaction);
            }
            else
            {
                dataReader = _dbInstance.ExecuteReader(dbCommand);
            }
            return dataReader;
        }

        /// <summary>
        /// Sends tableParameter as a table-valued parameter named tableParaName, so its columns
        /// must fit the procedure's table type. Extra scalar parameters are added by name, so their
        /// order does not matter, but each value goes to SQL Server as a string.
        /// </summary>
        internal IDataReader GetDataReaderUsingDataTable(string storedProcedure, DataTable tableParameter, string tableParaName, List<KeyValuePair<string, string>> parameterCollection = null)
        {
            DbCommand dbCommand = _dbInstance.GetStoredProcCommand(storedProcedure);
            dbCommand.CommandTimeout = 0;
            // Structured makes SqlClient send the DataTable as a table-valued parameter.
            dbCommand.Parameters.Add(new SqlParameter(tableParaName, tableParameter) { SqlDbType = SqlDbType.Structured });
            IDataReader dr;

            if (parameterCollection != null)
            {
                foreach (KeyValuePair<string, string> parameter in parameterCollection)
                {
                    dbCommand.Parameters.Add(new SqlParameter(parameter.Key, parameter.Value));
                }
            }

            if (_isTransactionEnabled)
            {
                dr = _dbInstance.ExecuteReader(dbCommand, _transaction);
            }
            else
            {
                dr = _dbInstance.ExecuteReader(dbCommand);
            }
            dbCommand.Dispose();
            return dr;
        }

        /// <summary>
        /// Returns the first column of the first row the procedure yields, or null when it yields
        /// no rows; callers convert the object themselves.
        /// </summary>
        internal object GetValue(string storedProcedure, params object[] parameterValues)
        {
            object obj;
            if (_isTransactionEnabled)
            {
                obj = _dbInstance.ExecuteScalar(_transaction, storedProcedure, parameterValues);
            }
            else
            {
                obj = _dbInstance.ExecuteScalar(storedProcedure, parameterValues);
            }
            return obj;
        }


        /// <summary>
        /// Runs the procedure through ExecuteScalar exactly like GetValue, so the result is the
        /// first value the insert procedure selects, and callers may ignore it.
        /// </summary>
        internal object InsertRecord(string storedProcedure, params object[] parameterValues)
        {
            object obj;
            if (_isTransactionEnabled)
            {
                obj = _dbInstance.ExecuteScalar(_transaction, storedProcedure, parameterValues);
            }
            else
            {
                obj = _dbInstance.ExecuteScalar(storedProcedure, parameterValues);
            }
            return obj;
        }

        /// <summary>
        /// Each table entry becomes a structured parameter named by its key, and each string entry
        /// becomes a plain parameter. A null collection is skipped, so if both are null the
        /// procedure runs with no parameters. Failures come back as exceptions from
        /// ExecuteNonQuery.
        /// </summary>
        internal void UpsertRecordUsingDataTables(string storedProcedure, List<KeyValuePair<string, DataTable>> tableParameterCollection, List<KeyValuePair<string, string>> parameterCollection = null)
        {
            DbCommand dbCommand = _dbInstance.GetStoredProcCommand(storedProcedure);
            dbCommand.CommandTimeout = 0;
            if (tableParameterCollection != null)
            {
                foreach (KeyValuePair<string, DataTable> parameter in tableParameterCollection)
                {
                    dbCommand.Parameters.Add(new SqlParameter(parameter.Key, parameter.Value) { SqlDbType = SqlDbType.Structured });
                }
            }
            if (parameterCollection != null)
            {
                foreach (KeyValuePair<string, string> parameter in parameterCollection)
                {
                    dbCommand.Parameters.Add(new SqlParameter(parameter.Key, parameter.Value));
                }
            }

            if (_isTransactionEnabled)
            {
                _dbInstance.ExecuteNonQuery(dbCommand, _transaction);
            }
            else
            {
                _dbInstance.ExecuteNonQuery(dbCommand);
            }
            dbCommand.Dispose();
            return;
        }

        /// <summary>
        /// Returns true whenever ExecuteNonQuery returns. The affected row count is discarded, and
        /// a failure arrives as an exception, never as false.
        /// </summary>
        internal bool UpdateRecord(string storedProcedure, params object[] parameterValues)
        {
            if (_isTransactionEnabled)
            {
                _dbInstance.ExecuteNonQuery(_transaction, storedProcedure, parameterValues);
            }
            else
            {
                _dbInstance.ExecuteNonQuery(storedProcedure, parameterValues);
            }
            return true;
        }

        /// <summary>
        /// Follows the same pattern as UpdateRecord: values are bound by position, the result is
        /// true once the call returns, and a failure is an exception.
        /// </summary>
        internal bool DeleteRecord(string storedProcedure, params object[] parameterValues)
        {
            if (_isTransactionEnabled)
            {
                _dbInstance.ExecuteNonQuery(_transaction, storedProcedure, parameterValues);
            }
            else
            {
                _dbInstance.ExecuteNonQuery(storedProcedure, parameterValues);
            }
            return true;
        }

        private void CreateDatabase(string connectionString = null)
        {
            // Registers a provider factory before CreateDatabase() reads configuration. Passing
            // false means a repeat call from a later construction does not throw when a factory is
            // already set.
            DatabaseFactory.SetDatabaseProviderFactory(new DatabaseProviderFactory(), false);
            if (String.IsNullOrWhiteSpace(connectionString))
            {
                _dbInstance = DatabaseFactory.CreateDatabase();
            }
            else
            {
                _dbInstance = new SqlDatabase(connectionString);
            }
        }

        #endregion
    }
}
