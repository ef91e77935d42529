/*
 * Wraps the Azure Storage Blob REST API for containers, blobs and snapshots, turning each call
 * into a Request sent through one IRequestHandler under one shared retry policy. Public operations
 * build a URI and headers, execute them with _retryPolicy, map 404, 409 and some 400 responses to
 * domain exceptions, and then call ThrowOnError for the rest. Uploads use a single PUT or a
 * block-by-block upload committed with a block list, depending on stream length against
 * CHUNK_BYTE_SIZE. The constructor hooks three handlers into the retry policy so it can ask this
 * class which failures are transient or throttled and how long to wait. Dispose removes those
 * handlers.
 */
namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Web;
    using System.Xml.Linq;

    using Brabefen.Cloud.Core.Interfaces;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Brabefen.Cloud.Core.Web;
    using Brabefen.Cloud.Core.Web.Extensions;

    /// <summary>
    /// Instances are meant to be disposed so that the retry policy handlers attached in the
    /// constructor are removed again.
    /// </summary>
    internal class AzureStorageServiceClient : IAzureStorageServiceClient, IDisposable
    {
        /// <summary>
        /// Executes every request; a default RequestHandler is created when none is injected.
        /// </summary>
        private readonly IRequestHandler _requestHandler;

        /// <summary>
        /// Shared by all calls of this instance; its transient, throttle and delay decisions come
        /// from the handlers further down.
        /// </summary>
        private readonly IRetryPolicy _retryPolicy;

        /// <summary>
        /// Boundary between the two upload paths and the size of each block in a chunked upload. A
        /// stream of exactly this many bytes still goes up in one PUT, and one byte more goes in
        /// blocks. A 10 MiB stream becomes blocks of 4, 4 and 2 MiB when each Read fills the
        /// buffer.
        /// </summary>
        private const int CHUNK_BYTE_SIZE = 4194304; // 4*1024*1024

        /// <summary>
        /// Lowercase because service error codes are lowered with ToLowerInvariant before they are
        /// compared with this and ERROR_OPERATION_TIMED_OUT.
        /// </summary>
        private const string ERROR_SERVER_BUSY = "serverbusy";

        private const string ERROR_OPERATION_TIMED_OUT = "operationtimedout";

        /// <summary>
        /// Message for InvalidResourceNameException when container creation fails with a bad-name
        /// error code.
        /// </summary>
        private const string ERROR_MESSAGE_INVALID_CONTAINER_NAME =
            "Container names may only contain lowercase letters, numbers, and hyphnes, and must begin with a letter or a number. The name can not contain two consecutive hyphens. The name must also be between 3 and 63 characters long.";

        /// <summary>
        /// Message used when a blob upload fails with a bad-name or out-of-range error code.
        /// </summary>
        private const string ERROR_MESSAGE_INVALID_FILE_NAME = "File or directory path is too long.";

        private const string BLOCK_TYPE = "BlockBlob";

        /// <summary>
        /// Sent as the x-ms-version header, which only DownloadBlobAsync sets.
        /// </summary>
        private const string X_MS_VERSION = "2015-12-11";

        /// <summary>
        /// The request handler is defaulted before the retry factory is checked. The policy
        /// returned under the given name is then subscribed to, so every later ExecuteAsync call
        /// uses this class's classification of failures.
        /// </summary>
        public AzureStorageServiceClient(IRetryFactory retryFactory, IRequestHandler requestHandler = null)
        {
            _requestHandler = requestHandler ?? new RequestHandler();

            Guard.ArgumentNotNull(retryFactory, "retryFactory");

            _retryPolicy = retryFactory.GetRetryPolicy(
                "AzureStoragePlatformSession",
                5,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromMinutes(5),
                TimeSpan.FromSeconds(30));

            // The handlers are instance methods, so the policy keeps a reference to this client
            // until Dispose detaches them.
            _retryPolicy.OnIsTransient += OnIsTransient;
            _retryPolicy.OnOverrideDelay += OnOverrideDelay;
            _retryPolicy.OnIsThrottled += OnIsThrottled;
        }

        /// <summary>
        /// Takes a snapshot with a PUT carrying comp=snapshot, passes the metadata (an empty
        /// dictionary when null) to the request, and returns the snapshot time reported by the
        /// service.
        /// </summary>
        public async Task<DateTime> CreateSnapshotAsync(
            Uri blobUri,
            string accessToken,
            IDictionary<string, string> metadata = null)
        {
            Guard.ArgumentNotNull(blobUri, nameof(blobUri));
            Guard.ArgumentNotNull(accessToken, nameof(accessToken));

            // The query is appended with '?', so blobUri is expected to carry no query string of
            // its own.
            var request = new Request(new Uri($"{blobUri}?comp=snapshot"))
                          .Method(HttpMethod.Put)
                          .Header(@"Content-Type", @"application/x-www-form-urlencoded")
                          .Metadata(metadata ?? new Dictionary<string, string>())
                          .Authorization(accessToken);

            IResponse<string> response = await _requestHandler.ExecuteAsync<string>(request, _retryPolicy)
                                                               .ConfigureAwait(false);

            // A missing blob is reported as ResourceNotFoundException before ThrowOnError would
            // handle that status.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new ResourceNotFoundException(
                    $"Unable to create snapshot, blob was not found", new ResponseException(response));
            }

            response.ThrowOnError();

            // The service returns the snapshot's timestamp in x-ms-snapshot; Single throws if the
            // header is missing or repeated.
            return Convert.ToDateTime(response.Headers.GetValues(@"x-ms-snapshot").Single());
        }

        /// <summary>
        /// Deletes the blob together with its snapshots, and treats a blob that is already gone as
        /// success.
        /// </summary>
        public async Task DeleteBlobAsync(Uri blobUri, string accessToken)
        {
            Guard.ArgumentNotNull(blobUri, nameof(blobUri));
            Guard.ArgumentNotNull(accessToken, nameof(accessToken));

            // The "include" value of x-ms-delete-snapshots asks the service to remove the base
            // blob and all its snapshots in one call. Without it, deleting a blob that has
            // snapshots is refused.
            var request = new Request(blobUri)
                          .Method(HttpMethod.Delete)
                          .Header(@"Content-Type",  @"application/x-www-form-urlencoded")
                          .Header(@"x-ms-delete-snapshots", "include")
                          .Authorization(accessToken);

            IResponse<string> response = await _requestHandler.ExecuteAsync<string>(request, _retryPolicy)
                                                               .ConfigureAwait(false);

            // A 404 returns quietly, so repeated deletes are harmless.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }

            response.ThrowOnError();
        }

        /// <summary>
        /// Deletes one snapshot addressed by snapshotUri. Unlike DeleteBlobAsync, no
        /// x-ms-delete-snapshots header is sent, and a 404 also counts as done.
        /// </summary>
        public async Task DeleteSnapshotAsync(Uri snapshotUri, string accessToken)
        {
            Guard.ArgumentNotNull(snapshotUri, nameof(snapshotUri));
            Guard.ArgumentNotNull(accessToken, nameof(accessToken));

            var request = new Request(snapshotUri)
                          .Method(HttpMethod.Delete)
                          .Header(@"Content-Type", @"application/x-www-form-urlencoded")  
                          .Authorization(accessToken);

            IResponse<string> response = await _requestHandler.ExecuteAsync<string>(request, _retryPolicy)
                                                               .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }

            response.ThrowOnError();
        }

        /// <summary>
        /// Deletes a container through the restype=container query; a 404 is ignored so that the
        /// call is idempotent.
        /// </summary>
        public async Task DeleteContainerAsync(Uri containerUri, string accessToken)
        {
            Guard.ArgumentNotNull(containerUri, nameof(containerUri));
            Guard.ArgumentNotNull(accessToken, nameof(accessToken));

            var request = new Request(new Uri($"{containerUri}?restype=container"))
                          .Method(HttpMethod.Delete)
                          .Header(@"Content-Type", @"application/x-www-form-urlencoded")
                          .Authorization(accessToken);

            IResponse<string> response = await _requestHandler.ExecuteAsync<string>(request, _retryPolicy)
                                                               .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }

            response.ThrowOnError();
        }

        /// <summary>
        /// Lists one page of containers with metadata, optionally filtered by name prefix.
        /// pageSize, continuationToken and prefix pass unchanged to ListContainersUriBuilder. The
        /// returned collection, parsed from the XML body by AzureModelFactory, carries the token
        /// for the next page.
        /// </summary>
        public async Task<ContinuableCollection<Container>> EnumerateContainersAsync(
            Uri storageAccountUri,
            string accessToken,
            int pageSize = -1,
            string continuationToken = "",
            string prefix = "")
        {
            var request = new Request(
                              new ListContainersUriBuilder(storageAccountUri).WithPrefix(prefix)
                                                                             .Limit(pageSize)
                                                                             .IncludeMetadata()
                                                                             .WithContinuationToken(
                                                                                 continuationToken)
                                                                             .Build())
                          .Method(HttpMethod.Get)
                          .Authorization(accessToken);

            IResponse<string> response = await _requestHandler.ExecuteAsync<string>(request, _retryPolicy)
                                                               .ConfigureAwait(false);

            // In this operation the response body text becomes the exception message.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new ResourceNotFoundException(
                    response.ContentString, new ResponseException(response));
            }

            response.ThrowOnError();

            return AzureModelFactory.FromListContainersResponse(XDocument.Parse(response.ContentString).Root);
        }

        /// <summary>
        /// Lists the snapshots of a single blob. The blob path after the container is used as a
        /// listing prefix with snapshots included, so the raw page can also hold the base blob and
        /// any blob whose name merely starts with the same text.
        /// </summary>
        public async Task<ContinuableCollection<BlobSnapshot>> EnumerateSnapshotsAsync(
            Uri blobUri,
            string accessToken,
            int pageSize = -1,
            string continuationToken = "")
        {
            var requestParts = new EnumerateRequestParts(blobUri);

            var request = new Request(
                              new ListBlobsUriBuilder(
                                      requestParts.StrorageAccountEndpoint,
                                      requestParts.ContainerName)
                                  .WithPrefix(requestParts.Prefix)
                                  .IncludeMetadata()
                                  .IncludeSnapshots()
                                  .Limit(pageSize)
                                  .WithContinuationToken(
                                      continuationToken)
                                  .Build())
                          .Method(HttpMethod.Get)
                          .Authorization(accessToken);

            IResponse<string> response = await _requestHandler.ExecuteAsync<string>(request, _retryPolicy)
                                                               .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new ResourceNotFoundException(
                    "Unable to list blob snapshots, blob was not found", new ResponseException(response));
            }

            response.ThrowOnError();

            ContinuableCollection<IBlob> blobCollection =
                AzureModelFactory.FromListBlobsResponse(XDocument.Parse(response.ContentString).Root);

            // Keeps only BlobSnapshot items whose name equals the prefix exactly, so for
            // "logs/a.txt" the snapshots of "logs/a.txt.bak" are dropped. The continuation token
            // comes from the unfiltered page. A page can therefore hold fewer than pageSize
            // snapshots, even none, while a token for more still remains.
            return
                new ContinuableCollection<BlobSnapshot>(
                    blobCollection.Objects.OfType<BlobSnapshot>()
                                  .Where(s => s.Name == requestParts.Prefix)
                                  .ToList(),
                    blobCollection.ContinuationToken);
        }

        /// <summary>
        /// Lists one page of blobs with metadata under the path in prefixUri, which
        /// EnumerateRequestParts splits into endpoint, container and prefix. Snapshots are not
        /// requested and nothing is filtered.
        /// </summary>
        public async Task<ContinuableCollection<IBlob>> EnumerateBlobsAsync(
            Uri prefixUri,
            string accessToken,
            int pageSize = -1,
            string continuationToken = "")
        {
            var uriParts = new EnumerateRequestParts(prefixUri);

            var request = new Request(
                              new ListBlobsUriBuilder(
                                      uriParts.StrorageAccountEndpoint,
                                      uriParts.ContainerName)
                                  .IncludeMetadata()
                                  .Limit(pageSize)
                                  .WithPrefix(uriParts.Prefix)
                                  .WithContinuationToken(continuationToken)
                                  .Build())
                          .Method(HttpMethod.Get)
                          .Authorization(accessToken);

            IResponse<string> response = await _requestHandler.ExecuteAsync<string>(request, _retryPolicy)
                                                               .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new ResourceNotFoundException(
                    "Unable to list blobs, path was not found", new ResponseException(response));
            }

            response.ThrowOnError();

            return AzureModelFactory.FromListBlobsResponse(XDocument.Parse(response.ContentString).Root);
        }

        /// <summary>
        /// Uploads a stream as a block blob, picking the path by stream length, and converts
        /// service errors raised inside either path into domain exceptions.
        /// </summary>
        public async Task UploadBlobAsync(
            Uri blobUri,
            string accessToken,
            Stream targetDataStream,
            bool overwriteExisting)
        {
            try
            {
                // Reading Length means the stream must support it. For example, 4194304 bytes go
                // direct and 4194305 bytes go in chunks.
                if (targetDataStream.Length <= CHUNK_BYTE_SIZE)
                {
                    await UploadBlobDirectAsync(blobUri, accessToken, targetDataStream, overwriteExisting)
                        .ConfigureAwait(false);
                }
                else
                {
                    await UploadBlobInChunksAsync(blobUri, accessToken, targetDataStream, overwriteExisting);
                }
            }
            catch (ResponseException re)
            {
                // The ResponseException caught here comes from ThrowOnError inside the helpers. A
                // 404 and a 409 map directly to domain exceptions.
                if (re.Response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new ResourceNotFoundException(re.Message, re);
                }

                if (re.Response.StatusCode == HttpStatusCode.Conflict)
                {
                    throw new AlreadyExistsConflictException();
                }

                if (re.Response.StatusCode == HttpStatusCode.BadRequest)
                {
                    // For a 400, EnsureValidResourceName throws InvalidResourceNameException only
                    // for a bad-name or out-of-range error code; otherwise control falls through.
                    EnsureValidResourceName(re, ERROR_MESSAGE_INVALID_FILE_NAME);
                }

                // Rethrows the original exception with its stack trace when no mapping applied.
                throw;
            }
        }

        /// <summary>
        /// Downloads a blob and returns the response body stream. x-ms-date is set to the current
        /// UTC time in RFC 1123 form through the "r" format.
        /// </summary>
        public async Task<Stream> DownloadBlobAsync(Uri blobUri, string accessToken)
        {
            var request = new Request(blobUri)
                          .Method(HttpMethod.Get)
                          .Header("x-ms-date", DateTime.UtcNow.ToString("r"))
                          .Header("x-ms-version", X_MS_VERSION)
                          .Authorization(accessToken);
                          
            // The long timeout lets a large blob finish within a single request.
            request.Timeout = TimeSpan.FromMinutes(60);

            IResponse<Stream> response = await _requestHandler.ExecuteAsync<Stream>(request, _retryPolicy)
                                                              .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new ResourceNotFoundException(
                    "Unable to download, blob was not found", new ResponseException(response));
            }

            response.ThrowOnError();

            return response.ResponseObject;
        }

        /// <summary>
        /// Creates a container. Unlike the other operations, status mapping happens in a catch
        /// around ThrowOnError: 409 (container exists), 404 and a bad-name 400 become domain
        /// exceptions, and any other error is rethrown unchanged.
        /// </summary>
        public async Task CreateContainerAsync(Uri containerUri, string accessToken)
        {
            var request = new Request(new Uri($"{containerUri}?restype=container"))
                          .Method(HttpMethod.Put)
                          .Header(@"Content-Type", @"application/x-www-form-urlencoded")
                          .Authorization(accessToken);

            IResponse<ILocation> response = await _requestHandler.ExecuteAsync<ILocation>(request, _retryPolicy)
                                                                 .ConfigureAwait(false);

            try
            {
                response.ThrowOnError();
            }
            catch (ResponseException re)
            {
                if (re.Response.StatusCode == HttpStatusCode.Conflict)
                {
                    throw new AlreadyExistsConflictException();
                }

                if (re.Response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new ResourceNotFoundException(re.Message, re);
                }

                if (re.Response.StatusCode == HttpStatusCode.BadRequest)
                {
                    EnsureValidResourceName(re, ERROR_MESSAGE_INVALID_CONTAINER_NAME);
                }

                throw;
            }
        }

        /// <summary>
        ///     Uploads the blob in chunks because the blob size is larger than the chunk size
        /// </summary>
        /// <param name="blobUri">
        ///     The blob URI
        /// </param>
        /// <param name="accessToken">
        ///     The access token
        /// </param>
        /// <param name="targetDataStream">
        ///     The target data stream
        /// </param>
        /// <returns>
        ///     The <see cref="Task" />
        /// </returns>
        private async Task UploadBlobInChunksAsync(
            Uri blobUri,
            string accessToken,
            Stream targetDataStream,
            bool overwriteExisting)
        {
            // The content type comes from the extension of the last URI segment and is applied
            // only at commit time, on the final blob.
            string fileName = GetFileName(blobUri.ToString());
            string contentType = MimeMapping.GetMimeMapping(fileName);
            // One read buffer is reused. Each block gets its own array of exactly bytesRead bytes,
            // so the last, shorter block carries no stale bytes.
            var buffer = new byte[CHUNK_BYTE_SIZE];
            var blockIds = new List<string>();
            int blockNumber = 0;

            // Rewinding uploads the whole stream even if it was read before; a non-seekable stream
            // is read from its current position.
            if (targetDataStream.CanSeek)
            {
                targetDataStream.Seek(0, SeekOrigin.Begin);
            }

            int bytesRead;

            // Read may return fewer bytes than requested before the end, which just yields a
            // smaller block. The loop ends only when Read returns 0.
            while ((bytesRead = targetDataStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                var chunk = new byte[bytesRead];
                Buffer.BlockCopy(buffer, 0, chunk, 0, bytesRead);
                // Ids are zero-padded to six digits ("000000", "000001", ...) so every id of the
                // blob has the same length, which the service requires. They are then
                // Base64-encoded, as block ids must be.
                string padded = (blockNumber++).ToString().PadLeft(6, '0');
                string blockId = Convert.ToBase64String(Encoding.UTF8.GetBytes(padded));
                blockIds.Add(blockId);
                // Blocks go up one at a time in read order. They stay uncommitted and are not part
                // of the blob until CommitAllBlocks runs.
                await UploadBlobBlock(blobUri, accessToken, blockId, chunk).ConfigureAwait(false);
            }

            // The committed order is the order of blockIds, which is the read order, so the blob
            // content matches the stream.
            await this.CommitAllBlocks(blobUri, accessToken, blockIds, contentType, overwriteExisting);
        }

        /// <summary>
        ///     Uploads the blob directly because the blob is no larger than the chunk size.
        /// </summary>
        /// <param name="uri">
        ///     The uri.
        /// </param>
        /// <param name="accessToken">
        ///     The access token.
        /// </param>
        /// <param name="targetDataStream">
        ///     The target data stream.
        /// </param>
        /// <returns>
        ///     The <see cref="Task" />.
        /// </returns>
        private async Task UploadBlobDirectAsync(
            Uri uri,
            string accessToken,
            Stream targetDataStream,
            bool overwriteExisting)
        {
            // The content type is taken from the name after the last slash: ".../c/report.pdf"
            // gives "report.pdf" and so a PDF type, and an unknown extension gives
            // application/octet-stream.
            string fileName = GetFileName(uri.ToString());
            string type = MimeMapping.GetMimeMapping(fileName);
            // The length also decides below whether a Content-Length header is sent.
            long contentLen = targetDataStream.Length;

            var request = new Request(uri)
                          .Header("x-ms-blob-type", BLOCK_TYPE)
                          .Header("x-ms-blob-content-type", type)
                          .Method(HttpMethod.Put)
                          .Content(new ResilientStreamContent(targetDataStream, true));

            request.Timeout = TimeSpan.FromMinutes(60);

            // With If-None-Match "*", the PUT succeeds only when no blob exists at the URI, so
            // existing data is not replaced.
            if (!overwriteExisting)
            {
                request.Header("If-None-Match", "*");
            }

            // For an empty stream, no Content-Length header is added here.
            if (contentLen > 0)
            {
                request.Header("Content-Length", contentLen.ToString());
            }

            request.Authorization(accessToken);

            IResponse<string> response = await _requestHandler.ExecuteAsync<string>(request, _retryPolicy)
                                                               .ConfigureAwait(false);

            response.ThrowOnError();
        }

        /// <summary>
        /// Returns the text after the last '/', e.g. ".../dir/report.pdf" gives "report.pdf"; a
        /// string ending in '/' gives an empty string.
        /// </summary>
        private string GetFileName(string uri)
        {
            Match match = Regex.Match(uri, "[^/]*$");
            return match.Success ? match.Value : string.Empty;
        }

        /// <summary>
        ///     Uploads a block
        /// </summary>
        /// <param name="blobUri">
        ///     The blob URI
        /// </param>
        /// <param name="accessToken">
        ///     The access token
        /// </param>
        /// <param name="blockId">
        ///     The block id
        /// </param>
        /// <param name="contentBytes">
        ///     The content bytes
        /// </param>
        /// <returns>
        ///     The <see cref="Task" />
        /// </returns>
        private async Task UploadBlobBlock(Uri blobUri, string accessToken, string blockId, byte[] contentBytes)
        {
            // Base64 ids can contain '+', '/' and '=', so the id is URL-encoded before it goes
            // into the query.
            var uri = new Uri($"{blobUri}?comp=block&blockid={WebUtility.UrlEncode(blockId)}");

            // The MemoryStream lives until ExecuteAsync, including its retries, has finished, and
            // is then disposed.
            using (var ms = new MemoryStream(contentBytes))
            {
                var request = new Request(uri)
                              .Header("Content-Length", ms.Length.ToString())
                              .Method(HttpMethod.Put)
                              .Content(new StreamContent(ms))
                              .Authorization(accessToken);

                IResponse<string> response = await _requestHandler.ExecuteAsync<string>(request, _retryPolicy)
                                                                   .ConfigureAwait(false);

                response.ThrowOnError();
            }
        }

        /// <summary>
        ///     Commits the uploaded blocks to the blob.
        /// </summary>
        /// <param name="blobUri">
        ///     The blob uri.
        /// </param>
        /// <param name="accessToken">
        ///     The access token.
        /// </param>
        /// <param name="blockIds">
        ///     The block ids.
        /// </param>
        /// <param name="contentType">
        ///     The content type.
        /// </param>
        /// <returns>
        ///     The <see cref="Task" />.
        /// </returns>
        private async Task CommitAllBlocks(
            Uri blobUri,
            string accessToken,
            IEnumerable<string> blockIds,
            string contentType,
            bool overwriteExisting)
        {
            // Builds the XML body of a comp=blocklist PUT, which turns the listed uploaded blocks
            // into the blob's committed content in the given order.
            string payload = GetBlockIdsPayload(blockIds);

            // create buffer and request blob
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(payload)))
            {
                // The content type is set on this request because the commit is what creates the
                // visible blob.
                var uri = new Uri($"{blobUri}?comp=blocklist");
                var request = new Request(uri)
                              .Method(HttpMethod.Put)
                              .Header("x-ms-blob-content-type", contentType)
                              .Header("Content-Length", ms.Length.ToString())
                              .Content(new StreamContent(ms));

                // This applies the same condition as the direct path, but only on commit, so the
                // blocks are uploaded even when the commit is refused.
                if (!overwriteExisting)
                {
                    request.Header("If-None-Match", "*");
                }

                request.Authorization(accessToken);

                IResponse<ILocation> response = await _requestHandler.ExecuteAsync<ILocation>(request, _retryPolicy)
                                                                     .ConfigureAwait(false);

                response.ThrowOnError();
            }
        }

        /// <summary>
        ///     Builds the block list payload from the block ids
        /// </summary>
        /// <param name="blockIds">
        ///     The block ids.
        /// </param>
        /// <returns>
        ///     The <see cref="string" />.
        /// </returns>
        private string GetBlockIdsPayload(IEnumerable<string> blockIds)
        {
            // For ids A and B the result is the XML declaration line, a "<BlockList>" line, then
            // "<Latest>A</Latest><Latest>B</Latest></BlockList>" and a line break. The entries
            // share a line because AppendFormat adds none, which XML ignores. Latest tells the
            // service to use the most recently uploaded version of each id.
            var sb = new StringBuilder();
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            sb.AppendLine("<BlockList>");
            var format = "<Latest>{0}</Latest>";

            foreach (string blockId in blockIds)
            {
                sb.AppendFormat(format, blockId);
            }

            sb.AppendLine("</BlockList>");

            return sb.ToString();
        }

        /// <summary>
        /// Decides whether the retry policy repeats a failed request. For a ResponseException, any
        /// status outside the list counts as transient, so a 500 or 503 is retried and a 404 or 412
        /// is not. An HttpRequestException caused by a SocketException is transient too. For any
        /// other exception, Result is left as the policy set it.
        /// </summary>
        private void OnIsTransient(object sender, OnIsTransientEventArgs e)
        {
            // These statuses describe the request or its target, so sending the same request again
            // would get the same answer.
            var wellKnownErrorStatusCodes = new[]
                                            {
                                                HttpStatusCode.Conflict,
                                                HttpStatusCode.BadRequest,
                                                HttpStatusCode.NotFound,
                                                HttpStatusCode.Unauthorized,
                                                HttpStatusCode.Forbidden,
                                                HttpStatusCode.PreconditionFailed
                                            };

            if (e.Exception is ResponseException)
            {
                IResponse response = ((ResponseException)e.Exception).Response;
                e.Result = !wellKnownErrorStatusCodes.Contains(response.StatusCode);

                return;
            }

            if (e.Exception is HttpRequestException && e.Exception.InnerException != null &&
                e.Exception.InnerException is System.Net.Sockets.SocketException)
            {
                e.Result = true;
            }
        }

        /// <summary>
        ///     Updates the retry delay if appropriate.
        /// </summary>
        /// <param name="sender">
        ///     The sender.
        /// </param>
        /// <param name="e">
        ///     The event args.
        /// </param>
        protected void OnOverrideDelay(object sender, OnOverrideDelayEventArgs e)
        {
            // Only throttled ResponseException failures are considered. When the response names a
            // wait, that wait replaces the delay computed by the policy; otherwise the computed
            // delay stands.
            if (!e.IsThrottled || !(e.Exception is ResponseException))
            {
                return;
            }

            var responseException = (ResponseException)e.Exception;
            TimeSpan retryHeaderValue = FetchRetryHeaderValue(responseException.Response);

            if (retryHeaderValue != TimeSpan.Zero)
            {
                e.ComputedDelay = retryHeaderValue;
            }
        }

        /// <summary>
        /// Prefers x-ms-retry-after-ms in milliseconds ("1500" gives 1.5 s), then Retry-After in
        /// whole seconds ("30" gives 30 s). Zero means no hint was found. Only the first value of
        /// each header is read.
        /// </summary>
        private TimeSpan FetchRetryHeaderValue(IResponse response)
        {
            IEnumerable<string> retryMs;

            if (response.Headers.TryGetValues("x-ms-retry-after-ms", out retryMs))
            {
                return new TimeSpan(0, 0, 0, 0, Convert.ToInt32(retryMs.First()));
            }

            IEnumerable<string> retry;

            if (response.Headers.TryGetValues("Retry-After", out retry))
            {
                return new TimeSpan(0, 0, Convert.ToInt32(retry.First()));
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        ///     Tests if the specified exception represents a request has been throttled.
        /// </summary>
        /// <param name="sender">
        ///     The sender.
        /// </param>
        /// <param name="e">
        ///     The event args.
        /// </param>
        protected void OnIsThrottled(object sender, OnIsThrottledEventArgs e)
        {
            // Non-response exceptions leave Result untouched; response failures are classified by
            // IsAzureThrottleResponse.
            Exception exception = e.Exception;

            if (!(exception is ResponseException))
            {
                return;
            }

            IResponse response = ((ResponseException)exception).Response;
            e.Result = IsAzureThrottleResponse(response);
        }

        /// <summary>
        /// A 500 or 503 counts as throttling only when its XML body has an Error element whose Code
        /// is ServerBusy or OperationTimedOut in any letter case. For example, a 503 with Code
        /// ServerBusy lowers to "serverbusy" and matches. A body that does not parse as XML is
        /// swallowed and gives false. Any other status counts only when it is 429.
        /// </summary>
        private bool IsAzureThrottleResponse(IResponse response)
        {
            bool isThrottled = false;

            if (response.StatusCode == HttpStatusCode.InternalServerError ||
                response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                XElement errorElement = null;

                try
                {
                    errorElement =
                        XDocument.Parse(response.ContentString ?? string.Empty).Descendants("Error").FirstOrDefault();
                }
                catch (System.Xml.XmlException)
                {
                }

                if (errorElement != null)
                {
                    string errorCode = errorElement.Element("Code")?.Value?.ToLowerInvariant();
                    isThrottled = errorCode == ERROR_SERVER_BUSY || errorCode == ERROR_OPERATION_TIMED_OUT;
                }

                return isThrottled;
            }

            return response.StatusCode == (HttpStatusCode)429;
        }

        private static void EnsureValidResourceName(ResponseException exception, string message)
        {
            // Reads the Code of the first Error element in the 400 response body, lowered for
            // comparison.
            string errorCode =
                XDocument.Parse(exception.Response.ContentString).Descendants("Error").FirstOrDefault()
                         .Element("Code")?.Value?.ToLowerInvariant();

            // Only these two codes mean a bad name. For any other code the method returns, and the
            // caller rethrows the original exception.
            if (errorCode == "outofrangeinput" || errorCode == "invalidresourcename")
            {
                throw new InvalidResourceNameException(message, exception);
            }
        }

        /// <summary>
        /// Detaches the three handlers attached in the constructor so the retry policy stops
        /// calling into this instance.
        /// </summary>
        public void Dispose()
        {
            _retryPolicy.OnIsTransient -= OnIsTransient;
            _retryPolicy.OnOverrideDelay -= OnOverrideDelay;
            _retryPolicy.OnIsThrottled -= OnIsThrottled;
        }
    }
}
