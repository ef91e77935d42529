using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using Melretro.IO;
using Melretro.IO.File;
using Melretro.Dorvetro.Service.Backup.Status;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Log;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup
{
    public abstract class Operation
    {
        /// <summary>
        /// Gets or sets a Boolean indicating whether the running operation should abort at the next logical step
        /// </summary>
        /// <value><c>true</c> if the running operation should abort; otherwise, <c>false</c>.</value>
        internal bool Abort { get; set; }

        /// <summary>
        /// The thread running the operation
        /// </summary>
        private Thread operationThread;

        internal Thread OperationThread
        {
            get { return operationThread; }
            set { operationThread = value; }
        }

        internal InternalOperationConfig OperationConfig { get { return operationConfig; } }

        internal List<OperationMessage> OperationMessages { get { return operationMessages; } }

        internal bool ProcessedThroughOperationManager { get; set; }

        internal bool OperationSuccess { get; set; }

        internal string Output { get; set; }

        internal OperationStatusCode StatusCode { get; set; }

        protected bool SentStartStatus { get; set; }
        protected DateTime OperationEndTime { get; set; }

        #region Constructors and member variables
        private readonly List<OperationMessage> operationMessages = new List<OperationMessage>();

        private readonly InternalOperationConfig operationConfig;

        /// <summary>
        /// Initializes a new instance of the <see cref="Operation"/> class.
        /// </summary>
        /// <param name="operationConfig">The operation config.</param>
        protected Operation(InternalOperationConfig operationConfig)
        {
            this.operationConfig = operationConfig;
        }

        /// <summary>
        /// Validates the operation config.
        /// </summary>
        /// <param name="operationConfig">The operation config.</param>
        protected static void ValidateOperationConfig(InternalOperationConfig operationConfig)
        {
            // Client-specific validation

            // The path must exist
            if (operationConfig.StorageOptions.StorageType == StorageDevice.Disk)
            {
                if (!Directory.Exists(operationConfig.RequestBackupSetRoot))
                {
                    throw new PBException(String.Format(CultureInfo.CurrentCulture, LocalizedStrings.Exception_DirectoryDoesNotExist, operationConfig.RequestBackupSetRoot));
                }
                int bytesPerSector;
                Melretro.IO.File.Helpers.GetVolumeDetails(Path.GetPathRoot(operationConfig.RequestBackupSetRoot), out bytesPerSector);
                operationConfig.BytesPerSector = bytesPerSector;

                operationConfig.BackupSetDirectoryIsNetwork = Melretro.IO.File.Helpers.IsNetworkFile(operationConfig.RequestBackupSetRoot);
            }
            else if (operationConfig.StorageOptions.StorageType != StorageDevice.Disk) // storage that is no directory
            {
                operationConfig.BytesPerSector = 512;
            }

        }

        #endregion

        internal abstract void Execute();

        protected internal abstract void SendStartStatus();

        /// <summary>
        /// Monitors the operation.
        /// </summary>
        /// <param name="errorHandler">The error handler.</param>
        public void MonitorOperation(PBErrorHandler errorHandler)
        {
            //register to watch for an exception - all exceptions will ride back up to operation.Execute..
            errorHandler.FailOperation += Fail;
        }

        /// <summary>
        /// Fails with the specified exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        private void Fail(Exception exception)
        {
            try
            {
                HandleOperationException(exception);
            }
            catch (Exception e)
            {
                var message = string.Format("An error ocurred while trying to fail the operation {0}.", operationConfig.OperationGuid);

                // Swallow the exception to avoid it being propagated on top of the actual exception raised by the operation
                Logger.Instance.Warn(message, e);
            }
        }

        /// <summary>
        /// Handles the operation exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        protected virtual void HandleOperationException(Exception exception)
        {
            // Catch and swallow thread aborted exceptions here since we're not concerned with logging these.
            if (exception as ThreadAbortException != null)
            {
                Logger.Instance.Debug(LocalizedStrings.Info_OperationAborted);
            }
            else // log error for all other exceptions
            {
                Logger.Instance.Error(exception);
            }
            
            if (!this.SentStartStatus)
            {
                this.SendStartStatus();
            }

            this.OperationEndTime = DateTime.UtcNow;
            this.OperationSuccess = false;
            if (this.Abort)
            {
                this.StatusCode = OperationStatusCode.Stopped;
                this.Output = LocalizedStrings.Info_OperationAborted;
            }
            else
            {
                this.StatusCode = OperationStatusCode.Failed;
                var messageBuilder = new StringBuilder();
                messageBuilder.Append(exception.Message);
                if (this.OperationMessages.Count > 0)
                {
                    messageBuilder.AppendFormat("{0}{0}{1}{0}", Environment.NewLine, LocalizedStrings.Info_WarningsAlsoLogged);
                    foreach (var warning in this.OperationMessages)
                    {
                        messageBuilder.AppendLine(warning.MessageText);
                    }
                }
                this.Output = messageBuilder.ToString();
            }
        }

        protected internal virtual void GenerateBackupSetDirectoryName()
        {
            var backupSetStartTimeString = this.OperationStartTime.ToString(BackupServiceConstants.BackupSetDateFormat);
            this.operationConfig.BackupSetDirectoryName = String.Format("{0}-{1}", this.operationConfig.BackupSetName, backupSetStartTimeString);
        }

        protected internal virtual void CreateBackupSetDirectory(StorageSession storageSession)
        {
            try
            {
                storageSession.CreateDirectory(this.operationConfig.BackupSetDirectory);
            }
            catch (Exception e)
            {
                throw new PBException(String.Format(LocalizedStrings.Exception_CouldNotCreateBackupSetDirectory, this.operationConfig.BackupSetDirectory, this.operationConfig.RequestBackupSetRoot), e);
            }
        }

        #region Progress status monitoring
        internal ProgressStatusMonitor ProgressStatusMonitor { get; set; }

        internal DateTime OperationStartTime { get; set; }

        protected void StartProgressStatusMonitor()
        {
            if (BackupServer.Instance.ServiceConfig.SendStatus)
            {
                var progressStatusMonitor = new Thread(ProgressStatusMonitor.Start) { IsBackground = true, Name = "Progress status monitor worker thread" };
                progressStatusMonitor.Start();
            }
        }
        
        protected void StopProgressStatusMonitor()
        {
            if (!this.ProgressStatusMonitor.Stopping)
            {
                this.ProgressStatusMonitor.Stop();

                Logger.Instance.Verbose("Stopping the Progress Status Monitor");
            }
        }
        #endregion
    }
}
