/*
 * Holds backup set metadata in its 3.0 layout so older serialized sets can be read, and Convert
 * turns it into the current VssBackupSetMetadata. The binder maps the old metadata type name onto
 * this class, and binary serialization fills the fields by name. That means field names and types
 * decide what can be read. Convert passes the identity and settings values to the new constructor,
 * then copies the mutable values. It also flattens the per-writer component lists and marks the
 * result ineligible for full-farm and search restore.
 */
using Melretro.Dorvetro.Service.Backup.VSS.Backup;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.VSS.PreviousVersions;
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.VSS.PreviousVersions
{
    [Serializable]
    internal sealed class VssBackupSetMetadata30
    {
        // Backup Set Information
        private readonly Version backupSetAssemblyVersion;
        /// <summary>
        /// No constructor sets these readonly fields; their values come only from the serialized
        /// stream.
        /// </summary>
        private readonly Guid backupSetGuid;
        private readonly Guid requestGuid;
        private readonly Guid operationGuid;

        private readonly String backupSetName;
        private readonly String backupSetDescription;

        /// <summary>
        /// These mutable values can be changed through setters after loading; Convert copies them
        /// as they are at call time.
        /// </summary>
        private DateTime operationStartDate;
        private DateTime operationEndDate;
        private OperationStatusCode operationStatusCode;
        private String resultText;

        /// <summary>
        /// Typed as Melretro.IO enums. The binder redirects the old Shared enum type names to these
        /// when 3.0 data is read.
        /// </summary>
        private readonly IO.CompressionLevel compressionLevel;
        private readonly IO.EncryptionType encryptionType;

        private long totalUncompressedBytes;
        private long totalCompressedBytes;
        private readonly VssBackupType backupType;
        /// <summary>
        /// Copied to the converted metadata after construction rather than passed to the
        /// constructor.
        /// </summary>
        private Guid lastFullBackupSetGuid;

        // Componenets to backup and metadata
        private readonly Dictionary<Guid, IList<VssComponent30>> vssComponents;

        /// <summary>
        /// Passed to the new constructor just before the fixed value Convert supplies.
        /// </summary>
        private readonly int bytesPerSector;

        private String backupComponentsDocumentFilename;
        private readonly List<string> writerMetadataDocumentFilenames;
        private readonly bool isDependentOperation;
        private readonly bool isAdhoc;

        private readonly string userName;
        private readonly RequestSourceType requestSource;
        private readonly string backupServerName;

        #region Property bag

        // Backup Set Information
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

        internal String BackupSetName
        {
            get { return backupSetName; }
        }

        internal String BackupSetDescription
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
            get { return operationEndDate; }
            set { operationEndDate = value; }
        }

        internal OperationStatusCode OperationStatusCode
        {
            get { return operationStatusCode; }
            set { operationStatusCode = value; }
        }

        internal IO.CompressionLevel CompressionLevel
        {
            get { return compressionLevel; }
        }

        internal IO.EncryptionType EncryptionType
        {
            get { return encryptionType; }
        }

        internal Int64 TotalUncompressedBytes
        {
            get { return totalUncompressedBytes; }
            set { totalUncompressedBytes = value; }
        }

        internal Int64 TotalCompressedBytes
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
            set { lastFullBackupSetGuid = value; }
        }

        /// <summary>
        /// Maps a Guid to a list of components. Convert ignores the keys and adds every listed
        /// component to one flat collection.
        /// </summary>
        internal Dictionary<Guid, IList<VssComponent30>> VssComponents
        {
            get { return vssComponents; }
        }

        internal string ResultText
        {
            get { return resultText; }
            set
            {
                resultText = value;
            }
        }

        internal int BytesPerSector
        {
            get { return bytesPerSector; }
        }

        internal String BackupComponentsDocumentFilename
        {
            get { return backupComponentsDocumentFilename; }
            set { backupComponentsDocumentFilename = value; }
        }

        internal List<String> WriterMetadataDocumentFilenames
        {
            get { return writerMetadataDocumentFilenames; }
        }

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
        }

        #endregion

        internal VssBackupSetMetadata Convert()
        {
            // The literal 2097152 fills the constructor argument after bytesPerSector, for which
            // this class holds no field. Every converted set therefore gets that same value.
            var backupSetMetadata = new VssBackupSetMetadata(backupSetAssemblyVersion,
                                                              backupSetGuid,
                                                              requestGuid,
                                                              operationGuid,
                                                              backupSetName,
                                                              backupSetDescription,
                                                              compressionLevel,
                                                              encryptionType,
                                                              backupType,
                                                              bytesPerSector,
                                                              2097152,
                                                              isDependentOperation,
                                                              isAdhoc,
                                                              userName,
                                                              requestSource);

            // Fill out left over backup set assembly properties from the old version
            backupSetMetadata.FullFarmRestoreEligible = false;
            // Sets converted from this layout are never eligible for search restore, nor for
            // full-farm restore on the line above.
            backupSetMetadata.SearchRestoreEligible = false;
            // Values the constructor doesn't take are copied afterwards, including
            // backupServerName, lastFullBackupSetGuid and the byte totals.
            backupSetMetadata.OperationStartDate = operationStartDate;
            backupSetMetadata.OperationEndDate = operationEndDate;
            backupSetMetadata.BackupComponentsDocumentFilename = backupComponentsDocumentFilename;
            backupSetMetadata.BackupServerName = backupServerName;
            backupSetMetadata.LastFullBackupSetGuid = lastFullBackupSetGuid;
            backupSetMetadata.OperationStatusCode = operationStatusCode;
            backupSetMetadata.ResultText = resultText;
            backupSetMetadata.TotalCompressedBytes = totalCompressedBytes;
            backupSetMetadata.TotalUncompressedBytes = totalUncompressedBytes;
            backupSetMetadata.OperationStatusCode = operationStatusCode;

            // Convert VssComponents
            foreach (KeyValuePair<Guid, IList<VssComponent30>>  kvp in vssComponents)
            {
                // Each VssComponent30 converts itself. Components are added in dictionary
                // enumeration order, then list order, and an empty list adds nothing.
                foreach (var componentToBackup in kvp.Value)
                {
                    backupSetMetadata.VssComponents.Add(componentToBackup.Convert());
                }
            }

            // The result holds the converted components, not the VssComponent30 objects
            // themselves.
            return backupSetMetadata;
        }
    }
}
