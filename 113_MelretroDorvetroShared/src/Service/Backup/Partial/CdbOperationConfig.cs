/*
 * Abstract serializable base for Cdb operation settings that adds the mount type and the id and
 * time of the last full backup set to OperationConfig. Subclasses pass their request here, and
 * these three values are copied from it. Before deserialization fills the fields, they are reset
 * to Full, an empty GUID and DateTime.MinValue, so any value missing from the stream keeps those
 * defaults.
 */
using System;
using System.Runtime.Serialization;
using Melretro.Dorvetro.Shared.Service.Management;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public abstract class CdbOperationConfig : OperationConfig
    {
        private CdbMountType cdbMountType;
        private Guid lastFullBackupSetId;
        private DateTime lastFullBackupSetDateTime;

        public CdbMountType CdbMountType
        {
            get
            {
                return cdbMountType;
            }
            set
            {
                cdbMountType = value;
            }
        }

        public Guid LastFullBackupSetId
        {
            get
            {
                return lastFullBackupSetId;
            }
            set
            {
                lastFullBackupSetId = value;
            }
        }

        public DateTime LastFullBackupSetDateTime
        {
            get
            {
                return lastFullBackupSetDateTime;
            }
            set
            {
                lastFullBackupSetDateTime = value;
            }
        }

        protected CdbOperationConfig(CdbRequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
            : base(requestConfig, managementServiceName, managementServiceTcpPort)
        {
            // The request's BackupType is what becomes the mount type.
            cdbMountType = requestConfig.BackupType;
            lastFullBackupSetId = requestConfig.LastFullBackupSetId;
            lastFullBackupSetDateTime = requestConfig.LastFullBackupSetDateTime;
        }

        #region optional fields procedures

        /// <summary>
        /// OnDeserializing runs before the stream's values are applied, so values present in the
        /// stream overwrite these defaults and absent ones keep them.
        /// </summary>
        [OnDeserializing()]
        private void SetOptionalFields(StreamingContext sc )
        {
            cdbMountType = CdbMountType.Full;
            lastFullBackupSetId = Guid.Empty;
            lastFullBackupSetDateTime = DateTime.MinValue;
        }
        #endregion
    }
}
