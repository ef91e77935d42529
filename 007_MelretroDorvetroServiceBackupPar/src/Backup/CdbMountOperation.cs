using System;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Status;
using PBException = Melretro.Dorvetro.Shared.PBException;
using Logger = Melretro.Dorvetro.Shared.Logger;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
    /// <summary>
    /// Mounts a content database from its backup files: the files are restored (or, for data files, attached)
    /// as a new database on the SQL server the request names, where partial restores can then read it.
    /// </summary>
    internal sealed class CdbMountOperation : CdbOperation
    {
        private readonly InternalCdbMountOperationConfig mountConfig;

        internal CdbMountOperation(InternalCdbMountOperationConfig operationConfig) : base(operationConfig)
        {
            mountConfig = operationConfig;
        }

        internal override void Execute()
        {
            try
            {
                OperationStartTime = DateTime.UtcNow;
                ValidateOperationConfig(mountConfig);
                GenerateBackupSetDirectoryName();
                LogOperationStart();
                SendStartStatus();
                StartProgressStatusMonitor();

                using (var storageSession = StorageSessionFactory.InitializeStorageSession(mountConfig.StorageOptions, false))
                {
                    CreateBackupSetDirectory(storageSession);
                }

                string[] files = mountConfig.CdbBackupFiles.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).ToArray();
                if (files.Length == 0)
                    throw new PBException("No backup files were given for the content database to mount.");

                using (SqlConnection connection = SharedHelper.BackupSQLConnection(mountConfig.CdbServerName, mountConfig.CdbDbUserName, mountConfig.CdbDbUserPassword))
                using (SqlCommand command = BuildMountCommand(connection, files))
                {
                    command.CommandTimeout = 0;
                    command.ExecuteNonQuery();
                }

                OperationEndTime = DateTime.UtcNow;
                StatusCode = OperationStatusCode.Success;
                OperationSuccess = true;
                Output = string.Format(LocalizedStrings.EventLogCdbMountSuccess, mountConfig.BackupSetName);
                LogOperationSuccess();
                SendSuccessfulEndStatus();
            }
            catch (Exception ex)
            {
                HandleOperationException(ex);
            }
            finally
            {
                StopProgressStatusMonitor();
                CdbSPProtectionProvider.Instance.OnOperationCompleted(this);
            }
        }

        /// <summary>
        /// Data files (.mdf/.ldf) are attached; backups are restored. Names and paths go in as parameters.
        /// </summary>
        private SqlCommand BuildMountCommand(SqlConnection connection, string[] files)
        {
            var command = new SqlCommand { Connection = connection };
            command.Parameters.AddWithValue("@dbName", mountConfig.CdbDbName);
            bool attach = mountConfig.CdbSouceType == CdbRestoreSourceType.MDF_FILE || mountConfig.CdbSouceType == CdbRestoreSourceType.SQLMDFLDF;
            var sql = new StringBuilder(attach ? "EXEC sp_attach_db @dbname = @dbName" : "RESTORE DATABASE @dbName FROM ");
            for (int i = 0; i < files.Length; i++)
            {
                command.Parameters.AddWithValue("@file" + i, files[i]);
                sql.Append(attach ? string.Format(", @filename{0} = @file{1}", i + 1, i) : string.Format("{0}DISK = @file{1}", i == 0 ? "" : ", ", i));
            }
            if (!attach)
                sql.Append(" WITH RECOVERY, REPLACE");
            command.CommandText = sql.ToString();
            return command;
        }

        protected override void LogOperationStart()
        {
            Logger.Instance.Info(string.Format(LocalizedStrings.EventLogCdbMountStarted, mountConfig.BackupSetName));
        }

        protected override void LogOperationSuccess()
        {
            Logger.Instance.Info(string.Format(LocalizedStrings.EventLogCdbMountSuccess, mountConfig.BackupSetName));
        }

        protected override void LogOperationError(string errorText)
        {
            Output = string.Format(LocalizedStrings.EventLogCdbMountError, mountConfig.BackupSetName, StatusCode, errorText);
            Logger.Instance.Info(Output);
        }
    }
}
