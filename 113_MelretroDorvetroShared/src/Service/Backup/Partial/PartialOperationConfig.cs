/*
 * Abstract serializable base for partial backup and restore settings that adds the partial backup
 * type and the id and time of the last full backup set to OperationConfig. Subclasses pass their
 * request up, and these three values are copied from it. Before deserialization the fields are
 * reset to Full, an empty GUID and DateTime.MinValue, so any value absent from the stream keeps
 * those defaults.
 */
using Melretro.Dorvetro.Shared;
using System;
using System.Runtime.Serialization;
using Melretro.Dorvetro.Shared.Service.Management;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public abstract class PartialOperationConfig : OperationConfig
    {
        private PartialBackupType partialBackupType;
        private Guid lastFullBackupSetId;
        private DateTime lastFullBackupSetDateTime;

        public PartialBackupType PartialBackupType
        {
            get
            {
                return partialBackupType;
            }
            set
            {
                partialBackupType = value;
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

        protected PartialOperationConfig(PartialRequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
            :base(requestConfig, managementServiceName, managementServiceTcpPort)
        {
            // Subclasses rely on this value being set here; PartialBackupOperationConfig, for
            // example, picks its lock type from the request's own backup type.
            partialBackupType = requestConfig.PartialBackupType;
            lastFullBackupSetId = requestConfig.LastFullBackupSetId;
            lastFullBackupSetDateTime = requestConfig.LastFullBackupSetDateTime;
        }

        #region optional fields procedures

        /// <summary>
        /// OnDeserializing runs before the stream's values are applied, so values found in the
        /// stream replace these defaults and missing ones keep them.
        /// </summary>
        [OnDeserializing()]
        private void SetOptionalFields(StreamingContext sc )
        {
            partialBackupType = PartialBackupType.Full;
            lastFullBackupSetId = Guid.Empty;
            lastFullBackupSetDateTime = DateTime.MinValue;
        }
        #endregion
    }
}
