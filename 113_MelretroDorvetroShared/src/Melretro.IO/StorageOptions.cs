// Storage settings of a backup location (Melretro.IO); from the callers.
using System;
using Melretro.Dorvetro.Shared;

namespace Melretro.IO
{
    [Serializable]
    public abstract class StorageOptions
    {
        public abstract StorageDevice StorageType { get; }

        /// <summary>How a backup set directory on this storage is shown to the user.</summary>
        public virtual string GetStorageOptionsDisplayText(string backupSetDirectory)
        {
            return backupSetDirectory;
        }
    }

    [Serializable]
    public class DiskStorageOptions : StorageOptions
    {
        public override StorageDevice StorageType { get { return StorageDevice.Disk; } }
    }
}
