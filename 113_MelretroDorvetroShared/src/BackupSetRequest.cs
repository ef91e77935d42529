/*
 * Abstract, serializable request naming a backup set by GUID, storage options, root folder and
 * directory name, and exposing them through IBackupSetInfo. Every value is fixed in the
 * constructor. BackupSetDirectory builds the full path on each read, with checks that depend on
 * the storage type.
 */
namespace Melretro.Dorvetro.Shared
{
    using System;
    using System.IO;
    using Melretro.IO;

    [Serializable]
    public abstract class BackupSetRequest : IBackupSetInfo
    {
        protected BackupSetRequest(Guid backupSetGuid, StorageOptions storageOptions, string backupSetRoot,
                                   string backupSetDirectoryName)
        {
            this.backupSetGuid = backupSetGuid;
            this.backupSetRoot = backupSetRoot;
            this.backupSetDirectoryName = backupSetDirectoryName;
            // With the DiskStorageOptions fallback, BackupSetDirectory treats the request as disk
            // storage and therefore requires a root.
            this.storageOptions = storageOptions ?? new DiskStorageOptions();
        }

        public Guid BackupSetGuid
        {
            get { return backupSetGuid; }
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
                if (string.IsNullOrEmpty(backupSetDirectoryName)) throw new PBException("backupSetDirectoryName is null");

                // Only shared-folder and disk storage require a root. For any other type a missing
                // root becomes an empty string, so for name "n" Path.Combine("", "n") returns just
                // "n".
                if (StorageOptions.StorageType == StorageDevice.SharedFolder ||
                    StorageOptions.StorageType == StorageDevice.Disk)
                {
                    if (string.IsNullOrEmpty(backupSetRoot)) throw new PBException("backupSetRoot is null");
                }

                return Path.Combine(backupSetRoot ?? string.Empty, backupSetDirectoryName);
            }
        }

        public StorageOptions StorageOptions
        {
            get { return storageOptions; }
        }

        private readonly Guid backupSetGuid;
        private readonly StorageOptions storageOptions;
        private readonly string backupSetRoot;
        private readonly string backupSetDirectoryName;
    }
}
