using System;
using Melretro.Dorvetro.Framework.Restore;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Service.Backup.Status;
using PBException = Melretro.Dorvetro.Shared.PBException;
using Logger = Melretro.Dorvetro.Shared.Logger;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    /// <summary>
    /// Restores the objects a restore model selects from a mounted content database, through the framework's
    /// restore engine, and reports start, progress (CdbRestoreProgress) and end like the other CDB operations.
    /// </summary>
    internal sealed class CdbPartialRestoreOperation : Operation
    {
        private readonly InternalCdbPartialOperationConfig restoreConfig;

        internal CdbPartialRestoreOperation(InternalCdbPartialOperationConfig operationConfig) : base(operationConfig)
        {
            restoreConfig = operationConfig;
            ProgressStatusMonitor = new ProgressStatusMonitor(operationConfig, SPProtectionProviderType.CdbPartialRestore);
        }

        internal override void Execute()
        {
            try
            {
                OperationStartTime = DateTime.UtcNow;
                if (restoreConfig.RestoreModel == null)
                    throw new PBException("The content database restore request holds no restore model.");
                Logger.Instance.Info(string.Format("Partial restore from mounted content database {0}\\{1} started.", restoreConfig.MountedDataBaseServer, restoreConfig.MountedDataBaseName));
                SendStartStatus();
                StartProgressStatusMonitor();
                MonitorOperation(SPRestoreEngine.Instance.ErrorHandler);
                SPRestoreEngine.Instance.SaveRestoreRequest(restoreConfig.RestoreModel, OperationMessages);

                OperationEndTime = DateTime.UtcNow;
                OperationSuccess = true;
                StatusCode = OperationMessage.ErrorsExist(OperationMessages) ? OperationStatusCode.CompleteButFailed
                    : OperationMessage.WarningsExist(OperationMessages) ? OperationStatusCode.SuccessWithWarnings : OperationStatusCode.Success;
                Output = string.Format("Partial restore from mounted content database {0} completed.", restoreConfig.MountedDataBaseName);
                SendEndStatus();
            }
            catch (Exception ex)
            {
                HandleOperationException(ex);
                SendEndStatus();
            }
            finally
            {
                StopProgressStatusMonitor();
                CdbSPProtectionProvider.Instance.OnOperationCompleted(this);
            }
        }

        protected internal override void SendStartStatus()
        {
            if (CdbSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
            {
                CdbSPProtectionProvider.Instance.OnStatusSubmitted(CdbOperationStatusFactory.Create(OperationStatusType.Start, restoreConfig), restoreConfig.ManagementServiceName);
                SentStartStatus = true;
            }
        }

        private void SendEndStatus()
        {
            var endStatus = (CdbEndOperationStatus)CdbOperationStatusFactory.Create(OperationStatusType.End, restoreConfig);
            endStatus.StatusCode = StatusCode;
            endStatus.EndTime = OperationEndTime;
            endStatus.ResultText = Output;
            endStatus.OperationMessages = OperationMessages;
            if (CdbSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
                CdbSPProtectionProvider.Instance.OnStatusSubmitted(endStatus, restoreConfig.ManagementServiceName);
        }
    }
}
