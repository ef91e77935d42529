/*
 * Holds the choices made in the backup wizard and turns them into a backup request for submission.
 * The parameterless constructor sets defaults, and the config-taking constructor loads an existing
 * request: it copies the common fields, then whichever partial or VSS fields the config's runtime
 * type carries. The properties are plain read/write holders that the wizard edits between
 * construction and submission. SubmitBackup then picks the partial or VSS path from the
 * application's navigation mode. The partial path reuses a loaded partial config when there is
 * one, while the VSS path always builds a new config and only borrows the loaded request's ids;
 * both end by handing the config to ApplicationModel.Instance.SubmitRequest and returning its
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.Dorvetro.Application;
using Melretro.Dorvetro.Application.ManagementModels;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.Management.Alerting;
using Melretro.IO;
using Melretro.Dorvetro.Shared.Service.Management.Schedule;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    /// <summary>
    /// Mutable state shared between the wizard pages and the submit methods; nothing is sent until
    /// SubmitBackup or SubmitVssBackup is called.
    /// </summary>
    public sealed class BackupWizardModel 
    {
        /// <summary>
        /// Sets the defaults a new backup starts with: empty name, description, location and
        /// password, full-only scheduling, read-only locks, compression on, encryption and
        /// snapshots off, disk storage, and PowerShell scripts suppressed. The username comes from
        /// the active farm connection, so constructing the model reads ApplicationModel.Instance.
        /// </summary>
        public BackupWizardModel()
        {
            this.backupSetName = string.Empty;
            this.backupSetDescription = string.Empty;
            this.backupSetLocation = string.Empty;
            this.scheduleBackupType = ScheduleBackupType.FullOnly;
            this.lockType = SiteCollectionLockType.ReadOnly;
            this.differentialLockType = SiteCollectionLockType.ReadOnly;
            this.username = this.GetUserNameActiveFarmConnection();
            this.enableCompression = true;
            this.enableEncryption = false;
            this.password = string.Empty;
            this.useContentDatabaseSnapshots = false;
            this.storageOptions = new DiskStorageOptions();
            this.allowWebAppChange = true;
            this.vssContentDBComponents = new List<VssComponent>();
            this.PostOperationData = new MountOperationData();
            this.DoNotExecutePowerShellScripts = true;
        }

        /// <summary>
        /// Loads an existing request for editing. The default constructor runs first, so any field
        /// the config does not supply keeps its default; common fields are overwritten next, then
        /// fields specific to a partial or VSS config.
        /// </summary>
        public BackupWizardModel(RequestConfigBase config)
            : this()
        {
            this.requestConfig = config;
            this.backupSetName = config.Name;
            this.backupSetDescription = config.Description;
            this.backupSetLocation = config.RequestBackupSetRoot;
            this.storageOptions = config.StorageOptions;
            this.schedule = config.Schedule;
            // A schedule being present is what marks the request as scheduled; no separate flag is
            // read.
            this.useSchedule = (config.Schedule != null);
            this.differentialSchedule = config.DifferentialSchedule;
            // Full-and-differential is chosen only when a differential schedule exists and is
            // enabled; a disabled differential schedule loads as full-only, though the schedule
            // object itself is still kept in differentialSchedule.
            this.scheduleBackupType = config.DifferentialSchedule != null && config.DifferentialSchedule.Enabled ? ScheduleBackupType.FullAndDifferential : ScheduleBackupType.FullOnly;
            this.alertConfig = config.AlertConfig;
            this.username = config.Username;
            // Any compression level other than None, and any encryption type other than None,
            // switches the matching option on.
            this.enableCompression = config.CompressionLevel != Melretro.IO.CompressionLevel.None;
            this.enableEncryption = config.EncryptionType != Melretro.IO.EncryptionType.None;

            // The password only replaces the empty default when a private key is stored, so a null
            // or empty key leaves it as an empty string.
            if(!String.IsNullOrEmpty(config.PrivateKey))
            {
                this.password = config.PrivateKey;
            }


            // The two casts are tested independently; a config of neither type loads only the
            // common fields above.
            PartialBackupRequestConfig partialConfig = config as PartialBackupRequestConfig;
            if (partialConfig != null)
            {
                this.objectTree = partialConfig.ObjectTrees;
                this.partialBackupType = partialConfig.PartialBackupType;
                this.lockType = partialConfig.FullLockType;
                this.differentialLockType = partialConfig.DiffLockType;
                this.lastFullBackupSetId = partialConfig.LastFullBackupSetId;
                this.lastFullBackupSetDateTime = partialConfig.LastFullBackupSetDateTime;
                this.backupEscalationSizePercentage = partialConfig.BackupEscalationSizePercentage;
                // The threshold switch is derived rather than stored: a percentage of 20 turns it
                // on, and 0 turns it off.
                this.useThreshold = (partialConfig.BackupEscalationSizePercentage > 0);
                this.useCustomGrooming = partialConfig.UseCustomGrooming;
                this.daysUntilBackupSetExpires = partialConfig.DaysUntilBackupSetExpires;
                this.numberOfGoodBackupsToRetain = partialConfig.NumberOfGoodBackupsToRetain;
            }

            VssBackupRequestConfig vssConfig = config as VssBackupRequestConfig;
            if (vssConfig != null)
            {
                this.vssComponents = vssConfig.Components;
                this.vssBackupType = vssConfig.BackupType;
                this.backupAllComponents = vssConfig.BackupAllComponents;
                this.backupFarmConfiguration = vssConfig.BackupFarmConfiguration;
                // Script suppression is the inverse of the stored farm configuration flag, so a
                // request saved with that flag true reloads with scripts allowed, and
                // SubmitVssBackup sends the flag back as true unless the wizard changes either
                // value.
                DoNotExecutePowerShellScripts = ! vssConfig.BackupFarmConfiguration;
                this.lastFullBackupSetId = vssConfig.LastFullBackupSetId;
                this.lastFullBackupSetDateTime = vssConfig.LastFullBackupSetDateTime;
                this.backupEscalationSizePercentage = vssConfig.BackupEscalationSizePercentage;
                this.useThreshold = (vssConfig.BackupEscalationSizePercentage > 0);
                this.useCustomGrooming = vssConfig.UseCustomGrooming;
                this.daysUntilBackupSetExpires = vssConfig.DaysUntilBackupSetExpires;
                this.numberOfGoodBackupsToRetain = vssConfig.NumberOfGoodBackupsToRetain;

                // Set only on this path; the default constructor leaves it false.
                KeepContentDbSelection = true;
                // The model gets its own MountOperationData instance rather than the one the
                // loaded config holds.
                PostOperationData = CopyPostOperationData(vssConfig.MountOperationData);

                // Rebuilds the content database list from the copied mount data. Each writer
                // component whose Name appears in ContentDbsSelected is recreated with the same
                // path, writer id, name, description and type, given the source server name,
                // marked selected and appended. Names are matched with Contains, and components of
                // other types are skipped by OfType.
                foreach (VssWriterComponent vwc in vssComponents.OfType<VssWriterComponent>())
                    if (PostOperationData.ContentDbsSelected.Contains(vwc.Name))
                    {
                        var newvwc = new VssWriterComponent(vwc.LogicalPath, 
                                            vwc.WriterId, vwc.Name, vwc.Description, vwc.ComponentType, true, false, false);
                        newvwc.ServerName = vwc.ServerName;
                        newvwc.Selected = true;
                        VssContentDBComponents.Add(newvwc);
                    }
                
            }
        }

        /// <summary>
        /// Returns a new MountOperationData and never null. A null source yields an empty instance,
        /// and a failure part-way is logged, returning whatever had been filled in up to that
        /// point. Dictionary entries and selected database names are added one by one into the new
        /// instance's own collections.
        /// </summary>
        private MountOperationData CopyPostOperationData(MountOperationData mountOperationData)
        {
            
            MountOperationData mountOpeData = new MountOperationData();
            try
            {
                if (mountOperationData != null)
                {


                    mountOpeData.AuthToken = mountOperationData.AuthToken;

                    foreach (var op in mountOperationData.CdbMountOperations)
                        mountOpeData.CdbMountOperations.Add(op.Key, op.Value);

                    foreach (var dbs in mountOperationData.ContentDbsSelected)
                        mountOpeData.ContentDbsSelected.Add(dbs);

                    mountOpeData.DatabaseSizeLimit = mountOperationData.DatabaseSizeLimit;
                    mountOpeData.MountedDatabasesToKeep = mountOperationData.MountedDatabasesToKeep;
                    mountOpeData.SQLServerName = mountOperationData.SQLServerName;
                    mountOpeData.StagingPath = mountOperationData.StagingPath;

                    foreach(var op in mountOperationData._MountRelatedOperationsByRequest)
                        mountOpeData._MountRelatedOperationsByRequest.Add(op.Key, op.Value);

                }

            }
            catch(Exception ex)
            {
                Melretro.Dorvetro.Shared.Logger.Instance.Error(string.Format("There was not able to copy the MountOperationData object. The error message is the following: {0}", ex.Message));
            }

            return mountOpeData;
        }

        #region [Properties]

        /// <summary>
        /// Defaults to true. The VSS loader sets it to the opposite of the stored farm
        /// configuration flag, and SubmitVssBackup only requests a farm configuration backup when
        /// this is false.
        /// </summary>
        public bool DoNotExecutePowerShellScripts { get; set; }

        /// <summary>
        /// Set to true only when the model is loaded from a VSS request; nothing in this class
        /// reads it.
        /// </summary>
        public bool KeepContentDbSelection { get; set; }

        /// <summary>
        /// Assigned only in the constructors. SubmitVssBackup passes this instance to the new
        /// request both through its constructor and through MountOperationData.
        /// </summary>
        public MountOperationData PostOperationData { get; private set; }

        private PBSerializedObjectList<LivePBWebApplication> objectTree;
        public PBSerializedObjectList<LivePBWebApplication> ObjectTree
        {
            get { return this.objectTree; }
            set { this.objectTree = value; }
        }
        private IList<VssComponent> vssComponents;
        public IList<VssComponent> VssComponents
        {
            get { return this.vssComponents; }
            set { this.vssComponents = value; }
        }
        /// <summary>
        /// Filled by the VSS loader with new, selected copies of the content database writer
        /// components; SubmitVssBackup sends vssComponents, not this list.
        /// </summary>
        private IList<VssComponent> vssContentDBComponents;
        public IList<VssComponent> VssContentDBComponents
        {
            get { return this.vssContentDBComponents; }
            set { this.vssContentDBComponents = value; }
        }
        private bool backupFarmConfiguration;
        public bool BackupFarmConfiguration
        {
            get { return this.backupFarmConfiguration; }
            set { this.backupFarmConfiguration = value; }
        }
        private string backupSetName;
        public string BackupSetName
        {
            get { return this.backupSetName; }
            set { this.backupSetName = value; }
        }
        private string backupSetDescription;
        public string BackupSetDescription
        {
            get { return this.backupSetDescription; }
            set { this.backupSetDescription = value; }
        }
        private StorageOptions storageOptions;
        public StorageOptions StorageOptions
        {
            get { return this.storageOptions; }
            set { this.storageOptions = value; }
        }
        private string backupSetLocation;
        public string BackupSetLocation
        {
            get { return this.backupSetLocation; }
            set { this.backupSetLocation = value; }
        }
        private bool useSchedule;
        public bool UseSchedule
        {
            get { return this.useSchedule; }
            set { this.useSchedule = value; }
        }
        private ScheduleBase schedule;
        public ScheduleBase Schedule
        {
            get { return this.schedule; }
            set { this.schedule = value; }
        }
        private ScheduleBase differentialSchedule;
        public ScheduleBase DifferentialSchedule
        {
            get { return differentialSchedule; }
            set { differentialSchedule = value; }
        }
        private ScheduleBackupType scheduleBackupType;
        public ScheduleBackupType ScheduleBackupType
        {
            get { return this.scheduleBackupType; }
            set { this.scheduleBackupType = value; }
        }
        /// <summary>
        /// The request being edited, or null for a new backup. The partial path reuses it directly
        /// when it is a partial config, while the VSS path only takes its request and backup set
        /// guids.
        /// </summary>
        private RequestConfigBase requestConfig;
        public RequestConfigBase RequestConfig
        {
            get { return this.requestConfig; }
            set { this.requestConfig = value; }
        }
        private PartialBackupType partialBackupType;
        public PartialBackupType PartialBackupType
        {
            get { return this.partialBackupType; }
            set { this.partialBackupType = value; }
        }
        private VssBackupType vssBackupType;
        public VssBackupType VssBackupType
        {
            get { return this.vssBackupType; }
            set { this.vssBackupType = value; }
        }
        private Guid lastFullBackupSetId;
        public Guid LastFullBackupSetId
        {
            get { return this.lastFullBackupSetId; }
            set { this.lastFullBackupSetId = value; }
        }
        private DateTime lastFullBackupSetDateTime;
        public DateTime LastFullBackupSetDateTime
        {
            get { return this.lastFullBackupSetDateTime; }
            set { this.lastFullBackupSetDateTime = value; }
        }
        /// <summary>
        /// Derived from BackupEscalationSizePercentage when loading; the submit methods send the
        /// percentage, not this flag.
        /// </summary>
        private bool useThreshold;
        public bool UseThreshold
        {
            get { return this.useThreshold; }
            set { this.useThreshold = value; }
        }
        private int backupEscalationSizePercentage;
        public int BackupEscalationSizePercentage
        {
            get { return this.backupEscalationSizePercentage; }
            set { this.backupEscalationSizePercentage = value; }
        }

        private Guid fullBackupSetID;
        public Guid FullBackupSetID
        {
            get { return this.fullBackupSetID; }
            set { this.fullBackupSetID = value; }
        }

        private ServerStatusFilter dateRangeFilter;
        public ServerStatusFilter DateRangeFilter
        {
            get { return this.dateRangeFilter; }
            set { this.dateRangeFilter = value; }
        }

        private AlertConfig alertConfig;
        public AlertConfig AlertConfig
        {
            get { return this.alertConfig; }
            set { this.alertConfig = value; }
        }
        private string backupServerName;
        public string BackupServerName
        {
            get { return this.backupServerName; }
            set { this.backupServerName = value; }
        }
        /// <summary>
        /// Lock used for full backups; for an unscheduled partial backup whose config is
        /// differential, this same value goes into the differential lock slot.
        /// </summary>
        private SiteCollectionLockType lockType;
        public SiteCollectionLockType LockType
        {
            get { return this.lockType; }
            set { this.lockType = value; }
        }
        private SiteCollectionLockType differentialLockType;
        public SiteCollectionLockType DifferentialLockType
        {
            get { return this.differentialLockType; }
            set { this.differentialLockType = value; }
        }
        private string username;
        public string Username
        {
            get { return this.username; }
            set { this.username = value; }
        }
        private bool backupAllComponents;
        public bool BackupAllComponents
        {
            get { return this.backupAllComponents; }
            set { this.backupAllComponents = value; }
        }
        private bool enableCompression;
        public bool EnableCompression
        {
            get { return this.enableCompression; }
            set { this.enableCompression = value; }
        }
        private bool enableEncryption;
        public bool EnableEncryption
        {
            get { return this.enableEncryption; }
            set { this.enableEncryption = value; }
        }
        /// <summary>
        /// Holds the loaded private key and is sent as PrivateKey only when encryption is enabled.
        /// </summary>
        private string password;
        public string Password
        {
            get { return this.password; }
            set { this.password = value; }
        }
        private bool allowWebAppChange;
        public bool AllowWebAppChange
        {
            get { return this.allowWebAppChange; }
            set { this.allowWebAppChange = value; }
        }
        private bool useContentDatabaseSnapshots;
        public bool UseContentDatabaseSnapshots
        {
            get { return this.useContentDatabaseSnapshots; }
            set { this.useContentDatabaseSnapshots = value; }
        }
        private bool useCustomGrooming;
        public bool UseCustomGrooming
        {
            get { return this.useCustomGrooming; }
            set { this.useCustomGrooming = value; }
        }
        private int daysUntilBackupSetExpires;
        public int DaysUntilBackupSetExpires
        {
            get { return this.daysUntilBackupSetExpires; }
            set { this.daysUntilBackupSetExpires = value; }
        }
        private int numberOfGoodBackupsToRetain;
        public int NumberOfGoodBackupsToRetain
        {
            get { return this.numberOfGoodBackupsToRetain; }
            set { this.numberOfGoodBackupsToRetain = value; }
        }

        /// <summary>
        /// Only sent with a scheduled VSS backup.
        /// </summary>
        private bool autoIncludeContentDB;
        public bool AutoIncludeContentDB
        {
            get { return autoIncludeContentDB; }
            set { autoIncludeContentDB = value; }
        }

        /// <summary>
        /// Resolves the default user. When no farm is active (empty guid), it logs an error and
        /// falls back to the connection's GetUserName; otherwise it reads the administrator account
        /// from the metadata of that farm's entry in FarmConnectionsInfo.
        /// </summary>
        private String GetUserNameActiveFarmConnection()
        {
            Guid activeFarmId = ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm;

            if (activeFarmId == Guid.Empty)
            {
                Logger.Instance.Error("Backup Wizard Model: Active Farm Connection is empty");
                return ApplicationModel.Instance.ActiveFarmConnection.GetUserName();

            }
            else
            {
                return ApplicationModel.Instance.ActiveFarmConnection.FarmConnectionsInfo[activeFarmId].Metadata.AdminisratorAccount; 
            }
            


        
        }

        #endregion

        #region [Methods]
       
        /// <summary>
        /// Navigation mode Files routes to the VSS path, and every other mode goes to the partial
        /// path. The returned Exception comes straight from SubmitRequest.
        /// </summary>
        public Exception SubmitBackup()
        {
            if (ApplicationModel.Instance.NavigationMode != NavigationMode.Files)
            {
                return this.SubmitPartialBackup();
            }
            else
            {
                return this.SubmitVssBackup();
            }
        }

        private Exception SubmitPartialBackup()
        {
            // A loaded partial config is updated in place, so it keeps its identity such as
            // RequestGuid. Otherwise a new one is built from the model, with the console as source
            // and the active farm.
            PartialBackupRequestConfig config = this.requestConfig as PartialBackupRequestConfig;
            if(config == null)
            {
                config = new PartialBackupRequestConfig(this.objectTree, this.partialBackupType, this.storageOptions, this.backupSetLocation, this.username, RequestSourceType.Console, ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm);
            }    
            else
            {
                // Only these four fields are copied onto a reused config; its PartialBackupType
                // stays as loaded.
                config.Username = username;
                config.RequestBackupSetRoot = this.backupSetLocation;
                config.StorageOptions = this.storageOptions;
                config.ObjectTrees = this.objectTree;
            }
         
            config.Name = this.backupSetName;
            config.Description = this.backupSetDescription;
            // For a scheduled request, FullOnly clears the differential schedule and sets the
            // escalation percentage to 0. FullAndDifferential copies both only when a differential
            // schedule exists; when it is null, the config keeps whatever it already had.
            if (this.schedule != null)
            {
                config.Schedule = this.schedule;
                if (this.scheduleBackupType == ScheduleBackupType.FullOnly)
                {
                    config.DifferentialSchedule = null;
                    config.BackupEscalationSizePercentage = 0;
                }
                else if (this.differentialSchedule != null)
                {
                    config.DifferentialSchedule = this.differentialSchedule;
                    config.BackupEscalationSizePercentage = this.backupEscalationSizePercentage;
                }
                if (this.alertConfig != null)
                {
                    // The alert configuration is stamped with the request's guid before it is
                    // attached, so it refers to this request.
                    this.alertConfig.RequestGuid = config.RequestGuid;
                }
                config.AlertConfig = this.alertConfig;
                config.FullLockType = this.lockType;
                config.DiffLockType = this.differentialLockType;

            }
            else
            {
                // An unscheduled request carries one lock type, placed in the full or differential
                // slot according to the config's own type; for a reused config, that is the type
                // it was loaded with.
                if (config.PartialBackupType == PartialBackupType.Full)
                {
                    config.FullLockType = this.lockType;
                }
                else
                {
                    config.DiffLockType = this.lockType;
                }
            }
            // Differential backups need the base full set; this test uses the model's partial
            // type, not the config's.
            if (this.partialBackupType == PartialBackupType.Differential)
            {
                config.LastFullBackupSetId = this.lastFullBackupSetId;
                config.LastFullBackupSetDateTime = this.lastFullBackupSetDateTime;
            }
            // When the first web application in the tree is selected, the tree is replaced by a
            // one-entry list. That entry is a new, selected web application built from the first
            // entry's id, web service id, name and display name.
            if (config.ObjectTrees[0].Selected == true)
            {
                LivePBWebApplication webApp = new LivePBWebApplication(this.objectTree[0].Id, objectTree[0].WebServiceId, this.objectTree[0].Name, this.objectTree[0].DisplayName);
                webApp.Selected = true;
                PBSerializedObjectList<LivePBWebApplication> webApplications = new PBSerializedObjectList<LivePBWebApplication>(1);
                webApplications.Add(webApp);
                config.ObjectTrees = webApplications;
            }
            // Snapshot and grooming settings are copied for every partial request, scheduled or
            // not.
            config.UseContentDatabaseSnapshots = this.useContentDatabaseSnapshots;
            config.UseCustomGrooming = this.useCustomGrooming;
            config.DaysUntilBackupSetExpires = this.daysUntilBackupSetExpires;
            config.NumberOfGoodBackupsToRetain = this.numberOfGoodBackupsToRetain;
            

            return ApplicationModel.Instance.SubmitRequest(config);
        }

        public Exception SubmitVssBackup()
        {
            Guid farmId = ApplicationModel.Instance.ActiveFarmConnection.ActiveFarm;
            // A new VSS config is built on every call, even when editing; the loaded request
            // contributes only the two guids copied below.
            VssBackupRequestConfig config = new VssBackupRequestConfig(this.storageOptions, this.backupSetLocation, this.username, RequestSourceType.Console, this.vssBackupType, this.PostOperationData, farmId);
            // The component list is passed to MatchIISFarmComponentSelections before its items are
            // copied into the config.
            ApplicationModel.Instance.MatchIISFarmComponentSelections(vssComponents);
            foreach (VssComponent component in this.vssComponents)
            {
                config.Components.Add(component);
            }
            config.Name = this.backupSetName;
            config.Description = this.backupSetDescription;
            if (this.requestConfig != null)
            {
                config.RequestGuid = this.requestConfig.RequestGuid;
                config.RequestBackupSetGuid = this.requestConfig.RequestBackupSetGuid;
            }
            // Same schedule rules as the partial path, except that automatic content database
            // inclusion is sent only for scheduled requests.
            if (this.schedule != null)
            {
                config.Schedule = this.schedule;
                if (this.scheduleBackupType == ScheduleBackupType.FullOnly)
                {
                    config.DifferentialSchedule = null;
                    config.BackupEscalationSizePercentage = 0;
                }
                else if (this.differentialSchedule != null)
                {
                    config.DifferentialSchedule = this.differentialSchedule;
                    config.BackupEscalationSizePercentage = this.backupEscalationSizePercentage;
                }
                if (this.alertConfig != null)
                {
                    this.alertConfig.RequestGuid = config.RequestGuid;
                }
                config.AlertConfig = this.alertConfig;

                config.AutoIncludeContentDBs = this.AutoIncludeContentDB;

            }
            if (this.vssBackupType == VssBackupType.Differential)
            {
                config.LastFullBackupSetId = this.lastFullBackupSetId;
                config.LastFullBackupSetDateTime = this.lastFullBackupSetDateTime;
            }
            // Only one direction of each switch is written. Compression off sets None, and
            // encryption on sets Internal with the password as key; in the other direction, the
            // values the new config was constructed with stand.
            if (!this.enableCompression)
            {
                config.CompressionLevel = Melretro.IO.CompressionLevel.None;
            }
            if (enableEncryption)
            {
                config.EncryptionType = Melretro.IO.EncryptionType.Internal;
                config.PrivateKey = this.password;
            }

            config.BackupAllComponents = this.backupAllComponents;
            // Farm configuration is requested only when the flag is set and scripts are not
            // suppressed: true and false gives true, and any other pair gives false.
            config.BackupFarmConfiguration = backupFarmConfiguration && ! DoNotExecutePowerShellScripts;
            config.UseCustomGrooming = this.useCustomGrooming;
            config.DaysUntilBackupSetExpires = this.daysUntilBackupSetExpires;
            config.NumberOfGoodBackupsToRetain = this.numberOfGoodBackupsToRetain;
            config.MountOperationData = this.PostOperationData;

            return ApplicationModel.Instance.SubmitRequest(config);
        }

        #endregion

      }

}
