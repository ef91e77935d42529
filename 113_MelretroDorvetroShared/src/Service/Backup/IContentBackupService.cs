using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.SharePoint;
using Melretro.Dorvetro.Shared.SiteCollectionCache;
using Melretro.Dorvetro.Shared.SP;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SQL;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Melretro.IO;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    [ServiceContract]
    [ServiceKnownType(typeof(BackupSet))]
    [ServiceKnownType(typeof(Melretro.Dorvetro.Shared.SQL.SqlConnectionBuilder))]
    [ServiceKnownType(typeof(Melretro.Dorvetro.Shared.SQL.SqlCredentials))]
    public interface IContentBackupService : IServiceBase
    {
        [OperationContract]
        IDictionary<string, bool> ValidateDomainUsers(IList<string> usersList);

        [OperationContract]
        List<string> GetContentDatabases(string sqlServerName, string sqlUserName, string sqlUserPassword);

        [OperationContract]
        List<SQLBackupSet> GetSQLBackupSets(BackupSetFilter backupSetFilter, IDictionary<string, IList<string>> selectedSqlServers);

        [OperationContract]
        List<SQLBackupSet> BuildBackupSetsFromSQLFiles(IList<string> bakFilesPath, string connectionString, SQLBackupPreferences backupsetPreferences, bool onlyCheckPassword);

        [OperationContract]
        SQLBackupSet RebuildSqlBackupSet(SQLBackupSet backupSet);

        [OperationContract]
        bool TestContentDBSqlConnection(ISqlConnectionDataProvider sqlConnectionDataProvider);

        [OperationContract]
        System.Version GetFarmBuildVersion();

        [OperationContract]
        System.Guid GetFarmId();

        [OperationContract]
        bool IsLocalFarmMoss();

        [OperationContract]
        PBSerializedObjectList<SPWrappers.Live.LivePBServer> GetLiveServers();

        [OperationContract]
        IList<SQLServer> GetSQLServers();

        [OperationContract]
        string GetServerNetBiosName(string serverName);

        [OperationContract]
        HostNamedSSLCapabilities GetHNSCRestoreRestricctions(string hostNamedUrl);

        [OperationContract]
        SQLServerInformation GetSQLServerInformation(ISqlConnectionDataProvider sqlCredentials);

        [OperationContract]
        IDictionary<string, string> GetDBServersNetBiosNames(IEnumerable<string> servers);

        [OperationContract]
        PBSerializedObjectList<SPWrappers.Live.LivePBServer> GetAllLiveServers();

        /// <summary>
        /// Gets the live web applications for a logged in user.
        ///
        /// The business logic for what a user can see:
        /// If the user is a member of the SharePoint farm's administration group:
        /// Display all web applications (live) to the user.
        /// 
        /// If the user is NOT a member of the SharePoint farm's administration group:
        /// 1. Display web applications that have been granted "Full Control" by policy.
        /// 2. Display web applications for the web items that the user has access into.
        /// </summary>
        /// <param name="username">Name of the logged in user.</param>
        /// <returns>List of live.LivePBWebApplication objects that the user has access to in the SharePoint farm.</returns>
        [OperationContract]
        PBSerializedObjectList<SPWrappers.Live.LivePBWebApplication> GetLiveWebApplications(string username);

        [OperationContract]
        SPWrappers.Live.LivePBWebApplication GetLiveWebApplication(Guid webServiceId, Guid webApplicationId, string username);

        [OperationContract]
        SPWrappers.Live.LivePBWeb GetLiveWeb(Guid siteId, Guid webId, string username);

        /// <summary>
        /// Gets the live document libraries for a logged in user.
        ///
        /// The business logic for what a user can see:
        /// If the user is a member of the SharePoint farm's administration group:
        /// Display all document libraries (lists with type "DocumentLibrary") to the user.
        /// 
        /// If the user is NOT a member of the SharePoint farm's administration group:
        /// 1. Display document libraries for the lists (lists with type "DocumentLibrary") that the user has access into.
        /// </summary>
        /// <param name="username">Name of the logged in user.</param>
        /// <returns>List of live.LivePBList objects that the user has access to in the SharePoint farm.</returns>
        [OperationContract]
        PBSerializedObjectList<SPWrappers.Live.LivePBList> GetLiveDocumentLibraries(Guid siteId, Guid webId, string username);

        /// <summary>
        /// This method checks a given user belongs the SharePoint Farm Administration Group.
        /// </summary>
        /// <param name="username">Name of the logged in user.</param>
        /// <returns>Returns true if a user belongs the SharePoint Farm Administration Group; false otherwise.</returns>
        [OperationContract]
        bool IsUserSPFarmAdmin(string username);

        /// <summary>
        /// This method checks a given user has whether a policy that grants him the permission to view Central Administration web applications.
        /// </summary>
        /// <param name="username">Name of the logged in user.</param>
        /// <returns>Returns true if a user has whether a policy that grants him the permission to view Central Administration web applications; false otherwise.</returns>
        [OperationContract]
        bool IsUserFullControlByPolicy(Guid webAppId, string webAppName, string username);

        /// <summary>
        /// Restore the latest version of the file base.
        /// 
        /// Files are saved into a 7-zip archive. This method unzips a file and copies the file to the recovered location.
        /// </summary>
        /// <param name="restoreConfig">Restore configuration options.</param>
        /// <param name="fileBytes">Byte array of file data.</param>
        /// <returns>An operation status code from the attempted file restore.</returns>
        [OperationContract]
        OperationStatusCode GetFileData(PartialRestoreOperationConfig restoreConfig, out string output, out byte[] fileBytes);

        /// <summary>
        /// Will return back backup sets filtered on a per request basis.
        /// </summary>
        [OperationContract]
        [NetDataContractFormat]
        PartialBackupSetList GetPartialBackupSets(List<PartialBackupSetRequest> partialBackupSetRequests);

        /// <summary>
        /// Retrieve a single SPSerializedObject from a backup set.
        /// </summary>
        /// <param name="objectFileName">The name of the object file on disk. If this value is passed in as null, we assume that the file name is the guid + .zip. If this value is not null, then we parse the objectFileName and append ".zip" to the end of it to locate the object file on disk.</param>
        [OperationContract]
        [NetDataContractFormat]
        Melretro.Dorvetro.Shared.Partial.PBCompressedObject GetPartialBackupSetCompressedObject(PartialBackupSetRequest backupSetRequest, Guid objectGuid, string objectFileName);

        /// <summary>
        /// Return all guids for a given backup set.
        /// </summary>
        [OperationContract]
        List<PartialBackupSetObjectInfo> GetPartialBackupSetCompressedObjectGuids(PartialBackupSetRequest backupSetRequest);

        /// <summary>
        /// Deletes a single, non-incremental backup set on disk from a backup set.
        /// </summary>
        /// <param name="isGroomingProcess">Grooming logs flag.</param>
        /// <returns>DeleteBackupSetMessage object that contains a status of success or failure to delete the backup set.</returns>
        [OperationContract]
        DeleteBackupSetMessage DeletePartialBackupSet(PartialBackupSetRequest partialBackupSetRequest, bool isGroomingProcess);

        /// <summary>
        /// If the content database backup files are NOT on the local backup server, the backup files will not reside at the appropriate location for searching in the management serve.  This method will pull back files from the backup server to this server at the fixed location for searching.
        /// </summary>
        [OperationContract]
        void OpenBackupSetDirectory(StorageOptions storageOptions, string backupSetDirectory);

        [OperationContract]
        Exception IsBackupSetAvailable(StorageOptions storageOptions, string backupSetDirectory);

        /// <summary>
        /// Used for upgrading a file backup set saved by a 5.1 dorvetro to the location utilized by 6.0.
        /// </summary>
        [OperationContract]
        void UpgradeBackupSetDirectory(string backupSetRoot, Guid backupSetGuid);

        /// <summary>
        /// Detects if the solution is deployed in the given farm and if its version is already the latest one.
        /// </summary>
        /// <param name="solution">Information of the solution to be checked.</param>
        [OperationContract]
        bool DetectSharePointSolution(SharePointSolution solution);

        /// <summary>
        /// Deploys the solution in all site collections specified.
        /// </summary>
        /// <param name="solution">Information of the solution to be deployed.</param>
        /// <param name="siteCollectionUrls">List of urls of site collections in which the solution must be deployed.</param>
        [OperationContract]
        void DeploySharePointSolution(SharePointSolution solution, IList<string> siteCollectionUrls);

        /// <summary>
        /// Repairs the solution.
        /// </summary>
        /// <param name="solution">Information of the SharePoint solution to be repaired.</param>
        [OperationContract]
        void RepairSharePointSolution(SharePointSolution solution);

        /// <summary>
        /// Removes the solution.
        /// </summary>
        /// <param name="solution">Information of the solution to be removed.</param>
        [OperationContract]
        void RemoveSharePointSolution(SharePointSolution solution);

        [OperationContract]
        Dictionary<string, object> GetFarmProperties(IList<string> farmPropertyKeys);

        [OperationContract]
        void SaveFarmProperties(IDictionary<string, object> farmProperties);

        [OperationContract]
        void RemoveFarmProperties(IList<string> farmPropertyKeys);

        [OperationContract]
        FarmGeneralInfo RetrieveFarmGeneralInfo();

        [OperationContract]
        IDictionary<string, long> RetrieveDatabasesSize(List<string> selectedDatabases);

        [OperationContract]
        bool Ping();

        [OperationContract]
        Guid DiscoverFarmId(string machineName);

        [OperationContract]
        Dictionary<string, string> GetFarmSizeDetailsBck();

        /// <summary>
        /// This method gets the Application Service Commponents of the current farm
        /// </summary>
        /// <param name="serverName">Name of the server where the Application Service Components are located</param>
        /// <returns>Return the application service components</returns>
        [OperationContract]
        List<Melretro.Dorvetro.Shared.VSS.ApplicationService.ApplicationServiceComponent> GetApplicationServiceComponents(string serverName);
    }
}
