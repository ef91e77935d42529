using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.FileStorage.Azure.Interfaces
{
    /// <summary>The blob REST calls on one container; paths are blob names ('/'-separated) in that container.</summary>
    public interface IAzureBlobService
    {
        Task CreateContainerAsync(CancellationToken cancellationToken);
        Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken);
        Task<IStorageFile> GetFileAsync(string path, CancellationToken cancellationToken);
        Task<IStorageFile> CreateFileAsync(string path, CancellationToken cancellationToken);
        Task<bool> UploadFileStreamAsync(string path, Stream inputStream, CancellationToken cancellationToken);
        Task RenameFileAsync(string oldPath, string newPath, Stream content, CancellationToken cancellationToken);
        Task RenameFolderAsync(string oldPath, string newPath, CancellationToken cancellationToken);
        Task DeleteFolderAndFilesAsync(string path, CancellationToken cancellationToken, bool isFile);
        Task<IEnumerable<BlobEntry>> FilesListAsync(string path, CancellationToken cancellationToken);
        Task<IEnumerable<BlobEntry>> FolderExistsAsync(string path, CancellationToken cancellationToken);
        Task<IStorageFolder> GetFolderAsync(string path, CancellationToken cancellationToken);
        Task<IEnumerable<IStorageFolder>> FolderListAsync(string path, CancellationToken cancellationToken);
        Task<IStorageFolder> CreateFolderAsync(string path, Stream content, CancellationToken cancellationToken);
        Task WriteBlockAsync(string path, string blockId, CancellationToken cancellationToken, Stream stream = null);
        Task CommitAllBlocks(string path, IList<string> blockList, CancellationToken cancellationToken, long length, string md5Hash = null);
    }
}
