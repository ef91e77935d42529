/*
 * Lets clients call IContentBackupService as if it were local. Each method resolves a service
 * instance from the stored endpoint URIs through Broker.GetServiceInstance, forwards its arguments
 * untouched and returns the result as is. A finally block then passes the instance to
 * Broker.CleanUpRemoteChannel, so cleanup runs on success and on exceptions alike. Nothing carries
 * over between calls except the last instance left in the service field, so every method pays for
 * a fresh lookup. Most methods use the one-argument lookup. The SharePoint solution methods pass
 * SharedConstants.SharePointSolutionsTimeoutSeconds as a second argument, and the farm property
 * methods pass 600 in that position.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SQL;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Melretro.IO;
using Melretro.Dorvetro.Shared.ContentDB;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    public class ContentBackupServiceBroker : IContentBackupService
    {
        /// <summary>
        /// Serves as the lookup target for every method. The same array reference given to GetProxy
        /// is kept, so any later change the caller makes to that array is seen by subsequent calls.
        /// </summary>
        private readonly System.Uri[] uris;
        /// <summary>
        /// Written at the start of every method and read in its finally block. No method relies on
        /// a value left by another, since each call replaces it before use.
        /// </summary>
        private IContentBackupService service;

        /// <summary>
        /// Returns the broker typed as the interface, which keeps the concrete class and its
        /// private constructor hidden. Calling code cannot tell it apart from the service it
        /// forwards to.
        /// </summary>
        public static IContentBackupService GetProxy(System.Uri[] uris)
        {
            return new ContentBackupServiceBroker(uris);
        }

        /// <summary>
        /// Single-endpoint convenience that builds a one-element array. GetProxy(u) and
        /// GetProxy(new Uri[] { u }) therefore produce equivalent brokers.
        /// </summary>
        public static IContentBackupService GetProxy(System.Uri uri)
        {
            return GetProxy(new Uri[] { uri });
        }

        /// <summary>
        /// Private so that all construction goes through GetProxy. It only records the endpoints
        /// and performs no lookup, so nothing is contacted until the first method call.
        /// </summary>
        private ContentBackupServiceBroker(System.Uri[] uris)
        {
            this.uris = uris;
        }

        /// <summary>
        /// The SQL server name, user and password are passed as plain string arguments to the
        /// remote call. The broker neither checks nor transforms them, so null or empty values
        /// reach the service unchanged.
        /// </summary>
        public List<string> GetContentDatabases(string sqlServerName, string sqlUserName, string sqlUserPassword)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetContentDatabases(sqlServerName, sqlUserName, sqlUserPassword);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// The filter and the server-to-database map are both handed to the service instance as
        /// received. The broker applies no filtering of its own based on selectedSqlServers.
        /// </summary>
        public List<SQLBackupSet> GetSQLBackupSets(Melretro.Dorvetro.Shared.SQL.BackupSetFilter backupSetFilter, IDictionary<string, IList<string>> selectedSqlServers)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetSQLBackupSets( backupSetFilter, selectedSqlServers);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// onlyCheckPassword defaults to false on this class's signature. C# binds default values
        /// at compile time from the static type, so callers holding the IContentBackupService type
        /// get whatever default the interface declares. The value is always passed explicitly to
        /// the remote call.
        /// </summary>
        public List<SQLBackupSet> BuildBackupSetsFromSQLFiles(IList<string> bakFilesPath, string connectionString, SQLBackupPreferences backupsetPreferences, bool onlyCheckPassword=false)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.BuildBackupSetsFromSQLFiles( bakFilesPath,  connectionString,  backupsetPreferences, onlyCheckPassword);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// The result is whatever the service returns. The broker does not copy that result back
        /// into the backupSet argument, so callers should use the return value.
        /// </summary>
        public SQLBackupSet RebuildSqlBackupSet(SQLBackupSet backupSet)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.RebuildSqlBackupSet( backupSet);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public bool TestContentDBSqlConnection(ISqlConnectionDataProvider sqlConnectionDataProvider)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.TestContentDBSqlConnection( sqlConnectionDataProvider);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public IList<SQLServer> GetSQLServers()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetSQLServers();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public Version GetFarmBuildVersion()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetFarmBuildVersion();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public Guid GetFarmId()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetFarmId();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public bool IsLocalFarmMoss()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.IsLocalFarmMoss();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// GetLiveServers and GetAllLiveServers are separate remote operations with the same return
        /// type. The broker forwards each to its own counterpart and never merges or filters their
        /// lists.
        /// </summary>
        public PBSerializedObjectList<LivePBServer> GetLiveServers()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetLiveServers();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public string GetServerNetBiosName(string serverName)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetServerNetBiosName(serverName);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public SQLServerInformation GetSQLServerInformation(ISqlConnectionDataProvider sqlCredentials)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetSQLServerInformation(sqlCredentials);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// The broker neither enumerates nor copies servers; it passes the same sequence object to
        /// the service instance.
        /// </summary>
        public IDictionary<string, string> GetDBServersNetBiosNames(IEnumerable<string> servers)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetDBServersNetBiosNames(servers);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// The method name is kept exactly as the interface spells it. Renaming it here alone would
        /// stop this class from implementing IContentBackupService.
        /// </summary>
        public HostNamedSSLCapabilities GetHNSCRestoreRestricctions(string hostNamedUrl)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetHNSCRestoreRestricctions(hostNamedUrl);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// Returns a collection of all live server names in SP farm.
        /// </summary>
        /// <returns>collection of live servers</returns>
        public PBSerializedObjectList<LivePBServer> GetAllLiveServers()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetAllLiveServers();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// Returns a list of all live web applications in a farm.
        /// </summary>
        /// <returns>list of live web applications</returns>
        public PBSerializedObjectList<LivePBWebApplication> GetLiveWebApplications(string username = "")
        {
            // When the argument is omitted through this class type, username defaults to the empty
            // string. It is forwarded as given, so the service then receives an empty string
            // rather than null.
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetLiveWebApplications(username);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// Returns a single web application object.
        /// </summary>
        /// <param name="webApplicationId"></param>
        /// <returns>single web application object</returns>
        public LivePBWebApplication GetLiveWebApplication(Guid webServiceId, Guid webApplicationId, string username = "")
        {
            // webServiceId and webApplicationId are both Guid, so the compiler accepts them in
            // swapped order. The broker forwards them positionally as received, so the order must
            // be checked by hand at each call site.
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetLiveWebApplication(webServiceId, webApplicationId, username);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// Returns a single web (aka site) object.
        /// </summary>
        /// <param name="siteId"></param>
        /// <param name="webId"></param>
        /// <returns>single web object</returns>
        public LivePBWeb GetLiveWeb(Guid siteId, Guid webId, string username = "")
        {
            // siteId and webId share the Guid type, so a swapped pair compiles without warning.
            // The broker forwards them in the order received.
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetLiveWeb(siteId, webId, username);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// Returns a list of document libraries in a site (aka web).
        /// </summary>
        /// <param name="siteId"></param>
        /// <param name="webId"></param>
        /// <returns>list of document libraries in a site</returns>
        public PBSerializedObjectList<LivePBList> GetLiveDocumentLibraries(Guid siteId, Guid webId, string username = "")
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetLiveDocumentLibraries(siteId, webId, username);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// Tells if the username is a SPFarm Administrator
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public bool IsUserSPFarmAdmin(string username)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.IsUserSPFarmAdmin(username);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// Tells if a username is Policy for full control for content on the webapplication
        /// </summary>
        /// <param name="webAppId"></param>
        /// <param name="webAppName"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public bool IsUserFullControlByPolicy(Guid webAppId,string webAppName, string username)
        {
            // webAppId and webAppName are forwarded together. The broker does not check that they
            // name the same web application.
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.IsUserFullControlByPolicy( webAppId, webAppName, username);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public OperationStatusCode GetFileData(PartialRestoreOperationConfig restoreConfig, out String output, out byte[] fileBytes)
        {
            // output and fileBytes are assigned only by the forwarded call. On a normal return
            // they hold the service's values alongside the returned status code. If the call
            // throws, the exception leaves after cleanup and the caller never reaches them.
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetFileData( restoreConfig, out output, out fileBytes);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// The request list is forwarded whole, in a single call to the service instance, whatever
        /// its length, including an empty list.
        /// </summary>
        public PartialBackupSetList GetPartialBackupSets(List<PartialBackupSetRequest> partialBackupSetRequests)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetPartialBackupSets( partialBackupSetRequests);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public PBCompressedObject GetPartialBackupSetCompressedObject(Shared.Partial.PartialBackupSetRequest backupSetRequest, Guid objectGuid, string objectFileName)
        {
            // The set request, objectGuid and objectFileName are all passed to the service as
            // given. The broker does not check them against each other.
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetPartialBackupSetCompressedObject( backupSetRequest, objectGuid, objectFileName);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public List<PartialBackupSetObjectInfo> GetPartialBackupSetCompressedObjectGuids(Shared.Partial.PartialBackupSetRequest backupSetRequest)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetPartialBackupSetCompressedObjectGuids( backupSetRequest);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public DeleteBackupSetMessage DeletePartialBackupSet(PartialBackupSetRequest partialBackupSetRequest, bool isGroomingProcess)
        {
            // isGroomingProcess is forwarded unchanged. The outcome comes back as a
            // DeleteBackupSetMessage return value. Only failures of the lookup or of the call
            // itself are raised as exceptions.
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.DeletePartialBackupSet(partialBackupSetRequest, isGroomingProcess);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void OpenBackupSetDirectory(StorageOptions storageOptions, string backupSetDirectory)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                this.service.OpenBackupSetDirectory(storageOptions, backupSetDirectory);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public Exception IsBackupSetAvailable(StorageOptions storageOptions, string backupSetDirectory)
        {
            // The availability result is an Exception returned as a value, not thrown, and the
            // broker passes it back untouched. Callers must inspect the return value, while
            // exceptions actually thrown by the lookup or the call still propagate.
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.IsBackupSetAvailable(storageOptions, backupSetDirectory);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void UpgradeBackupSetDirectory(string backupSetRoot, Guid backupSetGuid)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                this.service.UpgradeBackupSetDirectory(backupSetRoot, backupSetGuid);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public bool DetectSharePointSolution(SharePointSolution solution)
        {
            try
            {
                // Passes SharedConstants.SharePointSolutionsTimeoutSeconds to the lookup. All four
                // solution methods (detect, deploy, repair and remove) pass this same second
                // argument, so changing the constant affects them together.
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris, SharedConstants.SharePointSolutionsTimeoutSeconds);
                return this.service.DetectSharePointSolution(solution);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void DeploySharePointSolution(SharePointSolution solution, IList<string> siteCollectionUrls)
        {
            try
            {
                // siteCollectionUrls is forwarded alongside the solution exactly as received. The
                // broker does no null or emptiness check on the list.
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris, SharedConstants.SharePointSolutionsTimeoutSeconds);
                this.service.DeploySharePointSolution(solution, siteCollectionUrls);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void RepairSharePointSolution(SharePointSolution solution)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris, SharedConstants.SharePointSolutionsTimeoutSeconds);
                this.service.RepairSharePointSolution(solution);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void RemoveSharePointSolution(SharePointSolution solution)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris, SharedConstants.SharePointSolutionsTimeoutSeconds);
                this.service.RemoveSharePointSolution(solution);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public Dictionary<string, object> GetFarmProperties(IList<string> farmPropertyKeys)
        {
            try
            {
                // Passes the literal 600 as the second lookup argument. GetFarmProperties,
                // SaveFarmProperties and RemoveFarmProperties each repeat this literal instead of
                // using a named constant, so all three must be edited together to change it.
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris, 600);
                return this.service.GetFarmProperties(farmPropertyKeys);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void SaveFarmProperties(IDictionary<string, object> farmProperties)
        {
            try
            {
                // The dictionary is handed to the service as received. The broker neither
                // validates nor copies its keys and values.
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris, 600);
                this.service.SaveFarmProperties(farmProperties);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void RemoveFarmProperties(IList<string> farmPropertyKeys)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris, 600);
                this.service.RemoveFarmProperties(farmPropertyKeys);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public FarmGeneralInfo RetrieveFarmGeneralInfo()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.RetrieveFarmGeneralInfo();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// Retrieve a dictionary of database names and their sizes
        /// </summary>
        /// <param name="selectedDatabases">List of database names to search for</param>
        /// <returns>Dictionary of databases and size in bytes</returns>
        public IDictionary<string, long> RetrieveDatabasesSize(List<string> selectedDatabases)
        {
            try
            {
                // selectedDatabases is forwarded whole. The broker neither adds entries to nor
                // drops entries from the returned map, so its contents are exactly what the
                // service produces.
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.RetrieveDatabasesSize(selectedDatabases);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public bool Ping()
        {
            try
            {
                // Ping goes through the same lookup and cleanup as every other method. The broker
                // itself never produces false: any false comes from the service, and a failing
                // lookup or call surfaces as an exception.
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.Ping();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public Guid DiscoverFarmId(string machineName)
        {
            try
            {
                // machineName is forwarded to the service as given; the broker does not resolve it
                // itself.
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.DiscoverFarmId(machineName);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public Dictionary<string, string> GetFarmSizeDetailsBck()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetFarmSizeDetailsBck();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public IDictionary<string, bool> ValidateDomainUsers(IList<string> usersList)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.ValidateDomainUsers(usersList);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public List<ApplicationServiceComponent> GetApplicationServiceComponents(string serverName)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetApplicationServiceComponents(serverName);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }


        /// <summary>
        /// Uses the same one-argument lookup as most methods. BackupServiceBroker.GetVersion
        /// follows the identical pattern for the backup service.
        /// </summary>
        public Version GetVersion()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IContentBackupService>(uris);
                return this.service.GetVersion();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }
    }
}
