/*
 * Builds the configuration for a partial restore from a mounted content database. The constructor
 * fixes the request in the base class as RequestType.CdbPartialRestore with OperationType.Restore,
 * and records which mounted database, on which server, the restore reads from.
 */
using System;
using Melretro.IO;
using Melretro.Dorvetro.Shared.ContentDB.RestoreModels;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class CdbPartialRestoreRequestConfig : RequestConfigBase
    {
        public PartialRestoreType RestoreType { get; set; }

        public CdbMountType BackupType { get; set; }

        public Guid MountedDataBaseId { get; set; }

        public string MountedDataBaseName { get; set; }

        public string MountedDataBaseServer { get; set; }

        public BasicRestoreModel RestoreModel { get; set; }

        public bool IsAQuickRestoreRequest { get; set; }

        /// <summary>
        /// BackupType, RestoreModel and IsAQuickRestoreRequest are not set here. They keep their
        /// defaults (the enum's zero value, null and false) until a caller assigns them.
        /// </summary>
        public CdbPartialRestoreRequestConfig(StorageOptions storageOptions, string requestBackupSetRoot, string username, RequestSourceType requestSource, PartialRestoreType restoreType, Guid mountedDatabaseId, string mountedDataBaseName, string databaseServer, string name, Guid farmId)
            : base(RequestType.CdbPartialRestore, OperationType.Restore, storageOptions, requestBackupSetRoot, username, requestSource, farmId)
        {
            // A fresh Guid is generated on every construction, so two configs built with identical
            // arguments still get distinct backup set ids.
            RequestBackupSetGuid = Guid.NewGuid();

            MountedDataBaseId = mountedDatabaseId;
            MountedDataBaseName = mountedDataBaseName;
            MountedDataBaseServer = databaseServer;
            Name = name;
            RestoreType = restoreType;
        }
    }
}
