/*
 * Runs on its own thread while a management service is unreachable, retrying until the repository
 * answers and StatusSender.CheckForCachedStatuses returns true. While polling it reports
 * ManagementServiceAvailable as false. Once that check succeeds, or the thread is stopped, it
 * reports true again.
 */
using System;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;

namespace Melretro.Dorvetro.Service.Backup.Status
{
    internal sealed class ManagementServicePoller : ThreadControl
    {
        private readonly ManagementServiceInfo mgmtServiceInfo;
        private readonly StatusSender statusSender;
        /// <summary>
        /// Starts true so the service counts as available until Start runs.
        /// </summary>
        private bool managementServiceAvailable = true;

        internal bool ManagementServiceAvailable
        {
            get { return managementServiceAvailable; }
        }

        public ManagementServicePoller(string serviceName, StatusSender statusSender)
        {
            this.mgmtServiceInfo = ManagementServiceManager.Instance.GetService(serviceName);
            this.statusSender = statusSender;
        }

        internal void Start()
        {
            SetRunning();

            managementServiceAvailable = false;
            Logger.Instance.Debug(string.Format("Management service on {0} is not available, starting poller thread", mgmtServiceInfo.Name));

            try
            {
                while (!Stopping)
                {
                    try
                    {
                        // Any exception while contacting the service counts as unavailable and is
                        // retried after the sleep below.
                        var service = mgmtServiceInfo.ManagementService;

                        if (service.RepositoryAvailable())
                        {
                            Logger.Instance.Debug(string.Format("Management service on {0} is available", mgmtServiceInfo.Name));

                            // Only a true result ends polling. Otherwise the loop waits five
                            // seconds here plus five at the loop end, ten seconds per retry,
                            // against five when the repository is unreachable.
                            if (statusSender.CheckForCachedStatuses())
                            {
                                managementServiceAvailable = true;
                                break;
                            }
                            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Debug(string.Format("Management service on {0} is not available because of: {1}", mgmtServiceInfo.Name, e.Message));
                    }

                    Logger.Instance.Debug(string.Format("Management service on {0} poller sleeping for {1} seconds", mgmtServiceInfo.Name, BackupServiceConstants.PollManagementServiceInterval));
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(BackupServiceConstants.PollManagementServiceInterval));
                }
            }
            finally
            {
                Logger.Instance.Debug("Stopping management service poller thread...");
                // Also set on a stop without success, so a stopped poller never reports the
                // service as unavailable.
                managementServiceAvailable = true;
                SetStopped();
            }
        }
    }
}
