using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Melretro.IO;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    /// <summary>
    /// The farm side of the content-database provider: it holds no SharePoint state of its own, so questions
    /// about the live farm, its databases, service applications and timer jobs go to the content provider,
    /// which owns the SharePoint object model in this process.
    /// </summary>
    public partial class CdbSPProtectionProvider
    {
        private static ISPProtectionProvider ContentProvider
        {
            get { return SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Main); }
        }

        // The list item cache belongs to the content provider, whose Stop stops its monitor; that serves both providers.
        private static void StopListItemCacheMonitor()
        {
            ContentProvider.Stop();
        }

        public void ImportBackupSet(StorageOptions storageOptions, string backupSetRoot, string subDirectory, string managementServiceName)
        {
            ContentProvider.ImportBackupSet(storageOptions, backupSetRoot, subDirectory, managementServiceName);
        }

        public void EnsureServiceUserIsSPFarmAdmin() { ContentProvider.EnsureServiceUserIsSPFarmAdmin(); }

        public bool IsUserSPFarmAdmin(string username) { return ContentProvider.IsUserSPFarmAdmin(username); }

        public PBSerializedObjectList<LivePBServer> GetLiveServers() { return ContentProvider.GetLiveServers(); }

        public PBSerializedObjectList<LivePBServer> GetAllLiveServers() { return ContentProvider.GetAllLiveServers(); }

        public IDictionary<string, string> GetDataBasesBySPServer() { return ContentProvider.GetDataBasesBySPServer(); }

        public IList<string> GetSPWebApplicationPathRoots() { return ContentProvider.GetSPWebApplicationPathRoots(); }

        public IList<LivePBDatabase> GetOfflineDatabases() { return ContentProvider.GetOfflineDatabases(); }

        public void UninstallTimerJobs() { ContentProvider.UninstallTimerJobs(); }

        public List<ThridPartyDBInfo> GetThirdPartyDatabases() { return ContentProvider.GetThirdPartyDatabases(); }

        public IList<LivePBServer> GetThirdPartySQLDatabaseServers() { return ContentProvider.GetThirdPartySQLDatabaseServers(); }

        public SPRequestResult BackupServiceApplication(string backupSetRootPath, List<string> serviceApplicatios)
        {
            return ContentProvider.BackupServiceApplication(backupSetRootPath, serviceApplicatios);
        }

        public SPRequestResult RestoreServiceApplication(string backupSetRootPath, List<string> serviceApplicatios)
        {
            return ContentProvider.RestoreServiceApplication(backupSetRootPath, serviceApplicatios);
        }

        public List<ServiceApplicationDescriptor> RetrieveServiceApplicationDescriptors()
        {
            return ContentProvider.RetrieveServiceApplicationDescriptors();
        }

        // VSS components are the VSS provider's to list.
        public IList<VssComponent> GetVssComponents()
        {
            return SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Vss).GetVssComponents();
        }
    }
}
