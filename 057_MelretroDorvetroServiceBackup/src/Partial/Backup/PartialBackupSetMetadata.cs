/*
 * Captures a partial backup operation as a serializable record of its identity, name, timing,
 * status, user, web application trees and byte counts. One constructor converts a record read in
 * the upgrade format, wrapping each web application in a live object; the other snapshots a
 * running operation from its internal config. RecreateOperation reverses the snapshot, building a
 * request config and an operation config that carry the stored values back for a chosen backup set
 * root.
 */
using System;
using Melretro.Dorvetro.Service.Backup.Partial.NativeInterop;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using UpgradeObjects;
using UpgradeObjects.Lightweight;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
	/// <summary>
	/// The runtime serializer persists the property backing fields, so each member type must itself
	/// be serializable for the record to be saved.
	/// </summary>
	[Serializable]
	internal class PartialBackupSetMetadata
	{
		#region Properties

        internal Guid OperationGuid { get; private set; }
        internal string Name { get; private set; }
        internal string Description { get; private set; }
        internal DateTime StartDate { get; private set; }
        internal DateTime EndDate { get; private set; }
        internal OperationStatusCode OperationStatus { get; private set; }
        internal string UserName { get; private set; }
        internal PBSerializedObjectList<LivePBWebApplication> OperationData{ get; private set; }
        internal Guid BackupSetGuid { get; private set; }
        /// <summary>
        /// Compressed bytes backuped
        /// </summary>
        internal long CompressedBytes { get; private set; }
        /// <summary>
        /// Uncompressed bytes backuped
        /// </summary>
        internal long UncompressedBytes { get; private set; }
        /// <summary>
        /// This member is used to check the location of the backup set, when the metadata is stored in a different file
        /// </summary>
        internal string BackupSetRoot { get; private set; }
		#endregion

		#region Constructors

       

		internal PartialBackupSetMetadata(UpgradePartialBackupSetMetadata metadata)
	    {
            OperationGuid = metadata.OperationGuid;
            Name = metadata.Name;
            Description = metadata.Description;
            StartDate = metadata.StartDate;
            EndDate = metadata.EndDate;
            // The cast copies the numeric enum value, so both status enums must keep the same
            // values for each code.
            OperationStatus = (OperationStatusCode) metadata.OperationStatus;
	        
            // The list is pre-sized to the source count; a null OperationData on the source throws
            // here.
            OperationData = new PBSerializedObjectList<LivePBWebApplication>(metadata.OperationData.Count);
            foreach (UpgradePBWebApplication webApp  in  metadata.OperationData)
            {
                OperationData.Add(new LivePBWebApplication(webApp));
            }

            UserName = metadata.UserName;
            BackupSetGuid = metadata.BackupSetGuid;
            CompressedBytes = metadata.CompressedBytes;
            UncompressedBytes = metadata.UncompressedBytes;
	    }

        internal PartialBackupSetMetadata(PartialBackupOperation operation)
		{
            // Throws InvalidCastException if the operation was not configured through
            // InternalPartialBackupOperationConfig.
            InternalPartialBackupOperationConfig config = (InternalPartialBackupOperationConfig)operation.OperationConfig;

            OperationGuid = config.OperationGuid;
            Name = config.BackupSetName;
            Description = config.BackupSetDescription;
            // A date not yet set on the config falls back to the current UTC time taken when this
            // snapshot is built.
            StartDate = config.StartDate.HasValue ? config.StartDate.Value : DateTime.UtcNow;
            EndDate = config.EndDate.HasValue ? config.EndDate.Value : DateTime.UtcNow;
            OperationStatus = operation.StatusCode;
            OperationData = config.ObjectTrees;
            UserName = config.Username;
            // The set GUID is the one requested in the config, which RecreateOperation later
            // writes back as both the request and operation set GUID.
            BackupSetGuid = config.RequestBackupSetGuid;
            CompressedBytes = operation.CompressedBytes;
            UncompressedBytes = operation.UncompressedBytes;
		}
		#endregion

		#region Helper methods

        /// <summary>
        /// Creates a new operation with data recovered from the file of the set, located at the given backup set root
        /// </summary>
        internal PartialBackupOperationConfig RecreateOperation(string backupSetRoot)
        {
            // The root comes from the caller rather than any stored path, so a set moved to
            // another location can still be reopened.
            PartialBackupRequestConfig config = new PartialBackupRequestConfig(OperationData, backupSetRoot, UserName);
            config.RequestBackupSetGuid = BackupSetGuid;
            config.Name = Name;
            config.Description = Description;

            // No queue time is stored, so the recreated operation reports its start date as its
            // queued date.
            PartialBackupOperationConfig operationConfig =
                new PartialBackupOperationConfig(config)
                {
                    OperationGuid = OperationGuid,
                    OperationBackupSetGuid = BackupSetGuid,
                    QueuedDate = StartDate,
                    StartDate = StartDate,
                    EndDate = EndDate,
                    StatusCode = OperationStatus,
                    CompressedBytes = CompressedBytes,
                    UncompressedBytes = UncompressedBytes
                };

            return operationConfig;
        }

		#endregion
	}
}
