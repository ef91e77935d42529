/*
 * Holds the record of one VSS backup set: identity, name, timing, status, sizes, compression,
 * encryption, type, components and dependency flags. It is marked serializable so it can be
 * written out and read back. Identity and request values are fixed in the constructor, while
 * dates, status, sizes, eligibility flags and document names are filled in later through setters.
 * RecreateOperation turns a stored record back into a VssBackupOperationConfig, and the lookup
 * methods filter the component list by kind or by writer ID. A deserializing hook gives defaults
 * to fields a stream may lack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.IO;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;

namespace Melretro.Dorvetro.Service.Backup.VSS.Backup
{
    [Serializable]
    internal sealed class VssBackupSetMetadata
    {
        // note new fields must have a default value set with SetOptionalFields (for backwards compatibility)

        #region Instance Fields
        private readonly Version backupSetAssemblyVersion;
        private readonly Guid backupSetGuid;
        private readonly Guid requestGuid;
        private readonly Guid operationGuid;
        private readonly string backupSetName;
        private readonly string backupSetDescription;
        private DateTime operationStartDate;
        private DateTime operationEndDate;
        /// <summary>
        /// Settable after construction; RecreateOperation lifts any value ranked below Success up
        /// to Success.
        /// </summary>
        private OperationStatusCode operationStatusCode;
        private string resultText;
        private readonly CompressionLevel compressionLevel;
        private readonly EncryptionType encryptionType;
        /// <summary>
        /// Set after construction; RecreateOperation copies it into both UncompressedBytes and
        /// TotalUncompressedBytes.
        /// </summary>
        private long totalUncompressedBytes;
        private long totalCompressedBytes;
        private readonly VssBackupType backupType;
        /// <summary>
        /// Not set by the constructor, so it stays Guid.Empty until assigned; it becomes
        /// LastFullBackupSetId when the operation is recreated.
        /// </summary>
        private Guid lastFullBackupSetGuid;
        private readonly int bytesPerSector;

        private string backupComponentsDocumentFilename;
        /// <summary>
        /// Returned directly by VssComponents, so callers fill it in place; RecreateOperation and
        /// every lookup method read from this one list.
        /// </summary>
        private readonly IList<VssComponent> vssComponents = new List<VssComponent>();
        /// <summary>
        /// Also returned directly through its property, so callers add document names to this list
        /// in place.
        /// </summary>
        private readonly IList<String> writerMetadataDocumentFilenames = new List<string>();

        // indicates whether this backup operation is part of another unified operation (federated or otherwise)
        private readonly bool isDependentOperation; // 3.x

        // indicates whether this backup operation was adhoc (started via Util.exe or scheduler.exe)
        private readonly bool isAdhoc; // 3.x

        // indicates the user account that started the backup operation
        private readonly string userName; // 3.x

        // indicates where the request for this backup operation came from
        private readonly RequestSourceType requestSource; // 3.x

        // indicates the the PBSB server name
        private string backupServerName; // 3.x

        // indicates whether a full farm restore for this backup set is ok, this may be false is some components couldn't
        // be backed up.
        private bool fullFarmRestoreEligible; // 5.9.2

        // indicates whether this backup set can be used in a search and restore for content data
        private bool searchRestoreEligible; // 5.9.2

        /// <summary>
        /// Returned directly by DifferentialBaseLsnInfos for callers to fill; it starts empty for
        /// every new record.
        /// </summary>
        private readonly IList<VssBackupSetMetadataDifferentialLsnInfo> differentialBaseLsnInfos = new List<VssBackupSetMetadataDifferentialLsnInfo>();

        /// <summary>
        /// Not readonly so the deserializing hook can assign its default value.
        /// </summary>
        private int fileCopierBufferSize;
        /// <summary>
        /// RecreateOperation passes this to the request as BackupFarmConfiguration, and the
        /// operation config then copies it from the request.
        /// </summary>
        private bool hasFullFarmConfig;

        #endregion

        #region Public Properties

        internal Version BackupSetAssemblyVersion
        {
            get { return backupSetAssemblyVersion; }
        }

        internal Guid BackupSetGuid
        {
            get { return backupSetGuid; }
        }

        internal Guid RequestGuid
        {
            get { return requestGuid; }
        }

        internal Guid OperationGuid
        {
            get { return operationGuid; }
        }

        internal string BackupSetName
        {
            get { return backupSetName; }
        }

        internal string BackupSetDescription
        {
            get { return backupSetDescription; }
        }

        internal DateTime OperationStartDate
        {
            get { return operationStartDate; }
            set { operationStartDate = value; }
        }

        internal DateTime OperationEndDate
        {
            get{ return operationEndDate; }
            set{ operationEndDate = value; }
        }

        internal OperationStatusCode OperationStatusCode
        {
            get { return operationStatusCode; }
            set { operationStatusCode = value; }
        }

        internal CompressionLevel CompressionLevel
        {
            get { return compressionLevel; }
        }

        internal EncryptionType EncryptionType
        {
            get { return encryptionType; }
        }

        internal long TotalUncompressedBytes
        {
            get { return totalUncompressedBytes; }
            set { totalUncompressedBytes = value; }
        }

        internal long TotalCompressedBytes
        {
            get { return totalCompressedBytes; }
            set { totalCompressedBytes = value; }
        }

        internal VssBackupType BackupType
        {
            get { return backupType; }
        }

        internal Guid LastFullBackupSetGuid
        {
            get { return lastFullBackupSetGuid; }
            set{ lastFullBackupSetGuid = value; }
        }

        internal IList<VssComponent> VssComponents
        {
            get { return vssComponents;}
        }

        internal String ResultText
        {
            set { resultText = value; }
            get { return resultText; }
        }

        internal int BytesPerSector
        {
            get { return bytesPerSector; }
        }

        internal string BackupComponentsDocumentFilename
        {
            get { return backupComponentsDocumentFilename; }
            set{ backupComponentsDocumentFilename = value; }
        }

#pragma warning disable 612
        internal IList<String> WriterMetadataDocumentFilenames
        {
            get { return writerMetadataDocumentFilenames; }
        }
#pragma warning restore 612

        internal bool IsDependentOperation
        {
            get { return isDependentOperation; }
        }

        internal bool IsAdhoc
        {
            get { return isAdhoc; }
        }

        internal string UserName
        {
            get { return userName; }
        }

        internal RequestSourceType RequestSource
        {
            get { return requestSource; }
        }

        internal string BackupServerName
        {
            get { return backupServerName; }
            set{ backupServerName = value; }
        }

        internal bool FullFarmRestoreEligible
        {
            get { return fullFarmRestoreEligible; }
            set{ fullFarmRestoreEligible = value; }
        }

        internal bool SearchRestoreEligible
        {
            get { return searchRestoreEligible; }
            set{ searchRestoreEligible = value; }
        }

        public IList<VssBackupSetMetadataDifferentialLsnInfo> DifferentialBaseLsnInfos
        {
            get { return differentialBaseLsnInfos; }
        }

        internal int FileCopierBufferSize
        {
            get { return fileCopierBufferSize; }
        }

        internal bool HasFullFarmConfig
        {
            get { return hasFullFarmConfig; }
            set{ hasFullFarmConfig = value; }

        }

        #endregion

        /// <summary>
        /// Takes every value that never changes afterwards. The settable values keep their type
        /// defaults (zero sizes, default dates, Guid.Empty, false flags, the zero status value)
        /// until assigned. For example, a machine named srv01 gives SRV01 as the starting server
        /// name.
        /// </summary>
        internal VssBackupSetMetadata(
            Version backupSetAssemblyVersion,
            Guid backupSetGuid,
            Guid requestGuid,
            Guid operationGuid,
            string backupSetName,
            string backupSetDescription,
            CompressionLevel compressionLevel,
            EncryptionType encryptionType,
            VssBackupType backupType,
            int bytesPerSector,
            int fileCopierBufferSize,
            bool isDependentOperation,
            bool isAdhoc,
            string userName,
            RequestSourceType requestSource )
        {
            this.backupSetAssemblyVersion = backupSetAssemblyVersion;
            this.backupSetGuid = backupSetGuid;
            this.requestGuid = requestGuid;
            this.operationGuid = operationGuid;
            this.backupSetName = backupSetName;
            this.backupSetDescription = backupSetDescription;
            this.compressionLevel = compressionLevel;
            this.encryptionType = encryptionType;
            this.backupType = backupType;
            this.bytesPerSector = bytesPerSector;
            this.fileCopierBufferSize = fileCopierBufferSize;
            this.isDependentOperation = isDependentOperation;
            this.isAdhoc = isAdhoc;
            this.userName = userName;
            this.requestSource = requestSource;
            this.backupServerName = Environment.MachineName.ToUpper( );
        }

        /// <summary>
        /// Builds a new request config from the stored values plus the caller's execution GUID,
        /// storage options and root, using the current farm ID rather than a stored one. It then
        /// wraps the request in an operation config carrying the stored timing, sizes, status,
        /// server name and the directory name passed in. The start date serves as both the queued
        /// and the start date, and ChangesDuringBackup is always false.
        /// </summary>
        internal VssBackupOperationConfig RecreateOperation( Guid requestExecGuid , StorageOptions storageOptions , string backupSetRoot , string backupSetDirectoryName )
        {
            VssBackupRequestConfig requestConfig = new VssBackupRequestConfig( storageOptions , backupSetRoot , UserName ,
                RequestSource , BackupType, null , BackupServer.Instance.FarmId )
            {
                RequestExecutionGuid = requestExecGuid ,
                RequestBackupSetGuid = BackupSetGuid ,
                Name = BackupSetName ,
                Description = BackupSetDescription ,
#pragma warning disable 612,618
                IsAdhoc = IsAdhoc ,
#pragma warning restore 612,618
                CompressionLevel = CompressionLevel ,
                EncryptionType = EncryptionType,
                BackupFarmConfiguration = HasFullFarmConfig
            };

            // Components are added to the request one by one, in stored order.
            foreach ( VssComponent vssComponent in vssComponents )
            {
                requestConfig.Components.Add( vssComponent );
            }

            // Status is clamped: a stored value ranked below Success comes back as Success, while
            // Success or anything above it is kept unchanged.
            VssBackupOperationConfig operationConfig = new VssBackupOperationConfig( requestConfig )
            {
                OperationGuid = OperationGuid ,
                OperationBackupSetGuid = BackupSetGuid ,
                QueuedDate = OperationStartDate ,
                StartDate = OperationStartDate ,
                EndDate = OperationEndDate ,
                StatusCode = OperationStatusCode < OperationStatusCode.Success ? OperationStatusCode.Success : OperationStatusCode ,
                CompressedBytes = TotalCompressedBytes ,
                UncompressedBytes = TotalUncompressedBytes ,
                TotalUncompressedBytes =  TotalUncompressedBytes,
                LastFullBackupSetId = LastFullBackupSetGuid,
                BackupSetDirectoryName = backupSetDirectoryName ,
                ResultText = ResultText ,
                ChangesDuringBackup = false,
                BackupServerName = backupServerName,
                IsDependentOperation = IsDependentOperation,
                BackupFarmConfiguration = requestConfig.BackupFarmConfiguration
            };

            return operationConfig;
        }

        /// <summary>
        /// Returns a new list on each call with the writer components whose WriterId matches; the
        /// list is empty when none match.
        /// </summary>
        internal IList<VssWriterComponent> GetVssComponentsForWriter( Guid writerId )
        {
            return vssComponents.OfType<VssWriterComponent>()
                                .Where( vssWriterComponent => vssWriterComponent.WriterId.Equals( writerId ) ).ToList();
        }


        /// <summary>
        /// Searches only inside application-service components. For each one, matching
        /// DatabaseComponent entries come first, then matching ChildComponents. Writer components
        /// stored directly in the list are not included, and matches found under several service
        /// components are all kept.
        /// </summary>
        internal List<VssWriterComponent> GetVssComponentsForWriterFromServiceApp( Guid writerId )
        {
            List<VssWriterComponent> components = new List<VssWriterComponent>( );
            foreach (
                VssAppServiceNonWriterComponent appServiceNonWriterComponent in
                    vssComponents.OfType<VssAppServiceNonWriterComponent>( ) )
            {
                components.AddRange(
                    appServiceNonWriterComponent.DatabaseComponent.Where( vssWriterComponent => vssWriterComponent.WriterId.Equals( writerId ) ).ToList() );
                components.AddRange(
                    appServiceNonWriterComponent.ChildComponents.Where( vssWriterComponent => vssWriterComponent.WriterId.Equals( writerId ) ).ToList() );
            }

            return components;
        }

        /// <summary>
        /// Type filter over the same list, returning a new list on each call.
        /// </summary>
        internal IList<VssWriterComponent> GetVssWriterComponents()
        {
            return vssComponents.OfType<VssWriterComponent>().ToList();
        }

        /// <summary>
        /// Type filter for non-writer components, also returning a new list on each call.
        /// </summary>
        internal IList<VssNonWriterComponent> GetNonWriterVssComponents()
        {
            return vssComponents.OfType<VssNonWriterComponent>().ToList();
        }

        /// <summary>
        /// Runs before a stream's values are applied, so 2097152 (2 × 1024 × 1024) remains the
        /// buffer size only when the stream has no value for that field; construction through the
        /// constructor never calls it.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing]
        private void SetOptionalFields( System.Runtime.Serialization.StreamingContext sc )
        {
            this.fileCopierBufferSize = 2097152;
        }
    }
}
