/*
 * Periodic task, run at the configured live-servers refresh interval, that reads the farm's live
 * servers from the Main protection provider and pushes them to management services. It first
 * blocks until at least one management service is registered, then sends the list only to services
 * whose IsWfeServerInFarm is set.
 */
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared;
using System;
using Melretro.Dorvetro.Service.Backup;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Service.Backup.Task
{
    public class TaskRetrieveSpLiveServers : AsyncTask
    {
        public override string GetName()
        {
            return "Retrieve Live Servers Task";
        }

        public TaskRetrieveSpLiveServers()
            : base(BackupServer.Instance.ServiceConfig.LiveServersRefreshInterval)
        {
        }

        #region Private Methods
        private void UpdateServers(ManagementServiceInfo[] infos, PBSerializedObjectList<LivePBServer> liveServers)
        {
            ConcurrencyHelper.ProcessData(infos, delegate(ManagementServiceInfo managementServer)
            {
                if (!managementServer.IsWfeServerInFarm)
                    return;

                managementServer.ManagementService.UpdateLiveServers(liveServers);
            }, false);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Any failure, including the PBException thrown when the Main provider's assembly cannot
        /// be loaded, is logged as a warning and ends this run without rethrowing.
        /// </summary>
        protected override void DoTask()
        {
            try
            {
                ManagementServiceInfo[] infos = TaskHelper.WaitForAnyManagementService();

                ISPProtectionProvider provider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Main);
                PBSerializedObjectList<LivePBServer> liveServers = new PBSerializedObjectList<LivePBServer>();

                if (provider != null)
                {
                    liveServers = provider.GetAllLiveServers();
                    UpdateServers(infos, liveServers);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(e);
            }
        }
        #endregion
    }
}
