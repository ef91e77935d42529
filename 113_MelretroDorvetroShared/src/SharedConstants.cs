namespace Melretro.Dorvetro.Shared
{
    using System;
    using Melretro.IO;

    public static class SharedConstants
    {
        internal const string DebugLogDirectory = "Logs";

        public const int ManagementServiceTcpPortDefault = 7484;
        public const int BackupServiceTcpPortDefault = 7485;
        
        public const int TcpPortMinimum = 1024; // 1 - 49152 are legal but any ports under 1024 are reserved by OS
        public const int TcpPortMaximum = 49151;

        public const int SqlQueryTimeoutDefault = 60;

        public const int MaxNumberStatusesInBatch = 100;
        public const int MaxNumberAlertsInBatch = 10;
        public const bool PrevalenceFlushAfterCommandInitial = false;

        public const int StatusQueueSnapshotInterval = 15; // in Seconds

        public const string StatusCacheDirName = "StatusCache";

        internal const int Repository_InstanceNameMaxLength = 255;
        internal const int Repository_DatabaseNameMaxLength = 128;
        internal const int Repository_UsernameMaxLength = 128;
        internal const int Repository_BackupFilenameMaxLength = 1024;
        internal const int Repository_ResultTextMaxLength = 4196;
        internal const int Repository_BackupSetNameMaxLength = 128;
        internal const int Repository_BackupSetDescriptionMaxLength = 1024;

        public const int MaxNumberConcurrentOperationsInitial = 1;

        public const int WriteBlockSizeInitial = 1048576;   // Explorer: 64 KB, FileStream: 4 KB; 64 * 4 KB = 256 KB
        public const int WriteBlockSizeMinimum = 262144;    // minimum 1/4th of the default algorithm (don't allow to go down below this limit), this is the basic max throughput (it is limited by reading platter and count of system calls)
        public const int WriteBlockSizeMaximum = 16777216;  // writes are synchronous now and each processor needs enough oomph during 1 minute in BackupService(keep-alive timer) to first write this write block + write another batch of 2 64kb buffers
                                                            // we don't want content iterator slow down by writing too big data because it needs data - default minimal (Update TitleInitialize.txt in BackupService's Resources and setup with info about minimal required count of processors when this is changed)
                                                            // synchronous now means we really NEED all 3 to finish in parallel(!!!)

        public const bool WaitForDestinationFileCloseDefault           = false;

        public const int FileCopierBufferSizeDefault    = 1048576; // 1MB
        public const int FileCopierBufferSizeMinimum    =   65536; // 64KB
        public const int FileCopierBufferSizeMaximum    = 2097152; // 2MB
        //Initialization routine for Version 3.0 Custom Actions for cdb.zip files
        public const int FileCopierBufferSizeVersion30 = 2097152;// 2MB

        public const int NumListBackupThreadsDefault = 3;   // includes 1 MQ thread
        public const int NumListBackupThreadsMinimum = 1;   // must prevent this from zero in user config
        public const int NumListBackupThreadsMaximum = 32;  // Sanity checking

        public const bool SendStatusInitial = true; // listeners won't be started at beginning, when needed also for config tool it is later disabled

        public const int ProgressStatusIntervalDefault = 5;

        public const int ServiceStatusTimeoutDefault = 60;

        public const int HeartbeatIntervalDefault = 300; // 5 * 60

        public const int VssTimeoutDefault = 300;

        public const int VssComponentsRefreshIntervalDefault = 600; //10 mins in seconds

        public const int LiverServersRefreshIntervalDefault = 600;

        public const int MaxNumberWorkflowHistoryListItemsDefault = 100000;

        public const int BackupArchiveFileStreamBufferSize = 65536;

        public const int GeneralRetrySleepTime = 1000; // 1 second

        // SPFile Memory vs. Temp File Restore Threshold (in bytes).
        public const int SpFileMemoryRestoreLimitDefault = 104857600; // 100MB. In bytes.

        public const char InvalidFilenameCharReplacementChar = ' ';

        // Number of milliseconds to wait for a Thread to terminate. 10 seconds initially.
        public const int ThreadJoinTimeout = 10000;

        // service status wait time in Seconds.
        public const int ServiceStatusWaitSeconds = 60;

        public const string DocumentField_ObjectId = "objectId";
        public const string DocumentField_BackupSetGuid = "backupSetGuid";
        public const string DocumentField_ParentIds = "parentIds";
        public const string DocumentField_AllParentIds = "allParentIds";
        public const string DocumentField_ParentPath = "parentPath";
        public const string DocumentField_Name = "name";
        public const string DocumentField_DisplayName = "displayName";

        public const bool Repository_DefaultIntegratedSecurity = true;
        public const string Repository_DefaultInstanceName = @".";
        public const string Repository_DefaultDatabaseName = @"PBRepository";
        public const string Repository_DefaultSqlUserName = @"dorvetroservice";
        public const string Repository_DefaultSqlPassword = @"<repository-sql-password>";

        public const int CacheAgeLimitDefaultDays = 7;
        public const int ImportBackupSetTimeoutSeconds = 600; // Ten minutes - but we can increase if needed. Concern is Idle Timeout vs. Server Silence during a real go operation with partial object restore.

        /*initializes with "N.N.N.N" as a value*/
        public static readonly Version LastMajorVersion = new Version("6.0.0.0");
        public static readonly Version DefaultOlderVersion = new Version("5.0.0.0");

        public const int SharePointSolutionsTimeoutSeconds = 600; // Ten minutes - but we can increase if needed.


        public const CompressionLevel CompressionLevelDefaultPartial = CompressionLevel.Normal;
        public const CompressionLevel CompressionLevelDefaultVss = CompressionLevel.Maximum;


        public const SoaProviderType SoaProviderDefault = SoaProviderType.WCF;

        public const bool BackupFarmConfigDefault = true;


        public const int MaxNumListItemLocatorsInCollections = 10000;

        #region SharePoint Specific

        public const string DeprecatedSharePointJobDefinitionName = @"Melretro SharePoint Backup Confirm Backup Service Permissions";
        public const string SharePointJobDefinitionConfirmPermissions = @"Brabefen SharePoint Backup Confirm Backup Service Permissions";

        #endregion SharePoint Specific


        #region IndexWriter Config Settings

        // By default, OFF.
        public const int IndexMaxBufferedDocsDefault = 0;
        public const int IndexRamBufferSizeMBDefault = 16;

        #endregion


        // Unit is days.
        public const int DaysUntilBackupSetExpiresDefault = 90;

        // Unit is days.
        public const int DaysUntilBackupSetExpiresMininum = 1;
        public const int DaysUntilBackupSetExpiresMaximum = 999;

        public const int NumberOfGoodBackupsToRetainDefault = 7; // 7
        public const int NumberOfGoodBackupsToRetainMinimum = 1;
        public const int NumberOfGoodBackupsToRetainMaximum = 999;

        public const int NumberOfLogsToRetainDefault = 10;    // 10
        public const int NumberOfLogsToRetainMinimum = 1;
        public const int NumberOfLogsToRetainMaximum = 99;

        public const int BackupServiceSoaTimeoutSecondsDefault = 60;
        public const int BackupServiceSoaTimeoutSecondsMinimum = 0;
        public const int BackupServiceSoaTimeoutSecondsMaximum = 9999;

        // Measured in seconds.

        public const int AutoRefreshSecondsDefault = 5;
        public const int AutoRefreshSecondsMinumum = 5;
        public const int AutoRefreshSecondsMaximum = 300;

        public const int SearchMatchesPerBackupSetDefault = 100;
        public const int SearchMatchesPerBackupSetMinimum = 20;
        public const int SearchMatchesPerBackupSetMaximum = 9999;

        public const int TreeViewItemLimitDefault = 100;
        public const int TreeViewItemLimitMinimum = 20;
        public const int TreeViewItemLimitMaximum = 9999;

        public static Guid WriterIdSPVSSWriter = new Guid("da452614-4858-5e53-a512-38aab25c61ad");
        public static Guid WriterIdSQLWriter = new Guid("a65faa63-5ea8-4ebc-9dbd-a0c4db26912a");
        public static Guid WriterIdSPSearch4Writer = new Guid("35500004-0201-0000-0000-000000000000");
        public static Guid WriterIdOSearch14Writer = new Guid("0ff1ce14-0201-0000-0000-000000000000");
        public static Guid WriterIdOSearch15Writer = new Guid("0ff1ce15-0201-0000-0000-000000000000");
        public static Guid WriterIdSystemWriter = new Guid("e8132975-6f93-4464-a53e-1050253ae220");
        public static Guid WriterIdRegistryWriter = new Guid("AFBAB4A2-367D-4D15-A586-71DBB18F8485");
        public static Guid WriterIdCertificateAuthorityWriter = new Guid("6f5b15b5-da24-4d88-b737-63063e3a1f86");
        public static Guid WriterIdIISMetabaseWriter = new Guid("59b1f0cf-90ef-465f-9609-6ca8b2938366");
        public static Guid WriterIdIISConfigWriter = new Guid("2a40fd15-dfca-4aa8-a654-1f8c654603f6");


        #region AppSettings Settings

        public const string AppSettings_BackupCacheSize = @"backupCacheSize";
        public const string AppSettings_BackupFarmConfig = @"backupFarmConfig";
        public const string AppSettings_BackupServiceDebug = @"backupServiceDebug";
        public const string AppSettings_BackupServiceNumListBackupThreads = @"backupServiceNumListBackupThreads";
        public const string AppSettings_BackupServiceSoaTimeoutSeconds = @"backupServiceSoaTimeoutSeconds";
        public const string AppSettings_BackupServiceTcpPort = @"backupServiceTcpPort";
        public const string AppSettings_BackupServiceVolumeExposureFolder = @"backupServiceVolumeExposureFolder";
        public const string AppSettings_BackupSetExpirationCheckTime = @"backupSetExpirationCheckTime";
        public const string AppSettings_BackupSetFolderLocation = @"backupSetFolderLocation";
        public const string AppSettings_CacheAgeLimitDays = @"cacheAgeLimitDays";
        public const string AppSettings_CacheDirectory = @"cacheDirectory";
        public const string AppSettings_CompressionLevel = @"compressionLevel";
        public const string AppSettings_DaysUntilBackupSetExpires = @"daysUntilBackupSetExpires";
        public const string AppSettings_Debug = @"debug";
        public const string AppSettings_DefaultServiceDeploymentAccountName = @"defaultServiceAccountName";
        public const string AppSettings_DiskSpaceAlertMonitorTime = @"diskSpaceAlertMonitorTime";
        public const string AppSettings_EngineThreadPriority = @"engineThreadPriority";
        public const string AppSettings_FileReadNoCache = @"fileReadNoCache";
        public const string AppSettings_ManagementService = @"managementService";
        public const string AppSettings_ManagementServiceTcpPort = @"managementServiceTcpPort";
        public const string AppSettings_MaxNumberConcurrentOperations = @"maxNumberConcurrentOperations";
        public const string AppSettings_MaxNumWorkflowHistoryListItems = @"maxNumWorkflowHistoryListItems";
        public const string AppSettings_NumberOfGoodBackupsToRetain = @"numberOfGoodBackupsToRetain";
        public const string AppSettings_NumberOfLogsToRetain = @"numberOfLogsToRetain";
        public const string AppSettings_PrevalenceFlushAfterCommand = @"prevalenceFlushAfterCommand";
        public const string AppSettings_ProgressStatusInterval = @"progressStatusInterval";
        public const string AppSettings_RepositoryDatabaseName = @"repositoryDatabaseName";
        public const string AppSettings_RepositoryInstanceName = @"repositoryInstanceName";
        public const string AppSettings_RepositoryIntegratedSecurity = @"repositoryIntegratedSecurity";
        public const string AppSettings_RepositorySqlPassword = @"repositorySqlPassword";
        public const string AppSettings_RepositorySqlUserName = @"repositorySqlUserName";
        public const string AppSettings_SendStatus = @"sendStatus";
        public const string AppSettings_SoaProvider = @"soaProvider";
        public const string AppSettings_SoaTimeoutSeconds = @"soaTimeoutSeconds";
        public const string AppSettings_SpFileMemoryRestoreLimit = @"spFileMemoryRestoreLimit";
        public const string AppSettings_SpFileRestoreTempFileDirectory = @"spFileRestoreTempFileDirectory";
        public const string AppSettings_SqlQueryTimeout = @"sqlQueryTimeout";
        public const string AppSettings_WriteBlockSize = @"writeBlockSize";
        public const string AppSettings_HealthMonitoringEventExpirationCheckTime = @"healthMonitoringEventExpirationCheckTime";
        public const string AppSettings_DaysUntilHealthMonitoringEventExpires = @"daysUntilHealthMonitoringEventExpires";
        public const string AppSettings_MinutesUntilOperationTimesOut = @"minutesUntilOperationTimesOut";


        // new stuff since 2.5
        public const string AppSettings_WaitForDestinationFileClose  = @"waitForDestinationFileClose";
        public const string AppSettings_FileCopierBufferSize         = @"fileCopierBufferSize";
        public const string AppSettings_FileOpenNoBuffering          = @"fileOpenNoBuffering";

        public const string AppSettings_IndexMaxBufferedDocs  = @"indexMaxBufferedDocs";
        public const string AppSettings_IndexRamBufferSizeMB  = @"indexRamBufferSizeMB";

        public const string AppSettings_TsmClientOptionsFilePath  = @"tsmClientOptionsFilePath";
        public const string AppSettings_NumListBackupThreads    = @"numListBackupThreads";

        // new stuff since 2.6
        public const string AppSettings_ServiceStatusTimeout = @"serviceStatusTimeoutSeconds";

        public const string AppSettings_TelemetryOptIn = "TelemetryOptIn";

        public const string AppSettings_VssProviders = @"vssProvidersConfig";

        public const string AppSettings_VssComponentsRefreshInterval = @"vssComponentsInterval";

        public const string AppSettings_LiveServersRefreshInterval = @"liveServersInterval";

        public const string AppSettings_HeartbeatInterval = @"heartbeatInterval";

        public const string AppSettings_NumberOfAlertsToDisplay = @"numberOfAlertsToDisplay";

        public const string AppSettings_NumberOfOperationsToDisplay = @"numberOfOperationsToDisplay";

        public const string AppSettings_VssTimeoutInSeconds = @"vssTimeoutInSeconds";

        #endregion

        public const string Arg_Configure = @"Configure";
        public const string Arg_ImportConfigSettings = @"-importconfigsettings";
        public const string Arg_UninstallTimerJobs = @"UninstallTimerJobs";

        public const string BackupClientName = @"PBBackupClient";
        public const string BackupServerName = @"PBBackupServer";
        public const string PrimaryBackupService = @"Primary";
        public const string BackupServiceDisplayName = @"Brabefen SharePoint Backup Service";
        public const string BackupServiceManagerWellKnownName = @"Melretro.Dorvetro.Shared.Service.Backup.IBackupServiceManager";
        public const string BackupServiceName = @"PBBackupService";

        public const string CommandLineAppDisplayName = @"Melretro SharePoint Backup Commandline Application";

        public const string ManagementClientName = @"PBManagementClient";
        public const string ManagementServiceDisplayName = @"Brabefen SharePoint Management Service";
        public const string ManagementServiceManagerWellKnownName = @"Melretro.Dorvetro.Shared.Service.Management.ManagementServiceManager";
        public const string ManagementServiceName = @"PBManagementService";

        public const string WebConsoleDisplayName = @"Melretro SharePoint Backup Web Part";

        // Logger console appender uses this pattern.
        public const string LoggerConsoleLogPattern = @"%message";

        // Logger file appender uses this pattern.
        public const string LoggerFileLogPattern = @"%date [%-5level] [%thread]: %message%newline";

        // Logger binary file extension.
        public const string LoggerBinaryFileExtension = @".tx1";

        // Logger binary start archive file name suffix (internally used separately from actual name)
        public const string LoggerBinaryFileFirstArchiveSuffix = @"_01";

        public const string StatusCacheDirNameBackupService = StatusCacheDirName + @"\BackupService";
        public const string StatusCacheDirNameManagementService = StatusCacheDirName + @"\ManagementService";

        public const string StatusReceiverWellKnownName = @"Melretro.Dorvetro.Shared.Service.Management.Status.IStatusReceiver";

        // File suffixes for temp files as we move backup files into the repository.
        public const string TempFileSuffix = ".tmp";
        public const string ZipFileSuffix = ".zip";
        public const string BakFileSuffix = ".bak";
        public const string MdfFileSuffix = ".mdf";

        // App Servce Names
        public const string AppServiceFolder = "ApplicationServices";
        public const string AppServiceDependenciesFolder = "spbr0000";
        public const string AppServiceBackupSetFileName = "spbrtoc.xml";
        public const string AppServiceTemp = "srvapptmp";
        
        // General thread names
        public const string ThreadNameMain = @"main";

        public const string HostNamedUrlPattern = @".*?//.*?/.*?//.*?"; // the site url is host_named
        public const string HostNamedManagedPathPattern = @".*?{0}/.*?/"; // at least one char before the forward slash

        public const string RetryOptionNone = "None";
        public const string RetryOptionN = "N";
        public const string RetryOptionExponential = "Exponential";

        public const string DB_FILE_DELIMITER = @";";
        public const string DB_STAGING_PATH_NAME = "CdbFiles";

        public const string ALL_SQL_SERVERS = "ALL";

        // Display Name format used by SummaryObjects for various InternalFarmObjects

        public const string IISConfigComponentDisplayName = "IIS Configuration";
        public const string IISMetabaseComponentDisplayName = "IIS Metabase";
        public const string RegistryComponentDisplayName = "SharePoint Registry";

        public const string CentralAdminContentDbPrefix = "SharePoint_AdminContent";

        public const string ServiceNameVolumeShadowCopy = "VSS";
        public const string ServiceNameSP2010Tracing = "SPTraceV4";
        public const string ServiceNameSP2013Tracing = "SPTraceV4";
        public const string ServiceNameSP2010FoundationSearch = "SPSearch4";
        public const string ServiceNameSP2010ServerSearch = "OSearch14";
        public const string ServiceNameSP2013ServerSearch = "OSearch15";
        public const string ServiceNameSP2016ServerSearch = "OSearch16";
        public const string ServiceNameSP2010Administration = "SPAdminV4";
        public const string ServiceNameSP2013Administration = "SPAdminV4";
        public const string ServiceNameSP2013SPSearchHostController = "SPSearchHostController";
        public const string ServiceNameSP2007Timer = "SPTimerV3";
        public const string ServiceNameSP2010Timer = "SPTimerV4";
        public const string ServiceNameSP2013Timer = "SPTimerV4";
        public const string ServiceNameSP2010VSSWriter = "SPWriterV4";
        public const string ServiceNameSP2013VSSWriter = "SPWriterV4";
        public const string ServiceNameSqlVssWriter = "SQLWriter";
        public const string ServiceNameW3SVC = "W3SVC";


        /// <summary>
        /// Value used for New Jobs to indicate use System Default Provider.
        /// </summary>
        public static readonly Guid DefaultSystemProvider = new Guid("b5946137-7b9f-4925-af80-51abd60b20d5");

        // GuidA @ IndexOf VssProviders (and IF this is System Default Provider) use System Default Provider.
        // GuidB To be used if GuidA is null/empty
        public static readonly char ConfigProviderIdDelimiter = ',';

        // "<id>" + ">" + <volume list>
        // where <volume list> == <cmdline token> or <volume list> "," <cmdline token>
        public static readonly char ConfigVolumeProviderDelimiter = '>';

        public const string HTTPS_STR = "https://";
        public const string HTTP_STR = "http://";

        public const string AllServers = "All Servers";

        public const string MountedDBs = "Mounted Databases";
    }
}
