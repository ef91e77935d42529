using System.Linq;
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>
    /// Describes the collection of misc cloud platform capabilties, both negative and positive, that can be evaluated using the  underlying cloud platfrom resources.
    /// A platform plugin can implement these capabilities in different ways depending on the platform and any specific requirements that may destinguish it from other cloud platforms.
    /// </summary>
    public enum PlatformCapabilities
    {
        // authentication & session start

        /// <summary>
        /// Cloud platform capability specifying whether a tenant-level connection must be established with an explicit service account.  
        /// Certain platform, such as Box, do not require an explicit administrator session and only user and collaborations are migrated/backed-up, etc at a user level.
        /// Google and SalesForce require a user session to be established and then a sub-user connection is then made on behalf of other users to perform the 
        /// necessary work.  Therefore Google and SalesForce exhibit requries-tenant-connection=true as well as supports-user-connection=true
        /// </summary>
        TenantConnection,

        // io

        /// <summary>
        /// Cloud platform capability specifying whether files and content are allowed by the cloud platform to be versioned.  This capability
        /// has implications on the sizing and scan of data extension used when migrating content.
        /// </summary>
        ReadVersions,

        /// <summary>
        /// Cloud platform capability specifying whether file versions are allowed by the cloud platform to be written.  This capability inidcates whether
        /// or not write operations are allowed by the platform.  This has implications with regards to export and migration operations from an underlying
        /// source file system.
        /// </summary>
        WriteVersions,

        /// <summary>
        /// Cloud platform capability specifying whether or not comments and (and conversations with topics) are allowed by the cloud platform to be read.
        /// This capability has implications on the sizing and scan of data extension used when migrating content as well as on the migration process itself (importing comments.)
        /// </summary>
        ReadComments,

        /// <summary>
        /// Cloud platform capability specifying whether or not comments and (and conversations with topics) are allowed by the cloud platform to be written.
        /// This capability has implications on the sizing and scan of data extension used when migrating content as well as on the migration process itself (importing comments.)
        /// </summary>
        WriteComments,

        /// <summary>
        /// Cloud platform capability that indicates whether or not the concept of a group exists within the current cloud platform.
        /// </summary>
        GroupSupport,

        /// <summary>
        /// Cloud platform capability specifying whether or not content and (and attachments) revisions are allowed by the cloud platform to be read.
        /// This capability has implications on the sizing and scan of data extension used when migrating content as well as on the migration process itself (importing content.)
        /// </summary>
        ReadContent,

        /// <summary>
        /// Cloud platform capability specifying whether or not content and (and attachments) revisions are allowed by the cloud platform to be written.
        /// This capability has implications on the sizing and scan of data extension used when migrating content as well as on the migration process itself (importing content.)
        /// </summary>
        WriteContent,

        /// <summary>
        /// Cloud platform capability specifying whether files are allowed by the cloud platform to be read.  This capability inidcates whether
        /// or not read operations are allowed by the platform.  This has implications with regards to export and migration operations from an underlying
        /// source file system.
        /// </summary>
        ReadFiles,

        /// <summary>
        /// Cloud platform capability specifying whether files are allowed by the cloud platform to be written.  This capability inidcates whether
        /// or not write operations are allowed by the platform.  This has implications with regards to export and migration operations from an underlying
        /// source file system.
        /// </summary>
        WriteFiles,

        /// <summary>
        /// Cloud platform capability specifying whether folders are allowed by the cloud platform to be read.  This capability inidcates whether
        /// or not read operations are allowed by the platform.  This has implications with regards to export and migration operations from an underlying
        /// source file system.
        /// </summary>
        ReadFolders,

        /// <summary>
        /// Cloud platform capability specifying whether folders are allowed by the cloud platform to be written.  This capability inidcates whether
        /// or not write operations are allowed by the platform.  This has implications with regards to export and migration operations from an underlying
        /// source file system.
        /// </summary>
        WriteFolders,

        /// <summary>
        /// Cloud platform capability specifying whether or not nested folders are allowed by the cloud platform.  This capability has implications on the 
        /// sizing and scan of data extension used when migrating content.
        /// </summary>
        SupportNestedFolders,

        /// <summary>
        /// Cloud platform capability specifying whether content can have duplicate names in the container.  This capability has implications on the 
        /// sizing and scan of data extension used when migrating content.
        /// </summary>
        SupportDuplicates,

        /// <summary>
        /// Cloud platform capability specifying whether the Title property can be specified during file creation.
        /// </summary>
        ReadBasicMetaData,

        /// <summary>
        /// Cloud platform capability specifying whether the Title propery can be updated.
        /// </summary>
        WriteBasicMetaData,

        /// <summary>
        /// Cloud platform capability specifying whether or not the platform supports data extension FileSearch or not.   This capability has implications on the 
        /// sizing and scan of data extension used when migrating content.
        /// </summary>
        SupportSearch,

        /// <summary>
        /// Cloud platform capability that indicates whether or not items can be read from a container as well as items in the container.
        /// </summary>
        ReadItems,

        /// <summary>
        /// Cloud platform capability that indicates whether or not items can be written from a container as well as items in the container.
        /// </summary>
        WriteItems,

        /// <summary>
        /// Cloud platform capability that indicates whether or not attachments within a conversation are to be retrieved.
        /// </summary>
        ReadAttachments,

        /// <summary>
        /// Cloud platform capability that indicates whether or not attachments within a conversation are to be updated.
        /// </summary>
        WriteAttachments,

        /// <summary>
        /// Cloud platform capability that describes whether or not the cloud platform supports summaries of account state (files, folder, and users within the account).
        /// This capability has implications on the sizing and scan of data extension used when migrating content.
        /// </summary>
        SupportAccountInfo,

        /// <summary>
        /// Cloud platform capability that describes whether or not the cloud platform supports enqueue/create of folders into the underlying cloud platform.
        /// This capability has implications on the implementation of the ICloudPlatformFactory interface (HostResource.createFolder) and the use of the
        /// BackgroundQueueWorker routines in BackgroundQueueHost to perform platform-specific writes in the background thread pool.
        /// </summary>
        CreateFolders,

        /// <summary>
        /// Cloud platform capability that describes whether or not the cloud platform supports enqueue/delete of files into the underlying cloud platform.
        /// This capability has implications on the implementation of the ICloudPlatformFactory interface (HostResource.deleteFile) and the use of the
        /// BackgroundQueueWorker routines in BackgroundQueueHost to perform platform-specific writes in the background thread pool.
        /// </summary>
        DeleteFiles,

        /// <summary>
        /// Cloud platform capability that describes whether or not the cloud platform supports enqueue/delete of folders into the underlying cloud platform.
        /// This capability has implications on the implementation of the ICloudPlatformFactory interface (HostResource.deleteFolder) and the use of the
        /// BackgroundQueueWorker routines in BackgroundQueueHost to perform platform-specific writes in the background thread pool.
        /// </summary>
        DeleteFolders,

        /// <summary>
        /// Cloud platform capability that describes whether or not the cloud platform supports enqueue/rename of files into the underlying cloud platform.
        /// This capability has implications on the implementation of the ICloudPlatformFactory interface (HostResource.renameFile) and the use of the
        /// BackgroundQueueWorker routines in BackgroundQueueHost to perform platform-specific writes in the background thread pool.
        /// </summary>
        RenameFiles,

        /// <summary>
        /// Cloud platform capability that describes whether or not the cloud platform supports enqueue/rename of folders into the underlying cloud platform.
        /// This capability has implications on the implementation of the ICloudPlatformFactory interface (HostResource.renameFolder) and the use of the
        /// BackgroundQueueWorker routines in BackgroundQueueHost to perform platform-specific writes in the background thread pool.
        /// </summary>
        RenameFolders,

        /// <summary>
        /// Cloud platform capability that describes whether or not the cloud platform supports enqueue/download of files from the underlying cloud platform.
        /// This capability has implications on the implementation of the ICloudPlatformFactory interface (HostResource.downloadFile) and the use of the
        /// BackgroundQueueWorker routines in BackgroundQueueHost to perform platform-specific writes in the background thread pool.
        /// </summary>
        DownloadFiles,

        /// <summary>
        /// Cloud platform capability that describes whether or not the cloud platform supports soft-deleting of a file or folder (for example, moving the underlying file or folder to a recycle bin or trash folder.)
        /// This capability has implications on the implementation of the ICloudPlatformFactory interface (HostResource.delete and HostResource.deleteFile) and the use of the
        /// BackgroundQueueWorker routines in BackgroundQueueHost to perform platform-specific writes in the background thread pool.
        /// </summary>
        SoftDelete,

        /// <summary>
        /// Cloud platform capability that describes whether or not the cloud platform supports hard-deleting of a file or folder (for example, moving the underlying file or fold to an out of band recycle bin or trash folder.)
        /// This capability has implications on the implementation of the ICloudPlatformFactory interface (HostResource.deleteFile and HostResource.deleteFolder) and the use of the
        /// BackgroundQueueWorker routines in BackgroundQueueHost to perform platform-specific writes in the background thread pool.
        /// </summary>
        HardDelete,

        /// <summary>
        /// Cloud platform capability that describes whether or not users can be migrated in the cloud platform.
        /// </summary>
        UserMigration,

        /// <summary>
        /// Cloud platform capability that describes whether or not the cloud platform supports summaries of user count usage for the given platform.
        /// This capability has implications on the sizing and scan of data extension used when migrating content.
        /// </summary>
        SupportUserAccountInfo,

        /// <summary>
        /// Cloud platform capability that specifies whether or not multi-delete of files or folders is supported.  If such a capability does exist in
        /// the underlying cloud platform, the supported number of files that can be deleted within a single request may also be specified in this capability.
        /// </summary>
        MultiDeleteFileFolder,

        /// <summary>
        /// Cloud platform capability that specifies whether or not authorship properties of documents and containers can be written by the cloud platform.
        /// </summary>
        CanWriteAuthorshipProperties,
        /// <summary>
        /// Cloud platform capability that specifies whether or not searches by date last modified of items can be read by the cloud platform.
        /// </summary>
        SearchByLastModified,
        /// <summary>
        /// Cloud platform capability that indicates whether or not incremental/synchronization capabilities come by default with the platform.
        /// With this capability, it is not necessary to calculate book-marks within the platform because the connector can query the backend
        /// cloud platform service for what has been modified since the specified point in time.
        /// </summary>
        GetIncrementalData,
        /// <summary>
        /// Cloud platform capability that specifies whether or not permissions of documents and containers can be read by the cloud platform.
        /// </summary>
        ReadPermissions,

        /// <summary>
        /// Cloud platform capability that specifies whether or not permissions of documents and containers can be written by the cloud platform.
        /// </summary>
        WritePermissions,

        /// <summary>
        /// Related to CloudPermissionCreator.  Indicates whether or not it is allowed to make a user a member of a group.
        /// </summary>
        SupportGroups,

        CanReadUserCreationDate,

        CanEnumerateWithContinuationToken,

        SupportOwnerProperty,

        SupportStorageQuota,

        /// <summary>
        /// Cloud platform capability that specifies whether or not a file or folder can be shared via a link
        /// </summary>
        SupportShareViaLink,

        /// <summary>
        /// Cloud platform capability that specifies whether or not method GetCurrentUserAsync will return possible non-tenant user informations
        /// This only applies to SalesForce where we might have non SalesForce user as a SourceConfig.
        /// </summary>
        ReturnsNonTenantCurrentUser,

        /// <summary>
        /// Cloud platform capability that specifies whether or not trashed items can be read by the cloud platform.
        /// </summary>
        ReadTrashedItems,

        // the capability tables of the platform connectors (008 Yammer ...)
        Projects, Gigabytes, GigabytesPerProject, Meetings, Sites, Subsites, DocumentLibraries, DocumentLibrariesPerProject,
        DocumentLibrariesPerSite, DocumentLibrariesPerSubsite, List, ListsPerDocumentLibrary, ListsPerProject, ListsPerSite,
        ListsPerSubsite, IgnoresPublicCertificate, All, DistributionLists, DistributionListsPerProject, Users, UsersPerProject,
        PermissionsPerProject, Email, MigrationTasks, ScheduledTasks, AbortTasks, EnableTextExtraction, VersionHistory, Metadata,
        MetadataPerProject, Groups, GroupsPerProject, Teams, Channels, Conversations, ConversationsPerGroup, Calendars, Contacts,
        Notes, Archiving, Retention, CanCrawl, IsCloudNative,
        // (018 Salesforce)
        AnalysisAuthenticationIsGlobal, AnalysisCrossPlatformMigration, AnalysisIsSupported, AnalysisOneToMany,
        AnalysisPostMigrationAnalysisIsSupported, AnalysisProvidesClipboardReports, AnalysisProvidesCSVReports,
        AnalysisProvidesHTMLReports, AnalysisProvidesPDFReports, AnalysisProvidesReportScheduling, AnalysisProvidesXLSReports,
        AnalysisSupportsMultitenancy, AnalysisTargetCleaningOnly, AnalysisWellDefinedPermissions, ContentIsWellDefined,
        ContentRemoveRetentionPoliciesBeforeContentRemoval, ContentSupportsEmptyContainers, ContentSupportsInPlaceRecords,
        ContentSupportsLegalHolds, ContentSupportsRetentionPolicies, ContentSupportsZippedUploads, CopySupportsAutomap,
        CopySupportsCopyWorkflows, CopySupportsPreserveVersions, CopySupportsTransformation, DedupeIsSupported,
        DedupeSupportsAdvancedMappingOption, DedupeSupportsNestedContainers, DedupeSupportsZeroByteFiles, DedupeUsesTermCaching,
        DelegatedAdminSupportsDeanonymizedFederatedIdentity, DelegatedAdminSupportsEditDistributionGroups,
        DelegatedAdminSupportsLightEditUsers, DelegatedAdminSupportsRetryingRestore, DelegatedAdminSupportsSetPermissionHistory,
        DelegatedAdminSupportsSetSiteStatus, DelegatedAdminSupportsTasks, DelegatedAdminWellDefinedPermissionInheritance,
        JobCleanerIsSupported, JobIsScoped, MatrixRemoveBeforeMatrixGenerationSupported, MatrixSupportsInPlaceRecords,
        MatrixIsSupported, CreateFolder, CreateFile,
        // (081 Dropbox)
        Container, Versioning, Moderation, Copy, SecurityPrincipals, SecurityPrincipalWildcardSearch, SecurityDescriptor,
        SecurityDescriptorPrincipalSearch, CanResetPassword, CanSearchByEmail, CanCreateUsers, CanChargeForOverage, CanSetQuotaForUser,
        ProvidesCreationTime, ProvidesDeletionTime, ProvidesModificationTime, ProvidesLastAccessTime, ProvidesItemCount,
        ProvidesTotalSizeBytes, ProvidesAvailableSpaceBytes, CanRetrieveSecurity, UsesMigrationSubscriptions, CanSetSecurity,
        UsesUploadScanning, CanRetrieveDetailedSecurity, CanSetDetailedSecurity, IsMigrationSecurityTarget, IsMigrationSecuritySource,
        CanMigrateVersions, CanMigrateMetadata, CanMigrateFolders, CanMigrateFiles, CanMigrateSharing, CanListUsers, CanListGroups,
        CanRetrieveUsage, CanRetrieveQuota, CanMigrateItemHistory, CanImpersonate, CanEnumerateContent,
        UsesDynamicMigrationSubscriptions, UsesStandardMigrationSubscriptions, UsesComparisonBasedMigrationSubscriptions,
        UsesIncrementalItemDeltaComparison, UsesAutomaticResumption, UsesDynamicSearchScope, CanUploadByTar, CanUploadByZip,
        CanSearchByName, CanSearch, CanMigrateLibrarySettings,
        // (050 Google)
        HasSecurityDescriptor, SupportsGroups,
        // (027 Azure Storage)
        AssetsDocMappingStatistics, CanClassifyNodes, CanCreateUser, CanCreateUserGroups, CanIgnoreNodeNotFound,
        CanOpenWizard, CanRollCredential, CanTruncateNodes, CrossEnvironment, DocMappingMigrationStatistics,
        HasAppPermissions, HasAzureStorageAccount, HasBucket, HasCloudPickles, HasDateTimePolicy, HasDisplayVersion,
        HasFiles, HasFolders, HasLibraries, HasLists, HasPermissions, HasProjectSite, HasRecycleBin, HasSharingSettings,
        HasSiteCollections, HasSourceStorageConstraints, HasSpecializedColumns, HasTargetStorageConstraints, HasUserMapping,
        HasVersioning, HasWeb, IndividualFileRestore, IsAuthenticatedUsingUpn, ParentDeleteWithChildren, RestoresOnly,
        SupportsBulkCreateWeb, SupportsDeltaMigration, SupportsMetadataMatching, SupportsMetadataProps,
        SupportsPassthroughMigration, SupportsSameSiteMigrationJobs, SupportsScheduling, SupportsServerContainers,
        SupportsStaging, SupportsStagingMachine,
        // (058 Box; HasRead and HasWrite are asked for together as flags)
        SupportsReading, SupportsCreating, SupportsUpdating, SupportsMoving, SupportsCopying, SupportsDeleting, SupportsCheckIn,
        SupportsCheckOut, SupportsCrossPlatformLinks, SupportsCrossPlatformSharing, SupportsManagingCrossPlatformSharing, SupportsTags,
        SupportsApiBatching, SupportsExternalUsers, SupportsVersioning, SupportsMetadata, SupportsListManagement, SupportsFolders,
        SupportsListEnumeration, SupportsRemoteBlobStorage, SupportsCloudMigration, SupportsMigration, SupportsReader, SupportsWriter,
        SupportsLco, SupportsMcmObjectLocking, SupportsUserMapping, SupportsGroupMapping, SupportsFileSharing, SupportsDirectorySharing,
        SupportsUserAvatar, HasRead = 1 << 24, HasWrite = 1 << 25,
        // (090 Exchange Online)
        Cancel, CreateClockCopyJob, CreateClockJob, CreateClockMigJob, CreateContinuousCopyJob, CreateContinuousJob, CreateContinuousMigJob,
        GetApplicationSites, GetCloudInfo, GetCloudUsage, GetSessionSites, GetSiteApplications, GetSiteApplicationsWithMigrated,
        GetSiteCollections, GetSingleSite, GetSingleWebApplication, GetSiteComponents, GetUsersByPermission, GetWebApplicationSites,
        GetWebApplications, HasRemoteSolution, IsCloudMigrationAware, SetCredentials, SetWellKnownConnectionName, ExternalOAuthClient,
        PlatformEventNotification, ImpersonationLogin, LoadUsers, SetUserPassword, SetUserPolicy, GetSharingInfo, Impersonate,
        AddTransferSetting, SaveTransferSetting, DeleteTransferSetting, GetTransferSettings, SupportTransferSettings,
        CreateListWithTemplate, SupportCloudUpload, GetAppliedFeaturesBySite, EnableFeatureOnSite, UserEnumeration, Impersonation,
        // (088 OneDrive / SharePoint Online; none may take the numbers its table names by value: 12, 21-35)
        Authenticate, CopyOnlyModifiedItems, CopyPermissions, CopyPermissionsOvewrite, CreateContainers, CreateLinks, Delete,
        DirectCopyBetweenSameVendor, DownloadList, Export, GetAllUsersAndGroupsForTenant, GetContainerContent, GetContainers,
        GetContainers_WithCustomFieldsLoaded, GetContainers_WithPermissionsLoaded, GetDeltaSinceLastDownload, GetGroupsByContainer,
        GetGroupsBySite, ReceiveCloudEvents, Rename, Search, SearchWithResults, ReplaceUserNames, DownloadItem, Upload, CheckAgentExists,
        GetContainerDetail, GetSecurityDescriptorForSite, GetSecurityDescriptorForContainer, CanBackup, CanConnectToSite,
        CanConnectToMultipleSites, CanCreateOrg, CanCreateSite, CanDeleteSite, CanExportItem, CanGetAclList, CanGetAclOf,
        CanGetExportRecordOf, CanGetItemPropertiesEx, CanGetItems, CanGetItems2, CanGetItemVersions, CanGetItemViewProperties,
        CanGetItemXml, CanGetListContentTypes, CanGetLists, CanGetListItems, CanGetListItemVersions, CanGetListViewItems,
        CanGetListViewXml, CanGetOrg, CanGetOrgUsers, CanGetSite, CanGetSiteGroupsEx, CanGetSites, CanGetSubsites,
        CanGetSystemUserInfoList, CanGetSystemUserInfoListUsers, CanGetUpdates, CanGetUpdatesEx, CanGetUserRoleAssignments, CanGetUsers,
        CanHaveSourceAuthentication, CanImportItem, CanManageGroups, CanManagePermissions, CanOpenArchive, IsLargeListMappingSupported,
        IsPrivateVersionMigrationSupported, IsSourcePasswordSettingIsHidden, IsSourceHttpsSettingRequired,
        IsSourceUseWindowsAuthenticationSettingIsHide,
    }

    public enum PlatformCapabilityStatus
    {
        Unknown,
        Yes,
        No,
        // the names the platform connectors answer with
        Supported = Yes,
        NotSupported = No,
        Unsupported = No,
        Implicit,
    }
}
