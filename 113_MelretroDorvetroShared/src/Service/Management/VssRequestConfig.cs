/*
 * An abstract base that adds VSS details to a request configuration: the backup type, a component
 * list and a reference to the last full backup set. Both the VSS backup config and the VSS restore
 * config derive from it, and it passes their request and operation types, storage options, root,
 * user, source and farm id through to RequestConfigBase.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.IO;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public abstract class VssRequestConfig : RequestConfigBase
    {
        private VssBackupType backupType;
        /// <summary>
        /// The reference is readonly and created once, so callers change the contents through
        /// Components but cannot replace the list.
        /// </summary>
        private readonly IList<VssComponent> components = new List<VssComponent>();
        private Guid lastFullBackupSetId;
        private DateTime lastFullBackupSetDateTime;

        public VssBackupType BackupType
        {
            get { return backupType; }
            set { backupType = value; }
        }

        public IList<VssComponent> Components
        {
            get { return components; }
        }

        /// <summary>
        /// An auto property with no default, so it is null until set.
        /// </summary>
        public Version BackupSetVersion { get; set; }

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

        protected VssRequestConfig(RequestType requestType, OperationType operationType, StorageOptions storageOptions,
            string requestBackupSetRoot, string username, RequestSourceType requestSource, VssBackupType backupType, Guid farmId)
            : base(requestType, operationType, storageOptions, requestBackupSetRoot, username, requestSource, farmId)
        {
            this.backupType = backupType;
        }

        /// <summary>
        /// This hook has no body and changes nothing during deserialization.
        /// </summary>
        [OnDeserializing]
        private void SetOptionalFields(StreamingContext sc)
        {
        }
    }
}
