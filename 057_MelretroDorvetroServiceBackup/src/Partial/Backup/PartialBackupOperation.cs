namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
    using System;
    using System.Text;
    using System.Threading;
    using Melretro.Dorvetro.Shared;
    using Microsoft.SharePoint;

    /// <summary>
    /// Manages the 'partial' backup to disk, the second phase.
    /// </summary>
    internal sealed class PartialBackupOperation : PartialOperation
    {
        #region Instance variables

        /// <summary>
        /// The backup configuration specific to this partial backup operation.
        /// </summary>
        private readonly InternalPartialBackupOperationConfig backupConfig;

        /// <summary>
        /// The engine used to do the backup to disk.
        /// </summary>
        private readonly PartialBackupEngine backupEngine;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a DorveTro 'partial' backup operation. 
        /// </summary>
        /// <param name="backupConfig">
        /// Contains the configuration used for this backup operation.
        /// </param>
        internal PartialBackupOperation(InternalPartialBackupOperationConfig backupConfig) 
            : base(backupConfig)
        {
            this.backupConfig = backupConfig;
            this.backupEngine = new PartialBackupEngine(this);
        }
        
        #endregion

        #region Internal methods

        /// <summary>
        /// Executes the partial backup operation.
        /// </summary>
        internal override void Execute()
        {
            try
            {
                if (Thread.CurrentThread.Name == null)
                {
                    Thread.CurrentThread.Name = this.backupConfig.OperationBackupSetGuid.ToString();
                }

                this.backupConfig.StartDate = this.OperationStartTime = DateTime.UtcNow;

                this.ValidateBackupOperationConfig();

                this.LogOperationStart();

                this.SendStartStatus();

                this.CreateBackupSetDirectory();

                // Construct search index
                this.backupEngine.ConstructIndex();

                // Call the backup engine
                SPSecurity.RunWithElevatedPrivileges(this.backupEngine.BackupSelectedObjects);

                this.backupConfig.EndDate = this.OperationEndTime = DateTime.UtcNow;

                if (this.AdditionalMessages.Count == 0)
                {
                    this.StatusCode = OperationStatusCode.SuccessEmptyClassStatus;
                }
                else
                {
                    this.StatusCode = OperationStatusCode.SuccessWithErrorsClassStatus;
                }

                this.OperationSuccess = true;

                this.backupEngine.WriteBackupSetMetadata();

                this.LogOperationSuccess();
                this.SendSuccessfulEndStatus();
            }
            catch (Exception e)
            {
                this.HandleOperationException(e);
            }
            finally
            {
                // No exceptions allowed
                OperationQueueManager.Instance.CompleteOperation(this);
            }
        }

        /// <summary>
        /// Logs an event to indicate the start of a partial backup operation.
        /// </summary>
        protected override void LogOperationStart()
        {
            StringBuilder messageBuilder = new StringBuilder();

            messageBuilder.AppendFormat(
                BackupServiceResources.EventLogPartialBackupStarted,
                this.backupConfig.BackupSetName,
                this.backupConfig.BackupSetDirectory);

            Logger.Instance.Info(messageBuilder.ToString());
        }

        /// <summary>
        /// Logs an event to indicate a successful partial backup operation.
        /// </summary>
        protected override void LogOperationSuccess()
        {
            StringBuilder messageBuilder = new StringBuilder();
            
            messageBuilder.AppendFormat(
                BackupServiceResources.EventLogPartialBackupSuccess,
                this.backupConfig.BackupSetName);
            
            this.Output = messageBuilder.ToString();

            Logger.Instance.Info(messageBuilder.ToString());
        }

        /// <summary>
        /// Logs an event to indicate an error in a partial backup operation.
        /// </summary>
        /// <param name="errorText">
        /// The error text to log.
        /// </param>
        protected override void LogOperationError(string errorText)
        {
            StringBuilder messageBuilder = new StringBuilder();

            messageBuilder.AppendFormat(
                BackupServiceResources.EventLogPartialBackupError,
                this.backupConfig.BackupSetName,
                errorText);
            
            this.Output = messageBuilder.ToString();

            Logger.Instance.Error(messageBuilder.ToString());
        }

        #endregion

        #region Private/internal methods

        /// <summary>
        /// Validates the current backup operation configuration.
        /// </summary>
        private void ValidateBackupOperationConfig()
        {
            PartialOperation.ValidateOperationConfigCommon(this.backupConfig);
        }

        /// <summary>
        /// Creates the backup set directory under the storage root.
        /// </summary>
        private void CreateBackupSetDirectory()
        {
            try
            {
                if (!System.IO.Directory.Exists(this.backupConfig.BackupSetDirectory))
                {
                    System.IO.Directory.CreateDirectory(this.backupConfig.BackupSetDirectory);
                }
            }
            catch (Exception e)
            {
                throw new PBException(
                    string.Format(
                        BackupServiceResources.Exception_CouldNotCreateBackupSetDirectory,
                        this.backupConfig.BackupSetDirectory,
                        this.backupConfig.RequestBackupSetRoot),
                    e);
            }
        }
        #endregion
    }
}
