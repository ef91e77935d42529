// Access to a backup location (Melretro.IO); from the callers.
using System;
using Melretro.Dorvetro.Shared;

namespace Melretro.IO
{
    /// <summary>A logging sink the shared Logger offers to Melretro.IO.</summary>
    public interface ILogger
    {
    }

    /// <summary>An open connection to the storage a <see cref="StorageOptions"/> names; here a file system.</summary>
    public partial class StorageSession : IDisposable
    {
        public StorageSession(StorageOptions storageOptions)
        {
            StorageOptions = storageOptions;
        }

        public StorageOptions StorageOptions { get; private set; }

        public StorageDevice StorageType { get { return StorageOptions.StorageType; } }

        public bool DirectoryExists(string directory)
        {
            return System.IO.Directory.Exists(directory);
        }

        public bool DirectoryExists(IBackupSetInfo backupSetInfo)
        {
            return DirectoryExists(backupSetInfo.BackupSetDirectory);
        }

        public void Dispose()
        {
        }
    }
}
