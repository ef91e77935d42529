using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>
    /// Client of a management service's agent endpoint, like the other service brokers: each call reaches
    /// the service through the configured transport and releases the channel afterwards.
    /// </summary>
    public class ManagementServiceAgentBroker : IManagementServiceAgent
    {
        private readonly Uri[] uris;

        private ManagementServiceAgentBroker(Uri[] uris)
        {
            this.uris = uris;
        }

        public static IManagementServiceAgent GetProxy(Uri uri)
        {
            return new ManagementServiceAgentBroker(new[] { uri });
        }

        public void ReceiveStatus(IList<OperationStatus> statuses, Guid farmId)
        {
            var service = Broker.GetServiceInstance<IManagementServiceAgent>(uris);
            try
            {
                service.ReceiveStatus(statuses, farmId);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public bool RepositoryAvailable()
        {
            var service = Broker.GetServiceInstance<IManagementServiceAgent>(uris);
            try
            {
                return service.RepositoryAvailable();
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public RefreshIntervals BackupServiceHeartbeat(ManagementServiceHeartbeatInfo heartbeatInfo)
        {
            var service = Broker.GetServiceInstance<IManagementServiceAgent>(uris);
            try
            {
                return service.BackupServiceHeartbeat(heartbeatInfo);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public void UpdateLiveServers(PBSerializedObjectList<LivePBServer> liveServers)
        {
            var service = Broker.GetServiceInstance<IManagementServiceAgent>(uris);
            try
            {
                service.UpdateLiveServers(liveServers);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public void UpdateVssFarmComponents(IList<VssComponent> vssComponents, Guid farmId)
        {
            var service = Broker.GetServiceInstance<IManagementServiceAgent>(uris);
            try
            {
                service.UpdateVssFarmComponents(vssComponents, farmId);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public void SaveImportedOperation(OperationConfig operation, Version backupSetAssemblyVersion)
        {
            var service = Broker.GetServiceInstance<IManagementServiceAgent>(uris);
            try
            {
                service.SaveImportedOperation(operation, backupSetAssemblyVersion);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public void SuspendBackupService(string serverName)
        {
            var service = Broker.GetServiceInstance<IManagementServiceAgent>(uris);
            try
            {
                service.SuspendBackupService(serverName);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public SPFarmInformation GetFarmInfoForBackupService(string backupServerName)
        {
            var service = Broker.GetServiceInstance<IManagementServiceAgent>(uris);
            try
            {
                return service.GetFarmInfoForBackupService(backupServerName);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public bool IsBackupServerAWfe(string serverName, Guid farmId)
        {
            var service = Broker.GetServiceInstance<IManagementServiceAgent>(uris);
            try
            {
                return service.IsBackupServerAWfe(serverName, farmId);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public Version GetVersion()
        {
            var service = Broker.GetServiceInstance<IManagementServiceAgent>(uris);
            try
            {
                return service.GetVersion();
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }
    }
}
