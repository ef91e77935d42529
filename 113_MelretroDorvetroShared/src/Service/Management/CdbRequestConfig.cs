/*
 * Abstract base for content database request configs. On top of RequestConfigBase it adds a mount
 * type given at construction, a list of VssComponent entries, and the id and time of the last full
 * backup set. Subclasses pass their request and operation types straight through to the base
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.IO;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public abstract class CdbRequestConfig : RequestConfigBase
    {
        readonly IList<VssComponent> components = new List<VssComponent>();
        private CdbMountType backupType;
        private Guid lastFullBackupSetId;
        private DateTime lastFullBackupSetDateTime;

        protected CdbRequestConfig(RequestType requestType, OperationType operationType, StorageOptions storageOptions, string requestBackupSetRoot, string username, RequestSourceType requestSource, CdbMountType backupType, Guid farmId)
            : base(requestType, operationType, storageOptions, requestBackupSetRoot, username, requestSource, farmId)
        {
            this.backupType = backupType;
        }

        public CdbMountType BackupType
        {
            get { return backupType; }
            set { backupType = value; }
        }

        /// <summary>
        /// There is no setter: the list is created once with the object, and callers add or remove
        /// components on this same instance.
        /// </summary>
        public IList<VssComponent> Components
        {
            get { return components; }
        }

        /// <summary>
        /// Stays Guid.Empty until a caller sets it, and LastFullBackupSetDateTime likewise stays
        /// DateTime.MinValue.
        /// </summary>
        public Guid LastFullBackupSetId
        {
            get { return lastFullBackupSetId; }
            set { lastFullBackupSetId = value; }
        }

        public DateTime LastFullBackupSetDateTime
        {
            get { return lastFullBackupSetDateTime; }
            set { lastFullBackupSetDateTime = value; }
        }
        
        [OnDeserializing]
        void SetOptionalFields(StreamingContext sc)
        {
            
        }
    }
}
