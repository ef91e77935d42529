using System;
using System.Collections.Generic;
using System.ServiceModel;

using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Melretro.Dorvetro.Shared.SharePoint;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>
    /// WCF service for management service to expose to backup services.
    /// Normally only used by a backup service running on a MOSS SP server.
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(VssComponent))]
    [ServiceKnownType(typeof(VssWriterComponent))]
    [ServiceKnownType(typeof(VssAppServiceNonWriterComponent))]
    [ServiceKnownType(typeof(VssNonWriterComponent))]
    [ServiceKnownType(typeof(VssComponentDependency))]
    [ServiceKnownType(typeof(VssWriterComponentDependency))]
    [ServiceKnownType(typeof(VssNonWriterComponentDependency))]
    public interface IManagementServiceAgent : IServiceBase
    {
        /// <summary>
        /// New Service Status objects received as updates.  These status objects may represent a status from a backup service.
        /// </summary>
        /// <param name="statuses">List of status objects</param>
        /// <param name="farmId">FarmId associated with these status objects.  Some statuses have this information but not all.</param>
        [OperationContract]
        void ReceiveStatus(IList<OperationStatus> statuses, Guid farmId);

        [OperationContract]
        bool RepositoryAvailable();

        /// <summary>
        /// Checks in with management service.  Management service may return new update interval info.
        /// </summary>
        /// <returns>Update refresh info for heartbeat and status sending frequency.  Null if still using as specified in config file.</returns>
        [OperationContract]
        RefreshIntervals BackupServiceHeartbeat(ManagementServiceHeartbeatInfo heartbeatInfo);

        /// <summary>
        /// Updates live servers on this farm.  Management service will not ask for this unless it needs to get the servers.
        /// </summary>
        /// <param name="liveServers">List of servers in this farm with other information.</param>
        [OperationContract]
        void UpdateLiveServers(PBSerializedObjectList<LivePBServer> liveServers);

        [OperationContract]
        void UpdateVssFarmComponents(IList<VssComponent> vssComponents, Guid farmId);

        /// <summary>
        /// Saves an operation for later retrieval.  This is used by backup services that can detect new operation sets on the machine (for example, imported backup sets).
        /// </summary>
        /// <param name="operation">Operation config</param>
        /// <param name="backupSetAssemblyVersion">Assembly version of the build for which the backup set was created</param>
        [OperationContract]
        void SaveImportedOperation(OperationConfig operation, Version backupSetAssemblyVersion);

        /// <summary>
        /// Sets the Backup Service OperationalStatus to "Suspended."
        /// </summary>
        /// <param name="serverName">Server name.</param>
        [OperationContract]
        void SuspendBackupService(string serverName);

        /// <summary>
        /// Provides the backup service with all the farm information required.
        /// </summary>
        /// <param name="backupServerName">Name of the backup service requesting the information.</param>
        /// <returns>SPFarm information</returns>
        [OperationContract]
        SPFarmInformation GetFarmInfoForBackupService(string backupServerName);

        [OperationContract]
        bool IsBackupServerAWfe(string serverName, Guid farmId);
    }
}
