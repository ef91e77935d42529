/*
 * Provides a blocking wait for the first registered management service.
 */
using System;
using System.Threading;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Service.Backup.Task
{
    static class TaskHelper
    {
        private const int WaitManagementServices = 1000;
        /// <summary>
        /// Sleeps one second before each check and loops with no timeout, so the caller blocks
        /// until ManagementServiceManager reports at least one service; the returned array is never
        /// empty.
        /// </summary>
        internal static ManagementServiceInfo[] WaitForAnyManagementService()
        {
            ManagementServiceInfo[] infos;
            do
            {
                Logger.Instance.Verbose("Waiting for any management service");
                Thread.Sleep(TimeSpan.FromMilliseconds(WaitManagementServices));
                infos = ManagementServiceManager.Instance.GetAllServices();
            }

            while (infos.Length == 0);
            return infos;
        }
    }
}
