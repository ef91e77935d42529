/*
 * Wraps the HierarchicalStorage HTTP API as a client that uploads a file as multipart form data
 * and downloads a stored file by its id. The constructor turns the options into a shared request
 * config, a retry policy, a handler and a default timeout. Both public calls build their request
 * through CreateRequestAsync, which fetches a fresh token into the shared config, then run it
 * through the handler with the retry policy. The retry policy asks RetryPolicy_OnIsTransient which
 * failures to retry.
 */
namespace Brabefen.Cloud.HierarchicalStorage.Client {
    using Brabefen.Cloud.Core.Server.Constants;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.Core.Server.Interfaces.Client;
    using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Brabefen.Cloud.Core.Web;
    using Brabefen.Cloud.Core.Web.Extensions;
    using Brabefen.Cloud.HierarchicalStorage.Client.Contracts;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public class HierarchicalStorageServiceClient : IHierarchicalStorageServiceClient, IDisposable {

        public const string ServiceName = "HierarchicalStorageService";
        private readonly IRequestConfig _callContext;
        private readonly IRequestHandler _handler;
        private readonly ITokenProvider _tokenProvider;
        private TimeSpan? _requestTimeout;
        private readonly IRetryPolicy _retryPolicy;
        private readonly string _defaultFolderName;
        /// <summary>
        /// Registers the "SaveFile" key with the config, and both the upload and download URIs are
        /// built from it.
        /// </summary>
        private readonly Dictionary<string, string> Api_Uris = new Dictionary<string, string> {
          {"SaveFile", "/api/v1.0/HierarchicalStorage"}
        };

        public HierarchicalStorageServiceClient(HierarchicalStorageServiceClientOptions options) {
            Guard.ArgumentNotNull(options, "options");
            _callContext = new RequestConfig(options.ServiceUrl);
            _callContext.AddApiUris(Api_Uris);
            if (options.RetryFactory != null) {
                // The policy name carries the count and tick values, so clients built with equal
                // retry settings ask the factory for the same name. For example, 3 retries, 5 s
                // and 10 s give a suffix of 3_50000000_100000000.
                var hashCode = $"{options.RetryCount}_{options.RetryInitialInterval.Ticks}_{options.RetryIncrement.Ticks}";
                _retryPolicy = options.RetryFactory.GetRetryPolicy(
                  "HierarchicalStorageServiceClient" + hashCode,
                  options.RetryCount,
                  options.RetryInitialInterval,
                  options.RetryIncrement,
                  TimeSpan.FromSeconds(1),
                  TimeSpan.FromSeconds(2),
                  TimeSpan.FromSeconds(3));
                // The transient check is attached only to a factory-made policy. Without a factory
                // the fallback below does no retries.
                _retryPolicy.OnIsTransient += RetryPolicy_OnIsTransient;
            }
            _retryPolicy = _retryPolicy ?? new NoRetryPolicy();
            _tokenProvider = options.TokenProvider;
            _handler = options.InnerHandler ?? new RequestHandler();
            _requestTimeout = options.DefaultRequestTimeout;
            // A null folder name becomes an empty string, because the upload always sends this
            // form field.
            _defaultFolderName = options.DefaultFolderName ?? String.Empty;
        }

        public async Task<HierarchicalStorageDto> SaveFileAsync(SavedFile savedFile, CancellationToken cancellationToken) {
            Guard.ArgumentNotNull(savedFile, "savedFile");
            // Disposing the multipart content also disposes the parts added to it, and with them
            // the stream content wrapping the caller's stream.
            using (var content = new MultipartFormDataContent()) {
                var fileContent = new StreamContent(savedFile.ContentSream);
                content.Add(fileContent, "File", savedFile.FileName);
                if (savedFile.AppId != null)
                    content.Add(new StringContent(savedFile.AppId.ToString()), "AppId");
                if (savedFile.JobId != null)
                    content.Add(new StringContent(savedFile.JobId.ToString()), "JobId");
                if (savedFile.StorageId != null)
                    content.Add(new StringContent(savedFile.StorageId.ToString()), "StorageId");
                if (savedFile.Retention != null)
                    content.Add(new StringContent(savedFile.Retention.ToString()), "Retention");
                content.Add(new StringContent(_defaultFolderName), "DefaultFolderName");

                // A configured default timeout wins. Otherwise the timeout is chosen from the
                // stream's Length, which a non-seekable stream cannot report and throws on.
                var requestTimeout = _requestTimeout ?? GetRequestTimeout(savedFile.ContentSream.Length);
                Uri uri = new Uri(_callContext.GetUri("SaveFile").ToString());
                var request = await CreateRequestAsync(uri, HttpMethod.Post, content, requestTimeout).ConfigureAwait(false);
                var result = await _handler.ExecuteAsync<HierarchicalStorageDto>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);
                result.ThrowOnError();
                // Any non-success status falls through and returns null. The DTO is deserialized
                // from the raw response text.
                if (result != null && result.Status == ResponseStatus.SUCCESS)
                    return JsonConvert.DeserializeObject<HierarchicalStorageDto>(result.ContentString);
            }
            return null;
        }

