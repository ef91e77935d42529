/*
 * Turns a resource path into a REST request against the storage context's blob endpoint and
 * container, with the account's SAS token appended as the query string. CreateResourceUri builds
 * the address. CreateRestRequest adds the date, version and content-type headers, any caller
 * headers and an optional body. Both get the token through AddSasTokenRequestAsync, which throws
 * when the token provider returns an empty token.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;
using Brabefen.Cloud.FileStorage.Azure.Common.Helpers;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.FileStorage.Azure
{
    internal class RequestBuilder
    {
        private readonly StorageContext _storageContext;

        private readonly IAzureStorageTokenProvider _storageTokenProvider;

        public RequestBuilder(StorageContext storageContext, IAzureStorageTokenProvider storageTokenProvider)
        {
            _storageContext = storageContext;
            _storageTokenProvider = storageTokenProvider;
        }

        internal async Task<IRequest> CreateRestRequest(HttpMethod method, string resource, CancellationToken cancellationToken, Stream dataStream = null, SortedList<string, string> headers = null)
        {
            var requestString = System.IO.Path.Combine(this._storageContext.PrimaryBlobEndpoint, this._storageContext.BlobContainer);

            var uri = await this.CreateResourceUri(resource, cancellationToken).ConfigureAwait(false);

            // The x-ms-blob-content-type header is chosen from the lower-cased extension of the
            // file name in the final URI.
            var mimeType = MimeTypeProvider.GetMimeType(Path.GetExtension(uri.GetFileName(true)).ToLower());

            var request = new Request(uri)
                                .Header("x-ms-date", DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture))
                                .Header("x-ms-version", "2016-05-31")
                                .Header("x-ms-blob-content-type", mimeType)
                                .Method(method);

            //set headers
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // A copy source is rewritten into a full URL under this container with its own
                    // SAS appended; for example "a/b.txt" becomes the endpoint, the container,
                    // "a/b.txt" and the token.
                    if (header.Key.Equals("x-ms-copy-source"))
                    {
                        var resource2 = await this.AddSasTokenRequestAsync(header.Value, this._storageContext.StorageAccount, cancellationToken).ConfigureAwait(false);
                        var xMSCopyTarget = string.Format("{0}/{1}", requestString, resource2);
                        request.Header(header.Key, xMSCopyTarget);
                    }
                    else
                    {
                        request.Header(header.Key, header.Value);
                    }
                }
            }

            if (dataStream != null)
            {
                // Content-Length is taken from dataStream.Length, so the stream passed in must
                // support Length.
                request.Content(new StreamContent(dataStream))
                            .Header("Content-Length", dataStream.Length.ToString());
            }

            return request;
        }

        internal async Task<Uri> CreateResourceUri(string resource, CancellationToken cancellationToken)
        {
            var requestString = System.IO.Path.Combine(this._storageContext.PrimaryBlobEndpoint, this._storageContext.BlobContainer);

            // -- Create a Resource
            var resourceSas = await this.AddSasTokenRequestAsync(resource, this._storageContext.StorageAccount, cancellationToken).ConfigureAwait(false);

            //If resource is ?restype=container which we don't need to add containerName in the requestString
            Uri uri;
            // The container-level resource "?restype=container" is appended directly to endpoint
            // plus container, with the SAS joined by '&'.
            if (resource.Equals("?restype=container"))
            {
                uri = new Uri(requestString + resourceSas);
            }
            else if (!Uri.TryCreate(System.IO.Path.Combine(requestString, resourceSas), UriKind.Absolute, out uri))
            {
                // Fallback when combining does not yield an absolute URI: the endpoint without its
                // trailing slash, plus the resource and SAS, with no container name.
                uri = new Uri(this._storageContext.PrimaryBlobEndpoint.TrimEnd(new[] { '/' }) + resourceSas);
            }

            return uri;
        }

        /// <summary>SAS creates a means of access to Azure storage for the specified requests.</summary>
        /// <param name="resquest">The resource.</param>
        /// <param name="storageAccount">account this resouce belongs to.</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<string> AddSasTokenRequestAsync(string resquest, string storageAccount, CancellationToken cancellationToken)
        {
            var sasToken = await this._storageTokenProvider.GetTokenAsync(storageAccount, cancellationToken).ConfigureAwait(false);
            Guard.ArgumentNotNullOrEmptyString(sasToken, "SAS token");

            // Joins the token into an existing query. The token begins with '?', so that character
            // is dropped and '&' used instead: "x?comp=block" with "?sv=1" becomes
            // "x?comp=block&sv=1", while "x" becomes "x?sv=1".
            if (resquest.Contains("?"))
            {
                return resquest + "&" + sasToken.Remove(0, 1);
            }

            return resquest + sasToken;
        }
    }
}
