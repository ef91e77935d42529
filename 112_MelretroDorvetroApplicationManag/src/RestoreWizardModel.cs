/*
 * Collects the choices a restore wizard makes and turns them into restore or mount request
 * configurations, which it submits through ApplicationModel.Instance. SubmitRestore is the entry
 * point. It routes the work by CdbSourceType, by navigation mode, and by the operation config
 * found for BackupSetGuid, sending it to the partial, content-database, mount or farm-backup path,
 * or to SubmitVssRestore. Each path reads the model's fields, builds one or more request configs
 * through the private Construct helpers, and passes them to SubmitRequest or SubmitRequestBatch.
 * Any failure comes back as an Exception value rather than being thrown. When a differential or
 * incremental set depends on a full set, SetLastFullBackupSetProperties must run before submitting
 * so the last-full fields are filled; ClearLastFullBackupSetProperties resets them.
 */
using Melretro.IO;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.ContentDB.RestoreModels;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SQL;
using Melretro.Dorvetro.Shared.VSS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    public sealed partial class RestoreWizardModel
    {
        /// <summary>
        /// Object trees picked for a partial restore. ConstructPartialRequestConfig uses them as
        /// the restore source only when no search results are present.
        /// </summary>
        private PBSerializedObjectList<PBSerializedObject> objectTrees;
        /// <summary>
        /// VSS components of the backup set. The farm-backup mount path and
        /// ConstructVssRequestConfig act on the entries whose Selected flag is set. They call Where
        /// on this list, so it must be non-null before those paths run.
        /// </summary>
        private IList<VssComponent> vssComponents;

        private Guid backupSetGuid;
        private string backupSetName;
        private StorageOptions storageOptions;
        private string backupSetDescription;
        private string backupSetLocation;
        private string backupSetDirectoryName;

        /// <summary>
        /// Id of the full backup set that a differential or incremental set depends on. Guid.Empty
        /// means no such set, and SetLastFullBackupSetProperties then does nothing.
        /// </summary>
        private Guid lastFullBackupSetId = Guid.Empty;
        /// <summary>
        /// This field and the directory name, name and description after it are copied from the
        /// full set's operation config by SetLastFullBackupSetProperties. SubmitPartialRestore and
        /// the farm-backup mount path read them to build the full request.
        /// </summary>
        private string lastFullBackupSetRoot;
        private string lastFullBackupSetDirectoryName;
        private string lastFullBackupSetName;
        private string lastFullBackupSetDescription;
        private string sqlDataLogsTargetPath;
        private string sqlBackupPassword;
        private string sqlBackupMediaPassword;
        private SQLBackupSet sqlBackupSet;
        /// <summary>
        /// Trees from the last full set that IsContainerSelected fills, at most one per root id.
        /// SubmitPartialRestore restores them in the full request that runs before the differential
        /// one.
        /// </summary>
        private PBSerializedObjectList<PBSerializedObject> lastFullBackupSetObjectTrees;

        /// <summary>
        /// When true, SubmitPartialRestore submits a batch of two requests, full then differential,
        /// instead of a single request.
        /// </summary>
        private bool restoreFullAndDiff;
        private bool overwrite;
        private bool isDefault;
        /// <summary>
        /// Chooses an in-place overwrite or a copy to a target path. For any other value, both
        /// partial Construct helpers return null.
        /// </summary>
        private PartialRestoreType restoreType;
        private PartialBackupType partialBackupType;

        private VssRestoreType vssRestoreType;
        private VssBackupType vssBackupType;

        /// <summary>
        /// Search hits that, when non-empty, replace the object trees as the source of a partial
        /// restore.
        /// </summary>
        private List<SearchResult> searchResults;
        private LivePBWebApplication targetParentTree;
        private PBSerializedObject targetObject;
        private SpContentNode targetSpNode;
        private PBSerializedObjectList<PBSerializedObject> selectedTopLevelObjects;

        private string targetLocalPath;
        /// <summary>
        /// Share used by SQL Server as a staging area for mounts. The submit paths append a
        /// trailing backslash and store the result back here, so later calls see the normalized
        /// value.
        /// </summary>
        private string targetNetworkPath;
        private FarmConnection targetFarmConnection;
        private Guid targetFarmGuid;
        private EncryptionType encryptionType;
        /// <summary>
        /// Sent as PrivateKey on partial and VSS restore requests, together with EncryptionType.
        /// </summary>
        private string password;

        /// <summary>
        /// The defaults are an in-place overwrite, a file-copy VSS restore, disk storage, no
        /// encryption and empty name, description, location and password. The constructor reads
        /// ApplicationModel.Instance.ActiveFarmConnection, so that connection must exist before a
        /// model is created.
        /// </summary>
        public RestoreWizardModel()
        {
            backupSetName = string.Empty;
            backupSetDescription = string.Empty;
            backupSetLocation = string.Empty;
            overwrite = true;
            isDefault = false;
            restoreType = PartialRestoreType.Overwrite;
            vssRestoreType = VssRestoreType.FileCopy;
            encryptionType = EncryptionType.NotSet;
            password = string.Empty;
            storageOptions = new DiskStorageOptions();
            this.FarmId = ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm;
        }

        /// <summary>
        /// Runs the default constructor first and then copies the common request fields, so FarmId
        /// ends up as config.FarmId rather than the active farm. Only partial and VSS configs add
        /// their type-specific fields; any other config type leaves those at the defaults.
        /// </summary>
        public RestoreWizardModel(RequestConfigBase config)
            :this()
        {
            backupSetName = config.Name;
            backupSetDescription = config.Description;
            backupSetLocation = config.RequestBackupSetRoot;
            storageOptions = config.StorageOptions;
            backupSetGuid = config.RequestBackupSetGuid;
            encryptionType = config.EncryptionType;
            password = config.PrivateKey;
            this.FarmId = config.FarmId;

            if (config is PartialRestoreRequestConfig)
            {
                PartialRestoreRequestConfig c = (PartialRestoreRequestConfig)config;
                objectTrees = c.ObjectTrees;
                overwrite = c.Overwrite;
                restoreType = c.RestoreType;
                searchResults = c.SearchResults;
                targetParentTree = c.TargetParentTree;
                lastFullBackupSetId = c.LastFullBackupSetId;
            }
            else if (config is VssRestoreRequestConfig)
            {
                VssRestoreRequestConfig c = (VssRestoreRequestConfig)config;
                vssComponents = c.Components;
                overwrite = c.Overwrite;
                vssRestoreType = c.RestoreType;
                lastFullBackupSetId = c.LastFullBackupSetId;
            }
        }

        #region CDB Fields

        public SpContentType cdbRootType { get; set; }
        #endregion

        public PBSerializedObjectList<PBSerializedObject> ObjectTrees
        {
            get { return objectTrees; }
            set { objectTrees = value; }
        }
        public SpContentMetadata SpContentMetadata { get; set; }
        public List<SpContentTree> SpContentTrees { get; set; }
        /// <summary>
        /// True only when SpContentTrees is non-null and holds at least one tree. Null and an empty
        /// list both count as not granular.
        /// </summary>
        public bool IsContentDbGranularRestore
        {
            get { return this.SpContentTrees != null && this.SpContentTrees.Any(); }
        }
        public IList<VssComponent> VssComponents
        {
            get { return vssComponents; }
            set { vssComponents = value; }
        }
        public Guid BackupSetGuid
        {
            get { return backupSetGuid; }
            set { backupSetGuid = value; }
        }
        public string BackupSetName
        {
            get { return backupSetName; }
            set { backupSetName = value; }
        }
        public StorageOptions StorageOptions
        {
            get { return storageOptions; }
            set { storageOptions = value; }
        }
        public string BackupSetDescription
        {
            get { return backupSetDescription; }
            set { backupSetDescription = value; }
        }
        /// <summary>
        /// When this is empty, SubmitCdbMountRequest fills it from the directory of
        /// CdbBackupFileName and keeps the derived value for later calls.
        /// </summary>
        public string BackupSetLocation
        {
            get { return backupSetLocation; }
            set { backupSetLocation = value; }
        }
        public string BackupSetDirectoryName
        {
            get { return backupSetDirectoryName; }
            set { backupSetDirectoryName = value; }
        }
        public Guid LastFullBackupSetId
        {
            get { return lastFullBackupSetId; }
            set { lastFullBackupSetId = value; }
        }
        public string LastFullBackupSetRoot
        {
            get { return lastFullBackupSetRoot; }
            set { lastFullBackupSetRoot = value; }
        }
        public string LastFullBackupSetDirectoryName
        {
            get { return lastFullBackupSetDirectoryName; }
            set { lastFullBackupSetDirectoryName = value; }
        }
        public string LastFullBackupSetName
        {
            get { return lastFullBackupSetName; }
            set { lastFullBackupSetName = value; }
        }
        public string LastFullBackupSetDescription
        {
            get { return lastFullBackupSetDescription; }
            set { lastFullBackupSetDescription = value; }
        }
        public string SqlDataLogsTargetPath
        {
            get { return sqlDataLogsTargetPath; }
            set { sqlDataLogsTargetPath = value; }
        }
        public string SqlBackupPassword
        {
            get { return sqlBackupPassword; }
            set { sqlBackupPassword = value; }
        }
        public string SqlBackupMediaPassword
        {
            get { return sqlBackupMediaPassword; }
            set { sqlBackupMediaPassword = value; }
        }
        public SQLBackupSet SqlBackupSet
        {
            get { return sqlBackupSet; }
            set { sqlBackupSet = value; }
        }
        public PBSerializedObjectList<PBSerializedObject> LastFullBackupSetObjectTrees
        {
            get { return lastFullBackupSetObjectTrees; }
            set { lastFullBackupSetObjectTrees = value; }
        }
        /// <summary>
        /// Turned on by SetLastFullBackupSetProperties and turned off only by
        /// ClearLastFullBackupSetProperties.
        /// </summary>
        public bool RestoreFullAndDiff
        {
            get { return restoreFullAndDiff; }
            set { restoreFullAndDiff = value; }
        }
        public bool Overwrite
        {
            get { return overwrite; }
            set { overwrite = value; }
        }
        public bool IsDefault
        {
            get { return isDefault; }
            set { isDefault = value; }
        }
        public PartialRestoreType RestoreType
        {
            get { return restoreType; }
            set { restoreType = value; }
        }
        public PartialBackupType PartialBackupType
        {
            get { return partialBackupType; }
            set { partialBackupType = value; }
        }
        public VssRestoreType VssRestoreType
        {
            get { return vssRestoreType; }
            set { vssRestoreType = value; }
        }
        public VssBackupType VssBackupType
        {
            get { return vssBackupType; }
            set { vssBackupType = value; }
        }
        public List<SearchResult> SearchResults
        {
            get { return searchResults; }
            set { searchResults = value; }
        }
        public LivePBWebApplication TargetParentTree
        {
            get { return targetParentTree; }
            set { targetParentTree = value; }
        }
        public PBSerializedObject TargetObject
        {
            get { return targetObject; }
            set { targetObject = value; }
        }

        public SpContentNode TargetSpNode
        {
            get { return targetSpNode; }
            set { targetSpNode = value; }
        }

        public PBSerializedObjectList<PBSerializedObject> SelectedTopLevelObjects
        {
            get { return selectedTopLevelObjects; }
            set { selectedTopLevelObjects = value; }
        }
        public string TargetLocalPath
        {
            get { return targetLocalPath; }
            set { targetLocalPath = value; }
        }
        public string TargetNetworkPath
        {
            get { return targetNetworkPath; }
            set { targetNetworkPath = value; }
        }
        /// <summary>
        /// When this is null, the content-database restore falls back to the active farm
        /// connection. The partial and mount paths pass it to ApplicationModel unchanged.
        /// </summary>
        public FarmConnection TargetFarmConnection
        {
            get { return targetFarmConnection; }
            set { targetFarmConnection = value; }
        }
        public Guid TargetFarmGuid
        {
            get { return targetFarmGuid; }
            set { targetFarmGuid = value; }
        }
        public EncryptionType EncryptionType
        {
            get { return encryptionType; }
            set { encryptionType = value; }
        }
        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        public Guid FarmId { get; set; }

        /// <summary>
        /// Content-database mount settings. Any CdbSourceType other than None makes SubmitRestore
        /// take the mount path, whatever the navigation mode.
        /// </summary>
        public string CdbRestoreStagingPath { get; set; }
        public string CdbSqlServerName { get; set; }
        public string CdbDatabaseName { get; set; }
        public string CdbSqlUserName { get; set; }
        public string CdbSqlUserPassword { get; set; }
        public string CdbBackupFilePath { get; set; }
        /// <summary>
        /// For MasterDB sources this holds entries separated by ';', each of the form
        /// file,database. For the other SQL sources it is the file sent as BackupFiles. The
        /// directory of its last entry can also serve as the backup set location.
        /// </summary>
        public string CdbBackupFileName { get; set; }
        public CdbRestoreSourceType CdbSourceType { get; set; }

        /// <summary>
        /// Created on the first content-database restore and reused afterwards. Its constructor
        /// arguments therefore reflect the first call, while the properties assigned on each call
        /// reflect the latest selections.
        /// </summary>
        public BasicRestoreModel cdbRestoreModel { get; set; }

        /// <summary>
        /// Routes the wizard's choices to exactly one submit path and returns that path's failure,
        /// or null. For example, CdbSourceType MSSQLBak goes to SubmitCdbMountRequest even in
        /// FullFarm mode. With None in FullFarm mode, the request goes to SubmitVssRestore.
        /// </summary>
        public Exception SubmitRestore()
        {

            if (targetFarmConnection != null)
            {
                Logger.Instance.Info(this.targetFarmGuid.ToString());
            }

            if (this.CdbSourceType != CdbRestoreSourceType.None)
            {
                return this.SubmitCdbMountRequest();
            }
            else
            {
                if (ApplicationModel.Instance.NavigationMode == NavigationMode.FullFarm)
                {
                    return this.SubmitVssRestore();
                }
                else
                {
                    // In backup-set mode the path depends on the kind of operation that produced
                    // the selected set. Any other kind, or no config found, falls through to
                    // return null without submitting anything.
                    OperationConfig config = ApplicationModel.Instance.GetOperationConfigFromBackupSetGuid(this.backupSetGuid);
                    if (config is PartialBackupOperationConfig)
                    {
                        return this.SubmitPartialRestore();
                    }
                    else if (config is CdbMountOperationConfig)
                    {
                        return this.SubmitPartialContentDatabaseRestore();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a content-database restore from the first selected content tree into TargetSpNode
        /// and submits the restore model and its request config as one batch. Validation failures
        /// become new exceptions that are returned, not thrown. Exceptions raised while building or
        /// submitting are caught and returned as well.
        /// </summary>
        public Exception SubmitPartialContentDatabaseRestore()
        {
            Exception exception = null;
            CdbPartialRestoreRequestConfig content = null;
            try
            {
                if (this.SpContentTrees == null || this.SpContentTrees.Count <= 0)
                {
                    exception = new Exception("The source tree is empty, please select an element for the restore.");
                }
                else if (this.TargetSpNode == null)
                {
                    exception = new Exception("The target element is empty, you must select a target node where to restore the source nodes.");
                }
                else if (this.SpContentTrees[0] == null)
                {
                    exception = new Exception("The source node is empty, please select an element for the restore.");
                }
                else
                {
                    // Only the first tree's root decides the restore scope; every tree is still
                    // sent as Source further down.
                    SpContentNode sourceParent = this.SpContentTrees[0].Root;
                    // This local variable has the same name as a field. Here restoreType is the
                    // content-database scope chosen from the node type, while this.restoreType is
                    // the PartialRestoreType choice. Sites and webs map to Site, lists and folders
                    // to ListItem, and any other type stays None.
                    CdbRestoreType restoreType = CdbRestoreType.None;
                    switch (sourceParent.SpType)
                    {
                        case SpContentType.Farm:
                            restoreType = CdbRestoreType.Farm;
                            break;
                        case SpContentType.Service:
                            restoreType = CdbRestoreType.WebService;
                            break;
                        case SpContentType.VirtualServer:
                            restoreType = CdbRestoreType.ContentWebApplication;
                            break;
                        case SpContentType.SharePointSite:
                        case SpContentType.SharePointWeb:
                            restoreType = CdbRestoreType.Site;
                            break;
                        case SpContentType.List:
                        case SpContentType.Folder:
                            restoreType = CdbRestoreType.ListItem;
                            break;
                        default:
                            break;
                    }

                    // Source and target ids, server, database and scope reach the constructor only
                    // on first creation. The assignments below refresh them on every call.
                    if (this.cdbRestoreModel == null)
                    {
                        this.cdbRestoreModel = new BasicRestoreModel(sourceParent.Id, sourceParent.Id, this.TargetSpNode.Id, this.TargetSpNode.Id, this.SpContentMetadata.ServerName, this.SpContentMetadata.Database, restoreType);
                    }
                    this.cdbRestoreModel.Overwrite = this.Overwrite;

                    // Overwrite mode forces an in-place restore that keeps document and item ids.
                    // It also overrides the Overwrite flag copied just above.
                    if (this.restoreType == PartialRestoreType.Overwrite)
                    {
                        this.cdbRestoreModel.PreserveDocumentIds = true;
                        this.cdbRestoreModel.PreserveItemIds = true;
                        this.cdbRestoreModel.IsInPlaceRestore = true;
                        this.cdbRestoreModel.Overwrite = true;
                    }
                    else
                    {
                        // If the user did not enable «Overwrite» then the preserve ID attributes must be set at false to avoid a GUID conflict during the restore.
                        this.cdbRestoreModel.PreserveDocumentIds = this.cdbRestoreModel.Overwrite;
                        this.cdbRestoreModel.PreserveItemIds = this.cdbRestoreModel.Overwrite;
                        this.cdbRestoreModel.IsInPlaceRestore = false;
                    }

                    // Source
                    this.cdbRestoreModel.Source = this.SpContentTrees;
                    // Type, source node and metadata are reassigned so a reused model reflects the
                    // current selection rather than the one it was built with.
                    this.cdbRestoreModel.Type = restoreType;
                    this.cdbRestoreModel.MetaDataInformation = this.SpContentMetadata;
                    this.cdbRestoreModel.SourceNode = sourceParent;

                    // Target
                    this.cdbRestoreModel.WebApplicationName = this.TargetSpNode.DisplayName;
                    this.cdbRestoreModel.TargetNode = this.TargetSpNode;
                    this.cdbRestoreModel.UserAccountName = this.SpContentMetadata.UserName;

                    // Just for logging purposes.
                    this.cdbRestoreModel.SourceDescription = sourceParent.Id;
                    this.cdbRestoreModel.TargetDescription = this.TargetSpNode.Id;

                    // The database name is passed as the config's name argument. The config is
                    // built for TargetFarmGuid.
                    content = this.ConstructCdbPartialRestoreRequestConfig(this.restoreType, this.SpContentMetadata.Database);
                    content.Description = this.backupSetDescription;
                    content.IsAQuickRestoreRequest = this.isDefault;

                    if (exception == null)
                    {
                        // Without an explicit target connection, the batch goes to the management
                        // service endpoint of the active farm.
                        FarmConnection theFarm = this.targetFarmConnection ?? ApplicationModel.Instance.ActiveFarmConnection;
                        exception = ApplicationModel.Instance.SubmitRequestBatch(theFarm.ManagementServiceEndpoint, this.cdbRestoreModel, content);
                    }
                }
                return exception;
            }
            catch (Exception error)
            {

                exception = error;
            }

            return exception;
        }

        /// <summary>
        /// Submits a partial restore of the selected backup set. When RestoreFullAndDiff is set,
        /// the matching full set is restored first in the same batch. Any exception from building
        /// or submitting is caught and returned.
        /// </summary>
        public Exception SubmitPartialRestore()
        {
            Exception exception = null;
            PartialRestoreRequestConfig content = null;
            PartialRestoreRequestConfig content2 = null;

            List<RequestConfigBase> requestConfigs = new List<RequestConfigBase>();
            try
            {
                content = ConstructPartialRequestConfig(partialBackupType, backupSetGuid, backupSetLocation, backupSetDirectoryName, objectTrees);
                content.Name = backupSetName;
                content.Description = backupSetDescription;
                content.EncryptionType = encryptionType;
                content.PrivateKey = password;

                if (restoreFullAndDiff)
                {
                    // The full request uses the model's restore type and overwrite flag but takes
                    // its id, root, directory name and trees from the last-full fields. It then
                    // records which differential set follows it.
                    content2 = ConstructPartialRequestConfig(PartialBackupType.Full, lastFullBackupSetId, lastFullBackupSetRoot, lastFullBackupSetDirectoryName, lastFullBackupSetObjectTrees);
                    content2.Name = lastFullBackupSetName;
                    content2.Description = lastFullBackupSetDescription;

                    content2.RelatedDifferentialBackupSetId = content.RequestBackupSetGuid;
                    content2.RelatedDifferentialBackupSetRoot = content.RequestBackupSetRoot;
                    content2.RelatedDifferentialBackupSetDirectoryName = content.BackupSetDirectoryName;

                    // The full set goes into the batch before the differential, so the
                    // differential is applied on top of it.
                    requestConfigs.Add(content2);
                    requestConfigs.Add(content);

                    exception = ApplicationModel.Instance.SubmitRequestBatch(targetFarmConnection, requestConfigs);
                }
                else
                {
                    exception = ApplicationModel.Instance.SubmitRequest(targetFarmConnection, content);
                }
            }
            catch (Exception error)
            {
                exception = error;
            }

            return exception;
        }

        /// <summary>
        /// Returns the administrator account recorded for the active farm. When no active farm is
        /// set, it logs an error and falls back to the connection's own user name.
        /// </summary>
        private string GetUserNameActiveFarmConnection()
        {
            Guid activeFarm = ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm;

            if (activeFarm == Guid.Empty)
            {
                Logger.Instance.Error("Backup Wizard Model: Active Farm Connection is empty");
                return ApplicationModel.Instance.ActiveFarmConnection.GetUserName();
            }
            else
            {
                return ApplicationModel.Instance.ActiveFarmConnection.FarmConnectionsInfo[activeFarm].Metadata.AdminisratorAccount;
            }
        }

        /// <summary>
        /// Submits a request to mount a content database from a SQL backup, raw database files, a
        /// master-database list or a farm backup, depending on CdbSourceType. Each request is
        /// marked as coming from the wizard and built with a null storage option. Source types
        /// outside these cases return null without submitting.
        /// </summary>
        public Exception SubmitCdbMountRequest()
        {
            Exception error = null;
            StorageOptions storageOption = null;
            string username = GetUserNameActiveFarmConnection();
            CdbMountRequestConfig content = null;
            string dateTag = string.Empty;
            string dbNamePrefix = string.Empty;
            string mountDbName = string.Empty;

            // For example, a CdbBackupFileName of D:\Bak\Content.bak sets the location to D:\Bak.
            // The value is written back to the field and reused on later calls.
            backupSetLocation = string.IsNullOrEmpty(backupSetLocation) ? GetBackupSetLocation(this.CdbBackupFileName) : backupSetLocation;


            switch (this.CdbSourceType)
            {
                case CdbRestoreSourceType.MSSQLBak:
                case CdbRestoreSourceType.RunningMSSQLBak:
                    // Backup and media passwords, the data and log target path and the chosen SQL
                    // backup set are applied only to MSSQLBak, not to RunningMSSQLBak. SQL
                    // credentials are copied only when a user name or password was entered.
                    content = new CdbMountRequestConfig(storageOption, this.backupSetLocation, username, RequestSourceType.Wizard, CdbMountType.ContentDBPointback,ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm);

                    // Configure the SQL backup and media passwords and verifications flags.
                    if (this.CdbSourceType == CdbRestoreSourceType.MSSQLBak)
                    {
                        content.SqlBackupPreferences = new SQLBackupPreferences(this.sqlBackupPassword, this.sqlBackupMediaPassword, this.sqlDataLogsTargetPath, this.sqlBackupSet);
                    }

                    // Configure the user name and password to use against the SQL Server be backup sources.
                    if (!String.IsNullOrEmpty(this.CdbSqlUserName) || !String.IsNullOrEmpty(this.CdbSqlUserPassword))
                    {
                        content.DBUserName = this.CdbSqlUserName;
                        content.DbUserPassword = this.CdbSqlUserPassword;
                    }

                    content.Name = this.backupSetName;
                    content.Description = this.backupSetDescription;
                    // This BackupFiles value is replaced further down by CdbBackupFileName, which
                    // is the value the request carries.
                    content.BackupFiles = this.CdbBackupFilePath;
                    content.DBServerName = this.CdbSqlServerName;
                    content.DbSourceType = this.CdbSourceType;

                    // Configure the mount database name.
                    dateTag = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // The prefix is the database name from the chosen SQL backup set when there is
                    // one. Otherwise it is the backup file name without its extension.
                    dbNamePrefix = this.sqlBackupSet != null ? this.sqlBackupSet.DatabaseName : this.GetDbNameFromBackupFilePath(this.CdbBackupFilePath).Trim();
                    mountDbName = SharedHelper.GenerateMountDbNameForLongName(dbNamePrefix, dateTag);
                    content.DBName = mountDbName;

                    // Configure the backup file location for the MOUNT operation.
                    content.BackupFiles = this.CdbBackupFileName;

                    // Configure the location of the paths to use by the SQL Server instance as staging areas for the mounting/restore process.
                    // Replace all the UNC KB compliant paths with shares compatible with the target SQL Server instance.
                    // This can avoid many of the SQL restore common WARNINGS.
                    if (!String.IsNullOrEmpty(this.targetNetworkPath))
                    {
                        // For example, a share P becomes P\ and the staging folder becomes
                        // P\Content_ followed by the tag. For RunningMSSQLBak the path is first
                        // passed, with the SQL credentials, to GetSQLValidFileLocation; MSSQLBak
                        // uses it as built.
                        if (!targetNetworkPath.EndsWith("\\"))
                        {
                            targetNetworkPath += "\\";
                        }

                        SqlCredentials sql = new SqlCredentials(this.CdbSqlServerName, this.CdbSqlUserName, this.CdbSqlUserPassword);
                        string path = String.Format("{0}{1}_{2}", targetNetworkPath, dbNamePrefix, dateTag);
                        content.RestoreStagingPath = this.CdbSourceType == CdbRestoreSourceType.RunningMSSQLBak ? ApplicationModel.Instance.GetSQLValidFileLocation(path, sql) : path;
                    }

                    return ApplicationModel.Instance.SubmitRequest(this.TargetFarmConnection, content);
                // Sends one mount request per list entry, all sharing one date tag. A failed
                // submit does not stop the loop.
                case CdbRestoreSourceType.MasterDB:
                    dateTag = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // For example, A.bak,DbA;B.bak,DbB yields two requests named after the set
                    // name plus " - A.bak" and " - B.bak", with mount names built from DbA and
                    // DbB. Entries that do not split into exactly two parts are skipped without
                    // any message.
                    string[] fileNames = this.CdbBackupFileName.Split(";".ToCharArray());

                    foreach (string fileName in fileNames)
                    {
                        content = new CdbMountRequestConfig(storageOption, this.backupSetLocation, username, RequestSourceType.Wizard, CdbMountType.ContentDBPointback,ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm);

                        // Configure the SQL backup and media passwords and verifications flags.
                        content.SqlBackupPreferences = new SQLBackupPreferences(this.sqlBackupPassword, this.sqlBackupMediaPassword, this.sqlDataLogsTargetPath, this.sqlBackupSet);

                        // Configure the user name and password to use against the SQL Server be backup sources.
                        if (!String.IsNullOrEmpty(this.CdbSqlUserName) || !String.IsNullOrEmpty(this.CdbSqlUserPassword))
                        {
                            content.DBUserName = this.CdbSqlUserName;
                            content.DbUserPassword = this.CdbSqlUserPassword;
                        }

                        content.Description = this.backupSetDescription;
                        content.DBServerName = this.CdbSqlServerName;
                        content.DbSourceType = this.CdbSourceType;

                        // Break the file name name and the DB Name
                        string[] dataElements = fileName.Split(",".ToCharArray());

                        if (dataElements.Length == 2)
                        {
                            dbNamePrefix = dataElements[1].Trim();
                            // Configure the mount database name.
                            mountDbName = SharedHelper.GenerateMountDbNameForLongName(dbNamePrefix, dateTag);
                            content.DBName = mountDbName;

                            content.Name = this.backupSetName + " - " + dataElements[0];
                            content.BackupFiles = dataElements[0];

                            // Configure the location of the paths to use by the SQL Server instance as staging areas for the mounting/restore process.
                            // Replace all the UNC KB compliant paths with shares compatible with the target SQL Server instance.
                            if (!String.IsNullOrEmpty(this.targetNetworkPath))
                            {
                                if (!targetNetworkPath.EndsWith("\\"))
                                {
                                    targetNetworkPath += "\\";
                                }

                                content.RestoreStagingPath = String.Format("{0}{1}_{2}", targetNetworkPath, dbNamePrefix, dateTag);
                            }

                            // The ?? keeps an earlier failure when this submit succeeds and
                            // replaces it when this one fails. The method therefore returns the
                            // last failure seen, or null if every submit succeeded.
                            error = ApplicationModel.Instance.SubmitRequest(this.TargetFarmConnection, content) ?? error;
                        }
                    }

                    return error;
                // Raw database files use the entered database name directly, with no date tag,
                // staging path or SQL backup preferences.
                case CdbRestoreSourceType.SQLMDFLDF:

                    content = new CdbMountRequestConfig(storageOption, this.backupSetLocation, username, RequestSourceType.Wizard, CdbMountType.ContentDBPointback,ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm);

                    // Configure the user name and password to use against the SQL Server be backup sources.
                    if (!String.IsNullOrEmpty(this.CdbSqlUserName) || !String.IsNullOrEmpty(this.CdbSqlUserPassword))
                    {
                        content.DBUserName = this.CdbSqlUserName;
                        content.DbUserPassword = this.CdbSqlUserPassword;
                    }

                    content.Name = this.backupSetName;
                    content.Description = this.backupSetDescription;
                    content.BackupFiles = this.CdbBackupFilePath;
                    content.DBServerName = this.CdbSqlServerName;
                    content.DbSourceType = this.CdbSourceType;
                    content.DBName
                        = this.CdbDatabaseName;
                    return ApplicationModel.Instance.SubmitRequest(this.TargetFarmConnection, content);
                case CdbRestoreSourceType.FarmBackup:
                    return SubmitCdbFarmbackupMountRequest();
                default:
                    return error;
            }
        }

        /// <summary>
        /// Returns the file name after the last backslash with only its last extension removed. For
        /// example, C:\Bak\WSS_Content.bak gives WSS_Content and a.b.bak gives a.b. With no
        /// backslash the whole string is the file name; with no dot the file name is returned as
        /// is.
        /// </summary>
        private string GetDbNameFromBackupFilePath(string filePath)
        {
            string dbName = string.Empty;

            int lastIndex = filePath.LastIndexOf("\\");
            string fileName = filePath.Substring(lastIndex + 1);
            lastIndex = fileName.LastIndexOf(".");

            if (lastIndex < 0)
            {
                dbName = fileName;
            }
            else
            {
                dbName = fileName.Substring(0, lastIndex);
            }

            return dbName;
        }

        /// <summary>
        /// Submits one batch per selected VSS component. Each batch holds an optional full restore
        /// of the parent set, then a VSS restore of the component's files into a staging folder,
        /// then a mount request that reads them. It stops at the first batch that fails and returns
        /// its error, and batches already sent stay submitted. Returns null when all succeed or no
        /// component is selected.
        /// </summary>
        public Exception SubmitCdbFarmbackupMountRequest()
        {
            StorageOptions storageOption = null;
            List<RequestConfigBase> requests = null;
            VssRestoreRequestConfig vssRequest = null;
            string username = GetUserNameActiveFarmConnection();

            Exception exception = null;
            foreach (VssComponent component in vssComponents.Where(c => c.Selected) )
            {
                // The target farm GUID, or the active farm when it is empty, goes only into the
                // mount request. The VSS configs are built for the active farm.
                Guid farmGuid = this.TargetFarmGuid == Guid.Empty ? ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm : this.TargetFarmGuid;
                string dbNamePrefix = component.Name;
                CdbMountRequestConfig content = new CdbMountRequestConfig(storageOption, this.backupSetLocation, username, RequestSourceType.Wizard, CdbMountType.ContentDBPointback,farmGuid);

                if (!String.IsNullOrEmpty(this.CdbSqlUserName) || !String.IsNullOrEmpty(this.CdbSqlUserPassword))
                {
                    content.DBUserName = this.CdbSqlUserName;
                    content.DbUserPassword = this.CdbSqlUserPassword;
                }

                content.BackupFiles = this.CdbBackupFilePath;
                content.DBServerName = this.CdbSqlServerName;
                content.DbSourceType = this.CdbSourceType;
                content.RequestBackupSetGuid = this.backupSetGuid;
                content.Name = String.Format("{0} - {1}", this.backupSetName, dbNamePrefix);
                content.Description = this.backupSetDescription;

                // Each component gets its own tag. If the folder path with the component name
                // exceeds 131 characters, the name is dropped and only path plus tag is used.
                string dateTag = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string scorigPath = targetNetworkPath + "\\" + dbNamePrefix + "_" + dateTag;
                if (scorigPath.Length > 131)
                    scorigPath = targetNetworkPath + "\\" + dateTag;
                string mountDbName = SharedHelper.GenerateMountDbNameForLongName(dbNamePrefix, dateTag);
                content.DBName = mountDbName;
                requests = new List<RequestConfigBase>();

                vssRequest = ConstructVssRequestConfig(vssBackupType, backupSetGuid, backupSetLocation, backupSetDirectoryName, component);
                vssRequest.FileCopyRestorePath = scorigPath;
                vssRequest.RequestBackupSetGuid = this.backupSetGuid;
                vssRequest.Name = String.Format("{0} - {1}", this.backupSetName, dbNamePrefix);
                vssRequest.Description = this.backupSetDescription;
                vssRequest.EncryptionType = this.encryptionType;
                vssRequest.PrivateKey = this.password;

                // The backup type comes from the component's own last-full config when it has one;
                // otherwise the model's VssBackupType is used. Only Incremental adds a full
                // request before the component's own restore.
                bool isGuidFound = component.LastFullBackupConfig != null;
                VssBackupType backTypeToDo = isGuidFound ? component.LastFullBackupConfig.VssBackupTypeToDo : this.VssBackupType;
                vssRequest.BackupType = backTypeToDo;

                if (backTypeToDo == VssBackupType.Incremental)
                {
                        VssRestoreRequestConfig vssFullRequest = null;
                        Guid lastFullGuid = this.lastFullBackupSetId;
                        Guid parentFullBackupSetId = this.lastFullBackupSetId;
                        string parentOperationDate = string.Empty;

                        //if the user is looking for the parent of the current component using a remapping rule the parent backup set must be different than the selection.
                        if (isGuidFound)
                        {
                            // The parent full set is found from the operation named in the
                            // component's last-full config. The full request carries that
                            // operation's encryption type, private key and backup set name.
                            OperationConfig operationConfig = ApplicationModel.Instance.GetOperationConfig(component.LastFullBackupConfig.FullOperationGuid);
                            string path = operationConfig.BackupSetDirectory.EndsWith(operationConfig.BackupSetDirectoryName) ? operationConfig.BackupSetDirectory.TrimEnd(operationConfig.BackupSetDirectoryName.ToCharArray()) : operationConfig.BackupSetDirectory;
                            Guid parentBackupSetGuid = operationConfig.RequestBackupSetGuid;
                            string parentDirectoryName = operationConfig.BackupSetDirectoryName;
                            vssFullRequest = ConstructVssRequestConfig(VssBackupType.Full, parentBackupSetGuid, path, parentDirectoryName, component);
                            vssFullRequest.EncryptionType = operationConfig.EncryptionType;
                            vssFullRequest.PrivateKey = operationConfig.PrivateKey;
                            lastFullGuid = operationConfig.OperationGuid;
                            parentOperationDate = operationConfig.StartDate.HasValue ? operationConfig.StartDate.Value.ToLocalTime().ToString() : string.Empty;
                            parentFullBackupSetId = operationConfig.OperationBackupSetGuid;
                            vssFullRequest.Name = operationConfig.BackupSetName;
                        }
                        else
                        {
                            // Without that link, the model's last-full fields and current
                            // encryption settings describe the parent set.
                            vssFullRequest = ConstructVssRequestConfig(VssBackupType.Full, this.lastFullBackupSetId, this.lastFullBackupSetRoot, this.lastFullBackupSetDirectoryName, component);
                            vssFullRequest.Name = vssRequest.Name;
                            vssFullRequest.EncryptionType = this.encryptionType;
                            vssFullRequest.PrivateKey = this.password;
                        }

                        if (vssFullRequest != null)
                        {
                            // The full request restores into the same staging folder and is linked
                            // to the incremental set it precedes. Its description cites the parent
                            // operation id and that operation's local start time, or an empty
                            // string when the start time is unknown.
                            vssFullRequest.FileCopyRestorePath = vssRequest.FileCopyRestorePath;
                            vssFullRequest.RelatedDifferentialBackupSetId = vssRequest.RequestBackupSetGuid;
                            vssFullRequest.RelatedDifferentialBackupSetRoot = vssRequest.RequestBackupSetRoot;
                            vssFullRequest.RelatedDifferentialBackupSetDirectoryName = vssRequest.BackupSetDirectoryName;
                            vssFullRequest.Description = string.Format("Based on operation with id {0} that started at {1}." , lastFullGuid, parentOperationDate);

                            requests.Add(vssFullRequest);
                            // The incremental request then points at the parent full backup set's
                            // id.
                            vssRequest.LastFullBackupSetId = parentFullBackupSetId;
                        }
                        else
                        {
                            Logger.Instance.Error(string.Format("The full backup set that contains the parent for the component {0} was not found. This component will not be mounted.", component.DisplayName));
                            continue;
                        }
                }

                // The batch order is full restore (when needed), VSS restore, then mount, so the
                // files exist before the mount reads them.
                requests.Add(vssRequest);
                
                // Configure the mount info.
                content.BackupFiles = scorigPath + "\\" + dbNamePrefix;
                if (content.BackupFiles.Length > 131)
                    content.BackupFiles = scorigPath;
                content.RequestBackupSetRoot = this.backupSetLocation;

                if (!String.IsNullOrEmpty(this.targetNetworkPath))
                {
                    if (!targetNetworkPath.EndsWith("\\"))
                    {
                        targetNetworkPath += "\\";
                    }

                    // For the mount's SQL staging path, this path always passes the result through
                    // GetSQLValidFileLocation with the entered SQL credentials, applying the same
                    // 131-character rule as the copy folder.
                    SqlCredentials sql = new SqlCredentials(this.CdbSqlServerName, this.CdbSqlUserName, this.CdbSqlUserPassword);
                    string restorePath = targetNetworkPath + "" + dbNamePrefix + "_" + dateTag;
                    if (restorePath.Length > 131) 
                        restorePath = targetNetworkPath + dateTag;
                    content.RestoreStagingPath = ApplicationModel.Instance.GetSQLValidFileLocation(restorePath, sql);
                }

                requests.Add(content);


                exception = ApplicationModel.Instance.SubmitRequestBatch(this.TargetFarmConnection, requests);

                if (exception != null)
                {
                    return exception;
                }
            }

            return exception;
        }

        /// <summary>
        /// Builds the content-database request config from SpContentMetadata. It uses the user of
        /// the target connection, or the active connection, and falls back to the farm
        /// administrator account when that name is empty. The switch reads this.restoreType, the
        /// same value the only caller passes. It returns null for restore types other than
        /// Overwrite and CopyToTargetPath.
        /// </summary>
        private CdbPartialRestoreRequestConfig ConstructCdbPartialRestoreRequestConfig(PartialRestoreType backupType, string name)
        {
            CdbPartialRestoreRequestConfig content = null;
            string username = this.TargetFarmConnection != null ? this.TargetFarmConnection.Username : ApplicationModel.Instance.ActiveFarmConnection.Username;
            if (String.IsNullOrEmpty(username))
            {
                username = GetUserNameActiveFarmConnection();
            }

            switch (this.restoreType)
            {
                case PartialRestoreType.Overwrite:
                case PartialRestoreType.CopyToTargetPath:
                    content = new CdbPartialRestoreRequestConfig(this.storageOptions, this.backupSetLocation, username, RequestSourceType.Wizard, backupType, this.SpContentMetadata.Id, this.SpContentMetadata.Database, this.SpContentMetadata.ServerName, name,TargetFarmGuid);
                    content.IsAQuickRestoreRequest = this.IsDefault;
                    break;
                default:
                    break;
            }

            return content;
        }

        /// <summary>
        /// Builds a partial restore config for the given set. Non-empty search results take
        /// precedence over non-empty object trees, and copy mode also passes targetParentTree.
        /// Returns null when neither source has entries or the restore type is neither Overwrite
        /// nor CopyToTargetPath.
        /// </summary>
        private PartialRestoreRequestConfig ConstructPartialRequestConfig(PartialBackupType backupType, Guid backupGuid, string backupRoot, string backupDirectoryName, PBSerializedObjectList<PBSerializedObject> restoreObjectTrees)
        {
            PartialRestoreRequestConfig content = null;
            string username = GetUserNameActiveFarmConnection();

            switch (this.restoreType)
            {
                case PartialRestoreType.Overwrite:
                    if (this.searchResults != null && this.searchResults.Count > 0)
                    {
                        content = new PartialRestoreRequestConfig(this.restoreType, backupType, this.overwrite, this.searchResults, this.storageOptions, backupRoot, backupDirectoryName, username, RequestSourceType.Wizard, ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm);
                    }
                    else if (restoreObjectTrees != null && restoreObjectTrees.Count > 0)
                    {
                        content = new PartialRestoreRequestConfig(this.restoreType, backupType, this.overwrite, restoreObjectTrees, backupGuid, this.storageOptions, backupRoot, backupDirectoryName, username, RequestSourceType.Wizard, ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm);
                    }
                    break;
                case PartialRestoreType.CopyToTargetPath:
                    if (this.searchResults != null && this.searchResults.Count > 0)
                    {
                        content = new PartialRestoreRequestConfig(this.restoreType, backupType, this.overwrite, this.searchResults, this.targetParentTree, this.storageOptions, backupRoot, backupDirectoryName, username, RequestSourceType.Wizard, ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm);
                    }
                    else if (restoreObjectTrees != null && restoreObjectTrees.Count > 0)
                    {
                        content = new PartialRestoreRequestConfig(this.restoreType, backupType, this.overwrite, restoreObjectTrees, this.targetParentTree, backupGuid, this.storageOptions, backupRoot, backupDirectoryName, username, RequestSourceType.Wizard, ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm);
                    }
                    break;
                default:
                    break;
            }

            return content;
        }

        /// <summary>
        /// Builds a VSS restore config for the active farm. BackupSetVersion is looked up for the
        /// model's own backupSetGuid, whatever backupGuid is passed, after GetVssBackupSet is
        /// called. It stays at its default when the list lacks that set.
        /// MatchIISFarmComponentSelections runs on all components before any selection is read.
        /// </summary>
        private VssRestoreRequestConfig ConstructVssRequestConfig(VssBackupType backupType, Guid backupGuid, string backupRoot, string backupDirectoryName, VssComponent specificVssComponent = null)
        {
            VssRestoreRequestConfig content = null;
            string username = GetUserNameActiveFarmConnection();
            Guid activeFarmGuid = ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm;
            content = new VssRestoreRequestConfig(backupType, this.vssRestoreType, this.storageOptions, backupRoot, backupDirectoryName, backupGuid, username, RequestSourceType.Wizard, this.overwrite,activeFarmGuid);
            ApplicationModel.Instance.GetVssBackupSet(backupSetGuid, this.storageOptions, backupSetName, this.BackupSetDirectoryName,activeFarmGuid);
            if (ApplicationModel.Instance.VssBackupSetList != null && ApplicationModel.Instance.VssBackupSetList.ContainsKey(this.backupSetGuid))
            {
                content.BackupSetVersion = ApplicationModel.Instance.VssBackupSetList[this.backupSetGuid].BackupSetVersion;
            }

            ApplicationModel.Instance.MatchIISFarmComponentSelections(this.vssComponents);
            if (specificVssComponent != null)
            {
                content.Components.Add(specificVssComponent);
            }
            else
            {
                foreach (VssComponent component in this.vssComponents.Where(c => c.Selected))
                {
                    content.Components.Add(component);
                }
            }

            return content;
        }

        /// <summary>
        /// For each top-level selection, loads the matching container from the last full set, marks
        /// the selection inside it, and adds the tree to lastFullBackupSetObjectTrees. It reads
        /// lastFullBackupSetRoot, so that field must be assigned first. Returns true when at least
        /// one tree was loaded and marked.
        /// </summary>
        private bool IsContainerSelected()
        {
            bool result = false;

            if (this.selectedTopLevelObjects != null)
            {
                string username = GetUserNameActiveFarmConnection();
                bool hasFullControlPermission = false;
                // A set with no entry counts as having no full control. With full control,
                // UncompressObject receives null instead of the user name.
                if (ApplicationModel.Instance.BackupSetFullControl.ContainsKey(this.backupSetGuid))
                {
                    hasFullControlPermission = ApplicationModel.Instance.BackupSetFullControl[this.backupSetGuid];
                }
                if (this.lastFullBackupSetObjectTrees == null)
                {
                    this.lastFullBackupSetObjectTrees = new PBSerializedObjectList<PBSerializedObject>();
                }

                foreach (PBSerializedObject pbObject in this.selectedTopLevelObjects)
                {
                    PBSerializedObject objectRoot = null;

                    // Sites, webs and lists are loaded by their own id, and the root itself is
                    // marked selected.
                    if (pbObject is BackupSetPBSite || pbObject is BackupSetPBWeb || pbObject is BackupSetPBList)
                    {
                        PBCompressedObject compressed = ApplicationModel.Instance.GetPartialBackupSetCompressedObject(lastFullBackupSetId, lastFullBackupSetRoot, pbObject.Id);

                        if (compressed != null)
                        {
                            objectRoot = compressed.UncompressObject(hasFullControlPermission ? null : username);
                            if (objectRoot != null)
                            {
                                objectRoot.Selected = true;
                                result = true;
                            }
                        }
                    }
                    else if (pbObject is BackupSetPBFolder)
                    {
                        // Folders and list items are found inside their parent list. The tree is
                        // kept only when MarkObjectSelected finds and marks the object.
                        BackupSetPBFolder folder = (BackupSetPBFolder)pbObject;
                        PBCompressedObject compressed = ApplicationModel.Instance.GetPartialBackupSetCompressedObject(lastFullBackupSetId, lastFullBackupSetRoot, folder.ParentList);
                        if (compressed != null)
                        {
                            PBSerializedObject root = compressed.UncompressObject(hasFullControlPermission ? null : username);
                            if (root != null && BackupSetPBObjectHelper.MarkObjectSelected(root, folder.Id))
                            {
                                objectRoot = root;
                                result = true;
                            }
                        }
                    }
                    else if (pbObject is BackupSetPBListItem)
                    {
                        BackupSetPBListItem listItem = (BackupSetPBListItem)pbObject;
                        // For example, a WebRelativeUrl ending in /Docs/Report.docx matches the
                        // name report.docx because the test ignores case. Items that fail the test
                        // are skipped.
                        if (!string.IsNullOrEmpty(listItem.WebRelativeUrl) && listItem.WebRelativeUrl.EndsWith("/" + listItem.Name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            PBCompressedObject compressed = ApplicationModel.Instance.GetPartialBackupSetCompressedObject(lastFullBackupSetId, lastFullBackupSetRoot, listItem.ParentList);
                            if (compressed != null)
                            {
                                PBSerializedObject root = compressed.UncompressObject(hasFullControlPermission ? null : username);
                                if (root != null && BackupSetPBObjectHelper.MarkObjectSelected(root, listItem.Id))
                                {
                                    objectRoot = root;
                                    result = true;
                                }
                            }
                        }
                    }

                    // A root whose id is already in the list is not added a second time.
                    if (objectRoot != null && !this.lastFullBackupSetObjectTrees.ContainsKey(objectRoot.Id))
                    {
                        this.lastFullBackupSetObjectTrees.Add(objectRoot);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Fills the last-full fields from the full set's operation config. It turns on
        /// RestoreFullAndDiff for a VSS set, or for a partial set where IsContainerSelected finds
        /// something. It never turns the flag off, and it does nothing when the id is Guid.Empty or
        /// no config is found.
        /// </summary>
        public void SetLastFullBackupSetProperties()
        {
            if (this.lastFullBackupSetId != Guid.Empty)
            {
                OperationConfig config = ApplicationModel.Instance.GetOperationConfigFromBackupSetGuid(this.lastFullBackupSetId);
                if (config != null)
                {
                    this.lastFullBackupSetRoot = config.RequestBackupSetRoot;
                    this.lastFullBackupSetDirectoryName = config.BackupSetDirectoryName;
                    this.lastFullBackupSetName = config.BackupSetName;
                    this.lastFullBackupSetDescription = config.BackupSetDescription;
                    // Because of short-circuit evaluation, IsContainerSelected, which also fills
                    // lastFullBackupSetObjectTrees, runs only for partial configs. It also runs
                    // only after the root assigned above is in place.
                    if (config is VssOperationConfig || (config is PartialOperationConfig && this.IsContainerSelected()))
                    {
                        this.restoreFullAndDiff = true;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the flag and the text fields and empties the trees in place. LastFullBackupSetId
        /// and LastFullBackupSetDirectoryName are left as they are.
        /// </summary>
        public void ClearLastFullBackupSetProperties()
        {
            this.restoreFullAndDiff = false;
            this.lastFullBackupSetRoot = string.Empty;
            this.lastFullBackupSetName = string.Empty;
            this.lastFullBackupSetDescription = string.Empty;

            if (this.lastFullBackupSetObjectTrees != null)
            {
                this.lastFullBackupSetObjectTrees.Clear();
            }
        }

        /// <summary>
        /// Returns the directory of the last path in a ';'-separated list. For example,
        /// D:\One\a.bak;E:\Two\b.bak gives E:\Two. The result is empty when the input is empty, or
        /// when the last path has no backslash or only one at its first character.
        /// </summary>
        private static string GetBackupSetLocation(string backupFilePath)
        {
            string backupSetLocation = string.Empty;
            if (string.IsNullOrEmpty(backupFilePath))
            {
                return backupSetLocation;
            }

            string[] backupFilePaths = backupFilePath.Split(";".ToCharArray());

            if (backupFilePaths.Length > 1)
            {
                backupFilePath = backupFilePaths[backupFilePaths.Length - 1];
            }

            var backupSetDirectoryEnd = backupFilePath.LastIndexOf("\\");
            if (backupSetDirectoryEnd > 0)
            {
                backupSetLocation = backupFilePath.Substring(0, backupSetDirectoryEnd);
            }

            return backupSetLocation;
        }
    }
}
