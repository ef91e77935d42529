using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.FileStorage.Azure.Common.Enums;
using Brabefen.Cloud.FileStorage.Azure.Enums;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;

namespace Brabefen.Cloud.FileStorage.Azure
{
    /// <summary>The blob REST API (x-ms-version 2016-05-31) on the context's container, signed with the account's SAS.</summary>
    internal class AzureBlobService : IAzureBlobService
    {
        private readonly StorageContext _context;
        private readonly RequestBuilder _builder;
        private readonly ITraceEventProvider _logger;
        private readonly IRetryPolicy _retryPolicy;
        private readonly IRequestHandler _handler = new RequestHandler();

        public AzureBlobService(StorageContext context, IAzureStorageTokenProvider tokenProvider, ITraceEventProvider logger, IRetryFactory retryFactory)
        {
            Guard.ArgumentNotNull(context, nameof(context));
            Guard.ArgumentNotNull(tokenProvider, nameof(tokenProvider));
            _context = context;
            _builder = new RequestBuilder(context, tokenProvider);
            _logger = logger;
            _retryPolicy = retryFactory?.GetRetryPolicy("AzureBlobService", 3, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3)) ?? new NoRetryPolicy();
        }

        public async Task CreateContainerAsync(CancellationToken cancellationToken)
        {
            var response = await SendAsync<string>(HttpMethod.Put, "?restype=container", cancellationToken, new MemoryStream()).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.Conflict)
                response.ThrowOnError();
        }

        public async Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
        {
            return await GetFileAsync(path, cancellationToken).ConfigureAwait(false) != null;
        }

        public async Task<IStorageFile> GetFileAsync(string path, CancellationToken cancellationToken)
        {
            var name = ToBlobName(path);
            var headers = await HeadAsync(name, cancellationToken).ConfigureAwait(false);
            if (headers == null)
                return null;
            return new AzureStorageFile(this, new BlobEntry
            {
                Name = name, Type = EntryType.File, Uri = BlobUri(name), Size = headers.Item1, LastModifiedUtc = headers.Item2, ContentType = headers.Item3,
            });
        }

        public async Task<IStorageFile> CreateFileAsync(string path, CancellationToken cancellationToken)
        {
            await UploadFileStreamAsync(path, new MemoryStream(), cancellationToken).ConfigureAwait(false);
            return await GetFileAsync(path, cancellationToken).ConfigureAwait(false);
        }

        public async Task<bool> UploadFileStreamAsync(string path, Stream inputStream, CancellationToken cancellationToken)
        {
            var content = new MemoryStream();
            await inputStream.CopyToAsync(content).ConfigureAwait(false);
            content.Position = 0;
            var response = await SendAsync<string>(HttpMethod.Put, ToBlobName(path), cancellationToken, content,
                new SortedList<string, string> { { "x-ms-blob-type", BlobType.BlockBlob.ToString() } }).ConfigureAwait(false);
            response.ThrowOnError();
            return true;
        }

        public async Task RenameFileAsync(string oldPath, string newPath, Stream content, CancellationToken cancellationToken)
        {
            var source = ToBlobName(oldPath);
            var response = await SendAsync<string>(HttpMethod.Put, ToBlobName(newPath), cancellationToken, content,
                new SortedList<string, string> { { "x-ms-copy-source", source } }).ConfigureAwait(false);
            response.ThrowOnError();
            await DeleteBlobAsync(source, cancellationToken).ConfigureAwait(false);
        }

        public async Task RenameFolderAsync(string oldPath, string newPath, CancellationToken cancellationToken)
        {
            var oldPrefix = Prefix(oldPath);
            var newPrefix = Prefix(newPath);
            foreach (var blob in await ListAsync(oldPrefix, null, cancellationToken).ConfigureAwait(false))
                await RenameFileAsync(blob.Name, newPrefix + blob.Name.Substring(oldPrefix.Length), new MemoryStream(), cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteFolderAndFilesAsync(string path, CancellationToken cancellationToken, bool isFile)
        {
            if (isFile)
            {
                await DeleteBlobAsync(ToBlobName(path), cancellationToken).ConfigureAwait(false);
                return;
            }
            foreach (var blob in await ListAsync(ToBlobName(path) + "/", null, cancellationToken).ConfigureAwait(false))
                await DeleteBlobAsync(blob.Name, cancellationToken).ConfigureAwait(false);
        }

        public Task<IEnumerable<BlobEntry>> FilesListAsync(string path, CancellationToken cancellationToken)
        {
            return ListAsync(Prefix(path), "/", cancellationToken);
        }

        public async Task<IEnumerable<BlobEntry>> FolderExistsAsync(string path, CancellationToken cancellationToken)
        {
            return (await ListAsync(Prefix(path), null, cancellationToken).ConfigureAwait(false)).Take(1).ToList();
        }

        public async Task<IStorageFolder> GetFolderAsync(string path, CancellationToken cancellationToken)
        {
            var exists = (await FolderExistsAsync(path, cancellationToken).ConfigureAwait(false)).Any();
            return exists ? new AzureStorageFolder(this, ToBlobName(path)) : null;
        }

        public async Task<IEnumerable<IStorageFolder>> FolderListAsync(string path, CancellationToken cancellationToken)
        {
            return (await ListAsync(Prefix(path), "/", cancellationToken).ConfigureAwait(false))
                .Where(e => e.Type == EntryType.Folder).Select(e => (IStorageFolder)new AzureStorageFolder(this, e.Name)).ToList();
        }

        public async Task<IStorageFolder> CreateFolderAsync(string path, Stream content, CancellationToken cancellationToken)
        {
            var marker = ToBlobName(path);
            if (!await UploadFileStreamAsync(marker, content, cancellationToken).ConfigureAwait(false))
                return null;
            return new AzureStorageFolder(this, marker.Contains("/") ? marker.Substring(0, marker.LastIndexOf('/')) : marker);
        }

        public async Task WriteBlockAsync(string path, string blockId, CancellationToken cancellationToken, Stream stream = null)
        {
            var response = await SendAsync<string>(HttpMethod.Put, ToBlobName(path) + "?comp=block&blockid=" + Uri.EscapeDataString(blockId),
                cancellationToken, stream ?? new MemoryStream()).ConfigureAwait(false);
            response.ThrowOnError();
        }

        public async Task CommitAllBlocks(string path, IList<string> blockList, CancellationToken cancellationToken, long length, string md5Hash = null)
        {
            var body = new XElement("BlockList", blockList.Select(id => new XElement(BlockListType.Latest.ToString(), id)));
            var headers = new SortedList<string, string>();
            if (md5Hash != null)
                headers.Add("x-ms-blob-content-md5", md5Hash);
            var response = await SendAsync<string>(HttpMethod.Put, ToBlobName(path) + "?comp=blocklist", cancellationToken,
                new MemoryStream(Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting))), headers).ConfigureAwait(false);
            response.ThrowOnError();
            _logger?.TraceInfo("Committed {0} block(s), {1} byte(s) to {2}", blockList.Count, length, path);
        }

        internal async Task<Stream> DownloadAsync(string name, CancellationToken cancellationToken)
        {
            var response = await SendAsync<Stream>(HttpMethod.Get, name, cancellationToken).ConfigureAwait(false);
            response.ThrowOnError();
            return response.ResponseObject;
        }

        /// <summary>The blobs (and, with a delimiter, the folder prefixes) whose names start with the prefix.</summary>
        internal async Task<IEnumerable<BlobEntry>> ListAsync(string prefix, string delimiter, CancellationToken cancellationToken)
        {
            var result = new List<BlobEntry>();
            string marker = null;
            do
            {
                var uri = await _builder.CreateResourceUri("?restype=container", cancellationToken).ConfigureAwait(false);
                var query = "&comp=list&prefix=" + Uri.EscapeDataString(prefix ?? "") + (delimiter == null ? "" : "&delimiter=" + Uri.EscapeDataString(delimiter))
                    + (marker == null ? "" : "&marker=" + Uri.EscapeDataString(marker));
                var response = await ExecuteAsync<string>(NewRequest(new Uri(uri + query), HttpMethod.Get), cancellationToken).ConfigureAwait(false);
                response.ThrowOnError();
                var xml = XDocument.Parse(response.ContentString.TrimStart('\uFEFF')).Root;
                foreach (var blob in xml.Element("Blobs")?.Elements() ?? Enumerable.Empty<XElement>())
                {
                    var name = (string)blob.Element("Name");
                    var properties = blob.Element("Properties");
                    result.Add(new BlobEntry
                    {
                        Name = blob.Name.LocalName == "BlobPrefix" ? name.TrimEnd('/') : name,
                        Type = blob.Name.LocalName == "BlobPrefix" ? EntryType.Folder : EntryType.File,
                        Uri = BlobUri(name),
                        Size = (long?)properties?.Element("Content-Length") ?? 0,
                        LastModifiedUtc = properties == null ? DateTime.MinValue : DateTime.Parse((string)properties.Element("Last-Modified"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
                        ContentType = (string)properties?.Element("Content-Type"),
                    });
                }
                marker = (string)xml.Element("NextMarker");
            }
            while (!string.IsNullOrEmpty(marker));
            return result;
        }

        private async Task<Tuple<long, DateTime, string>> HeadAsync(string name, CancellationToken cancellationToken)
        {
            var request = await _builder.CreateRestRequest(HttpMethod.Head, name, cancellationToken).ConfigureAwait(false);
            using (var client = new HttpClient())
            using (var message = new HttpRequestMessage(HttpMethod.Head, request.Uri))
            {
                foreach (var header in request.Headers)
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                using (var response = await client.SendAsync(message, cancellationToken).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        return null;
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: HEAD {name}");
                    return Tuple.Create(response.Content.Headers.ContentLength ?? 0,
                        response.Content.Headers.LastModified?.UtcDateTime ?? DateTime.MinValue,
                        response.Content.Headers.ContentType?.MediaType);
                }
            }
        }

        private async Task DeleteBlobAsync(string name, CancellationToken cancellationToken)
        {
            var response = await SendAsync<string>(HttpMethod.Delete, name, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.NotFound)
                response.ThrowOnError();
        }

        private async Task<IResponse<T>> SendAsync<T>(HttpMethod method, string resource, CancellationToken cancellationToken,
            Stream content = null, SortedList<string, string> headers = null) where T : class
        {
            var request = await _builder.CreateRestRequest(method, resource, cancellationToken, content, headers).ConfigureAwait(false);
            return await ExecuteAsync<T>(request, cancellationToken).ConfigureAwait(false);
        }

        private Task<IResponse<T>> ExecuteAsync<T>(IRequest request, CancellationToken cancellationToken) where T : class
        {
            return _handler.ExecuteAsync<T>(request, _retryPolicy, cancellationToken);
        }

        private static IRequest NewRequest(Uri uri, HttpMethod method)
        {
            return new Request(uri).Header("x-ms-date", DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture)).Header("x-ms-version", "2016-05-31").Method(method);
        }

        private Uri BlobUri(string name)
        {
            return new Uri(_context.PrimaryBlobEndpoint.TrimEnd('/') + "/" + _context.BlobContainer + "/" + name);
        }

        private string Prefix(string path)
        {
            var name = ToBlobName(path);
            return name.Length == 0 ? "" : name + "/";
        }

        /// <summary>A path as a blob name: '/'-separated, without the container (or endpoint path and container) in front.</summary>
        private string ToBlobName(string path)
        {
            var name = (path ?? "").Replace('\\', '/').Trim('/');
            var containerPath = (new Uri(_context.PrimaryBlobEndpoint).AbsolutePath.Trim('/') + "/" + _context.BlobContainer).Trim('/') + "/";
            if (name.StartsWith(containerPath, StringComparison.Ordinal))
                return name.Substring(containerPath.Length);
            if (name.StartsWith(_context.BlobContainer + "/", StringComparison.Ordinal))
                return name.Substring(_context.BlobContainer.Length + 1);
            return name;
        }
    }
}
