using System;
using Melretro.IO;
using Melretro.Dorvetro.Service.Backup.Status;
using Melretro.Dorvetro.Service.Backup.VSS.Helpers;
using Melretro.Dorvetro.Service.Backup.VSS.Repair;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Service.Backup.VSS
{
    internal abstract class VssOperation : Operation
    {
        private readonly InternalVssOperationConfig operationConfig;

        protected abstract void LogOperationStart();

        protected abstract void LogOperationSuccess();

        protected abstract void LogOperationError(string errorText);

        internal InternalVssOperationConfig OperationConfig
        {
            get { return operationConfig; }
        }

        protected VssOperation(InternalVssOperationConfig operationConfig)
            : base(operationConfig)
        {
            this.operationConfig = operationConfig;
            this.ProgressStatusMonitor = new ProgressStatusMonitor(operationConfig, SPProtectionProviderType.Vss);
        }

        protected void ValidateOperationConfig()
        {
            ValidateOperationConfig(operationConfig);
        }

        /// <summary>
        /// If this server has the Web Front End role, check SP to make sure the current service user is a farm admin.  
        /// This API will load SP assemblies in this process.
        /// </summary>
        protected void ConfirmServiceUserIsFarmAdmin()
        {
            //Web frontend role is required for full farm backup
            if (!BackupServer.Instance.IsContentProtectionProvider)
                return;

            //already confirmed this
            if (BackupServer.Instance.ServiceUserIsFarmAdministrator)
                return;

            // Check SharePoint admin status
            try
            {
                //not specific to SP2010 or SP2013, the API determines which protection provider to use by what is installed on this computer.
                SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Content)
                                           .EnsureServiceUserIsSPFarmAdmin();
            }
            catch
            {
                // cannot connect to farm; NOTE: the BP Service and SS run as the same user so there is no chance that a failure here means that there is an authentication problem
                if (!operationConfig.IsDependentOperation)  // dependent operations do not perform content checks, since they are run on the agent machine
                {
                    Logger.Instance.Warn("Could not load content protection provider to check if service user is farm administrator, probably because the SharePoint farm is not available. Because this could prevent a full farm restore, this check is being skipped for this operation.");
                    return;
                }
            }
            if (!BackupServer.Instance.ServiceUserIsFarmAdministrator)
            {
                var message = string.Format("Current service user {0} is not the local SharePoint farm administrator",
                                            BackupServer.Instance.ServiceUsername);
                throw new PBException(message);
            }
        }

        /// <summary>
        /// If this operation is not running by another operation, check to ensure that the authenticated user has permissions to perform content operations
        /// </summary>
        /// <exception cref="PBException"></exception>
        protected void ConfirmCallingUserIsSPFarmAdmin()
        {
            //check if this operation is being run on behalf of another operation, if so, skip the check
            if (operationConfig.IsDependentOperation)
                return;

            //confirm the user has farm administrator permissions
            if (SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Content)
                                           .IsUserSPFarmAdmin(operationConfig.Username))
                return;

            var message = string.Format("Calling user {0} is not the local SharePoint farm administrator",
                                        operationConfig.Username);
            throw new PBException(message);
        }

        protected override void HandleOperationException(Exception exception)
        {
            try
            {
                base.HandleOperationException(exception);

                VssEndOperationStatus endOperationStatus =
                    (VssEndOperationStatus)VssOperationStatusFactory.Create(OperationStatusType.End, operationConfig);

                endOperationStatus.StatusCode = StatusCode;
                endOperationStatus.UncompressedBytes = operationConfig.UncompressedBytes;
                endOperationStatus.CompressedBytes = operationConfig.CompressedBytes;
                endOperationStatus.EndTime = OperationEndTime;
                endOperationStatus.ResultText = Output;
                endOperationStatus.OperationMessages = this.OperationMessages;

                if (VssSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
                {
                    VssSPProtectionProvider.Instance.OnStatusSubmitted(endOperationStatus,
                                                                                        operationConfig.
                                                                                            ManagementServiceName);
                }

                // a failed backup user operation will leave folder structure on the disk
                if (operationConfig.OperationType == OperationType.Backup && !operationConfig.IsDependentOperation)
                {
                    using (var session = StorageSessionFactory.InitializeStorageSession(operationConfig.StorageOptions, false))
                    {
                        session.DeleteDirectory(operationConfig.BackupSetDirectory, true);
                    }
                }
            }
            catch (Exception e)
            {
                VssSPProtectionProvider.Instance.OnOperationCompleted(this);
                Logger.Instance.Debug("Exception caught in operation exception handler");
                Logger.Instance.Error(e);

                throw;
            }

        }

        protected internal override void SendStartStatus()
        {
            if (VssSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
            {
                VssStartOperationStatus startOperationStatus =
                    (VssStartOperationStatus)VssOperationStatusFactory.Create(OperationStatusType.Start, operationConfig);

                VssSPProtectionProvider.Instance.OnStatusSubmitted(startOperationStatus,
                                                                                    operationConfig.
                                                                                        ManagementServiceName);
                Logger.Instance.Debug("Start status sent");
                SentStartStatus = true;
            }
        }

        protected void SendSuccessfulEndStatus()
        {
            if (!OperationSuccess)
                throw new PBException("BUG: Operation was not successful, cannot send successful end status");

            OperationEndTime = DateTime.UtcNow;


            VssEndOperationStatus endOperationStatus =
                (VssEndOperationStatus)VssOperationStatusFactory.Create(OperationStatusType.End, operationConfig);

            endOperationStatus.StatusCode = StatusCode;
            endOperationStatus.UncompressedBytes = operationConfig.UncompressedBytes;
            endOperationStatus.CompressedBytes = operationConfig.CompressedBytes;
            endOperationStatus.EndTime = OperationEndTime;
            endOperationStatus.ResultText = Output;
            endOperationStatus.OperationMessages = this.OperationMessages;

            if (VssSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
            {
                VssSPProtectionProvider.Instance.OnStatusSubmitted(endOperationStatus,
                                                                                    operationConfig.
                                                                                        ManagementServiceName);
            }
            Logger.Instance.Debug("Successful end status sent");
        }

        protected void ConfirmServicesAreStarted()
        {
            VssComponentHelper.ConfirmVssServicesAreStarted();

            //validate sharepoint tracing service
            if (!global::Melretro.Dorvetro.Service.Backup.Service.BackupServiceHelper.IsServiceStarted("SPTraceV4"))
                throw new PBException(string.Format("The SharePoint Tracing service must be started on this server ({0}) before VSS operations can run.", Environment.MachineName));

            if (this is Backup.VssBackupOperation)
            {
                //validate sharepoint foundation search and sharepoint server search
                if (!global::Melretro.Dorvetro.Service.Backup.Service.BackupServiceHelper.IsServiceStarted("SPSearch4"))
                    throw new PBException(string.Format("The SharePoint Foundation Search service must be started on this server ({0}) before VSS operations can run.", Environment.MachineName));

                if (!global::Melretro.Dorvetro.Service.Backup.Service.BackupServiceHelper.IsServiceStarted("OSearch14"))
                    throw new PBException(string.Format("The SharePoint Server Search service must be started on this server ({0}) before VSS operations can run.", Environment.MachineName));
            }
        }
    }
}
