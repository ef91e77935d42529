/*
 * Runs the T-SQL BACKUP, RESTORE or RESTORE VERIFYONLY statement that makes SQL Server read from
 * or write to the parent operation's virtual devices. PerformQuery builds the statement from the
 * operation config and executes it on a new connection with no timeout. It records the statement's
 * return value and every informational message in Output. The device names in the statement come
 * from VDIVirtualDeviceSetWrapper.BuildVirtualDeviceName, so they match the devices the transfer
 * side opens with the same GUID and database name. On an error-level failure the shared virtual
 * device set is aborted.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using Melretro.Dorvetro.Service.Backup.Helpers;
using Melretro.Dorvetro.Service.Backup.Database.ADO;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.VDI
{
    /// <summary>
    /// Performs a backup or restore operation by executing
    /// T-SQL backup or restore commands on SQL Server.
    /// </summary>
    internal sealed class OperationQuery
    {
        /// <summary>
        /// Owner of this query; it supplies the config and the virtual device set that is aborted
        /// when the statement fails.
        /// </summary>
        private readonly DatabaseOperation parentOperation;
        private readonly InternalDatabaseOperationConfig operationConfig;
        /// <summary>
        /// Only PerformQuery sets this. It holds the statement's return value on success, -1 after
        /// an error-level exception and 0 after a lower-severity one, and it stays 0 until
        /// PerformQuery runs.
        /// </summary>
        private int queryReturnCode;
        /// <summary>
        /// Collects server informational messages and any exception message in arrival order, with
        /// no separator between them.
        /// </summary>
        private readonly StringBuilder outputBuilder;

        /// <summary>
        /// </summary>
        internal int QueryReturnCode
        {
            get { return queryReturnCode; }
        }
    
        /// <summary>
        /// </summary>
        internal string Output
        {
            get { return outputBuilder.ToString(); }
        }

        /// <summary>
        /// </summary>
        internal OperationQuery(DatabaseOperation parentOperation)
        {
            this.parentOperation = parentOperation;
            this.operationConfig = parentOperation.OperationConfig;
            outputBuilder = new StringBuilder();
        }

        /// <summary>
        /// </summary>
        internal void PerformQuery()
        {
            try
            {
                using (SqlConnection sqlConnection = ConnectionManager.OpenDBConnection(parentOperation.OperationConfig.CompleteServerInstanceName))
                {
                    // Subscribed before the command runs so that messages raised while the
                    // statement executes are captured in Output.
                    sqlConnection.InfoMessage += OperationOutput;
                    using (SqlCommand sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.CommandType = CommandType.Text;
                        sqlCommand.CommandText = BuildOperationSqlCommandString();
                        // Zero disables the command timeout, so the call waits for as long as the
                        // whole data transfer takes.
                        sqlCommand.CommandTimeout = 0;

                        // A ReturnValue parameter captures the batch's return status, which is
                        // read only after ExecuteNonQuery returns.
                        SqlParameter returnValue = new SqlParameter();
                        returnValue.Direction = ParameterDirection.ReturnValue;
                        sqlCommand.Parameters.Add(returnValue);

                        sqlCommand.ExecuteNonQuery();
                        queryReturnCode = (int)returnValue.Value;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(e);
                outputBuilder.Append(e.Message);

                // Severity 11 and above counts as an error. Lower classes are informational, so
                // the operation is still treated as successful.
                if (IsSqlExceptionAnError(e as SqlException))
                {
                    queryReturnCode = -1;
                    if(parentOperation.VirtualDeviceSet != null)
                    {
                        // Signals abort on the shared device set so the transfer side stops
                        // waiting for device commands after the statement has failed.
                        parentOperation.VirtualDeviceSet.Abort();
                    }
                }
                else
                {
                    // A low-severity exception counts as success; its message is still kept in
                    // Output.
                    queryReturnCode = 0;
                }
            }
        }

        /// <summary>
        /// </summary>
        private string BuildOperationSqlCommandString()
        {
            // For a full backup of Sales over two devices this yields BACKUP DATABASE [Sales] TO
            // VIRTUAL_DEVICE='<set name>', VIRTUAL_DEVICE='<set name>.1' WITH BLOCKSIZE=…,
            // MAXTRANSFERSIZE=…, SKIP, NOFORMAT, INIT. A verify yields RESTORE VERIFYONLY FROM
            // followed by the device list.
            StringBuilder commandBuilder = new StringBuilder();

            if (operationConfig.OperationType == OperationType.DatabaseBackup)
            {
                commandBuilder.Append("BACKUP ");
            }
            else
            {
                commandBuilder.Append("RESTORE ");
            }

            if (operationConfig.OperationType == OperationType.DatabaseVerify)
            {
                commandBuilder.Append("VERIFYONLY FROM ");
            }
            else
            {
                commandBuilder.Append("DATABASE ");
                commandBuilder.Append("[");
                // Doubling the closing bracket keeps a name such as a]b inside the bracketed
                // identifier, as [a]]b].
                commandBuilder.Append(operationConfig.DatabaseName.Replace("]", "]]"));
                commandBuilder.Append("]");
                if (operationConfig.OperationType == OperationType.DatabaseBackup)
                {
                    commandBuilder.Append(" TO ");
                }
                else
                {
                    commandBuilder.Append(" FROM ");
                }
            }

            // Emits one VIRTUAL_DEVICE clause per device index, from 0 to
            // NumberOfVirtualDevices-1, separated by commas. With zero devices no device list is
            // written.
            for (int virtualDeviceIndex = 0; virtualDeviceIndex < operationConfig.NumberOfVirtualDevices; ++virtualDeviceIndex)
            {
                if (virtualDeviceIndex != 0)
                {
                    commandBuilder.Append(", ");
                }
                commandBuilder.Append("VIRTUAL_DEVICE='");
                commandBuilder.Append(InternalBackupServiceHelper.EscapeQuotes(
                            VDIVirtualDeviceSetWrapper.BuildVirtualDeviceName(operationConfig.OperationGuid, operationConfig.DatabaseName, virtualDeviceIndex))); 
                commandBuilder.Append("'");
            }

            commandBuilder.Append(" WITH ");
            commandBuilder.Append("BLOCKSIZE="); 
            commandBuilder.Append(operationConfig.VdiTransferBlockSize);
            commandBuilder.Append(", MAXTRANSFERSIZE="); 
            commandBuilder.Append(operationConfig.VdiMaxTransferSize);
            // A zero or negative count leaves the BUFFERCOUNT option out entirely.
            if (operationConfig.VdiNumberOfBuffers > 0)
            {
                commandBuilder.Append(", BUFFERCOUNT="); 
                commandBuilder.Append(operationConfig.VdiNumberOfBuffers);
            }

            if (operationConfig.OperationType != OperationType.DatabaseVerify)
            {
                if (operationConfig.OperationType == OperationType.DatabaseBackup)
                {
                    // The cast assumes backup operations always carry an
                    // InternalDatabaseBackupOperationConfig; any other type throws
                    // InvalidCastException here.
                    InternalDatabaseBackupOperationConfig config = (InternalDatabaseBackupOperationConfig) operationConfig;

                    commandBuilder.Append(", SKIP"); 
                    commandBuilder.Append(", NOFORMAT");
                    if (operationConfig.BackupSetName != null)
                    {
                        commandBuilder.Append(", NAME='");
                        // The name is cut to 128 characters before escaping; the description,
                        // below, is cut to 256. A 130-character name keeps its first 128, and any
                        // quotes doubled afterwards can make the literal longer than that.
                        commandBuilder.Append(EscapeInvalidChars(config.BackupSetName.Length <= 128 ? config.BackupSetName
                                                             : config.BackupSetName.Substring(0, 128)));
                        commandBuilder.Append("'"); 
                    }
                    if (operationConfig.BackupSetDescription != null)
                    {
                        commandBuilder.Append(", DESCRIPTION='");
                        commandBuilder.Append(EscapeInvalidChars(config.BackupSetDescription.Length <= 256 ? config.BackupSetDescription
                                                             : config.BackupSetDescription.Substring(0, 256)));
                        commandBuilder.Append("'"); 
                    }
                    // DIFFERENTIAL is added only for that backup type; any other type produces a
                    // full database backup.
                    if (operationConfig.DatabaseBackupType == DatabaseBackupType.Differential)
                    {
                        commandBuilder.Append(", DIFFERENTIAL");
                    }
                    commandBuilder.Append(", INIT"); 
                }
                if (operationConfig.OperationType == OperationType.DatabaseRestore)
                {
                    InternalDatabaseRestoreOperationConfig config = (InternalDatabaseRestoreOperationConfig)operationConfig;

                    // Restore options are independent flags. NoRecovery and Standby are mutually
                    // exclusive because both test the same RecoveryMode value.
                    if (config.RestoreReplace)
                    {
                        commandBuilder.Append(", REPLACE");
                    }
                    if (config.RecoveryMode == DatabaseRecoveryMode.NoRecovery)
                    {
                        commandBuilder.Append(", NORECOVERY");
                    }
                    if (config.RecoveryMode == DatabaseRecoveryMode.Standby)
                    {
                        commandBuilder.Append(", STANDBY = ");
                        commandBuilder.Append("'");
                        // Single quotes in the undo file name are doubled so the name stays inside
                        // the T-SQL string literal.
                        commandBuilder.Append(config.UndoFilename == null ? null : config.UndoFilename.Replace("'", "''"));
                        commandBuilder.Append("'");
                    }
                }
            }

            // Logs the complete statement text at debug level, including the set name and
            // description.
            Logger.Instance.Debug(String.Format("SQL command: {0}", commandBuilder));

            return commandBuilder.ToString();
        }

        /// <summary>
        /// </summary>
        private static string EscapeInvalidChars(string theValue)
        {
            // Doubles single quotes for the T-SQL literal; double quotes need no escaping there.
            // The callers pass only non-null values.
            return theValue.Replace("'", "''");
        }

        /// <summary>
        /// </summary>
        private void OperationOutput(object sender, SqlInfoMessageEventArgs e)
        {
            // InfoMessage handler: each message is appended to outputBuilder as received.
            outputBuilder.Append(e.Message);
        }

        /// <summary>
        /// </summary>
        private static bool IsSqlExceptionAnError(SqlException sqle)
        {
            // Class is the exception's severity; 10 and below is treated as informational.
            if(sqle != null && sqle.Class < 11)
            {
                return false;
            }
            return true;
        }
    }
}
