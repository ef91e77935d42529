/*
 * Abstract, data-contract serializable description of a backup set: its GUID, storage options,
 * root folder, directory name and a settable version. Every field is a DataMember, so the private
 * state is what serialization carries. Only the version can change after construction.
 * BackupSetDirectory joins root and name each time it is read.
 */
namespace Melretro.Dorvetro.Shared
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using Melretro.IO;

    [Serializable]
    [DataContract]
    public abstract class BackupSet
    {
        protected BackupSet(Guid backupSetGuid, StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName)
        {
            this.backupSetGuid = backupSetGuid;
            this.backupSetRoot = backupSetRoot;
            this.backupSetDirectoryName = backupSetDirectoryName;                        
            // A null argument falls back to a new DiskStorageOptions, so a set built through this
            // constructor always has storage options.
            this.storageOptions = storageOptions ?? new DiskStorageOptions();            
        }

        public Guid BackupSetGuid { get { return backupSetGuid; } }

        public StorageOptions StorageOptions
        {
            get { return storageOptions; }
        }

        public Version BackupSetVersion
        {
            get { return backupSetVersion; }
            set { backupSetVersion = value; }
        }

        public string BackupSetRoot
        {
            get { return backupSetRoot; }
        }

        public string BackupSetDirectoryName
        {
            get { return backupSetDirectoryName; }
        }

        public string BackupSetDirectory
        {
            get
            {
                // Both parts must be non-empty whatever the storage type. For example, root "r"
                // and name "n" give Path.Combine("r", "n"), while an empty root throws
                // PBException. BackupSetRequest instead lets some storage types omit the root.
                if (!string.IsNullOrEmpty(backupSetRoot) && !string.IsNullOrEmpty(backupSetDirectoryName))
                    return Path.Combine(backupSetRoot, backupSetDirectoryName);

                throw new PBException("backupSetRoot and/or backupSetDirectoryName is null");
            }
        }

        
        [DataMember]
        private readonly Guid backupSetGuid;
        [DataMember]
        private readonly StorageOptions storageOptions;        
        [DataMember]
        private readonly string backupSetRoot;
        [DataMember]
        private readonly string backupSetDirectoryName;
        [DataMember]
        private Version backupSetVersion;
    }
}
