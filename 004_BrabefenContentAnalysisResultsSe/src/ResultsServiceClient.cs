using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.ContentAnalysis.ResultsService.Client.Contracts;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace Brabefen.ContentAnalysis.ResultsService.Client
{
    public class ResultsServiceClient : IResultsServiceClient, IDisposable
    {
        public const string ServiceName = "ContentAnalysisResultsService";

        private readonly IRequestConfig _callContext;
        private readonly IRequestHandler _handler;
        private readonly ITokenProvider _tokenProvider;
        private readonly TimeSpan _requestTimeout;
        private readonly IRetryPolicy _retryPolicy;

        private readonly Dictionary<string, string> Api_Uris =
            new Dictionary<string, string>
            {
                { "RetentionInfo", "api/v1.1/Retention({0})" }
            };

        public ResultsServiceClient(ResultsServiceClientOptions options)
        {
            Guard.ArgumentNotNull(options, nameof(options));

            _callContext = new RequestConfig(options.ServiceUrl);
            _callContext.AddApiUris(Api_Uris);

            if (options.RetryFactory != null)
            {
                var retryConfigName = "HierarchicalStorageServiceClient" +
                    $"{options.RetryCount}_{options.RetryInitialInterval.Ticks}_{options.RetryIncrement.Ticks}";

                _retryPolicy = options.RetryFactory.GetRetryPolicy(retryConfigName, options.RetryCount, options.RetryInitialInterval, options.RetryIncrement,
                                    TimeSpan.FromSeconds(1),
                                    TimeSpan.FromSeconds(2),
                                    TimeSpan.FromSeconds(3));
                _retryPolicy.OnIsTransient += RetryPolicy_OnIsTransient;
            }

            _retryPolicy = _retryPolicy ?? new NoRetryPolicy();

            _tokenProvider = options.TokenProvider;
            _handler = options.InnerHandler ?? new RequestHandler();
            _requestTimeout = options.DefaultRequestTimeout;
        }

        public async Task<FileRetentionDto> GetRetentionInfoAsync(int fileId, CancellationToken cancellationToken)
        {
            var uri = new Uri(string.Format(_callContext.GetUri("RetentionInfo").ToString(), fileId));

            var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
            var response = await _handler.ExecuteAsync<FileRetentionDto>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);
            if (response != null && response.Status == ResponseStatus.OK)
            {
                return JsonConvert.DeserializeObject<FileRetentionDto>(response.ContentString);
            }

            return null;
        }

        private async Task<IRequest> CreateRequestAsync(Uri uri, HttpMethod method, HttpContent content = null)
        {
            if (_tokenProvider != null)
            {
                var accessToken = await _tokenProvider.RetrieveTokenAsync().ConfigureAwait(false);
                _callContext.AccessToken = accessToken.Token;
                _callContext.RefreshToken = accessToken.RefreshToken;
                _callContext.ClientId = accessToken.ClientId;
            }

            return new Request(uri)
            {
                Method = method,
                Content = content,
                Authorization = _callContext.AccessToken,
                Timeout = _requestTimeout,
                SessionId = _callContext.SessionId
            };
        }

        private void RetryPolicy_OnIsTransient(object sender, OnIsTransientEventArgs e)
        {
            var nonTransientStatuses = new[]
            {
                HttpStatusCode.BadRequest,
                HttpStatusCode.NotFound,
                HttpStatusCode.Forbidden
            };

            if (e.Exception is ResponseException)
            {
                var response = ((ResponseException)e.Exception).Response;
                e.Result = !nonTransientStatuses.Contains(response.StatusCode);
                return;
            }

            if (e.Exception is HttpRequestException && e.Exception.InnerException != null && e.Exception.InnerException is SocketException)
            {
                e.Result = true;
            }
        }

        #region IDisposable Support

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
