using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.FileStorage.Azure.Common.Enums;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;
using System.IO;
using Brabefen.Cloud.FileStorage.Azure.Enums;

namespace Brabefen.Cloud.FileStorage.Azure
{
    /// <summary>Implements the IFileStorageProvider interface.</summary>
    public class AzureFileStorageProvider : IFileStorageProvider
    {
        #region Properties

        private readonly IAzureBlobService _azureBlobService;
        private readonly string _storageAccount;
        private readonly string _blobContainer;
        #endregion Properties

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="AzureFileStorageProvider"/> class.</summary>
        /// <param name="storageAccount">Name of the storage account.</param>
        /// <param name="tenantName">Name of the tenant.</param>
        public AzureFileStorageProvider(string storageAccount, string tenantName, IAzureStorageTokenProvider storeTokenProvider, IRetryFactory retryFactory = null, string blobContainer = "filesystemstorage")
        {
            _storageAccount = storageAccount;
            _blobContainer = blobContainer;

            var context = new StorageContext(storageAccount, tenantName, blobContainer);
            _azureBlobService = new AzureBlobService(context, storeTokenProvider, null, retryFactory);
        }

        #endregion Constructor

        #region Methods

        #region Files

        /// <summary>Determines whether the file exists.</summary>
        /// <param name="path">The full path to the file.</param>
        /// <returns></returns>
        [Obsolete("FileExists is deprecated, please use FileExistsAsync instead.")]
        public bool FileExists(string path)
        {
            return FileExistsAsync(path, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>Determines whether the file exists.</summary><param name="path">The full path to the file.</param><param name="cancellationToken">The optional token for cancelling the request.</param>
        /// <returns>
        ///   <c>true</c> if [is file exists] [the specified value]; otherwise, <c>false</c>.</returns>
        public async Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(path, "path");

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            return await this._azureBlobService.FileExistsAsync(path, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Gets a Storagefile from the storage server.</summary>
        /// <param name="path">The Azure URI to convert to a StorageFile object.</param>
        /// <returns>The Storage File object represented by the fully qualified path.</returns>
        [Obsolete("GetFile is deprecated, please use GetFileAsync instead.")]
        public IStorageFile GetFile(string path)
        {
            return GetFileAsync(path, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>Gets the file asynchronous.</summary><param name="path">The full path to the file.</param><param name="cancellationToken">The optional token for cancelling the request.</param>
        /// <returns>The Storage File object represented by the fully qualified path.</returns>
        public async Task<IStorageFile> GetFileAsync(string path, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(path, "path");

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            return await this._azureBlobService.GetFileAsync(path, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a list of StorageFile in which the path begins with the filter name
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// An IEnumerable object with all the files at that path.
        /// </returns>
        [Obsolete("ListFiles is deprecated, please use ListFilesAsync instead.")]
        public IEnumerable<IStorageFile> ListFiles(string path = "")
        {
            return ListFilesAsync(CancellationToken.None, path).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>Lists the files asynchronous.</summary><param name="path">The full path to the file.</param><param name="cancellationToken">The optional token for cancelling the request.</param>
        /// <returns>
        /// An IEnumerable object with all the files at that path.</returns>
        public async Task<IEnumerable<IStorageFile>> ListFilesAsync(CancellationToken cancellationToken, string path = "")
        {
            Guard.ArgumentNotNull(path, nameof(path));

            var storageFileList = new List<IStorageFile>();

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            var blobs = await _azureBlobService.FilesListAsync(path, cancellationToken).ConfigureAwait(false);

            foreach (var blobItem in blobs)
            {
                // skip if blobItem is not a file
                if (blobItem.Type == EntryType.File)
                {
                    var storageFile = await this.GetFileAsync(blobItem.Uri.AbsolutePath.Trim(new[] { '/' }), cancellationToken).ConfigureAwait(false);

                    if (storageFile != null)
                    {
                        storageFileList.Add(storageFile);
                    }
                }
            }

            return storageFileList;
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="path">The path.</param>
        [Obsolete("DeleteFile is deprecated, please use DeleteFileAsync instead.")]
        public void DeleteFile(string path)
        {
            DeleteFileAsync(path, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="path">The path.</param>
        public async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(path, nameof(path));

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            await _azureBlobService.DeleteFolderAndFilesAsync(path, cancellationToken, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Renames the file.
        /// </summary>
        /// <param name="oldPath">The old path.</param>
        /// <param name="newPath">The new path.</param>
        [Obsolete("RenameFolder is deprecated, please use RenameFolderAsync instead.")]
        public void RenameFolder(string oldPath, string newPath)
        {
            RenameFolderAsync(oldPath, newPath, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public async Task RenameFolderAsync(string oldPath, string newPath, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(oldPath, nameof(oldPath));
            Guard.ArgumentNotNullOrEmptyString(newPath, nameof(newPath));

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            await this._azureBlobService.RenameFolderAsync(oldPath, newPath, cancellationToken).ConfigureAwait(false);
        }

        [Obsolete("RenameFile is deprecated, please use RenameFileAsync instead.")]
        public void RenameFile(string oldPath, string newPath)
        {
            RenameFileAsync(oldPath, newPath, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Renames the file.
        /// </summary>
        /// <param name="oldPath">The old path.</param>
        /// <param name="newPath">The new path.</param>
        public async Task RenameFileAsync(string oldPath, string newPath, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(oldPath, nameof(oldPath));
            Guard.ArgumentNotNullOrEmptyString(newPath, nameof(newPath));

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            using (Stream streamContent = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(string.Empty)))
            {
                await this._azureBlobService.RenameFileAsync(oldPath, newPath, streamContent, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Creates the file and returns its content as a string
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        [Obsolete("CreateFile is deprecated, please use CreateFileAsync instead.")]
        public IStorageFile CreateFile(string path)
        {
            return CreateFileAsync(path, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Creates the file and returns its content as a string
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public async Task<IStorageFile> CreateFileAsync(string path, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(path, nameof(path));

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            return await _azureBlobService.CreateFileAsync(path, cancellationToken).ConfigureAwait(false);

        }

        #endregion

        #region Folders

        /// <summary>
        /// Returns true if folder exists
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [Obsolete("FolderExists is deprecated, please use FolderExistsAsync instead.")]
        public bool FolderExists(string path)
        {
            return FolderExistsAsync(path, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>Determines if the folder exists</summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public async Task<bool> FolderExistsAsync(string path, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(path, "path");

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            var result = await _azureBlobService.FolderExistsAsync(path, cancellationToken).ConfigureAwait(false);

            return result?.Any() == true;
        }


        /// <summary>
        /// Gets the specified path as a StorageFolder object.
        /// </summary>
        /// <param name="path">The path to the remote file.</param>
        /// <returns></returns>
        [Obsolete("GetFolder is deprecated, please use GetFolderAsync instead.")]
        public IStorageFolder GetFolder(string path)
        {
            return GetFolderAsync(path, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets the specified path as a StorageFolder object.
        /// </summary>
        /// <param name="path">The path to the remote file.</param>
        /// <returns></returns>
        public async Task<IStorageFolder> GetFolderAsync(string path, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(path, "path");

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            return await this._azureBlobService.GetFolderAsync(path, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a list of StorageFolder in which the path begins with the filter name
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [Obsolete("ListFolders is deprecated, please use ListFoldersAsync instead.")]
        public IEnumerable<IStorageFolder> ListFolders(string path = "")
        {
            return ListFoldersAsync(CancellationToken.None, path).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns a list of StorageFolder in which the path begins with the filter name
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public async Task<IEnumerable<IStorageFolder>> ListFoldersAsync(CancellationToken cancellationToken, string path = "")
        {
            Guard.ArgumentNotNull(path, nameof(path));

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            return await _azureBlobService.FolderListAsync(path, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// If path doesnt exist it creates folder, otherwise returns false
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [Obsolete("TryCreateFolder is deprecated, please use TryCreateFolderAsync instead.")]
        public bool TryCreateFolder(string path)
        {
            return TryCreateFolderAsync(path, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// If path doesnt exist it creates folder, otherwise returns false
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public async Task<bool> TryCreateFolderAsync(string path, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(path, nameof(path));

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            //We don't re-create default container which is created by provision service
            if (!_blobContainer.Equals(path))
            {
                path = CreateFolderPath(path);

                using (Stream streamContent = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(" ")))
                {
                    return (await _azureBlobService.CreateFolderAsync(path, streamContent, cancellationToken).ConfigureAwait(false)) != null;
                }
            }

            return true;
        }

        /// <summary>Creates the folder.</summary>
        /// <param name="path">The path.</param>
        [Obsolete("CreateFolder is deprecated, please use CreateFolderAsync instead.")]
        public void CreateFolder(string path)
        {
            Guard.ArgumentNotNullOrEmptyString(path, nameof(path));

            if (!TryCreateFolderAsync(path, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                throw new ArgumentException(String.Format("Directory {0} already exists", path ?? "<NULL>"));
            }
        }

        /// <summary>Creates the folder.</summary>
        /// <param name="path">The path.</param>
        public async Task CreateFolderAsync(string path, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(path, nameof(path));

            if (!await TryCreateFolderAsync(path, cancellationToken).ConfigureAwait(false))
            {
                throw new ArgumentException(String.Format("Directory {0} already exists", path ?? "<NULL>"));
            }
        }

        /// <summary>Deletes the folder.</summary>
        /// <param name="path">The path.</param>
        [Obsolete("DeleteFolder is deprecated, please use DeleteFolderAsync instead.")]
        public void DeleteFolder(string path)
        {
            DeleteFolderAsync(path, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>Deletes the folder.</summary>
        /// <param name="path">The path.</param>
        public async Task DeleteFolderAsync(string path, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(path, nameof(path));

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            await this._azureBlobService.DeleteFolderAndFilesAsync(path, cancellationToken, false).ConfigureAwait(false);
        }

        #endregion

        #region Stream

        /// <summary>Trys the save stream.</summary>
        /// <param name="path">The path.</param>
        /// <param name="inputStream">The input stream.</param>
        /// <returns></returns>
        [Obsolete("TrySaveStream is deprecated, please use TrySaveStreamAsync instead.")]
        public bool TrySaveStream(string path, Stream inputStream)
        {
            return TrySaveStreamAsync(path, inputStream, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>Trys the save stream.</summary>
        /// <param name="path">The path.</param>
        /// <param name="inputStream">The input stream.</param>
        /// <returns></returns>
        public async Task<bool> TrySaveStreamAsync(string path, Stream inputStream, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(path, nameof(path));
            Guard.ArgumentNotNull(inputStream, "Stream");

            await this.EnsureContainerAsync(cancellationToken).ConfigureAwait(false);

            return await _azureBlobService.UploadFileStreamAsync(path, inputStream, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Saves the stream.</summary>
        /// <param name="path">The path.</param>
        /// <param name="inputStream">The input stream.</param>
        [Obsolete("SaveStream is deprecated, please use SaveStreamAsync instead.")]
        public void SaveStream(string path, Stream inputStream)
        {
            TrySaveStreamAsync(path, inputStream, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>Saves the stream.</summary>
        /// <param name="path">The path.</param>
        /// <param name="inputStream">The input stream.</param>
        public async Task SaveStreamAsync(string path, Stream inputStream, CancellationToken cancellationToken)
        {
            await this.TrySaveStreamAsync(path, inputStream, cancellationToken).ConfigureAwait(false);
        }
        #endregion

        /// <summary>
        /// Combines the specified path1.
        /// </summary>
        /// <param name="path1">The path1.</param>
        /// <param name="path2">The path2.</param>
        /// <returns></returns>
        public string Combine(string path1, string path2)
        {
            return Path.Combine(path1.Replace('/', '\\'), path2.Replace('/', '\\'));
        }
        #endregion

        #region Private Methods

        private static ConcurrentDictionary<string, bool> _containerExists = new ConcurrentDictionary<string, bool>();

        private async Task EnsureContainerAsync(CancellationToken cancellationToken)
        {
            string key = $"{this._storageAccount}.{this._blobContainer}";
            if (_containerExists.ContainsKey(key))
            {
                return;
            }

            await this._azureBlobService.CreateContainerAsync(cancellationToken).ConfigureAwait(false);
            _containerExists.TryAdd(key, true);
        }

        /// <summary>Creates the folder path.</summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        private string CreateFolderPath(string path)
        {
            var lastIndex = path.Replace('\\', '/').LastIndexOf('/');

            // make sure its not the root of the container
            if (lastIndex > 0)
            {
                var file = path.Substring(lastIndex);
                return path + file;
            }

            return path = path + "/" + path;

        }

        #endregion
    }
}
