// More of Melretro.IO's StorageSession (declared nowhere in the first commit): what the backup service calls.
// Sessions here open a file system; other storage kinds are refused.
using System;
using System.IO;
using Melretro.Dorvetro.Shared;

namespace Melretro.IO
{
    public partial class StorageSession
    {
        public static StorageSession InitializeStorageSession(StorageOptions storageOptions)
        {
            return InitializeStorageSession(storageOptions, false);
        }

        public static StorageSession InitializeStorageSession(StorageOptions storageOptions, bool persistentSession)
        {
            if (storageOptions == null)
                throw new ArgumentNullException("storageOptions");
            if (storageOptions.StorageType != StorageDevice.Disk && storageOptions.StorageType != StorageDevice.RemoteFileSystem && storageOptions.StorageType != StorageDevice.SharedFolder)
                throw new NotSupportedException(string.Format("Storage {0} cannot be opened here; only file-system storage can.", storageOptions.StorageType));
            return new StorageSession(storageOptions);
        }

        public void CreateDirectory(string directory)
        {
            Directory.CreateDirectory(directory);
        }

        public void DeleteDirectory(string directory, bool recursive)
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive);
        }

        public void Close()
        {
            Dispose();
        }
    }
}
