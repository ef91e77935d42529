/*
 * Runs a database restore: the constructor supplies its own VDI device set and SQL command object
 * to the base class. Execute validates the config, opens the archive for restore, sends the start
 * status and logs, sets up VDI and runs the engines. With several virtual devices they read
 * through one shared MultiThreadedReadStream over the archive's data stream. Failures are turned
 * into the error output and status by HandleOperationException, cleanup always runs, and the
 * operation is then completed in the queue.
 */
using System;
using System.Threading;
using Melretro.Dorvetro.Service.Backup.Database.ADO;
using Melretro.Dorvetro.Service.Backup.Database.Compression;
using Melretro.Dorvetro.Service.Backup.Database.VDI;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database
{
    sealed class DatabaseRestoreOperation : DatabaseOperation
    {
        readonly InternalDatabaseRestoreOperationConfig restoreConfig;

        internal DatabaseRestoreOperation(InternalDatabaseRestoreOperationConfig restoreConfig)
            : base(restoreConfig)
        {
            this.restoreConfig = restoreConfig;

            VirtualDeviceSet = new VDIVirtualDeviceSetWrapper();
            OperationQuery = new OperationQuery(this);
        }

        internal override void Execute()
        {
            try
            {
                // A thread's Name can be set only once, so an existing name is kept.
                if (Thread.CurrentThread.Name == null)
                {
                    Thread.CurrentThread.Name = restoreConfig.OperationGuid.ToString();
                }

                OperationStartTime = DateTime.UtcNow;

                ValidateRestoreOperationConfig();
                InstanceDatabaseValidation.Validate(this);

                // Open the backup archive and check status
                BackupArchive = OpenBackupArchive();

                // Send start operation status
                SendStartStatus();
                // Log operation start
                LogOperationStart();

                // Checks the config again after the archive has been opened and the start status
                // sent, and before any VDI or SQL work begins.
                ValidateRestoreOperationConfig();

                SetupVDI();

                if (restoreConfig.MultipleVirtualDevicesSingleBackupArchive)
                {
                    // The shared stream is disposed once the engines finish, or when they throw.
                    using (MultiThreadedBaseStream multiThreadedDataStream = new MultiThreadedReadStream(
                        restoreConfig, BackupArchive.DataStream, this))
                    {
                        RunOperationEngines(multiThreadedDataStream);
                    }
                }
                else
                {
                    // Start the engines
                    RunOperationEngines(null);
                }

                SendSuccessfulEndStatus();

                LogOperationSuccess();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and stored as Output and StatusCode rather than rethrown,
                // unless the handler's own cleanup fails.
                HandleOperationException(ex);
            }
            finally
            {
                CleanupAfterOperation();
            }
            // Reached only when neither the handler nor the cleanup rethrew. Those paths call
            // CompleteOperation themselves before rethrowing.
            OperationQueueManager.Instance.CompleteOperation(this);
        }

        /// <summary>
        /// Refuses to restore onto an older SQL Server major version: a source of 13 on a target of
        /// 12 throws, while equal or newer targets pass.
        /// </summary>
        void ValidateRestoreOperationConfig()
        {
            ValidateOperationConfigCommon(restoreConfig);

            // Validate SQL server version
            if (restoreConfig.SourceSqlServerVersionMajor > restoreConfig.SqlServerVersionMajor)
            {
                throw new PBException(
                    string.Format(BackupServiceResources.Exception_CannotRestoreBackupSetToPreviousSqlServer,
                                  restoreConfig.SourceSqlServerVersionMajor,
                                  restoreConfig.SqlServerVersionMajor));
            }

            // The backup filename is not required for operation start -- since the user
            // may be allowed to just browse the media. However, we need it for the actual
            // restore operation... so throw now if we don't have it.
            if (restoreConfig.StorageType == StorageDevice.FileSystem && String.IsNullOrEmpty(restoreConfig.BackupFilename))
            {
                throw new PBException(BackupServiceResources.Exception_InvalidBackupFilename);
            }
        }
    }
}
