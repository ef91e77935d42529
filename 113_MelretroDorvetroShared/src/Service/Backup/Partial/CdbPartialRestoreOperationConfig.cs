/*
 * Serializable settings for a partial restore from a mounted Cdb database, copied from a
 * CdbPartialRestoreRequestConfig, with the service name and port passed to the base. The
 * constructor records the restore type and model, the mounted database's id, name and server, the
 * backup set root and the quick-restore flag. Before deserialization, restore and backup types are
 * reset to OutOfPlace and Full.
 */
using System;
using System.Runtime.Serialization;
using Melretro.Dorvetro.Shared.ContentDB.RestoreModels;
using Melretro.Dorvetro.Shared.Service.Management;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public class CdbPartialRestoreOperationConfig : OperationConfig   
    {
        public CdbPartialRestoreOperationConfig(CdbPartialRestoreRequestConfig requestConfig
            , string managementServiceName
            , int managementServiceTcpPort)
            : base(requestConfig, managementServiceName, managementServiceTcpPort)
        {
            RestoreType = requestConfig.RestoreType;
            MountedDataBaseId = requestConfig.MountedDataBaseId;
            MountedDataBaseName = requestConfig.MountedDataBaseName;
            MountedDataBaseServer = requestConfig.MountedDataBaseServer;
            RestoreModel = requestConfig.RestoreModel;
            RequestBackupSetRoot = requestConfig.RequestBackupSetRoot;
            // The inherited backup set directory name is taken from the mounted database name, not
            // from a separate request value.
            BackupSetDirectoryName = requestConfig.MountedDataBaseName;
            IsAQuickRestoreRequest = requestConfig.IsAQuickRestoreRequest;
        }

        /// <summary>
        /// The constructor does not set this; it starts at 0 and is updated through the setter.
        /// </summary>
        public int PercentComplete { get; set; }

        public PartialRestoreType RestoreType { get; set; }

        /// <summary>
        /// The constructor does not set this, so after construction it holds the enum's zero value;
        /// it is preset to Full only during deserialization.
        /// </summary>
        public CdbMountType BackupType { get; set; }

        public Guid MountedDataBaseId { get; set; }

        public string MountedDataBaseName { get; set; }

        public string MountedDataBaseServer { get; set; }

        public BasicRestoreModel RestoreModel { get; set; }

        public bool IsAQuickRestoreRequest { get; set; }

        #region optional fields procedures

        /// <summary>
        /// These defaults are applied before the stream is read and are overwritten by any values
        /// the stream holds.
        /// </summary>
        [OnDeserializing()]
        private void SetOptionalFields(StreamingContext sc )
        {
            RestoreType = PartialRestoreType.OutOfPlace;
            BackupType = CdbMountType.Full;
        }
        #endregion
    }
}
