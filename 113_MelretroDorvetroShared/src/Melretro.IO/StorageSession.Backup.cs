// More of Melretro.IO's StorageSession: what the backup service calls.
// Sessions here open a file system; other storage kinds are refused.
using System;
using System.Collections.Generic;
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

        public bool FileExists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public void DeleteFile(string path)
        {
            System.IO.File.Delete(path);
        }

        public Stream ConstructReadStream(string path)
        {
            return System.IO.File.OpenRead(path);
        }

        /// <summary>A new file. compressData says that the caller writes compressed data (its callers gzip it themselves):
        /// on local disk the bytes are stored as they come.</summary>
        public Stream ConstructWriteStream(string path, bool compressData)
        {
            return System.IO.File.Create(path);
        }

        /// <summary>
        /// A new file of a backup set, named relative to the set's directory. noBuffering writes through the system
        /// cache; compressData as in <see cref="ConstructWriteStream(string, bool)"/>; bufferSizeKb is the stream's buffer.
        /// </summary>
        public Stream ConstructWriteStream(IBackupSetInfo backupSetInfo, string fileName, bool noBuffering, bool compressData, int bufferSizeKb)
        {
            string path = Path.Combine(backupSetInfo.BackupSetDirectory, fileName);
            return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, Math.Max(1, bufferSizeKb) * 1024,
                                  noBuffering ? FileOptions.WriteThrough : FileOptions.None);
        }

        /// <summary>A file of a backup set, named relative to the set's directory.</summary>
        public Stream ConstructReadStream(IBackupSetInfo backupSetInfo, string fileName)
        {
            return ConstructReadStream(Path.Combine(backupSetInfo.BackupSetDirectory, fileName));
        }

        /// <summary>Names (not paths) of the files directly in the directory.</summary>
        public List<string> GetFilesInDirectory(string directory)
        {
            return Helpers.GetFilesInDirectory(this, directory);
        }

        public List<string> GetSubdirectories(string directory)
        {
            return Helpers.GetSubdirectories(this, directory);
        }
    }
}
