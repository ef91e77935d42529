namespace Melretro.Dorvetro.Service.Backup {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class BackupServiceResources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal BackupServiceResources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Melretro.Dorvetro.Service.Backup.BackupServiceResources", typeof(BackupServiceResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string AdminWebApplicationName {
            get {
                return ResourceManager.GetString("AdminWebApplicationName", resourceCulture);
            }
        }

        internal static string Arg_ManagementService {
            get {
                return ResourceManager.GetString("Arg_ManagementService", resourceCulture);
            }
        }

        internal static string Arg_ManagementServicePort {
            get {
                return ResourceManager.GetString("Arg_ManagementServicePort", resourceCulture);
            }
        }

        internal static string BackupMediaSetSoftwareName {
            get {
                return ResourceManager.GetString("BackupMediaSetSoftwareName", resourceCulture);
            }
        }

        internal static string DatabaseErrorMessagePrefix {
            get {
                return ResourceManager.GetString("DatabaseErrorMessagePrefix", resourceCulture);
            }
        }

        internal static string EventLogDatabaseBackupComplete {
            get {
                return ResourceManager.GetString("EventLogDatabaseBackupComplete", resourceCulture);
            }
        }

        internal static string EventLogDatabaseBackupError {
            get {
                return ResourceManager.GetString("EventLogDatabaseBackupError", resourceCulture);
            }
        }

        internal static string EventLogDatabaseBackupStarted {
            get {
                return ResourceManager.GetString("EventLogDatabaseBackupStarted", resourceCulture);
            }
        }

        internal static string EventLogDatabaseRestoreComplete {
            get {
                return ResourceManager.GetString("EventLogDatabaseRestoreComplete", resourceCulture);
            }
        }

        internal static string EventLogDatabaseRestoreError {
            get {
                return ResourceManager.GetString("EventLogDatabaseRestoreError", resourceCulture);
            }
        }

        internal static string EventLogDatabaseRestoreStarted {
            get {
                return ResourceManager.GetString("EventLogDatabaseRestoreStarted", resourceCulture);
            }
        }

        internal static string EventLogDatabaseVerifyComplete {
            get {
                return ResourceManager.GetString("EventLogDatabaseVerifyComplete", resourceCulture);
            }
        }

        internal static string EventLogDatabaseVerifyError {
            get {
                return ResourceManager.GetString("EventLogDatabaseVerifyError", resourceCulture);
            }
        }

        internal static string EventLogDatabaseVerifyStarted {
            get {
                return ResourceManager.GetString("EventLogDatabaseVerifyStarted", resourceCulture);
            }
        }

        internal static string EventLogPartialBackupError {
            get {
                return ResourceManager.GetString("EventLogPartialBackupError", resourceCulture);
            }
        }

        internal static string EventLogPartialBackupStarted {
            get {
                return ResourceManager.GetString("EventLogPartialBackupStarted", resourceCulture);
            }
        }

        internal static string EventLogPartialBackupSuccess {
            get {
                return ResourceManager.GetString("EventLogPartialBackupSuccess", resourceCulture);
            }
        }

        internal static string EventLogPartialRestoreError {
            get {
                return ResourceManager.GetString("EventLogPartialRestoreError", resourceCulture);
            }
        }

        internal static string EventLogPartialRestoreStarted {
            get {
                return ResourceManager.GetString("EventLogPartialRestoreStarted", resourceCulture);
            }
        }

        internal static string EventLogPartialRestoreSuccess {
            get {
                return ResourceManager.GetString("EventLogPartialRestoreSuccess", resourceCulture);
            }
        }

        internal static string EventLogPartialRestoreSuccessOutOfPlace {
            get {
                return ResourceManager.GetString("EventLogPartialRestoreSuccessOutOfPlace", resourceCulture);
            }
        }

        internal static string Exception_BackupArchiveFileExists {
            get {
                return ResourceManager.GetString("Exception_BackupArchiveFileExists", resourceCulture);
            }
        }

        internal static string Exception_BackupWithVerifyFailure {
            get {
                return ResourceManager.GetString("Exception_BackupWithVerifyFailure", resourceCulture);
            }
        }

        internal static string Exception_CallingUserIsNotSiteCollectionOwner {
            get {
                return ResourceManager.GetString("Exception_CallingUserIsNotSiteCollectionOwner", resourceCulture);
            }
        }

        internal static string Exception_CallingUserIsNotWebSiteAdmin {
            get {
                return ResourceManager.GetString("Exception_CallingUserIsNotWebSiteAdmin", resourceCulture);
            }
        }

        internal static string Exception_CannotHeartbeatToManagementService {
            get {
                return ResourceManager.GetString("Exception_CannotHeartbeatToManagementService", resourceCulture);
            }
        }

        internal static string Exception_CannotRegisterBackupService {
            get {
                return ResourceManager.GetString("Exception_CannotRegisterBackupService", resourceCulture);
            }
        }

        internal static string Exception_CannotRestoreBackupSetToPreviousSqlServer {
            get {
                return ResourceManager.GetString("Exception_CannotRestoreBackupSetToPreviousSqlServer", resourceCulture);
            }
        }

        internal static string Exception_CannotRestoreSiteCollectionRootWeb {
            get {
                return ResourceManager.GetString("Exception_CannotRestoreSiteCollectionRootWeb", resourceCulture);
            }
        }

        internal static string Exception_CannotRestoreWebRootFolder {
            get {
                return ResourceManager.GetString("Exception_CannotRestoreWebRootFolder", resourceCulture);
            }
        }

        internal static string Exception_CatalogFileDoesNotExist {
            get {
                return ResourceManager.GetString("Exception_CatalogFileDoesNotExist", resourceCulture);
            }
        }

        internal static string Exception_Compression {
            get {
                return ResourceManager.GetString("Exception_Compression", resourceCulture);
            }
        }

        internal static string Exception_CompressionLibraryNotFound {
            get {
                return ResourceManager.GetString("Exception_CompressionLibraryNotFound", resourceCulture);
            }
        }

        internal static string Exception_Configure_MustSpecifyManagementService {
            get {
                return ResourceManager.GetString("Exception_Configure_MustSpecifyManagementService", resourceCulture);
            }
        }

        internal static string Exception_Configure_MustSpecifyManagementServicePort {
            get {
                return ResourceManager.GetString("Exception_Configure_MustSpecifyManagementServicePort", resourceCulture);
            }
        }

        internal static string Exception_ConstructVirtualDeviceSetName {
            get {
                return ResourceManager.GetString("Exception_ConstructVirtualDeviceSetName", resourceCulture);
            }
        }

        internal static string Exception_CouldNotCreateBackupSetDirectory {
            get {
                return ResourceManager.GetString("Exception_CouldNotCreateBackupSetDirectory", resourceCulture);
            }
        }

        internal static string Exception_CouldNotOpenBackupSetDirectory {
            get {
                return ResourceManager.GetString("Exception_CouldNotOpenBackupSetDirectory", resourceCulture);
            }
        }

        internal static string Exception_CouldNotReadCatalogFile {
            get {
                return ResourceManager.GetString("Exception_CouldNotReadCatalogFile", resourceCulture);
            }
        }

        internal static string Exception_CouldNotReadMetadataFile {
            get {
                return ResourceManager.GetString("Exception_CouldNotReadMetadataFile", resourceCulture);
            }
        }

        internal static string Exception_DatabaseDoesNotExist {
            get {
                return ResourceManager.GetString("Exception_DatabaseDoesNotExist", resourceCulture);
            }
        }

        internal static string Exception_DatabaseNotAvailable {
            get {
                return ResourceManager.GetString("Exception_DatabaseNotAvailable", resourceCulture);
            }
        }

        internal static string Exception_Decompression {
            get {
                return ResourceManager.GetString("Exception_Decompression", resourceCulture);
            }
        }

        internal static string Exception_DeleteArchivesDeletionFailureWithReason {
            get {
                return ResourceManager.GetString("Exception_DeleteArchivesDeletionFailureWithReason", resourceCulture);
            }
        }

        internal static string Exception_DeleteArchivesEnumerateFilesFailureWithReason {
            get {
                return ResourceManager.GetString("Exception_DeleteArchivesEnumerateFilesFailureWithReason", resourceCulture);
            }
        }

        internal static string Exception_DirectoryCannotBeCreated {
            get {
                return ResourceManager.GetString("Exception_DirectoryCannotBeCreated", resourceCulture);
            }
        }

        internal static string Exception_DirectoryDoesNotExist {
            get {
                return ResourceManager.GetString("Exception_DirectoryDoesNotExist", resourceCulture);
            }
        }

        internal static string Exception_DuplicateBackupArchiveFilenames {
            get {
                return ResourceManager.GetString("Exception_DuplicateBackupArchiveFilenames", resourceCulture);
            }
        }

        internal static string Exception_FileDeleteFailureWithReason {
            get {
                return ResourceManager.GetString("Exception_FileDeleteFailureWithReason", resourceCulture);
            }
        }

        internal static string Exception_FileExists {
            get {
                return ResourceManager.GetString("Exception_FileExists", resourceCulture);
            }
        }

        internal static string Exception_FilenameCouldNotReadTimestampWithReason {
            get {
                return ResourceManager.GetString("Exception_FilenameCouldNotReadTimestampWithReason", resourceCulture);
            }
        }

        internal static string Exception_FilenameEmpty {
            get {
                return ResourceManager.GetString("Exception_FilenameEmpty", resourceCulture);
            }
        }

        internal static string Exception_FolderDoesNotExist {
            get {
                return ResourceManager.GetString("Exception_FolderDoesNotExist", resourceCulture);
            }
        }

        internal static string Exception_FolderExists {
            get {
                return ResourceManager.GetString("Exception_FolderExists", resourceCulture);
            }
        }

        internal static string Exception_GetDiskFreeSpace {
            get {
                return ResourceManager.GetString("Exception_GetDiskFreeSpace", resourceCulture);
            }
        }

        internal static string Exception_GuidsDoNotMatch {
            get {
                return ResourceManager.GetString("Exception_GuidsDoNotMatch", resourceCulture);
            }
        }

        internal static string Exception_InsufficientMemoryToLoadFile {
            get {
                return ResourceManager.GetString("Exception_InsufficientMemoryToLoadFile", resourceCulture);
            }
        }

        internal static string Exception_InvalidBackupFilename {
            get {
                return ResourceManager.GetString("Exception_InvalidBackupFilename", resourceCulture);
            }
        }

        internal static string Exception_InvalidBackupSetIndex {
            get {
                return ResourceManager.GetString("Exception_InvalidBackupSetIndex", resourceCulture);
            }
        }

        internal static string Exception_InvalidBackupStatusType {
            get {
                return ResourceManager.GetString("Exception_InvalidBackupStatusType", resourceCulture);
            }
        }

        internal static string Exception_InvalidCompressionLevel {
            get {
                return ResourceManager.GetString("Exception_InvalidCompressionLevel", resourceCulture);
            }
        }

        internal static string Exception_InvalidConfig {
            get {
                return ResourceManager.GetString("Exception_InvalidConfig", resourceCulture);
            }
        }

        internal static string Exception_InvalidDatabaseFiles {
            get {
                return ResourceManager.GetString("Exception_InvalidDatabaseFiles", resourceCulture);
            }
        }

        internal static string Exception_InvalidDatabaseName {
            get {
                return ResourceManager.GetString("Exception_InvalidDatabaseName", resourceCulture);
            }
        }

        internal static string Exception_InvalidNumberBackupArchives {
            get {
                return ResourceManager.GetString("Exception_InvalidNumberBackupArchives", resourceCulture);
            }
        }

        internal static string Exception_InvalidNumberVirtualDevices {
            get {
                return ResourceManager.GetString("Exception_InvalidNumberVirtualDevices", resourceCulture);
            }
        }

        internal static string Exception_InvalidOperation {
            get {
                return ResourceManager.GetString("Exception_InvalidOperation", resourceCulture);
            }
        }

        internal static string Exception_InvalidOperationGuid {
            get {
                return ResourceManager.GetString("Exception_InvalidOperationGuid", resourceCulture);
            }
        }

        internal static string Exception_InvalidPrivateKey {
            get {
                return ResourceManager.GetString("Exception_InvalidPrivateKey", resourceCulture);
            }
        }

        internal static string Exception_InvalidSelectedObjectForPartialBackup {
            get {
                return ResourceManager.GetString("Exception_InvalidSelectedObjectForPartialBackup", resourceCulture);
            }
        }

        internal static string Exception_InvalidSiteCollection {
            get {
                return ResourceManager.GetString("Exception_InvalidSiteCollection", resourceCulture);
            }
        }

        internal static string Exception_InvalidSqlPassword {
            get {
                return ResourceManager.GetString("Exception_InvalidSqlPassword", resourceCulture);
            }
        }

        internal static string Exception_InvalidSqlServerInstanceName {
            get {
                return ResourceManager.GetString("Exception_InvalidSqlServerInstanceName", resourceCulture);
            }
        }

        internal static string Exception_InvalidSQLServerOSCombo {
            get {
                return ResourceManager.GetString("Exception_InvalidSQLServerOSCombo", resourceCulture);
            }
        }

        internal static string Exception_InvalidSqlUsername {
            get {
                return ResourceManager.GetString("Exception_InvalidSqlUsername", resourceCulture);
            }
        }

        internal static string Exception_InvalidVirtualDeviceSet {
            get {
                return ResourceManager.GetString("Exception_InvalidVirtualDeviceSet", resourceCulture);
            }
        }

        internal static string Exception_InvalidWebApplication {
            get {
                return ResourceManager.GetString("Exception_InvalidWebApplication", resourceCulture);
            }
        }

        internal static string Exception_ListDoesNotExist {
            get {
                return ResourceManager.GetString("Exception_ListDoesNotExist", resourceCulture);
            }
        }

        internal static string Exception_ListExists {
            get {
                return ResourceManager.GetString("Exception_ListExists", resourceCulture);
            }
        }

        internal static string Exception_ListTemplateNotFound {
            get {
                return ResourceManager.GetString("Exception_ListTemplateNotFound", resourceCulture);
            }
        }

        internal static string Exception_ManagementServiceContactedInvalidRepositoryVersion {
            get {
                return ResourceManager.GetString("Exception_ManagementServiceContactedInvalidRepositoryVersion", resourceCulture);
            }
        }

        internal static string Exception_ManagementServiceNotAvailable {
            get {
                return ResourceManager.GetString("Exception_ManagementServiceNotAvailable", resourceCulture);
            }
        }

        internal static string Exception_NoObjectsSelectedForBackup {
            get {
                return ResourceManager.GetString("Exception_NoObjectsSelectedForBackup", resourceCulture);
            }
        }

        internal static string Exception_NoPermissionOperation {
            get {
                return ResourceManager.GetString("Exception_NoPermissionOperation", resourceCulture);
            }
        }

        internal static string Exception_NotPrivilegedForOperation {
            get {
                return ResourceManager.GetString("Exception_NotPrivilegedForOperation", resourceCulture);
            }
        }

        internal static string Exception_NullBackupServer {
            get {
                return ResourceManager.GetString("Exception_NullBackupServer", resourceCulture);
            }
        }

        internal static string Exception_ParentContentTypeNotFound {
            get {
                return ResourceManager.GetString("Exception_ParentContentTypeNotFound", resourceCulture);
            }
        }

        internal static string Exception_ParentSiteCollectionDoesNotExist {
            get {
                return ResourceManager.GetString("Exception_ParentSiteCollectionDoesNotExist", resourceCulture);
            }
        }

        internal static string Exception_PasswordSpecifiedWithoutEncryptionType {
            get {
                return ResourceManager.GetString("Exception_PasswordSpecifiedWithoutEncryptionType", resourceCulture);
            }
        }

        internal static string Exception_PermissionRestoreDbCreator {
            get {
                return ResourceManager.GetString("Exception_PermissionRestoreDbCreator", resourceCulture);
            }
        }

        internal static string Exception_RestoreBadEncryptionPassword {
            get {
                return ResourceManager.GetString("Exception_RestoreBadEncryptionPassword", resourceCulture);
            }
        }

        internal static string Exception_RetrieveBackupHistory {
            get {
                return ResourceManager.GetString("Exception_RetrieveBackupHistory", resourceCulture);
            }
        }

        internal static string Exception_SearchResultsNotSameBackupSet {
            get {
                return ResourceManager.GetString("Exception_SearchResultsNotSameBackupSet", resourceCulture);
            }
        }

        internal static string Exception_ServiceUserCouldNotAccessFarm {
            get {
                return ResourceManager.GetString("Exception_ServiceUserCouldNotAccessFarm", resourceCulture);
            }
        }

        internal static string Exception_ServiceUserCouldNotAccessSiteCollections {
            get {
                return ResourceManager.GetString("Exception_ServiceUserCouldNotAccessSiteCollections", resourceCulture);
            }
        }

        internal static string Exception_ServiceUserCouldNotAccessSubWebs {
            get {
                return ResourceManager.GetString("Exception_ServiceUserCouldNotAccessSubWebs", resourceCulture);
            }
        }

        internal static string Exception_ServiceUserCouldNotAccessWebApplications {
            get {
                return ResourceManager.GetString("Exception_ServiceUserCouldNotAccessWebApplications", resourceCulture);
            }
        }

        internal static string Exception_ServiceUserIsNotFarmAdmin {
            get {
                return ResourceManager.GetString("Exception_ServiceUserIsNotFarmAdmin", resourceCulture);
            }
        }

        internal static string Exception_SiteCollectionDoesNotExist {
            get {
                return ResourceManager.GetString("Exception_SiteCollectionDoesNotExist", resourceCulture);
            }
        }

        internal static string Exception_SiteCollectionExists {
            get {
                return ResourceManager.GetString("Exception_SiteCollectionExists", resourceCulture);
            }
        }

        internal static string Exception_SqlCommand {
            get {
                return ResourceManager.GetString("Exception_SqlCommand", resourceCulture);
            }
        }

        internal static string Exception_TargetListNotSelected {
            get {
                return ResourceManager.GetString("Exception_TargetListNotSelected", resourceCulture);
            }
        }

        internal static string Exception_UndoFile {
            get {
                return ResourceManager.GetString("Exception_UndoFile", resourceCulture);
            }
        }

        internal static string Exception_VDIInitialize_ClassNotRegistered {
            get {
                return ResourceManager.GetString("Exception_VDIInitialize_ClassNotRegistered", resourceCulture);
            }
        }

        internal static string Exception_VDIInitialize_Security {
            get {
                return ResourceManager.GetString("Exception_VDIInitialize_Security", resourceCulture);
            }
        }

        internal static string Exception_VirtualDeviceSetConfigure {
            get {
                return ResourceManager.GetString("Exception_VirtualDeviceSetConfigure", resourceCulture);
            }
        }

        internal static string Exception_WebFileArchiveDoesNotExist {
            get {
                return ResourceManager.GetString("Exception_WebFileArchiveDoesNotExist", resourceCulture);
            }
        }

        internal static string Exception_WebSiteDoesNotExist {
            get {
                return ResourceManager.GetString("Exception_WebSiteDoesNotExist", resourceCulture);
            }
        }

        internal static string Exception_WebSiteExists {
            get {
                return ResourceManager.GetString("Exception_WebSiteExists", resourceCulture);
            }
        }

        internal static string Exception_WorkflowTemplateNotFound {
            get {
                return ResourceManager.GetString("Exception_WorkflowTemplateNotFound", resourceCulture);
            }
        }

        internal static string Exception_WriteBlockSizeNotMultipleOfSectorSize {
            get {
                return ResourceManager.GetString("Exception_WriteBlockSizeNotMultipleOfSectorSize", resourceCulture);
            }
        }

        internal static string FileSuffix_BackupSetMetadata {
            get {
                return ResourceManager.GetString("FileSuffix_BackupSetMetadata", resourceCulture);
            }
        }

        internal static string FileSuffix_CompressedFileDataArchive {
            get {
                return ResourceManager.GetString("FileSuffix_CompressedFileDataArchive", resourceCulture);
            }
        }

        internal static string FileSuffix_CompressedObjectArchive {
            get {
                return ResourceManager.GetString("FileSuffix_CompressedObjectArchive", resourceCulture);
            }
        }

        internal static string FileSuffix_FullCatalog {
            get {
                return ResourceManager.GetString("FileSuffix_FullCatalog", resourceCulture);
            }
        }

        internal static string FileSuffix_LightweightCatalog {
            get {
                return ResourceManager.GetString("FileSuffix_LightweightCatalog", resourceCulture);
            }
        }

        internal static string IndexDirectory {
            get {
                return ResourceManager.GetString("IndexDirectory", resourceCulture);
            }
        }

        internal static string Info_FlushingStatusesComplete {
            get {
                return ResourceManager.GetString("Info_FlushingStatusesComplete", resourceCulture);
            }
        }

        internal static string Info_OperationAborted {
            get {
                return ResourceManager.GetString("Info_OperationAborted", resourceCulture);
            }
        }

        internal static string Info_OperationSkipped {
            get {
                return ResourceManager.GetString("Info_OperationSkipped", resourceCulture);
            }
        }

        internal static string Info_OperationSkipped_DatabaseNotAccessible {
            get {
                return ResourceManager.GetString("Info_OperationSkipped_DatabaseNotAccessible", resourceCulture);
            }
        }

        internal static string Info_OperationSkipped_InvalidBackupTypeForMaster {
            get {
                return ResourceManager.GetString("Info_OperationSkipped_InvalidBackupTypeForMaster", resourceCulture);
            }
        }

        internal static string Info_OperationSkipped_Sql2005Options {
            get {
                return ResourceManager.GetString("Info_OperationSkipped_Sql2005Options", resourceCulture);
            }
        }

        internal static string Info_OperationSkipped_TransactionLogSimpleMode {
            get {
                return ResourceManager.GetString("Info_OperationSkipped_TransactionLogSimpleMode", resourceCulture);
            }
        }

        internal static string Info_PermissionBackupDatabase {
            get {
                return ResourceManager.GetString("Info_PermissionBackupDatabase", resourceCulture);
            }
        }

        internal static string Info_PermissionBackupLog {
            get {
                return ResourceManager.GetString("Info_PermissionBackupLog", resourceCulture);
            }
        }

        internal static string Info_PermissionBackupOperator {
            get {
                return ResourceManager.GetString("Info_PermissionBackupOperator", resourceCulture);
            }
        }

        internal static string Info_PermissionDboOperation {
            get {
                return ResourceManager.GetString("Info_PermissionDboOperation", resourceCulture);
            }
        }

        internal static string Info_PermissionDbOwnerInvalid {
            get {
                return ResourceManager.GetString("Info_PermissionDbOwnerInvalid", resourceCulture);
            }
        }

        internal static string Info_PermissionDbOwnerOperation {
            get {
                return ResourceManager.GetString("Info_PermissionDbOwnerOperation", resourceCulture);
            }
        }

        internal static string Info_PermissionRestoreDbCreatorNew {
            get {
                return ResourceManager.GetString("Info_PermissionRestoreDbCreatorNew", resourceCulture);
            }
        }

        internal static string Info_PermissionRestoreDbCreatorOverwrite {
            get {
                return ResourceManager.GetString("Info_PermissionRestoreDbCreatorOverwrite", resourceCulture);
            }
        }

        internal static string Info_PermissionVerify {
            get {
                return ResourceManager.GetString("Info_PermissionVerify", resourceCulture);
            }
        }

        internal static string Info_ResultTextBackupLogTruncateOnly {
            get {
                return ResourceManager.GetString("Info_ResultTextBackupLogTruncateOnly", resourceCulture);
            }
        }

        internal static string Info_SiteCollectionLocked {
            get {
                return ResourceManager.GetString("Info_SiteCollectionLocked", resourceCulture);
            }
        }

        internal static string StatusCacheFileName {
            get {
                return ResourceManager.GetString("StatusCacheFileName", resourceCulture);
            }
        }

        internal static string Warning_DecompressionRetry {
            get {
                return ResourceManager.GetString("Warning_DecompressionRetry", resourceCulture);
            }
        }
    }
}
