// Enumerations the shared layer and its callers use;
// the members are the ones the callers name.
using System;

namespace Melretro.Dorvetro.Shared
{
    [Serializable]
    public enum AlertFieldType
    {
        EventLogEntryType,
        EventLogPublishStatusText,
        EventLogPublishSucceeded,
        MailTo,
        MessageFooter,
        SmtpPublishStatusText,
        SmtpPublishSucceeded
    }

    [Serializable]
    public enum AlertTriggerType
    {
        AlertContentDBOperationFailure,
        AlertCriticalOperationFailure,
        AlertNotice,
        AlertOperationSchedule,
        AlertPruningSchedule,
        AlertStorageAvailabilityLow,
        AlertStorageConsumptionFull,
        AlertSystemFailure,
        AlertSystemHealth,
        AlertWarning,
        DefaultPrimaryBackupServiceUnavailable,
        DifferentialEscalatedToFull,
        DiskSpaceError,
        DiskSpaceWarning,
        OperationCancelled,
        OperationDurationTooLong,
        OperationFailed,
        OperationHandledBySecondaryBackupService,
        OperationSucceeded,
        OperationWarning
    }

    [Serializable]
    public enum BackupEscalationReason
    {
        None,
        ComponentAdded,
        ComponentMismatch,
        LsnValuesChanged,
        Unknown
    }

    [Serializable]
    public enum CdbMountType
    {
        ContentDBPointback,
        Full
    }

    [Serializable]
    public enum CdbRestoreSourceType
    {
        None,
        BAK_FILE,
        FARM_FULL_BACKUP,
        FarmBackup,
        LINKED_CDB,
        MDF_FILE,
        MSSQLBak,
        MasterDB,
        RunningMSSQLBak,
        SHAREPOINT_BACKUP,
        SQLMDFLDF
    }

    [Serializable]
    public enum CdbRestoreType
    {
        None,
        ContentWebApplication,
        Farm,
        InstantRestore,
        ListItem,
        Site,
        WebService
    }

    [Serializable]
    public enum ConditionOperator
    {
        Equals,
        EqualTo = Equals,
        GreaterThan,
        GreaterThanEqualTo,
        GreaterThanEqual = GreaterThanEqualTo,
        GreaterThanOrEqual = GreaterThanEqualTo,
        LessThan,
        LessThanEqualTo,
        LessThanEqual = LessThanEqualTo,
        In,
        NotIn
    }

    [Serializable]
    public enum CpuFamily
    {
        Unsupported,
        x86,
        x64,
        ia64
    }

    [Serializable]
    public enum DateTimeUnit
    {
        Day,
        Hour,
        Millisecond,
        Minute,
        Second
    }

    [Serializable]
    public enum DifferentialChangeType
    {
        None,
        Added,
        Delete,
        Deleted,
        DeletedInThisBackupLevel,
        ItemDeleted,
        Modified,
        NewItem,
        NewOrUpdated,
        NoChange,
        NoChanges,
        NoneAndNoChildChanges,
        Undefined,
        Update
    }

    [Serializable]
    public enum DorvetroLicenseType
    {
        Trial
    }

    [Serializable]
    public enum HealthMonitoringEventSeverity
    {
        Information,
        Warning,
        Error
    }

    [Serializable]
    public enum HealthMonitoringEventType
    {
        Unknown
    }

    [Serializable]
    public enum HostNamedSSLCapabilities
    {
        None,
        AllowSameName
    }

    [Serializable]
    public enum ImageType
    {
        None,
        DocLibFolder,
        DocumentLibrary,
        Folder,
        ImgaccChecklistDisabled,
        ImgappIconProjectAlert,
        ImgfldrDown,
        Imgfolder,
        Imgweb,
        ImgwebConstruction,
        List,
        PictureLibrary,
        Site,
        SiteCollection
    }

    [Serializable]
    public enum LicenseWarningType
    {
        None,
        Expired,
        LicenseOK,
        NoLicenseFound,
        NoWarning,
        NotAssigned,
        TooManyWFEs,
        TrialExpired
    }

    [Serializable]
    public enum ManagedLocationType
    {
        Disk,
        Tsm
    }

    [Serializable]
    public enum MonthlyFrequencyDayOfWeek
    {
        Day,
        WeekDay,
        WeekendDay
    }

    [Serializable]
    public enum MonthlyFrequencyEnum
    {
        First,
        Fourth,
        Last,
        Second,
        Third
    }

    [Serializable]
    public enum OperationMessageLevel
    {
        Error,
        ErrorWithAlert,
        Warning
    }

    [Serializable]
    public enum OperationStatusCode
    {
        Abort,
        Aborted,
        Canceled,
        Complete,
        CompleteButFailed,
        Completed,
        Error,
        Failed,
        InProgress,
        Initialized,
        Pending,
        Processing,
        Queued,
        RunningWithError,
        Stopped,
        Succeeded,
        SucceededWithWarnings,
        Success,
        SuccessButHadWarnings,
        SuccessEmptyClassStatus,
        SuccessWithErrorsClassStatus,
        SuccessWithWarning,
        SuccessWithWarnings,
        Successful,
        SuccessfulCompletion,
        SuccessfulWithComments,
        Warning
    }

    [Serializable]
    public enum OperationType
    {
        Automount,
        Backup,
        Copy,
        DatabaseBackup,
        DatabaseRestore,
        DatabaseVerify,
        FullBackup,
        Link,
        Mount,
        Restore,
        Verify
    }

    [Serializable]
    public enum PBObjectStatus
    {
        Unknown,
        // the states of a SharePoint object, by the names SharePoint gives them
        Online,
        Disabled,
        Offline,
        Unprovisioning,
        Provisioning,
        Upgrading
    }

