using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.FileStorage.Azure
{
    /// <summary>A blob as a storage file: reads download it, writes upload it in blocks.</summary>
    internal class AzureStorageFile : IStorageFile
    {
        private const int WriteChunkSize = 4 * 1024 * 1024;
        private readonly AzureBlobService _service;
        private readonly BlobEntry _entry;

        public AzureStorageFile(AzureBlobService service, BlobEntry entry)
        {
            _service = service;
            _entry = entry;
        }

        public string GetPath() => _entry.Name;
        public string GetName() => _entry.Name.Substring(_entry.Name.LastIndexOf('/') + 1);
        public long GetSize() => _entry.Size;
        public DateTime GetLastUpdated() => _entry.LastModifiedUtc.ToLocalTime();
        public DateTime GetCreated() => GetLastUpdated();
        public DateTime GetLastUpdatedUtc() => _entry.LastModifiedUtc;
        public DateTime GetCreatedUtc() => _entry.LastModifiedUtc;
        public string GetFileType() => _entry.ContentType;
        public Stream OpenRead() => OpenReadAsync(CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        public Task<Stream> OpenReadAsync(CancellationToken cancellationToken) => _service.DownloadAsync(_entry.Name, cancellationToken);
        public Stream OpenWrite() => new BlobWriteStream(_entry.Uri, _service, WriteChunkSize);
        public Stream CreateFile() => OpenWrite();
    }

    /// <summary>A folder: the blobs under a '/'-ended prefix.</summary>
    internal class AzureStorageFolder : IStorageFolder
    {
        private readonly AzureBlobService _service;
        private readonly string _path;

        public AzureStorageFolder(AzureBlobService service, string path)
        {
            _service = service;
            _path = path.Trim('/');
        }

        public string GetPath() => _path;
        public string GetName() => _path.Substring(_path.LastIndexOf('/') + 1);
        public DateTime GetLastUpdated() => Entries().Select(e => e.LastModifiedUtc).DefaultIfEmpty().Max().ToLocalTime();
        public long GetSize() => Entries().Sum(e => e.Size);
        public IStorageFolder GetParent() => _path.Contains("/") ? new AzureStorageFolder(_service, _path.Substring(0, _path.LastIndexOf('/'))) : null;

        private System.Collections.Generic.IEnumerable<BlobEntry> Entries() =>
            _service.ListAsync(_path + "/", null, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
    }
}
