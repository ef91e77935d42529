/*
 * Serves files and folders from a directory tree rooted at the FileSystemStorageRoot setting (or
 * the current directory) joined with a storage scope. Each public operation takes a path relative
 * to that root and passes it through MapStorage, which rejects paths that resolve outside the
 * root, before acting through System.IO. Results are wrapped in small file and folder objects that
 * carry the caller's relative path, with separators normalised by Fix. Existence is checked before
 * each change, and a miss or a clash becomes an ArgumentException. The Async variants run the
 * synchronous method and return a completed task. Hidden entries are left out of listings and
 * folder sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Storage
{
    public class FileSystemStorage : IFileStorageProvider
    {
        /// <summary>
        /// Wraps a FileInfo captured when the wrapper is built. FileInfo caches file state on first
        /// access and does not refresh it, so size and times can reflect an earlier state of the
        /// file.
        /// </summary>
        private class FileSystemStorageFile : IStorageFile
        {
            public FileSystemStorageFile(string path, FileInfo fileInfo)
            {
                _path = path;
                _fileInfo = fileInfo;
            }

            public string GetPath()
            {
                return _path;
            }

            public string GetName()
            {
                return _fileInfo.Name;
            }

            public long GetSize()
            {
                return _fileInfo.Length;
            }

            public DateTime GetLastUpdated()
            {
                return _fileInfo.LastWriteTime;
            }

            public DateTime GetCreated()
            {
                return _fileInfo.CreationTime;
            }

            public DateTime GetLastUpdatedUtc()
            {
                return _fileInfo.LastWriteTimeUtc;
            }

            public DateTime GetCreatedUtc()
            {
                return _fileInfo.CreationTimeUtc;
            }

            public string GetFileType()
            {
                return _fileInfo.Extension;
            }

            /// <summary>
            /// Each call opens a new stream that the caller must dispose. It fails if the file has
            /// been removed since the wrapper was made.
            /// </summary>
            public Stream OpenRead()
            {
                return new FileStream(_fileInfo.FullName, FileMode.Open, FileAccess.Read);
            }

            public Task<Stream> OpenReadAsync(CancellationToken cancellationToken)
            {
                return Task.FromResult(OpenRead());
            }

            /// <summary>
            /// Opens the existing file without truncating it, so writing shorter content leaves the
            /// old tail bytes in place. CreateFile below creates the file or truncates it to zero
            /// instead.
            /// </summary>
            public Stream OpenWrite()
            {
                return new FileStream(_fileInfo.FullName, FileMode.Open, FileAccess.ReadWrite);
            }

            public Stream CreateFile()
            {
                return new FileStream(_fileInfo.FullName, FileMode.Create, FileAccess.ReadWrite);
            }

            private readonly string _path;
            private readonly FileInfo _fileInfo;
        }

        private class FileSystemStorageFolder : IStorageFolder
        {
            public FileSystemStorageFolder(string path, DirectoryInfo directoryInfo)
            {
                _path = path;
                _directoryInfo = directoryInfo;
            }


            public string GetPath()
            {
                return _path;
            }

            public string GetName()
            {
                return _directoryInfo.Name;
            }

            public DateTime GetLastUpdated()
            {
                return _directoryInfo.LastWriteTime;
            }

            /// <summary>
            /// Computed on every call by walking the whole subtree.
            /// </summary>
            public long GetSize()
            {
                return GetDirectorySize(_directoryInfo);
            }

            /// <summary>
            /// The parent's path comes from Path.GetDirectoryName of the relative path, so for a
            /// top-level folder "docs" it is "" (the storage root), while the directory object is
            /// the real parent. Throws when the directory is a filesystem root.
            /// </summary>
            public IStorageFolder GetParent()
            {
                if (_directoryInfo.Parent != null)
                {
                    return new FileSystemStorageFolder(Path.GetDirectoryName(_path), _directoryInfo.Parent);
                }

                throw new ArgumentException($"Directory {_directoryInfo.Name} does not have a parent directory");
            }

            /// <summary>
            /// Recursively sums the lengths of non-hidden files. A hidden subfolder is skipped with
            /// everything inside it, so a visible file under a hidden folder is not counted.
            /// </summary>
            private static long GetDirectorySize(DirectoryInfo directoryInfo)
            {
                long size = 0;

                foreach (FileInfo fi in directoryInfo.EnumerateFiles())
                {
                    if (!IsHidden(fi))
                    {
                        size += fi.Length;
                    }
                }

                foreach (var subDi in directoryInfo.EnumerateDirectories())
                {
                    if (!IsHidden(subDi))
                    {
                        size += GetDirectorySize(subDi);
                    }
                }

                return size;
            }

            private readonly string _path;
            private readonly DirectoryInfo _directoryInfo;
        }

        /// <summary>
        /// The root joined with the scope, fixed at construction; all mapping is relative to it.
        /// </summary>
        private readonly string _storagePath;
        private IConfigurationManager _config;
        private ITraceEventProvider _logger;

        /// <summary>
        /// Takes the configuration and a logger named FileStorageComponent from the factory.
        /// </summary>
        public FileSystemStorage(string storageScope, ICoreServiceFactory factory) : this(storageScope, factory.GetConfigurationManager(), factory.GetTraceEventProvider("FileStorageComponent"))
        { 
        }

        /// <summary>
        /// The scope folder is not created here. It comes into being only when a later call creates
        /// something under it, such as ListFolders or CreateFile.
        /// </summary>
        public FileSystemStorage(string storageScope, IConfigurationManager config, ITraceEventProvider logger)
        {
            _config = config;
            _logger = logger;

            string storageRoot = _config.GetSetting("FileSystemStorageRoot");
            if (string.IsNullOrEmpty(storageRoot))
            {
                storageRoot = Directory.GetCurrentDirectory();
                _logger.TraceWarning("FileSystemStorageRoot not specified! Defaulted to: '" + storageRoot + "'");
            }
            _storagePath = Path.Combine(storageRoot, storageScope);
        }

        /// <summary>
        /// Joins the path to the root, then compares fully resolved forms so that ".." segments or
        /// absolute paths cannot escape. For example, root C:\data\s and path "..\x" resolve to
        /// C:\data\x, which fails both tests and throws. A separator is added before the StartsWith
        /// test so that C:\data\s2 does not pass as being inside C:\data\s. The comparison ignores
        /// case only where '\' is the separator. A null or empty path means the root itself. The combined path is returned, not the
        /// resolved one.
        /// </summary>
        private string MapStorage(string path)
        {
            if (string.IsNullOrEmpty(path))
                return _storagePath;

            var mapped = Path.Combine(_storagePath, path);
            var root = Path.GetFullPath(_storagePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var full = Path.GetFullPath(mapped);
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (!string.Equals(full, root, comparison) &&
                !full.StartsWith(root + Path.DirectorySeparatorChar, comparison))
            {
                throw new ArgumentException($"Path {path} is outside of the storage root");
            }

            return mapped;
        }

        /// <summary>
        /// Converts '/' to the platform separator so that wrapper paths use one style. It leaves
        /// the path as is where '/' is already the separator, and turns null or empty into "".
        /// </summary>
        private static string Fix(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";

            return Path.DirectorySeparatorChar == '/' ? path : path.Replace('/', Path.DirectorySeparatorChar);
        }

        public bool FileExists(string path)
        {
            return File.Exists(MapStorage(path));
        }

        public Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult(FileExists(path));
        }

        /// <summary>
        /// The wrapper gets the caller's relative path, not the full disk path.
        /// </summary>
        public IStorageFile GetFile(string path)
        {
            var fi = new FileInfo(MapStorage(path));
            if (!fi.Exists)
            {
                throw new ArgumentException($"File {path ?? "<NULL>"} does not exist");
            }

            return new FileSystemStorageFile(Fix(path), fi);
        }

        public Task<IStorageFile> GetFileAsync(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult(GetFile(path));
        }

        public IStorageFolder GetFolder(string path)
        {
            var di = new DirectoryInfo(MapStorage(path));
            if (!di.Exists)
            {
                throw new ArgumentException($"Folder {path ?? "<NULL>"} does not exist");
            }

            return new FileSystemStorageFolder(Fix(path), di);
        }

        public Task<IStorageFolder> GetFolderAsync(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult(GetFolder(path));
        }

        /// <summary>
        /// Throws when the folder is missing, unlike ListFolders. Each entry's path is the relative
        /// folder plus the name; for example, "docs/a" and "b.txt" give docs\a\b.txt on Windows.
        /// ToList builds the list here, so I/O errors surface in this call.
        /// </summary>
        public IEnumerable<IStorageFile> ListFiles(string path = "")
        {
            var di = new DirectoryInfo(MapStorage(path));
            if (!di.Exists)
            {
                throw new ArgumentException($"Directory {path ?? "<NULL>"} does not exist");
            }

            return di.GetFiles()
                .Where(fi => !IsHidden(fi))
                .Select(fi => new FileSystemStorageFile(Path.Combine(Fix(path), fi.Name), fi))
                .ToList();
        }

        public Task<IEnumerable<IStorageFile>> ListFilesAsync(CancellationToken cancellationToken, string path = "")
        {
            return Task.FromResult(ListFiles(path));
        }

        public bool FolderExists(string path)
        {
            var di = new DirectoryInfo(MapStorage(path));

            return di.Exists;
        }

        public Task<bool> FolderExistsAsync(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult(FolderExists(path));
        }

        /// <summary>
        /// A missing folder is created rather than reported; any creation failure becomes an
        /// ArgumentException that includes the inner exception text.
        /// </summary>
        public IEnumerable<IStorageFolder> ListFolders(string path = "")
        {
            var di = new DirectoryInfo(MapStorage(path));
            if (!di.Exists)
            {
                try
                {
                    di.Create();
                }
                catch (Exception e)
                {
                    throw new ArgumentException($"The folder could not be created at path: {path ?? "<NULL>"}. {e}");
                }
            }

            return di.GetDirectories()
                .Where(subfolder => !IsHidden(subfolder))
                .Select(subfolder => new FileSystemStorageFolder(Path.Combine(Fix(path), subfolder.Name), subfolder))
                .ToList();
        }

        public Task<IEnumerable<IStorageFolder>> ListFoldersAsync(CancellationToken cancellationToken, string path = "")
        {
            return Task.FromResult(ListFolders(path));
        }

        /// <summary>
        /// Returns false when the folder already exists or on any exception, including a path
        /// outside the root. It returns true only when this call created the folder.
        /// </summary>
        public bool TryCreateFolder(string path)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(MapStorage(path));
                if (di.Exists)
                {
                    return false;
                }
                CreateFolder(path);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public Task<bool> TryCreateFolderAsync(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult(TryCreateFolder(path));
        }
        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders.
        /// </summary>
        public void CreateFolder(string path)
        {
            DirectoryInfo di = new DirectoryInfo(MapStorage(path));
            if (di.Exists)
            {
                throw new ArgumentException($"Directory {path ?? "<NULL>"} already exists");
            }

            Directory.CreateDirectory(di.FullName);
        }

        public Task CreateFolderAsync(string path, CancellationToken cancellationToken)
        {
            CreateFolder(path);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Deletes recursively, including all files and subfolders.
        /// </summary>
        public void DeleteFolder(string path)
        {
            var di = new DirectoryInfo(MapStorage(path));
            if (!di.Exists)
            {
                throw new ArgumentException($"Directory {path ?? "<NULL>"} does not exist");
            }

            di.Delete(true);
        }

        public Task DeleteFolderAsync(string path, CancellationToken cancellationToken)
        {
            DeleteFolder(path);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Both paths are mapped and checked against the root, and the destination must not exist
        /// yet.
        /// </summary>
        public void RenameFolder(string oldPath, string newPath)
        {
            var oldFolder = new DirectoryInfo(MapStorage(oldPath));
            if (!oldFolder.Exists)
            {
                throw new ArgumentException($"Directory {oldPath ?? "<NULL>"} does not exist");
            }

            var newFolder = new DirectoryInfo(MapStorage(newPath));
            if (newFolder.Exists)
            {
                throw new ArgumentException($"Directory {newPath ?? "<NULL>"} already exists");
            }

            Directory.Move(oldFolder.FullName, newFolder.FullName);
        }

        public Task RenameFolderAsync(string oldPath, string newPath, CancellationToken cancellationToken)
        {
            RenameFolder(oldPath, newPath);
            return Task.FromResult(true);
        }


        public void DeleteFile(string path)
        {
            var fi = new FileInfo(MapStorage(path));
            if (!fi.Exists)
            {
                throw new ArgumentException($"File {path ?? "<NULL>"} does not exist");
            }

            fi.Delete();
        }

        public Task DeleteFileAsync(string path, CancellationToken cancellationToken)
        {
            DeleteFile(path);
            return Task.FromResult(true);
        }



        /// <summary>
        /// Both paths are mapped and checked against the root. The target must not exist, so this
        /// never overwrites.
        /// </summary>
        public void RenameFile(string oldPath, string newPath)
        {
            var oldFile = new FileInfo(MapStorage(oldPath));
            if (!oldFile.Exists)
            {
                throw new ArgumentException($"File {oldPath ?? "<NULL>"} does not exist");
            }

            var newFile = new FileInfo(MapStorage(newPath));
            if (newFile.Exists)
            {
                throw new ArgumentException($"File {newPath ?? "<NULL>"} already exists");
            }

            File.Move(oldFile.FullName, newFile.FullName);
        }

        public Task RenameFileAsync(string oldPath, string newPath, CancellationToken cancellationToken)
        {
            RenameFile(oldPath, newPath);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Refuses an existing file, creates any missing parent folders, then writes a zero-length
        /// file, which SaveStream then fills.
        /// </summary>
        public IStorageFile CreateFile(string path)
        {
            var fi = new FileInfo(MapStorage(path));
            if (fi.Exists)
            {
                throw new ArgumentException($"File {fi.Name} already exists");
            }

            var directoryName = Path.GetDirectoryName(fi.FullName);
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            File.WriteAllBytes(fi.FullName, new byte[]{});

            return new FileSystemStorageFile(Fix(path), fi);
        }

        public Task<IStorageFile> CreateFileAsync(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult(CreateFile(path));
        }

        /// <summary>
        /// Any failure from creating or copying, including an existing target, gives false instead
        /// of an exception.
        /// </summary>
        public bool TrySaveStream(string path, Stream inputStream)
        {
            try
            {
                SaveStream(path, inputStream);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public Task<bool> TrySaveStreamAsync(string path, Stream inputStream, CancellationToken cancellationToken)
        {
            return Task.FromResult(TrySaveStream(path, inputStream));
        }

        /// <summary>
        /// Creating the file first means an existing target throws. The input is read from its
        /// current position and is not closed here. It is copied in 8 KB chunks until Read returns
        /// 0; for example, a 20 KB input is copied as 8, 8 and 4 KB, each chunk flushed.
        /// </summary>
        public void SaveStream(string path, Stream inputStream)
        {
            using (var outputStream = CreateFile(path).OpenWrite())
            {
                var buffer = new byte[8*1024];
            
                while (true)
                {
                    int size = inputStream.Read(buffer, 0, buffer.Length);
                    if (size <= 0)
                        break;
                    outputStream.Write(buffer, 0, size);
                    outputStream.Flush();
                }
            }
        }

        public Task SaveStreamAsync(string path, Stream inputStream, CancellationToken cancellationToken)
        {
            SaveStream(path, inputStream);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Plain Path.Combine, with no mapping or check against the storage root.
        /// </summary>
        public string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        /// <summary>
        /// Tests only the Hidden attribute bit; system or other attributes do not hide an entry.
        /// </summary>
        private static bool IsHidden(FileSystemInfo entry)
        {
            return (entry.Attributes & FileAttributes.Hidden) != 0;
        }
    }
}
