// Plain stand-in for the management service's agent endpoint (IManagementServiceAgent) that backup services
// report to. It keeps what they send in memory. It holds no licence, so every heartbeat is refused with the
// licensing error; the farm it names is the one set in Farm.
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Service.Management
{
    /// <summary>Registered SingleCall: every call gets a new instance, so the state is static.</summary>
    public sealed class ManagementServiceAgent : ServiceBase, IManagementServiceAgent
    {
        public static readonly List<ManagementServiceHeartbeatInfo> Heartbeats = new List<ManagementServiceHeartbeatInfo>();
        public static readonly List<OperationStatus> Statuses = new List<OperationStatus>();
        public static readonly List<string> SuspendedServers = new List<string>();
        public static readonly List<OperationConfig> ImportedOperations = new List<OperationConfig>();
        public static readonly List<LivePBServer> LiveServers = new List<LivePBServer>();
        public static readonly List<VssComponent> VssComponents = new List<VssComponent>();
        public static readonly SPFarmInformation Farm = new SPFarmInformation();

        public void ReceiveStatus(IList<OperationStatus> statuses, Guid farmId)
        {
            lock (Statuses) Statuses.AddRange(statuses);
        }

        public bool RepositoryAvailable()
        {
            return true;
        }

        public RefreshIntervals BackupServiceHeartbeat(ManagementServiceHeartbeatInfo heartbeatInfo)
        {
            lock (Heartbeats) Heartbeats.Add(heartbeatInfo);
            throw new LicensingException(string.Format("No licence on this management service covers backup service {0}.", heartbeatInfo.ServerName));
        }

        public void UpdateLiveServers(PBSerializedObjectList<LivePBServer> liveServers)
        {
            lock (LiveServers)
                foreach (LivePBServer server in liveServers)
                    LiveServers.Add(server);
        }

        public void UpdateVssFarmComponents(IList<VssComponent> vssComponents, Guid farmId)
        {
            lock (VssComponents) VssComponents.AddRange(vssComponents);
        }

        public void SaveImportedOperation(OperationConfig operation, Version backupSetAssemblyVersion)
        {
            lock (ImportedOperations) ImportedOperations.Add(operation);
        }

        public void SuspendBackupService(string serverName)
        {
            lock (SuspendedServers) SuspendedServers.Add(serverName);
        }

        public SPFarmInformation GetFarmInfoForBackupService(string backupServerName)
        {
            return Farm;
        }

        public bool IsBackupServerAWfe(string serverName, Guid farmId)
        {
            return farmId == Farm.FarmId;
        }
    }
}
