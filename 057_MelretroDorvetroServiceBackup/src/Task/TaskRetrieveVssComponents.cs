/*
 * Periodic task, run at the configured VSS components refresh interval, that reads the farm's VSS
 * components from the Vss protection provider and sends them to management services. It waits
 * until any management service is registered and skips services whose IsWfeServerInFarm is false.
 */
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared;
using System;
using Melretro.Dorvetro.Service.Backup;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.Helpers;
using System.Collections.Generic;
using Melretro.Dorvetro.Service.Backup.Service;

namespace Melretro.Dorvetro.Service.Backup.Task
{
    public class TaskRetrieveVssComponents : AsyncTask
    {
        public override string GetName()
        {
            return "Retrieve Vss Component Task";
        }

        public TaskRetrieveVssComponents()
            : base(BackupServer.Instance.ServiceConfig.VssComponentsRefreshInterval)
        {
        }

        #region Private Methods
        private void UpdateVssComponents(ManagementServiceInfo[] infos, IList<VssComponent> vssComponents)
        {
            ConcurrencyHelper.ProcessData(infos, delegate(ManagementServiceInfo managementServer)
            {
                if (!managementServer.IsWfeServerInFarm)
                    return;

                // FarmId comes from the BackupServer singleton and is read separately for each
                // service.
                managementServer.ManagementService.UpdateVssFarmComponents(vssComponents, BackupServer.Instance.FarmId);

            }, false);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Failures, including a PBException when PBVSSBackup.dll or its provider type cannot be
        /// loaded, are logged as warnings and end this run without rethrowing.
        /// </summary>
        protected override void DoTask()
        {
            try
            {
                ManagementServiceInfo[] infos = TaskHelper.WaitForAnyManagementService();

                ISPProtectionProvider provider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Vss);
                if (provider != null)
                {
                    IList<VssComponent> vssComponents = provider.GetVssComponents();
                    UpdateVssComponents(infos, vssComponents);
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
