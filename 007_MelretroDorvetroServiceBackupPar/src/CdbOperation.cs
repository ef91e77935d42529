/*
 * Provides the shared lifecycle and status reporting for content-database operations built on
 * Operation. The constructor keeps the CDB-typed configuration and attaches a progress monitor
 * tagged for the Cdb provider. CdbOperationStatusFactory builds the start and end statuses, which
 * are filled from the operation's state and handed to the provider singleton's OnStatusSubmitted
 * only when the service configuration's SendStatus flag is set. On failure,
 * HandleOperationException runs the base handling, reports an end status and, for backups, deletes
 * the backup set directory. Derived classes call SendSuccessfulEndStatus only once
 * OperationSuccess is true.
 */
using System;
using System.IO;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Service.Backup.Status;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using InternalConfigurationStrings = Melretro.Dorvetro.Service.Backup.Properties.InternalConfigurationStrings;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    internal abstract class CdbOperation : Operation
    {
        /// <summary>
        /// This is the same object handed to the base constructor, kept here under its CDB type so
        /// the status code can read fields such as UncompressedBytes, CompressedBytes and
        /// ManagementServiceName.
        /// </summary>
        private readonly InternalCdbOperationConfig operationConfig;

        protected abstract void LogOperationStart();

        protected abstract void LogOperationSuccess();

        protected abstract void LogOperationError(string errorText);

        protected CdbOperation(InternalCdbOperationConfig operationConfig)
            : base(operationConfig)
        {
            this.operationConfig = operationConfig;
            ProgressStatusMonitor = new ProgressStatusMonitor(operationConfig, SPProtectionProviderType.Cdb);
        }

        #region Operation lifestyle

        // Derived classes must commit the final results of this operation in the following permission:
        // 1. Permission required to update the Backup List.
        // 2. Permissions required to write the backup set directory (i.e. NETWORK SERVICE if remote).
        // 3. Permissions required to write the results.xml file (i.e. NETWORK SERVICE if remote).

        protected static void ValidateOperationConfig(InternalCdbOperationConfig operationConfig)
        {
            // The cast picks the base overload taking InternalOperationConfig; without it,
            // overload resolution would choose this exact-match method again and recurse without
            // end.
            ValidateOperationConfig((InternalOperationConfig)operationConfig);
        }

        protected override void HandleOperationException(Exception exception)
        {
            try
            {
                // Base handling runs first, and the end status below then reads StatusCode,
                // OperationEndTime, Output and OperationMessages as they stand afterward.
                base.HandleOperationException(exception);

                // The factory's End status already carries ChangesDuringBackup and an empty
                // ResultText, and that ResultText is replaced with Output below.
                var endStatus = (CdbEndOperationStatus)CdbOperationStatusFactory.Create(
                    OperationStatusType.End,operationConfig);
                endStatus.StatusCode = StatusCode;
                endStatus.UncompressedBytes =
                    operationConfig.UncompressedBytes;
                endStatus.CompressedBytes = operationConfig.CompressedBytes;
                endStatus.EndTime = OperationEndTime;
                endStatus.ResultText = Output;
                endStatus.OperationMessages = OperationMessages;

                if (CdbSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
                    CdbSPProtectionProvider.Instance.OnStatusSubmitted(endStatus, operationConfig.ManagementServiceName);

                // Remove the backup or recovery set from disk.
                if (operationConfig.OperationType == OperationType.Backup)
                {
                    // This branch is reached only for Backup, so a failed operation of any other
                    // type leaves its directory on disk; the storage session is disposed when the
                    // using block ends.
                    using (var storageSession = StorageSessionFactory.InitializeStorageSession
                        (operationConfig.StorageOptions, false))
                    {
                        storageSession.DeleteDirectory(operationConfig.BackupSetDirectory, true);
                    }
                }
            }
            catch (Exception handlerException)
            {
                // This is reached only when the handler itself fails: the provider raises
                // OperationCompleted before logging, and the bare throw rethrows the handler's
                // exception with its stack trace.
                CdbSPProtectionProvider.Instance.OnOperationCompleted( this );
                Logger.Instance.Debug("Exception caught in operation exception handler:");
                Logger.Instance.Error(handlerException);
                throw;
            }
        }

        #endregion

        #region Status submission

        protected internal override void SendStartStatus()
        {
            if (CdbSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
            {
                var startStatus = (CdbStartOperationStatus)CdbOperationStatusFactory.Create(
                    OperationStatusType.Start, operationConfig);
                CdbSPProtectionProvider.Instance.OnStatusSubmitted(startStatus, operationConfig.ManagementServiceName);
                Logger.Instance.Verbose("Start status sent");
                // The flag is set only when a status was actually submitted; with SendStatus off
                // it keeps its previous value.
                SentStartStatus = true;
            }
        }

        protected void SendSuccessfulEndStatus()
        {
            if (!OperationSuccess)
                throw new PBException("BUG: Operation was not successful, cannot send successful end status");

            // The end time is stamped in UTC here, so the status's EndTime and OperationEndTime
            // hold the same value.
            OperationEndTime = DateTime.UtcNow;

            // The status is built and filled even when SendStatus is off; only the submission is
            // skipped.
            var endStatus = (CdbEndOperationStatus)CdbOperationStatusFactory.Create(
                OperationStatusType.End, operationConfig);
            endStatus.StatusCode = StatusCode;
            endStatus.UncompressedBytes = operationConfig.UncompressedBytes;
            endStatus.CompressedBytes = operationConfig.CompressedBytes;
            endStatus.EndTime = OperationEndTime;
            endStatus.ResultText = Output;
            endStatus.OperationMessages = OperationMessages;

            if (CdbSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
                CdbSPProtectionProvider.Instance.OnStatusSubmitted(endStatus, operationConfig.ManagementServiceName);

            Logger.Instance.Verbose("Successful end status sent");
        }
        #endregion

    }
}
