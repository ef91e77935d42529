/*
 * Produces progress statuses for one running operation on its own thread. Each round asks the
 * operation's protection provider for a PROGRESS status and queues it for the operation's
 * management service; one last status is queued when the loop stops.
 */
using System;
using System.Threading;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Service.Backup.Events;

namespace Melretro.Dorvetro.Service.Backup.Status
{
    internal sealed class ProgressStatusMonitor : ThreadControl
    {
        readonly InternalOperationConfig operationConfig;
        readonly ISPProtectionProvider protectionProvider;

        internal ProgressStatusMonitor(InternalOperationConfig operationConfig, SPProtectionProviderType providerType)
        {
            this.operationConfig = operationConfig;
            // The provider is fetched once at construction, so a provider that cannot be loaded
            // fails here rather than on the worker thread.
            this.protectionProvider = SPProtectionProviderManager.GetProtectionProvider(providerType);
        }

        internal void Start()
        {
            try
            {
                Logger.Instance.Verbose("Starting status sender worker thread...");
                SetRunning();
                while (!Stopping)
                {
                    GenerateProgressStatus();

                    // The interval, in seconds, is reread each round; Stopping is only checked
                    // after the sleep, so a stop can take up to one full interval.
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(BackupServer.Instance.ServiceConfig.ProgressStatusInterval));
                }
            }
            finally
            {
                // we've finished, so notify that we have no more progress to provide
                GenerateProgressStatus();

                SetStopped();
                Logger.Instance.Verbose(string.Format("Progress status monitor thread for operation {0} is stopped", operationConfig.OperationGuid));
            }
        }

        private void GenerateProgressStatus()
        {
            // With SendStatus off nothing is queued, including the final status.
            if (BackupServer.Instance.ServiceConfig.SendStatus)
            {
                // The provider must return a ProgressOperationStatus for PROGRESS, or the cast
                // throws InvalidCastException.
                ProgressOperationStatus operationStatus = (ProgressOperationStatus)protectionProvider.CreateStatus(OperationStatusType.PROGRESS, operationConfig);                             
                BackupServer.Instance.StatusQueue.Enqueue(operationStatus, operationConfig.ManagementServiceName);
            }
        }
    }
}
