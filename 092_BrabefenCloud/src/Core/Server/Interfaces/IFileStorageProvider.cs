using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    public interface IStorageFile
    {
        string GetPath();
        string GetName();
        long GetSize();
        DateTime GetLastUpdated();
        DateTime GetCreated();
        DateTime GetLastUpdatedUtc();
        DateTime GetCreatedUtc();
        string GetFileType();
        Stream OpenRead();
        Task<Stream> OpenReadAsync(CancellationToken cancellationToken);
        Stream OpenWrite();
        Stream CreateFile();
    }

    public interface IStorageFolder
    {
        string GetPath();
        string GetName();
        DateTime GetLastUpdated();
        long GetSize();
        IStorageFolder GetParent();
    }

    /// <summary>A store of files and folders under one root.</summary>
    public interface IFileStorageProvider
    {
        bool FileExists(string path);
        Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken);
        IStorageFile GetFile(string path);
        Task<IStorageFile> GetFileAsync(string path, CancellationToken cancellationToken);
        IStorageFolder GetFolder(string path);
        Task<IStorageFolder> GetFolderAsync(string path, CancellationToken cancellationToken);
        IEnumerable<IStorageFile> ListFiles(string path = "");
        Task<IEnumerable<IStorageFile>> ListFilesAsync(CancellationToken cancellationToken, string path = "");
        bool FolderExists(string path);
        Task<bool> FolderExistsAsync(string path, CancellationToken cancellationToken);
        IEnumerable<IStorageFolder> ListFolders(string path = "");
        Task<IEnumerable<IStorageFolder>> ListFoldersAsync(CancellationToken cancellationToken, string path = "");
        bool TryCreateFolder(string path);
        Task<bool> TryCreateFolderAsync(string path, CancellationToken cancellationToken);
        void CreateFolder(string path);
        Task CreateFolderAsync(string path, CancellationToken cancellationToken);
        void DeleteFolder(string path);
        Task DeleteFolderAsync(string path, CancellationToken cancellationToken);
        void RenameFolder(string oldPath, string newPath);
        Task RenameFolderAsync(string oldPath, string newPath, CancellationToken cancellationToken);
        void DeleteFile(string path);
        Task DeleteFileAsync(string path, CancellationToken cancellationToken);
        void RenameFile(string oldPath, string newPath);
        Task RenameFileAsync(string oldPath, string newPath, CancellationToken cancellationToken);
        IStorageFile CreateFile(string path);
        Task<IStorageFile> CreateFileAsync(string path, CancellationToken cancellationToken);
        bool TrySaveStream(string path, Stream inputStream);
        Task<bool> TrySaveStreamAsync(string path, Stream inputStream, CancellationToken cancellationToken);
        void SaveStream(string path, Stream inputStream);
        Task SaveStreamAsync(string path, Stream inputStream, CancellationToken cancellationToken);
        string Combine(string path1, string path2);
    }

    public interface IFileStorageFactory
    {
        IFileStorageProvider GetFileStorageProvider(string tenantName);
    }
}
