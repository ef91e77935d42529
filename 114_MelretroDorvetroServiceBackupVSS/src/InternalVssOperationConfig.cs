/*
 * Holds the snapshot-specific settings for one backup run, copied once from a VssOperationConfig
 * by the constructor on top of what the base class takes. Backup type, the dependent flag and both
 * lists are fixed references after construction, while the last full backup set's id, time,
 * metadata, root and folder name can be replaced later. LastFullBackupSetDirectory joins root and
 * folder name again on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melretro.Dorvetro.Service.Backup.VSS.Backup;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Service.Backup.VSS
{
    internal abstract class InternalVssOperationConfig : InternalOperationConfig
    {
        private readonly VssBackupType backupType;

        internal VssBackupType BackupType
        {
            get { return backupType; }
        }

        /// <summary>
        /// The field is readonly but the list is not, so callers can still add or remove components
        /// through Components even though it has no setter.
        /// </summary>
        private readonly IList<VssComponent> components = new List<VssComponent>();

        internal IList<VssComponent> Components
        {
            get { return components; }
        }

        private readonly bool isDependentOperation;

        internal bool IsDependentOperation
        {
            get { return isDependentOperation; }
        }

        private readonly IList<VssComponentDependency> remoteDependencies = new List<VssComponentDependency>();

        internal IList<VssComponentDependency> RemoteDependencies
        {
            get { return remoteDependencies; }
        }

        /// <summary>
        /// Unlike the fields above, the last-full-set values have setters and may be replaced after
        /// construction.
        /// </summary>
        private Guid lastFullBackupSetId;

        internal Guid LastFullBackupSetId
        {
            get { return lastFullBackupSetId; }
            set { lastFullBackupSetId = value; }
        }

        private DateTime lastFullBackupSetDateTime;

        internal DateTime LastFullBackupSetDateTime
        {
            get { return lastFullBackupSetDateTime; }
            set { lastFullBackupSetDateTime = value; }
        }

        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        private VssBackupSetMetadata lastFullBackupSetMetadata;

        internal VssBackupSetMetadata LastFullBackupSetMetadata
        {
            get { return lastFullBackupSetMetadata; }
            set { lastFullBackupSetMetadata = value; }
        }

        private string lastFullBackupSetRoot;

        internal string LastFullBackupSetRoot
        {
            get { return lastFullBackupSetRoot; }
            set { lastFullBackupSetRoot = value; }
        }

        private string lastFullBackupSetDirectoryName;

        internal string LastFullBackupSetDirectoryName
        {
            get { return lastFullBackupSetDirectoryName; }
            set { lastFullBackupSetDirectoryName = value; }
        }

        /// <summary>
        /// Built fresh on each read, e.g. root "D:\Backups" and name "Set1" give "D:\Backups\Set1";
        /// if either part is null or empty it throws PBException instead of returning a partial
        /// path, and Path.Combine returns the name alone when the name is itself rooted.
        /// </summary>
        internal string LastFullBackupSetDirectory
        {
            get
            {
                if (!string.IsNullOrEmpty(lastFullBackupSetRoot) && !string.IsNullOrEmpty(LastFullBackupSetDirectoryName))
                {
                    return Path.Combine(lastFullBackupSetRoot, LastFullBackupSetDirectoryName);
                }
                throw new PBException("lastFullBackupSetRoot and/or LastFullBackupSetDirectoryName is null");
            }
        }

        protected InternalVssOperationConfig(VssOperationConfig operationConfig)
            : base(operationConfig)
        {
            // Assigned after the base constructor has run; the property is not declared in this
            // class.
            OperationBackupSetGuid = operationConfig.OperationBackupSetGuid;

            #region VSS-specific Members
            backupType = operationConfig.BackupType;
            isDependentOperation = operationConfig.IsDependentOperation;
            lastFullBackupSetId = operationConfig.LastFullBackupSetId;
            lastFullBackupSetDateTime = operationConfig.LastFullBackupSetDateTime;
            lastFullBackupSetDirectoryName = operationConfig.LastFullBackupSetDirectoryName;
            lastFullBackupSetRoot = operationConfig.LastFullBackupSetRoot;

            // Entries go into this object's own lists, so later additions to or removals from the
            // source collections do not show up here; foreach throws NullReferenceException if
            // either source collection is null.
            foreach (VssComponent component in operationConfig.Components)
            {
                components.Add(component);
            }
            foreach (VssComponentDependency remoteDependency in operationConfig.RemoteDependencies)
            {
                remoteDependencies.Add(remoteDependency);
            }

            #endregion VSS-specific Members
        }

    }
}
