/*
 * Shares the status reporting around partial backup and restore runs. The constructor keeps the
 * partial config and creates a progress monitor. SendStartStatus submits a start status, and
 * SendSuccessfulEndStatus or HandleOperationException submit an end status filled from the
 * operation's result fields. Every status is built by PartialOperationStatusFactory and is
 * submitted only when the service config's SendStatus flag is on. When a backup fails, its backup
 * set directory is removed from storage, while a failed restore leaves storage untouched.
 * Subclasses supply the start, success and error logging.
 */
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Status;
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    /// <summary>
    /// Represents a partial operation.  This class has logic that is shared by backup and restore.
    /// </summary>
    internal abstract class PartialOperation : Operation
    {
        /// <summary>
        /// Typed as the partial config so status creation and cleanup can read partial-only values
        /// such as the byte totals, the backup set directory and the operation type.
        /// </summary>
        private readonly InternalPartialOperationConfig operationConfig;

        /// <summary>
        /// Initializes a new instance of the <see cref="PartialOperation"/> class.
        /// <param name="operationConfig">The <see cref="InternalPartialOperationConfig"/> for this operation</param>
        /// </summary>
        protected PartialOperation(InternalPartialOperationConfig operationConfig)
            : base(operationConfig)
        {
            this.operationConfig = operationConfig;

            // Created once per operation from the same config that the statuses below read.
            ProgressStatusMonitor = new Status.ProgressStatusMonitor(operationConfig, SPProtectionProviderType.SharePoint);
        }

        /// <summary>
        /// Logs the start of the operation.
        /// </summary>
        protected abstract void LogOperationStart();

        /// <summary>
        /// Logs the successful completion of the operation.
        /// </summary>
        protected abstract void LogOperationSuccess();

        /// <summary>
        /// Logs an operation error.
        /// </summary>
        /// <param name="errorText">The error text.</param>
        protected abstract void LogOperationError(string errorText);

        /// <summary>
        /// Validates the provided operation configuration.
        /// </summary>
        /// <param name="operationConfig">The operation configuration.</param>
        protected static void ValidateOperationConfig(InternalPartialOperationConfig operationConfig)
        {
            // The cast selects the base-class overload. Without it, overload resolution would pick
            // this method again and the call would recurse until the stack overflows.
            ValidateOperationConfig((InternalOperationConfig)operationConfig);
        }

        /// <summary>
        /// Handles operation error logic for <see cref="Operation"/> being handled properly.
        /// </summary>
        /// <param name="exception">Exception that occurred.</param>
        /// <exception cref="ArgumentNullException"><paramref name="exception"/> is a null reference.</exception>
        protected override void HandleOperationException(Exception exception)
        {
            try
            {
                // The end status below reads StatusCode, OperationEndTime, Output and
                // OperationMessages only after the base handler has run.
                base.HandleOperationException(exception);

                // Create progress status
                var endPartialStatus = (PartialEndOperationStatus)PartialOperationStatusFactory.Create(OperationStatusType.End, operationConfig);

                // The factory leaves an end status mostly empty, so the real result is copied in
                // here: status code, byte totals from the config, end time, output text and
                // messages.
                endPartialStatus.StatusCode = StatusCode;
                endPartialStatus.UncompressedBytes = operationConfig.UncompressedBytes;
                endPartialStatus.CompressedBytes = operationConfig.CompressedBytes;
                endPartialStatus.EndTime = OperationEndTime;
                endPartialStatus.ResultText = Output;
                endPartialStatus.OperationMessages = OperationMessages;

                // With status sending off, the status is built but dropped, and the backup cleanup
                // below still runs.
                if (ContentSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
                {
                    ContentSPProtectionProvider.Instance.OnStatusSubmitted(endPartialStatus, operationConfig.ManagementServiceName);
                }

                // Only a failed backup deletes its backup set directory. The deletion goes through
                // a storage session opened for this call and disposed by the using block.
                if (operationConfig.OperationType == Shared.OperationType.Backup)
                {
                    using (var sess = StorageSessionFactory.InitializeStorageSession(operationConfig.StorageOptions, false))
                    {
                        sess.DeleteDirectory(operationConfig.BackupSetDirectory, true);
                    }                    
                }
            }
            catch (Exception e)
            {
                // Any failure while handling, including one from the base handler, still signals
                // completion to the provider. The exception is then logged and rethrown by the
                // bare throw, which keeps its original stack.
                ContentSPProtectionProvider.Instance.OnOperationCompleted(this);

                Logger.Instance.Debug("Exception caught in operation exception handler:");
                Logger.Instance.Error(e);

                // re-throw exception
                throw;
            }            
        }

        /// <summary>
        /// Sends the partial start status.
        /// </summary>
        protected internal override void SendStartStatus()
        {
            // When sending is off, nothing is submitted and SentStartStatus stays unset here.
            if (ContentSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
            {
                // Create start status
                var partialStartStatus = (PartialStartOperationStatus)PartialOperationStatusFactory.Create(OperationStatusType.Start, operationConfig);
                ContentSPProtectionProvider.Instance.OnStatusSubmitted(partialStartStatus, operationConfig.ManagementServiceName);

                Logger.Instance.Verbose("Start status sent");

                SentStartStatus = true;
            }
        }

        /// <summary>
        /// Sends the partial successful end status.
        /// </summary>
        protected void SendSuccessfulEndStatus()
        {
            // Callers must have marked the operation successful first; calling this after a
            // failure throws instead of reporting success.
            if (!OperationSuccess)
            {
                throw new PBException("BUG: Operation was not successful, cannot send successful end status");
            }

            // Stamped here, so the recorded end time is the moment success is reported.
            OperationEndTime = DateTime.UtcNow;

            // Create progress status
            var endPartialStatus = (PartialEndOperationStatus)PartialOperationStatusFactory.Create(OperationStatusType.End, operationConfig);

            endPartialStatus.StatusCode = StatusCode;
            endPartialStatus.UncompressedBytes = operationConfig.UncompressedBytes;
            endPartialStatus.CompressedBytes = operationConfig.CompressedBytes;
            endPartialStatus.ResultText = Output;
            endPartialStatus.OperationMessages = OperationMessages;

            // The log line below runs even when sending is disabled and nothing was submitted.
            if (ContentSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
            {
                ContentSPProtectionProvider.Instance.OnStatusSubmitted(endPartialStatus, operationConfig.ManagementServiceName);
            }

            Logger.Instance.Verbose("Successful end status sent");
        }
    }
}
