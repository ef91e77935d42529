/*
 * Calls the metric catalog HTTP API directly, with no caching, turning each query into one or more
 * GET requests. The constructor registers both URI templates in the shared request config. Each
 * method later looks its template up by key and formats it. It then builds a request through
 * CreateRequestAsync and runs it through the request handler under the retry policy. JSON
 * responses are read with Newtonsoft.Json, and the app query follows OData paging until the
 * reported count is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Metrics
{
    internal class MetricCatalogClientImpl : IMetricCatalogServiceClient
    {
        /// <summary>
        /// Page size sent as $top, so each page of the app query asks for at most 100 entries.
        /// </summary>
        private const int TOP = 100;
        private readonly IRequestHandler _handler;
        private readonly ITraceEventProvider _logger;
        private readonly IRetryPolicy _retry;
        private readonly IRequestConfig _callContext;
        private readonly ITokenProvider _tokenProvider;
        private readonly TimeSpan _requestTimout;
        /// <summary>
        /// Templates are keyed by name. {0} is the id; for the app query, {1} is the skip offset
        /// and {2} is the page size.
        /// </summary>
        private Dictionary<string, string> API_URIS = new Dictionary<string, string>
        {
            { "Metrics", "/api/v1.0/Metrics({0})" },
            { "GetMetricsByAppId", "/api/v1.0/Metrics?$filter=AppId eq {0}&$skip={1}&$top={2}&$count=true" }
        };

        public MetricCatalogClientImpl(IRequestConfig callContext, IRequestHandler requestHandler, IRetryPolicy retry, ITokenProvider tokenProvider = null, ITraceEventProvider logger = null, TimeSpan? defaultRequestTimout = null)
        {
            Guard.ArgumentNotNull(callContext, nameof(callContext));
            Guard.ArgumentNotNull(requestHandler, nameof(requestHandler));
            Guard.ArgumentNotNull(retry, nameof(retry));

            _callContext = callContext;
            // Both query methods resolve their templates from the config by these keys, so the
            // registration has to happen before any call.
            _callContext.AddApiUris(API_URIS);
            // Without a supplied timeout, each request gets one second.
            _requestTimout = defaultRequestTimout ?? TimeSpan.FromSeconds(1);
            _handler = requestHandler;
            _retry = retry;
            _tokenProvider = tokenProvider;
            _logger = logger;
        }

        /// <summary>
        /// Get information about a metric.
        /// </summary>
        /// <param name="metricId">Id of the metric to get</param>
        public Task<MetricCatalogEntryDTO> GetMetricByIdAsync(Guid metricId)
        {
            return GetMetricByIdAsync(metricId, CancellationToken.None);
        }

        /// <summary>
        /// Get information about a metric.
        /// </summary>
        /// <param name="metricId">Id of the metric to get</param>
        /// <param name="cancellationToken">Cancellation token used to cancel request</param>
        public async Task<MetricCatalogEntryDTO> GetMetricByIdAsync(Guid metricId, CancellationToken cancellationToken)
        {
            var uri = new Uri(string.Format(_callContext.GetUri("Metrics").ToString(), metricId.ToString()));
            var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
            var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);

            // A missing metric yields null before ThrowOnError runs, so a 404 is not raised as an
            // error. Any other failing status still throws.
            if(response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger?.TraceDetails($"MetricCatalogClient.GetMetricByIdAsync({metricId}): Metric was not found on server");
                return null;
            }
            response.ThrowOnError();

            return JsonConvert.DeserializeObject<MetricCatalogEntryDTO>(response.ContentString);
        }

        /// <summary>
        /// Gets metric information matching given appId, fetching all available pages.
        /// </summary>
        /// <param name="appId">Id of an app</param>
        public async Task<List<MetricCatalogEntryDTO>> GetMetricsByAppIdAsync(Guid appId)
        {
            return (await GetMetricsByAppIdAsync(appId, CancellationToken.None).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// Gets metric information matching given appId, fetching all available pages.
        /// </summary>
        /// <param name="appId">Id of an app</param>
        /// <param name="cancellationToken">Cancellation token used to cancel request</param>
        public async Task<IEnumerable<MetricCatalogEntryDTO>> GetMetricsByAppIdAsync(Guid appId, CancellationToken cancellationToken)
        {
            var hasMore = false;
            var metrics = new List<MetricCatalogEntryDTO>();
            var skip = 0;
            // Reads page after page until done. For example, with a count of 250, pages of 100,
            // 100 and 50 move skip to 100, 200 and 250, and 250 < 250 ends the loop.
            do
            {
                var uri = new Uri(string.Format(_callContext.GetUri("GetMetricsByAppId").ToString(), appId.ToString(), skip, TOP));
                var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
                var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);

                response.ThrowOnError();

                var resultContent = JsonConvert.DeserializeObject<ODataResponse<MetricCatalogEntryDTO>>(response.ContentString);
                skip = skip + resultContent.Value.Count();
                // An empty page ends the loop even if the count says more remain, which stops the
                // same request from repeating forever. A missing count makes the lifted comparison
                // false, so only one page is read.
                hasMore = skip < resultContent.Count && resultContent.Value.Any();

                if (hasMore)
                {
                    _logger?.TraceDetails($"MetricCatalogClient.GetMetricsByAppIdAsync({appId}): Fetched {skip} metrics and more available");
                }

                // Entries are appended in page order, giving the caller one flat list.
                metrics.AddRange(resultContent.Value);

            } while (hasMore);

            return metrics;
        }

        private async Task<IRequest> CreateRequestAsync(Uri uri, HttpMethod method)
        {
            // With a token provider, a fresh token is fetched before every request and written
            // into the shared config, where later requests reuse it. Without one, whatever
            // AccessToken the config already holds is sent.
            if(_tokenProvider != null)
            {
                var tokenResp = await _tokenProvider.RetrieveTokenAsync().ConfigureAwait(false);
                _callContext.AccessToken = tokenResp.Token;
                _callContext.RefreshToken = tokenResp.RefreshToken;
                _callContext.ClientId = tokenResp.ClientId;
            }

            return new Request(uri) { Method = method, Authorization = _callContext.AccessToken, Timeout = _requestTimout, SessionId = _callContext.SessionId };
        }

        /// <summary>
        /// Executes client cleanup tasks
        /// </summary>
        public void Dispose()
        {
        }
    }
}
