using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Service.Backup.Events;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.IO;
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using System.Threading;

namespace Melretro.Dorvetro.Service.Backup
{
    public interface ISPProtectionProvider
    {
        /// <summary>
        /// Implement this method to perform any startup actions.
        /// </summary>
        /// <param name="initialStartAttemptedSignal">
        /// Signal that initial initialization has been attempted. This signal will be used by the BackupService.Status.Start method to assure that
        /// required system properties are set before the service reports as "running". This signal must be set at some point in the Start method or 
        /// Service.Start will wait forever for it.
        /// </param>
        void Start(ManualResetEvent initialStartAttemptedSignal);

        /// <summary>
        /// Implement this method to shut down properly. No threads should be running when this method returns.
        /// </summary>
        void Stop();

        OperationStatus CreateStatus(OperationStatusType statusType, OperationConfig operationConfig);

        /// <summary>
        /// This should return the Operation implementation appropriate to the type of OperationConfig, and with the OperationConfig as its configuration parameter.
        /// </summary>
        Operation CreateOperation(OperationConfig operationConfig);

        void SetProviderConfiguration(BackupServiceConfig serviceConfig, string serviceUsername);

        void ImportBackupSet(StorageOptions storageOptions, string backupSetRoot, string subDirectory, string managementServiceName);

        void EnsureServiceUserIsSPFarmAdmin();

        bool IsUserSPFarmAdmin(string username);

        PBSerializedObjectList<LivePBServer> GetLiveServers();
        PBSerializedObjectList<LivePBServer> GetAllLiveServers();

        IDictionary<string, string> GetDataBasesBySPServer();

        IList<string> GetSPWebApplicationPathRoots();

        IList<LivePBDatabase> GetOfflineDatabases();

        void GrantFullControlToWebApplications();

        void UninstallTimerJobs();

        List<ThridPartyDBInfo> GetThirdPartyDatabases();

        IList<LivePBServer> GetThirdPartySQLDatabaseServers();

        // these will be called when claimed api was used as web app has authentication(mapped type = "Integrated Windows Authentication")
        // all the logic related to this is now supposed to behave as if Host Header web application. so we will be no longer using RootSc
        // but should use HostNamedSc. so we will be taking web app's HostNamedSc and use it in all operations related to backup restore.
        // backup report , 

        HostNamedSSLCapabilities CheckHostNamedSCSSLCapabilities(string hostNamedRootSCUrl);

        SPRequestResult BackupServiceApplication(string backupSetRootPath, List<String> serviceApplicatios);

        SPRequestResult RestoreServiceApplication(string backupSetRootPath, List<String> serviceApplicatios);

        List<ServiceApplicationDescriptor> RetrieveServiceApplicationDescriptors();

        IList<VssComponent> GetVssComponents();

        event EventHandler<OperationConfigEventArgs> OperationConfigImported;

        event EventHandler<StatusSubmittedEventArgs> StatusSubmitted;

        event EventHandler<OperationEventArgs> OperationCompleted;
    }
}