    [Serializable]
    public enum PBRoleType
    {
        None,
        Guest,
        Reader,
        Contributor,
        WebDesigner,
        Administrator,
        Editor
    }

    [Serializable]
    public enum PBServerRole
    {
        DatabaseServer,
        SPapplication,
        SPsearch,
        Single,
        WebFrontEnd
    }

    [Serializable]
    public enum PartialBackupType
    {
        Differential,
        File,
        FileBased,
        Full
    }

    [Serializable]
    public enum PartialRestoreType
    {
        ContentRelocation,
        CopyToTargetPath,
        InPlace,
        Item,
        List,
        ListItem,
        LocalFile,
        LocalMount,
        NewLocation,
        OutOfPlace,
        Overwrite,
        Preview,
        RestoreToOriginalLocation,
        SpecificObject,
        Web,
        WriteFilesToLocal
    }

    [Serializable]
    public enum RequestSourceType
    {
        Console,
        Management,
        PBManagement,
        SelfServicePortal,
        Wizard
    }

    [Serializable]
    public enum RequestType
    {
        AsyncFullBackup,
        AsyncFullRestore,
        AsyncPartialBackup,
        AsyncPartialRestore,
        Backup,
        CdbMount,
        CdbPartialRestore,
        CentralBackup,
        CentralRemove,
        ContentDatabaseBackup,
        DatabaseRestore,
        DatabaseVerify,
        Granular,
        GranularBackup,
        GranularRestore,
        GranularRestoreSecurityTrim,
        GranularRestoreSite,
        PartialBackup,
        PartialRestore,
        SyncPartialBackup,
        SyncPartialRestore,
        VssBackup,
        VssRestore,
        Web
    }

    [Serializable]
    public enum SQLBackupType
    {
        Differential,
        Full,
        TransactionLog
    }

    [Serializable]
    public enum ScheduleComponentStatus
    {
        Modified,
        Unchanged
    }

    [Serializable]
    public enum ScheduleType
    {
        Daily,
        Monthly,
        OneTime,
        Weekly
    }

    [Serializable]
    public enum SearchType
    {
        Alert,
        Operation,
        Request
    }

    [Serializable]
    public enum ServerStatus
    {
        None,
        Failed
    }

    [Serializable]
    public enum SiteCollectionLockType
    {
        FullOnlyLock,
        LockNone,
        NoLock,
        NoLocking,
        ReadOnly
    }

    [Serializable]
    public enum SmtpEncryptionLevel
    {
        None,
        Ssl,
        Tls
    }

    [Serializable]
    public enum SoaProviderType
    {
        Remoting,
        WCF
    }

    [Serializable]
    public enum SpContentType
    {
        None,
        ContentDb,
        DocLib,
        Farm,
        File,
        Folder,
        Form,
        FormFolder,
        GenericList,
        Library,
        List,
        ListItem,
        Service,
        SharePointSite,
        SharePointWeb,
        Site,
        SiteCollection,
        SubSite,
        VirtualServer,
        Web,
        WebApplication,
        Workflow
    }

    [Serializable]
    public enum VssBackupType
    {
        CopyFull,
        Diagnostic,
        Differential,
        DifferentialBackup,
        DorveTro,
        Full,
        FullBackup,
        Incremental,
        NotNeeded,
        Other
    }

    [Serializable]
    public enum VssComponentCategory
    {
        Unknown,
        AppParamSetting,
        ApplicationService,
        CertificateStore,
        ConfigDatabase,
        ContentDatabase,
        DataStore,
        DifferentialBackup,
        FarmContentDatabases,
        GlobalAssemblyCache,
        IIS,
        NetFrameworkConfig,
        Registry,
        SPDataBase,
        SearchComponent,
        SecuritySetting,
        Service,
        ServiceApplication,
        ServiceApplicationDatabase,
        SharePointRoot,
        SharepointSetting,
        ThirdPartyDatabase,
        WebApplicationRoots,
        WebApplicationSetting
    }

    [Serializable]
    public enum VssComponentType
    {
        ContentDB,
        Database,
        SQLAdminWriter
    }

    [Serializable]
    public enum VssRestoreType
    {
        ByCopy,
        CopyFilesOnly,
        FileCopy,
        FilesOnly,
        InPlaceFull,
        PrepareForMount
    }

    [Serializable]
    public enum SharePointVersion
    {
        Unknown,
        MOSS,
        MOSS_2007,
        SERVER_2007,
        SP2007,
        SP2010,
        SP2013,
        SP2016,
        SharePoint2007,
        SharePoint2010,
        SharePoint2013,
        SharePoint2016
    }

    [Serializable]
    [Flags]
    public enum BackupServiceCapability
    {
        None = 0,
        Content = 1,
        ContentProvider = 2,
        Sharepoint = 4,
        StorageManagement = 8,
        VssAwareContentProtection = 16
    }

    [Serializable]
    public enum SharePointSolution
    {
        SelfServiceRecovery,
        PowerShellExtensions
    }

    [Serializable]
    public enum DeleteBackupSetMessage
    {
        BackupSetDeleted,
        BackupSetDeletedWithDeletionError,
        BackupSetPostponed,
        FileNotFoundError,
        AuthorizationError
    }

    [Serializable]
    public enum SearchObjectFilter
    {
        eSearchAll,
        eSearchDocumentLibraryItemsOnly,
        Document = eSearchDocumentLibraryItemsOnly
    }

    [Serializable]
    public enum BackupType
    {
        Full,
        Differential
    }
}
