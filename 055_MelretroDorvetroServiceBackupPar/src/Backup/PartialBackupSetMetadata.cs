/*
 * Records a finished partial backup set: its identity, dates, status, sizes, options, result text
 * and version details. The constructor copies most values from the operation's config and status,
 * adding the executing assembly's file version and the farm build version. As a [Serializable]
 * type it is stored by field, and the OnDeserializing hook presets the optional private fields so
 * that a stream lacking them still yields defined values. RecreateOperation turns a stored record
 * back into a PartialBackupOperationConfig for a given storage location and farm.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using Melretro.IO;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
    /// <summary>
    /// Metadata for a partial backup set
    /// </summary>
    [Serializable]
    internal sealed class PartialBackupSetMetadata
    {
        #region Fields

        /// <summary>
        /// These auto-properties are not reset by SetOptionalFields, so their values come only from
        /// the constructor or from the stream.
        /// </summary>
        internal Guid OperationGuid { get; private set; }
        internal string Name { get; private set; }
        internal string Description { get; private set; }
        internal DateTime StartDate { get; private set; }
        internal DateTime EndDate { get; private set; }
        internal OperationStatusCode OperationStatus { get; private set; }
        internal string UserName { get; private set; }
        internal PBSerializedObjectList<LivePBWebApplication> OperationData { get; private set; }
        internal Guid BackupSetGuid { get; private set; }
        internal long CompressedBytes { get; private set; }
        internal long UncompressedBytes { get; private set; }
        internal PartialBackupType PartialBackupType
        {
            get { return partialBackupType; }
        }

        internal CompressionLevel CompressionLevel
        {
            get { return compressionLevel; }
        }

        internal Guid LastFullBackupSetId
        {
            get { return lastFullBackupSetId; }
        }
        internal Version BackupSetAssemblyVersion
        {
            get { return backupSetAssemblyVersion; }
        }

        internal string ResultText
        {
            get { return resultText; }
        }

        internal RequestSourceType RequestSource
        {
            get { return requestSource; }
        }

        internal bool IsAdhoc
        {
            get { return isAdhoc; }
        }

        internal SiteCollectionLockType LockType
        {
            get { return lockType; }
        }

        internal bool ChangesDuringBackup
        {
            get { return changesDuringBackup; }
        }

        /// <summary>
        /// Build version of the farm at the time of the backup 
        /// </summary>
        internal Version SharePointFarmBuildVersion
        {
            get { return sharePointFarmBuildVersion; }
        }

        /// <summary>
        /// Backup set does not have any customization that would create duplicate role assignment principals. 
        /// </summary>
        internal bool ContainsRoleAssignmentFix
        {
            get { return containsRoleAssignmentFix; }
        }

        /// <summary>
        /// These backing fields are the ones SetOptionalFields presets before deserialization.
        /// </summary>
        private Version backupSetAssemblyVersion;
        private PartialBackupType partialBackupType;
        private CompressionLevel compressionLevel;
        private Guid lastFullBackupSetId;
        private string resultText;
        private RequestSourceType requestSource;
        private bool isAdhoc;
        private SiteCollectionLockType lockType;
        private bool changesDuringBackup;
        private Version sharePointFarmBuildVersion;
        private bool containsRoleAssignmentFix;
        #endregion

        /// <summary>
        /// Create a new partial backup metadata object from a partial backup operation
        /// </summary>
        /// <param name="operation">Partial backup operation that was executed</param>
        internal PartialBackupSetMetadata(PartialBackupOperation operation)
        {
            InternalPartialBackupOperationConfig backupOperationConfig = (InternalPartialBackupOperationConfig)operation.OperationConfig;

            OperationGuid = backupOperationConfig.OperationGuid;
            Name = backupOperationConfig.BackupSetName;
            Description = backupOperationConfig.BackupSetDescription;
            // The config's start date is nullable; when it was never stamped, the current UTC time
            // is used instead.
            StartDate = backupOperationConfig.StartDate.GetValueOrDefault(DateTime.UtcNow);
            EndDate = backupOperationConfig.EndDate;
            OperationStatus = operation.StatusCode;
            OperationData = backupOperationConfig.ObjectTrees;
            UserName = backupOperationConfig.Username;
            BackupSetGuid = backupOperationConfig.OperationBackupSetGuid;
            CompressedBytes = backupOperationConfig.CompressedBytes;
            UncompressedBytes = backupOperationConfig.UncompressedBytes;

            partialBackupType = backupOperationConfig.PartialBackupType;
            compressionLevel = backupOperationConfig.CompressionLevel;

            backupSetAssemblyVersion = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
            lastFullBackupSetId = backupOperationConfig.LastFullBackupSetId;
            requestSource = backupOperationConfig.RequestSource;
            // This captures the operation's Output as it stands when the metadata object is built.
            resultText = operation.Output;
            isAdhoc = backupOperationConfig.IsAdhoc;
            lockType = backupOperationConfig.LockType;
            changesDuringBackup = backupOperationConfig.ChangesDuringBackup;
            // The farm build version comes from SPObjectHelper at construction time, not from the
            // backup config.
            sharePointFarmBuildVersion = SPObjectHelper.GetFarmBuildVersion();
            // Every newly created record carries true, whereas a deserialized record whose stream
            // lacks this field keeps the false preset by SetOptionalFields.
            containsRoleAssignmentFix = true;
        }

        /// <summary>
        /// Build a partial backup operation from the metadata
        /// </summary>
        /// <param name="storageOptions">Storage options for the partial backup operation</param>
        /// <param name="backupSetRoot">The root the backup sets prior to setting them to the configured backup location. This is OperationConfig.BackupRootPath.</param>
        internal PartialBackupOperationConfig RecreateOperation(StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName, Guid farmId)
        {
            // Only one lock type is stored, so it is used for both the full and the differential
            // lock types.
            PartialBackupRequestConfig backupRequestConfig = new PartialBackupRequestConfig(OperationData, partialBackupType, storageOptions, backupSetRoot, UserName, requestSource, farmId)
                                                                 {
                                                                     RequestBackupSetGuid = BackupSetGuid,
                                                                     Name = Name,
                                                                     Description = Description,
                                                                     IsAdhoc = IsAdhoc,
                                                                     FullLockType = LockType,
                                                                     DiffLockType = LockType
                                                                 };
            // Only a start date is stored, so QueuedDate reuses it. Status, sizes, result text and
            // the last full set id are copied back so that the config describes the completed set.
            PartialBackupOperationConfig backupOperationConfig =
                new PartialBackupOperationConfig(backupRequestConfig, null, 0)
                    {
                        FarmId = farmId,
                        OperationGuid = OperationGuid,
                        OperationBackupSetGuid = BackupSetGuid,
                        QueuedDate = StartDate,
                        StartDate = StartDate,
                        EndDate = EndDate,
                        StatusCode = OperationStatus,
                        LastFullBackupSetId = LastFullBackupSetId,
                        CompressedBytes = CompressedBytes,
                        UncompressedBytes = UncompressedBytes,
                        BackupSetDirectoryName = backupSetDirectoryName,
                        ResultText = ResultText,
                        ChangesDuringBackup = ChangesDuringBackup
                    };

            return backupOperationConfig;
        }

        /// <summary>
        /// The formatter calls this before restoring field values, so fields present in the stream
        /// overwrite these defaults and absent ones keep them.
        /// </summary>
        [OnDeserializing]
        private void SetOptionalFields(StreamingContext sc)
        {
            // set optional fields to defaults
            backupSetAssemblyVersion = null;
            partialBackupType = PartialBackupType.FileBased;
            compressionLevel = CompressionLevel.None;
            lastFullBackupSetId = Guid.Empty;
            resultText = string.Empty;
            requestSource = RequestSourceType.Management;
            // A set without these fields reads as an ad hoc, Management-sourced, unlocked,
            // file-based backup with no compression.
            isAdhoc = true;
            lockType = SiteCollectionLockType.NoLock;
            changesDuringBackup = false;
            sharePointFarmBuildVersion = null;
            // False here, unlike the true set by the constructor, marks sets whose stream carries
            // no value for this field.
            containsRoleAssignmentFix = false;
        }
    }
}