        public async Task<Stream> GetFileAsync(Guid storageId, CancellationToken cancellationToken) {
            // Addresses one file by appending its id in parentheses to the upload path, e.g.
            // "/api/v1.0/HierarchicalStorage(<guid>)".
            Uri uri = new Uri(String.Format("{0}({1})", _callContext.GetUri("SaveFile").ToString(), storageId));
            // No timeout is passed, so a download uses the configured default or one minute.
            var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
            var result = await _handler.ExecuteAsync<Stream>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);
            if (result != null && result.Status == ResponseStatus.SUCCESS)
                return result.ResponseObject;
            return null;
        }

        /// <summary>
        /// Bigger uploads get longer timeouts. Example: 25 MiB is 26,214,400 bytes, which is below
        /// 52,428,800 (50 MiB) but at least 20,971,520 (20 MiB), so the timeout is 180 s.
        /// </summary>
        private TimeSpan GetRequestTimeout(long length) {
            if (length >= 50 * (1024 * 1024))
                return TimeSpan.FromSeconds(300);
            else if (length >= 20 * (1024 * 1024))
                return TimeSpan.FromSeconds(180);
            return TimeSpan.FromSeconds(100);
        }

        private async Task<IRequest> CreateRequestAsync(Uri uri, HttpMethod method, HttpContent content = null, TimeSpan? timeout = null) {
            // Each request fetches a token and writes it into the shared config, so the request
            // always carries the latest token. Without a provider, whatever token the config
            // already holds is used.
            if (_tokenProvider != null) {
                var token = await _tokenProvider.RetrieveTokenAsync().ConfigureAwait(false);
                _callContext.AccessToken = token.Token;
                _callContext.RefreshToken = token.RefreshToken;
                _callContext.ClientId = token.ClientId;
            }
            return new Request(uri) {
                Method = method,
                Content = content,
                Authorization = _callContext.AccessToken,
                Timeout = timeout ?? _requestTimeout ?? TimeSpan.FromMinutes(1),
                SessionId = _callContext.SessionId
            };
        }

        /// <summary>
        /// Marks an error response as retryable unless its status is 400, 403 or 404. Socket and
        /// connection failures are always retryable. For any other exception e.Result is left as
        /// the policy set it.
        /// </summary>
        private void RetryPolicy_OnIsTransient(object sender, OnIsTransientEventArgs e) {
            var excludedStatus = new[] { HttpStatusCode.BadRequest, HttpStatusCode.NotFound, HttpStatusCode.Forbidden };
            if (e.Exception is ResponseException) {
                var response = ((ResponseException)e.Exception).Response;
                e.Result = !excludedStatus.Contains(response.StatusCode);
            } else if (e.Exception.IsSocketException() || e.Exception.IsConnectionException()) {
                e.Result = true;
            }
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only records that disposal happened; no resources are released here.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                disposedValue = true;
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
