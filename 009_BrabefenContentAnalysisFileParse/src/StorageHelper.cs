/*
 * Wraps a file storage provider with blocking helpers used by the parsers that produce sub-files.
 * It can open a stored file for reading and unpack a zip archive into a storage folder. It can
 * also make sure that a folder exists or that a file starts out empty. Every provider call is
 * asynchronous and is waited on synchronously with CancellationToken.None, so these methods block
 * the calling thread.
 */
using Ionic.Zip;
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    internal class StorageHelper
    {
        private readonly IFileStorageProvider _storageProvider;

        internal StorageHelper(IFileStorageProvider storageProvider)
        {
            _storageProvider = storageProvider;
        }

        internal Stream GetStreamFromStorageLocation(string storageFilePath)
        {
            // Waits first for the file handle and then for its read stream. The caller owns the
            // returned stream and must dispose it.
            return _storageProvider.GetFileAsync(storageFilePath, CancellationToken.None).GetAwaiter().GetResult().OpenReadAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Ensures the target folder exists before extracting. Directory entries are skipped. Each
        /// file entry is written under a new GUID name in that folder, paired with the entry's file
        /// name without its archive path. An entry "docs/a.txt" becomes ("a.txt",
        /// folder/&lt;guid&gt;).
        /// </summary>
        internal List<Tuple<string, string>> ExtractArchiveFile(Stream fileStream, string folderLocation)
        {
            EnsureStorageFolder(folderLocation);
            List<Tuple<string, string>> files = new List<Tuple<string, string>>();
            // using ionic.Zip
            using (ZipFile zipFile = ZipFile.Read(fileStream))
            {
                foreach (ZipEntry zipEntry in zipFile)
                {
                    if (!zipEntry.IsDirectory)
                    {
                        var filename = Path.GetFileName(zipEntry.FileName);
                        string storageFilePath = Path.Combine(folderLocation, Guid.NewGuid().ToString("n"));
                        using (var fileStreamToStore = EnsureStorageFile(storageFilePath).OpenWrite())
                        {
                            zipEntry.Extract(fileStreamToStore);
                        }
                        files.Add(new Tuple<string, string>(filename, storageFilePath));
                    }
                }
            }
            return files;
        }

        internal void EnsureStorageFolder(string folderPath)
        {
            if (!_storageProvider.FolderExistsAsync(folderPath, CancellationToken.None).GetAwaiter().GetResult())
            {
                _storageProvider.CreateFolderAsync(folderPath, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Deletes any file already at the path and then creates it anew. Callers therefore always
        /// write into an empty file.
        /// </summary>
        internal IStorageFile EnsureStorageFile(string filePath)
        {
            if (_storageProvider.FileExistsAsync(filePath, CancellationToken.None).GetAwaiter().GetResult())
            {
                _storageProvider.DeleteFileAsync(filePath, CancellationToken.None).GetAwaiter().GetResult();
            }
            return _storageProvider.CreateFileAsync(filePath, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
