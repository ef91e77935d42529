/*
 * Declares the WCF service contract through which a console drives the management service: backup
 * servers and their web application bindings, VSS components and backup sets, SQL backup sets,
 * content trees, requests, operations and schedules, licensing, alerts, managed locations,
 * SharePoint solutions and farm connections. Most operations take a farm Guid, so one service can
 * answer for several registered farms and the caller names the farm on every call. Several tasks
 * are split into a start call that returns a request Guid and a second call that takes that Guid
 * to fetch the result. The caller must keep that Guid between the two calls. Overloaded methods
 * carry distinct Name values because WCF needs every operation name in one contract to be unique.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceProcess;

using Melretro.IO;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Management.Alerting;
using Melretro.Dorvetro.Shared.Service.SearchConditions;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SQL;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.LicenseValidator;
using Melretro.Dorvetro.Shared.ContentDB;
using Roles = Melretro.Dorvetro.Shared.Service.Security.Roles;
using FileExistsAction = Melretro.Dorvetro.Shared.Service.Backup.FileExistsAction;
using RestoreMode = Melretro.Dorvetro.Shared.Service.Backup.RestoreMode;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service.Management.Schedule;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>
    /// The DataContractSerializer accepts a value declared as a base class, interface or object
    /// only when its concrete type is known in advance. These attributes register the schedule
    /// subclasses, the VSS component and dependency classes and the SQL connection classes. That
    /// lets values such as the ScheduleBase entries from GetScheduledVssComponents or the
    /// ISqlConnectionDataProvider arguments cross the wire. A new subclass passed through a
    /// base-typed member must be added here, or serialization fails at run time.
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(List<ScheduleType>))]
    [ServiceKnownType(typeof(OperationType))]
    [ServiceKnownType(typeof(List<OperationStatusCode>))]
    [ServiceKnownType(typeof(List<OperationType>))]
    [ServiceKnownType(typeof(List<RequestType>))]
    [ServiceKnownType(typeof(AlertTriggerType))]
    [ServiceKnownType(typeof(OneTimeSchedule))]
    [ServiceKnownType(typeof(DailySchedule))]
    [ServiceKnownType(typeof(WeeklySchedule))]
    [ServiceKnownType(typeof(MonthlySchedule))]
    [ServiceKnownType(typeof(VssComponent))]
    [ServiceKnownType(typeof(VssWriterComponent))]
    [ServiceKnownType(typeof(Melretro.Dorvetro.Shared.VSS.ApplicationService.VssAppServiceNonWriterComponent))]
    [ServiceKnownType(typeof(VssNonWriterComponent))]
    [ServiceKnownType(typeof(OperationMetrics))]
    [ServiceKnownType(typeof(VssComponentDependency))]
    [ServiceKnownType(typeof(VssWriterComponentDependency))]
    [ServiceKnownType(typeof(VssNonWriterComponentDependency))]
    [ServiceKnownType(typeof(BackupSet))]
    [ServiceKnownType(typeof(SqlConnectionBuilder))]
    [ServiceKnownType(typeof(SqlCredentials))]
    public interface IManagementServiceConsole : IServiceBase
    {
        /// <summary>
        /// None of these operations is marked IsOneWay, so each call is request-reply. A void
        /// operation still blocks until the service answers, and a service-side exception comes
        /// back to the caller as a fault.
        /// </summary>
        [OperationContract] void UpdateBackupServicesStatus();

        [OperationContract] List<BackupServer> GetBackupServersPerFarm(Guid farmId);

        /// <summary>
        /// The dictionary is serialized as a sequence of key/value pairs. The client therefore
        /// receives a rebuilt dictionary with the same string keys, not a shared object, so changes
        /// to it never reach the service.
        /// </summary>
        [OperationContract] Dictionary<string, BackupServer> GetWebApplicationBindings();

        [OperationContract] void SwapBackupServiceOrders(int firstBackupServiceId, int secondBackupServiceId);

        [OperationContract] void PromoteBackupServerToPrimary(int backupServerId, Guid farmId);

        /// <summary>
        /// KeyValuePair is serialized with both its Key and its Value, so the string and the flag
        /// come back together in a single reply.
        /// </summary>
        [OperationContract] KeyValuePair<string, bool> IsPrimaryBackupServiceRunning(Guid farmId);

        [OperationContract] BackupServicesStatus GetNonRunningBackupServices(Guid farmId, bool useVssComponenets);

        [OperationContract] void SaveBackupServer(BackupServer backupServer);

        [OperationContract] void BindWebApplicationToBackupService(string webApplicationName, int backupServerId);

        [OperationContract] void UnbindWebApplication(string webApplicationName);

        [OperationContract] bool IsAnyBackupServiceRegisteredPerFarm(Guid farmId);

        /// <summary>
        /// Both this list and GetVssCoverageMap are typed as the VssComponent base class. The
        /// registered writer, non-writer and application-service subclasses let each concrete
        /// object arrive with its real type instead of failing serialization.
        /// </summary>
        [OperationContract] IList<VssComponent> GetVssComponents(Guid farmId);
        [OperationContract] VssBackupSetList GetVssBackupSets(IList<VssBackupSetRequest> vssBackupSetRequests, Guid farmId);

        [OperationContract] IList<VssComponent> GetVssCoverageMap(Guid farmId);

        [OperationContract] List<string> GetFarmConfigFileList(Guid backupSetGuid);

        /// <summary>
        /// The file comes back as one byte array inside the reply message, like
        /// GetNodeBinaryContent and RetrieveNodeBinaryContent, so its size is bounded by the
        /// binding's message size limits.
        /// </summary>
        [OperationContract] byte[] GetFarmConfigFile(Guid backupSetGuid, string filename, Guid farmId);

        /// <summary>
        /// Keys are VssComponent objects and each value maps a backup type to a schedule. Each
        /// ScheduleBase value has to be one of the four registered schedule subclasses so that it
        /// can be deserialized.
        /// </summary>
        [OperationContract]
        Dictionary<VssComponent, Dictionary<VssBackupType, ScheduleBase>> GetScheduledVssComponents(
            Guid excludeRequestGuid);

        [OperationContract] FarmGeneralInfo RetrieveFarmGeneralInfo();

        [OperationContract] FarmGeneralInfo RetrieveFarmGeneralInfoByName(string farmName);

        /// <summary>
        /// The components go in as a base-typed list and the sizes come back keyed by string. The
        /// client matches results to components through those string keys, not by object identity.
        /// </summary>
        [OperationContract] IDictionary<string, long> RetrieveDatabasesSize(IList<VssComponent> databaseComponents, Guid farmId);

        [OperationContract] byte[] GetNodeBinaryContent(string nodeId, string connectionString, Guid farmId);

        [OperationContract]
        System.Collections.Generic.IList<string> GetTemplates(
            Melretro.Dorvetro.Shared.ContentDB.SpContentNode spNode,
            Melretro.Dorvetro.Shared.ContentDB.SpContentMetadata metadata, Guid farmId);

        [OperationContract] IDictionary<string, string> GetLanguages(Guid farmId);

        [OperationContract]
        System.Collections.Generic.IList<string> GetContentDbs(
            Melretro.Dorvetro.Shared.ContentDB.SpContentNode spNode, Guid farmId);

        [OperationContract]
        IList<ManagedPath> GetManagedPaths(Melretro.Dorvetro.Shared.ContentDB.SpContentNode spNode,
                                           bool loadAllManagedPaths, Guid farmId);

        [OperationContract] IList<SQLServer> GetSQLServers(Guid farmId);

        /// <summary>
        /// The SQL server selection is a dictionary of string lists, sent as nested key/value
        /// entries in the same message as the filter.
        /// </summary>
        [OperationContract]
        List<SQLBackupSet> GetSQLBackupSets(BackupSetFilter backupSetFilter,
                                            IDictionary<string, IList<string>> selectedSqlServers, Guid farmId);

        [OperationContract]
        List<SQLBackupSet> BuildBackupSetsFromSQLFiles(IList<string> bakFilesPath, string connectionString,
                                                       SQLBackupPreferences backupsetPreferences, Guid farmId,
                                                       bool onlyCheckPassword);

        /// <summary>
        /// The backup set goes out and a separate SQLBackupSet comes back, so the client must use
        /// the returned object; its own argument is not updated in place.
        /// </summary>
        [OperationContract] SQLBackupSet RebuildSqlBackupSet(SQLBackupSet backupSet, Guid farmId);

        [OperationContract] SpContentTree GetSiteCollectionsTree(SpContentMetadata metadata, Guid farmId);

        [OperationContract] SpContentTree GetWebApplicationsTree(Guid farmId);

        /// <summary>
        /// The options object carries the whole load request, and the reply is a flat list of
        /// nodes, not an SpContentTree like GetSiteCollectionsTree and GetWebApplicationsTree
        /// return.
        /// </summary>
        [OperationContract] List<SpContentNode> LoadNodeContent(LoadSpNodeOptions loadOptions, Guid farmId);

        [OperationContract]
        string GetSiteUrl(SpContentNode node, SpContentMetadata metadata, Guid farmId);

        [OperationContract]
        string GetLinkUrl(SpContentNode node, SpContentMetadata metadata, Guid farmId);

        [OperationContract]
        SpContentNode GetMatchingNode(SpContentNode spContentNode,
                                      Melretro.Dorvetro.Shared.ContentDB.SpContentMetadata spContentMetadata, Guid farmId);

        [OperationContract]
        string GetSiteLanguageCode(SpContentNode spContentNode,
                                   SpContentMetadata spContentMetadata,
                                   Guid farmId);

        /// <summary>
        /// Returns only a Guid. GetSPConfigurationDatabaseInfo takes a request Guid, which fits the
        /// start-then-fetch shape this contract uses for installation and service status.
        /// </summary>
        [OperationContract] Guid InitRequestFarmInformationFromConfigDatabase(string hostname, AuthToken registryReadCredentials);

        [OperationContract]
        PBSerializedObjectList<Melretro.Dorvetro.Shared.SPWrappers.Live.LivePBServer> GetLiveServers(Guid farmId);

        /// <summary>
        /// First half of a start-then-fetch pair. The Guid returned here is the requestId that
        /// GetServicesStatusResult takes, so the result cannot be fetched before this call has
        /// returned.
        /// </summary>
        [OperationContract]
        Guid InitGetServicesStatus(List<Melretro.Dorvetro.Shared.Service.Backup.CheckServicesStatusRequest> checkServiceRequest);

        /// <summary>
        /// The result is keyed by Guid, one entry per key, and comes back as a rebuilt dictionary
        /// on the client side.
        /// </summary>
        [OperationContract]
        Dictionary<Guid, Melretro.Dorvetro.Shared.Service.Backup.FarmServersUpgradeStatus> GetServicesStatusResult(Guid requestId);

        [OperationContract]
        HostNamedSSLCapabilities GetHNSCRestoreRestricctions(string hostNamedUrl, Guid farmId);

        /// <summary>
        /// GetLiveServers, GetAllLiveServers and GetAllLiveServersForInitialConfiguration share one
        /// signature and return type. The operation chosen decides the server list, and the
        /// arguments do not.
        /// </summary>
        [OperationContract]
        PBSerializedObjectList<Melretro.Dorvetro.Shared.SPWrappers.Live.LivePBServer> GetAllLiveServers(Guid farmId);


        [OperationContract]
        PBSerializedObjectList<Melretro.Dorvetro.Shared.SPWrappers.Live.LivePBServer> GetAllLiveServersForInitialConfiguration(Guid farmId);

        [OperationContract] int GetWfeCount(Guid farmId);

        /// <summary>
        /// The live web application, web and library queries each carry a username next to the farm
        /// Guid, so the caller names the user on every call.
        /// </summary>
        [OperationContract]
        PBSerializedObjectList<Melretro.Dorvetro.Shared.SPWrappers.Live.LivePBWebApplication>
            GetLiveWebApplications(string username, Guid farmId
                );

        [OperationContract]
        Melretro.Dorvetro.Shared.SPWrappers.Live.LivePBWebApplication
            GetLiveWebApplication(Guid webServiceId, Guid webApplicationId, string
                                  username, Guid farmId);

        [OperationContract]
        Melretro.Dorvetro.Shared.SPWrappers.Live.LivePBWeb GetLiveWeb(Guid siteId,
                                                                      Guid webId, string username, Guid farmId);

        [OperationContract]
        PBSerializedObjectList<Melretro.Dorvetro.Shared.SPWrappers.Live.LivePBList>
            GetLiveDocumentLibraries(Guid siteId, Guid webId, string username, Guid farmId);

        [OperationContract]
        void RestoreInformation(Melretro.Dorvetro.Shared.ContentDB.RestoreModels.BasicRestoreModel restoreModel, CdbPartialRestoreRequestConfig requestConfig);

        [OperationContract] void SubmitRequest(RequestConfigBase requestConfig);

        /// <summary>
        /// The batch carries the same RequestConfigBase values as SubmitRequest but sends them in a
        /// single message, so a serialization failure on any one element fails the whole call.
        /// </summary>
        [OperationContract] void SubmitRequestBatch(List<RequestConfigBase> requests);

        /// <summary>
        /// Returns the Guid of the new record, and SaveTrackingRecordStatus later takes an
        /// operation Guid with a status code and text, so a client can create a record and then
        /// report on it.
        /// </summary>
        [OperationContract] Guid CreateTrackingRecord(PartialRestoreRequestConfig restoreRequest);

        [OperationContract]
        void SaveTrackingRecordStatus(Guid operationGuid, OperationStatusCode statusCode, string resultText);

        [OperationContract] RequestConfigBase GetRequest(Guid guid);

        [OperationContract] void DeleteRequest(Guid requestGuid);

        /// <summary>
        /// Unlike DeleteRequest, this returns a bool, so the outcome for a set of requests comes
        /// back as a single flag, not one per Guid.
        /// </summary>
        [OperationContract] bool DeleteSetOfRequests(IList<Guid> requestGuids);

        [OperationContract] RequestConfigBase GetRequestExecution(Guid guid);

        [OperationContract] OperationConfig GetOperation(Guid operationGuid);

        [OperationContract] void CancelOperation(Guid operationGuid, Guid farmId);

        [OperationContract] List<RequestConfigBase> SearchRequests(IList<SearchCondition> conditions);

        /// <summary>
        /// The two out parameters travel back in the reply message beside the list. A WCF client
        /// sees them as extra outputs of the same call, and SearchOperationsForUI and
        /// SearchAlertsForUI follow the same shape.
        /// </summary>
        [OperationContract]
        List<SearchRequestResult> SearchRequestsForUI(IList<SearchCondition> conditions, out bool fullResultsReturned,
                                                      out Nullable<DateTime> lastModifiedDate);
        
        [OperationContract]
        List<OperationConfig> SearchOperations(IList<SearchCondition> conditions);

        [OperationContract]
        List<SearchOperationResult> SearchOperationsForUI(IList<SearchCondition> conditions, out bool fullResultsReturned,
                                                          out Nullable<DateTime> lastModifiedDate);

        /// <summary>
        /// The default for removeFilesFromDisk is a C# compile-time value applied only by callers
        /// compiling against this interface. The message always carries an explicit bool, and
        /// proxies generated from service metadata do not inherit the default.
        /// </summary>
        [OperationContract]
        void DeleteOperation(Guid operationGuid, string username, bool removeFilesFromDisk = true);

        /// <summary>
        /// The same default rule applies here. All operations in the list share one username and
        /// one flag for removing files.
        /// </summary>
        [OperationContract]
        void DeleteOperations(List<OperationToDelete> operations, string username, bool remofilesFromDisk = true);

        [OperationContract]
        Dictionary<Guid, OperationToDelete> GetOperationChildren(Guid operationId);

        /// <summary>
        /// SubmitSearchOperation starts a search. IsSearchOperationCompleted and GetSearchResult
        /// both key on the search operation Guid with a farm Guid, which lets a client poll for
        /// completion and then fetch the tree.
        /// </summary>
        [OperationContract] void SubmitSearchOperation(GranularSearch granularSearch);

        [OperationContract] void CancelGranularSearchOperation(Guid granularSearchId, Guid farmId);

        [OperationContract] bool IsSearchOperationCompleted(Guid searchOperationId, Guid farmId);

        [OperationContract] SpContentTree GetSearchResult(Guid searchOperationId, Guid farmId);

        [OperationContract]
        SpContentTree GetSPGranularObjectsForUI(SpContentNode searchNode,
                                                Melretro.Dorvetro.Shared.ContentDB.SpContentMetadata metadata,
                                                string regex, Guid farmId);

        [OperationContract]
        SpContentTree GetSsrDocumentsForSite(SpContentNode searchNode,
                                             Melretro.Dorvetro.Shared.ContentDB.SpContentMetadata metadata,
                                             string regex,
                                             DateTime startDate, DateTime endDate, Guid farmId);

        /// <summary>
        /// Returns a status code and also sends text and file bytes back through out parameters.
        /// All three arrive in one reply, and the bytes are bounded by the binding's message size
        /// limits.
        /// </summary>
        [OperationContract]
        OperationStatusCode GetFileData(PartialRestoreRequestConfig requestConfig, bool createTrackingRecord,
                                        out string output,
                                        out byte[] fileBytes);

        [OperationContract] void RunSchedule(int scheduleId);

        /// <summary>
        /// The explicit Name gives this overload its own wire operation name, since WCF rejects two
        /// operations with the same name in one contract. Renaming it breaks clients already bound
        /// to that name.
        /// </summary>
        [OperationContract(Name = "RunScheduleAndWaitForRequestExecutionCreation")]
        Guid RunSchedule(int scheduleId, bool waitForRequestExecCreation);

        [OperationContract]
        string GetRequestNameForSchedule(int scheduleId);

        /// <summary>
        /// The escalation detail comes back through an out parameter, so it arrives in the same
        /// reply as the boolean.
        /// </summary>
        [OperationContract] bool WillDiffScheduledRunBeEscalated(int scheduleId, out BackupEscalationInfo reason);

        /// <summary>
        /// This is the only operation marked NetDataContractFormat, so its serialization setting
        /// differs from the rest of the contract. Both ends must use this same contract definition
        /// for its messages to match.
        /// </summary>
        [OperationContract]
        [NetDataContractFormat]
        PartialBackupSetList GetPartialBackupSets(List<Guid> backupSetGuids);

        [OperationContract] PBCompressedObject GetPartialBackupSetCompressedObject(Guid backupSetGuid, Guid objectGuid);

        /// <summary>
        /// Lists the object Guids of one backup set. A client can then fetch each object on its own
        /// with GetPartialBackupSetCompressedObject, or check it first with
        /// PartialBackupSetCompressedObjectExists, using the same pair of Guids.
        /// </summary>
        [OperationContract]
        List<Guid> GetPartialBackupSetCompressedObjectGuids(Guid backupSetGuid);

        [OperationContract]
        int ImportBackupSets(StorageOptions storageOptions, string backupSetRoot, Guid farmId);

        [OperationContract]
        void ImportRepository(Melretro.Dorvetro.Shared.ContentDB.SpContentMetadata dbConnection);

        [OperationContract]
        void UpgradeBackupSetDirectory(string backupSetRoot, Guid backupSetGuid, Guid farmId);

        [OperationContract]
        bool PartialBackupSetCompressedObjectExists(Guid backupSetGuid, Guid objectGuid);

        [OperationContract]
        bool IsBackupSetAvailable(Guid backupSetGuid);

        [OperationContract]
        void InstallBackupService(Guid farmId, string hostName, AuthToken agentToken, AuthToken installerToken);

        /// <summary>
        /// Start call of the installation pair. The returned Guid is the requestId that
        /// GetBackupServicesInstallationResult expects.
        /// </summary>
        [OperationContract]
        Guid InitBackupServicesInstallation(Guid farmId, IList<string> serversList, string userName, string encryptedPassword);

        [OperationContract]
        ServiceInstallationResult GetBackupServicesInstallationResult(Guid requestId);

        [OperationContract]
        SPConfigurationDatabaseInfo GetSPConfigurationDatabaseInfo(Guid requestId);

        /// <summary>
        /// Start, stop, status and upgrade checks each target one host by name and carry an
        /// AuthToken. Control of a backup service is therefore per host, not per farm.
        /// </summary>
        [OperationContract] void StartBackupService(string hostname, AuthToken impersonationContext);

        [OperationContract] void StopBackupService(string hostname, AuthToken impersonationContext);

        /// <summary>
        /// ServiceControllerStatus comes from System.ServiceProcess, so the reply uses the standard
        /// Windows service states such as Running, Stopped and the pending states.
        /// </summary>
        [OperationContract]
        ServiceControllerStatus GetBackupServiceStatus(string hostname, AuthToken impersonationContext);

        [OperationContract]
        bool IsBackupServiceUpgradable(string hostname, AuthToken impersonationContext);

        [OperationContract]
        List<string> GetSQLServerInstances();

        [OperationContract]
        string GetSQLServerInstancesFromFarm(Guid farmIdGuid);

        [OperationContract]
        FarmValidationResult CheckBackupServiceAccountRequirements(string centralAdmin, string encryptedAccount,
                                                                   string encryptedPassword);

        [OperationContract] Boolean IsProtocolEnabledForSQL();

        [OperationContract] ManagementServiceConfig GetManagementServiceConfig();

        [OperationContract]
        void SaveManagementServiceConfig(ManagementServiceConfig serviceConfig);

        [OperationContract]
        void SetAllBackupServiceConfigs(Melretro.Dorvetro.Shared.Service.Backup.BackupServiceConfig serviceConfig);

        [OperationContract]
        void TestRepositoryConnection(ManagementServiceConfig serviceConfig);

        [OperationContract]
        string IsValidRepositoryToImport(ManagementServiceConfig serviceConfig);

        [OperationContract]
        Boolean IsBackupServiceRegisteredWithMultipleFarms(String hostname);

        [OperationContract]
        void GroomLogs(int numberOfLogsToRetain);

        [OperationContract]
        LicenseStatus RetrieveLicenseStatus();

        [OperationContract]
        void RegisterWebConsole(string serverName);

        [OperationContract]
        void ActivateLicenseOnline(string licenseKey);

        [OperationContract]
        void ActivateLicenseOffline(string activationData);

        [OperationContract]
        string GetOfflineActivationRequestData(string licenseKey);

        /// <summary>
        /// The reason travels as an out parameter in the same reply as the boolean, so a caller
        /// gets both from a single call.
        /// </summary>
        [OperationContract]
        Boolean IsLicenseValid(string licenseKey, out string licenseInvalidReason);

        [OperationContract]
        PBLicenseInfo GetActiveLicenseInfo(bool includeInvalid);

        [OperationContract]
        string GetMostRecentLegacyKey();

        /// <summary>
        /// The three sizes come back as unsigned 64-bit out parameters, so values above the signed
        /// range still fit.
        /// </summary>
        [OperationContract]
        void GetDirectoryFreeSpace(StorageOptions storageOptions, string path, out ulong freeBytesAvailable,
                                   out ulong totalBytes, out ulong totalFreeBytes);

        /// <summary>
        /// The explicit Name separates this overload on the wire from the one above, which takes no
        /// BackupServer.
        /// </summary>
        [OperationContract(Name = "GetDirectoryFreeSpaceOnSpecificServer")]
        void GetDirectoryFreeSpace(BackupServer backupServer, StorageOptions storageOptions, string path,
                                   out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);

        [OperationContract] void OpenBackupSetDirectory(StorageOptions storageOptions, string backupSetDirectory, Guid farmId);

        /// <summary>
        /// Named for the same reason as the other overloads. This one takes a BackupServer and no
        /// farm Guid, so the target comes from the server object alone.
        /// </summary>
        [OperationContract(Name = "OpenBackupSetDirectoryOnSpecificServer")]
        void OpenBackupSetDirectory(BackupServer backupServer, StorageOptions storageOptions, string backupSetDirectory);

        /// <summary>
        /// Nine counts come back as out parameters in one reply. The conditions list is the last
        /// parameter, after all the outputs, and is sent to the service as input.
        /// </summary>
        [OperationContract]
        void GetLastXDaysActivityReport(int days, out int backupSuccessful, out int backupWarning, out int backupFailed,
                                        out int backupCancelled, out int restoreSuccessful, out int restoreWarning,
                                        out int restoreFailed, out int restoreCancelled, out int scheduledRequests, List<SearchCondition> conditions);

        [OperationContract]
        Guid TryToGetFarmIdFromService(string serverName);

        [OperationContract]
        Version GetFarmBuildVersion(Guid farmId);

        [OperationContract]
        bool IsLocalFarmMoss(Guid farmId);

        [OperationContract]
        int CountServersForAllFarms();

        [OperationContract]
        bool IsUserLocalAdmin(string username);

        [OperationContract]
        bool IsUserSPFarmAdmin(string username, Guid farmId);

        [OperationContract]
        bool IsUserFullControlByPolicy(Guid webAppId, string webAppName, string username, Guid farmId);

        [OperationContract]
        AlertConfig GetDefaultAlertConfig();

        [OperationContract]
        void SaveAlertConfig(AlertConfig alertConfig);

        [OperationContract]
        List<Alert> SearchAlerts(IList<SearchCondition> conditions);

        /// <summary>
        /// Same reply shape as the request and operation UI searches: a result list plus two out
        /// values in the same message.
        /// </summary>
        [OperationContract]
        List<SearchAlertResult> SearchAlertsForUI(IList<SearchCondition> conditions, out bool fullResultsReturned,
                                                  out Nullable<DateTime> lastModifiedDate);

        [OperationContract]
        Alert GetAlert(Guid alertGuid);

        [OperationContract]
        void SaveAlert(Alert alert);

        /// <summary>
        /// The dictionary is keyed by AlertTriggerType, which is a registered known type, so each
        /// trigger key survives serialization with its count.
        /// </summary>
        [OperationContract]
        Dictionary<AlertTriggerType, int> GetAlertTriggerCountReport(DateTime startDate, DateTime endDate, List<SearchCondition> conditions);

        [OperationContract]
        void TestSmtpConnection(AlertConfig alertConfig);

        [OperationContract]
        ManagementContactCard GetManagementContactCard(Guid managementContactCardGuid);

        [OperationContract]
        void SaveManagementContactCard(ManagementContactCard mcc);

        [OperationContract]
        void DeleteManagementContactCard(ManagementContactCard mcc);

        [OperationContract]
        List<ManagedLocation> GetManagedLocations();

        /// <summary>
        /// The explicit Name keeps this overload distinct on the wire from the parameterless
        /// GetManagedLocations.
        /// </summary>
        [OperationContract(Name = "GetManagedLocationsByType")]
        List<ManagedLocation> GetManagedLocations(ManagedLocationType managedLocationType);

        [OperationContract]
        void SaveManagedLocation(ManagedLocation location);

        [OperationContract]
        void DeleteManagedLocation(ManagedLocation location);

        /// <summary>
        /// This method and SaveHealthMonitoringEvent below carry no OperationContract attribute, so
        /// neither is part of the service contract WCF exposes. Implementations must still provide
        /// both, but remote clients cannot invoke them through this contract.
        /// </summary>
        List<HealthMonitoringEvent> GetHealthMonitoringEvents(int lastXDays);

        void SaveHealthMonitoringEvent(HealthMonitoringEvent healthEvent);

        /// <summary>
        /// Returns a System.IO.MemoryStream, so the archive content travels back inside the reply
        /// to this call.
        /// </summary>
        [OperationContract]
        System.IO.MemoryStream ArchiveServiceDebugLogs();

        [OperationContract]
        bool DetectSharePointSolution(SharePointSolution solution, Guid farmId);

        [OperationContract]
        void DeploySharePointSolution(SharePointSolution solution, IList<string> siteCollectionUrls, Guid farmId);

        [OperationContract]
        void RepairSharePointSolution(SharePointSolution solution, Guid farmId);

        [OperationContract]
        void RemoveSharePointSolution(SharePointSolution solution, Guid farmId);

        /// <summary>
        /// Get, save and remove work on the same string keys. Values are typed as object, so each
        /// value's runtime type must be one the serializer knows, such as a primitive or a
        /// registered known type, or the message fails to serialize.
        /// </summary>
        [OperationContract]
        Dictionary<string, object> GetFarmProperties(IList<string> farmPropertyKeys, Guid farmId);

        [OperationContract]
        void SaveFarmProperties(IDictionary<string, object> farmProperties, Guid farmId);

        [OperationContract]
        void RemoveFarmProperties(IList<string> farmPropertyKeys, Guid farmId);

        [OperationContract] bool GetTelemetryOptIn();

        [OperationContract] void SaveTelemetryOptIn(bool newValue);

        [OperationContract]
        void SendTelemetryFeature(TelemetryHelper.FeatureName featureName);

        [OperationContract]
        void SendTelemetryFeatureWithExtendedInfo(TelemetryHelper.FeatureName featureName, Dictionary<string, string> exInfo);

        /// <summary>
        /// A parameter typed as an interface is serialized as object. The argument must therefore
        /// be a registered known type such as SqlConnectionBuilder or SqlCredentials, and any other
        /// implementation fails to serialize. The same holds for the other
        /// ISqlConnectionDataProvider parameters below.
        /// </summary>
        [OperationContract]
        bool ValidateTargetLocation(string uncLocation, ISqlConnectionDataProvider sqlCredentials, Guid farmId);

        /// <summary>
        /// This operation takes the concrete SqlCredentials type, not the interface, so only that
        /// class can be passed here.
        /// </summary>
        [OperationContract]
        bool IsClusterWithSql2008R2OrLower(SqlCredentials sqlCredentials, Guid farmId);

        [OperationContract]
        string GetValidFileLocation(string uncLocation, ISqlConnectionDataProvider sqlCredentials, Guid farmId);

        [OperationContract]
        List<string> GetContentDatabaseAamInfo(SpContentMetadata cdbAccessData);
        
        [OperationContract]
        List<string> GetContentDatabases(string sqlServerName, string sqlUserName, string sqlUserPassword, Guid farmId);

        [OperationContract]
        bool TestContentDBSqlConnection(ISqlConnectionDataProvider sqlConnectionDataProvider, Guid farmId);

        /// <summary>
        /// The file names travel as one string, not a list, alongside the source type and the farm
        /// Guid.
        /// </summary>
        [OperationContract]
        bool TestSqlServerAccessToFiles(ISqlConnectionDataProvider sqlConnectionDataProvider, string fileNames, CdbRestoreSourceType sourceType, Guid farmId);

        [OperationContract]
        bool IsCentralAdminContentDatabase(string filePath);

        [OperationContract]
        byte[] RetrieveNodeBinaryContent(string spContentNodeId, SpContentMetadata spContentMetadata, Guid farmId);

        [OperationContract]
        IList<string> GetOwnersList(SpContentNode spContentNode, SpContentMetadata contentMetadata, Guid farmId);

        [OperationContract]
        IDictionary<string, bool> ValidateDomainUsers(IList<string> usersList, Guid farmId);

        [OperationContract]
        SqlValidationResult CheckSQLBackupSetAccessibility(ISqlConnectionDataProvider sqlCredentials, SQLBackupSet sqlBackupSet, Guid farmId);

        [OperationContract]
        bool HasRepositoryFreshInstallationFarmConnection();

        [OperationContract]
        bool AddFarmConnection(FarmConnectionInfo farmConnection);

        [OperationContract]
        bool UpdateFarmConnection(FarmConnectionInfo farmConnection);

        /// <summary>
        /// The default of false for deactivate is only a compile-time value for callers built
        /// against this interface. The wire message always carries the flag.
        /// </summary>
        [OperationContract]
        bool ActivateFarmConnection(Guid farmId, bool deactivate = false);

        [OperationContract]
        List<FarmConnectionInfo> GetAllFarmConnection();

        [OperationContract]
        bool RemoveFarmConnection(Guid farmId);

        [OperationContract]
        void UpdateFarmIdOnRepositoryTables(Guid farmId);

        /// <summary>
        /// Returns a list of pairs, not a dictionary, so entries keep their order and two entries
        /// with equal metadata keys cannot collide.
        /// </summary>
        [OperationContract]
        IList<KeyValuePair<SpContentMetadata, SpContentTree>> GetCdbPartialBackupSets(List<Guid> cdbMountGuids);

        [OperationContract]
        List<string> GetSiteCollectionsUrls(SpContentMetadata metada, Guid farmId);

        [OperationContract]
        Dictionary<string, string> GetFarmSizeDetails(Guid farmId);

        /// <summary>
        /// These two topology operations take no arguments and return nothing, so a caller learns
        /// only whether the call completed or came back as a fault.
        /// </summary>
        [OperationContract]
        void UpdateLiveServesTopology();

        [OperationContract]
        void UpdateVssComponentsTopology();
    }
}
