using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Metrics
{
    internal class MetricCatalogClientCacheDecorator : IMetricCatalogServiceClient
    {
        private const string MEMORY_CACHE_NAME = "MetricCatalogServiceClientCache";
        private readonly TimeSpan DEFAULT_EXPIRATION = TimeSpan.FromHours(2);
        private readonly TimeSpan _cacheExpiration;
        private readonly IMetricCatalogServiceClient _client;
        private readonly ITraceEventProvider _logger;
        private static readonly ObjectCache _defaultCache = new MemoryCache(MEMORY_CACHE_NAME);
        private readonly ObjectCache _cache;

        public MetricCatalogClientCacheDecorator(IMetricCatalogServiceClient client, TimeSpan? cacheExpiration = null, ObjectCache cache = null, ITraceEventProvider logger = null)
        {
            Guard.ArgumentNotNull(client, nameof(client));

            _cache = cache ?? _defaultCache;

            _client = client;
            _cacheExpiration = cacheExpiration ?? DEFAULT_EXPIRATION;
            _logger = logger;
        }

        /// <summary>
        /// Get information about a metric. If system is using a cache and metric information was fetched recently the cached version will be returned.
        /// </summary>
        /// <param name="metricId">Id of the metric to get</param>
        public Task<MetricCatalogEntryDTO> GetMetricByIdAsync(Guid metricId)
        {
            return GetMetricByIdAsync(metricId, CancellationToken.None);
        }

        /// <summary>
        /// Get information about a metric. If system is using a cache and metric information was fetched recently the cached version will be returned.
        /// </summary>
        /// <param name="metricId">Id of the metric to get</param>
        /// <param name="cancellationToken">Cancellation token used to cancel request</param>
        public async Task<MetricCatalogEntryDTO> GetMetricByIdAsync(Guid metricId, CancellationToken cancellationToken)
        {
            var cacheKey = "Metric_" + metricId.ToString();

            if (_cache[cacheKey] is MetricCatalogEntryDTO cachedMetric)
            {
                _logger?.TraceDetails($"MetricCatalogClient.GetMetricByIdAsync({metricId}): Using cached metric");
                return cachedMetric;
            }

            _logger?.TraceDetails($"MetricCatalogClient.GetMetricByIdAsync({metricId}): Can't find metric in cache fetching from service");
            var metric = await _client.GetMetricByIdAsync(metricId, cancellationToken).ConfigureAwait(false);
            if (metric != null)
            {
                _cache.Set(cacheKey, metric, DateTimeOffset.UtcNow.Add(_cacheExpiration));

                return metric;
            }

            return null;
        }

        /// <summary>
        /// Gets metric information matching given appId.
        /// If system is using a cache and metric information was fetched recently the cached version will be returned.
        /// </summary>
        /// <param name="appId">Id of an app</param>
        public async Task<List<MetricCatalogEntryDTO>> GetMetricsByAppIdAsync(Guid appId)
        {
            return (await GetMetricsByAppIdAsync(appId, CancellationToken.None).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// Gets metric information matching given appId.
        /// If system is using a cache and metric information was fetched recently the cached version will be returned.
        /// </summary>
        /// <param name="appId">Id of an app</param>
        /// <param name="cancellationToken">Cancellation token used to cancel request</param>
        public async Task<IEnumerable<MetricCatalogEntryDTO>> GetMetricsByAppIdAsync(Guid appId, CancellationToken cancellationToken)
        {
            var cacheKey = "AppMetrics_" + appId.ToString();

            if (_cache[cacheKey] is IEnumerable<MetricCatalogEntryDTO> metrics)
            {
                _logger?.TraceDetails($"MetricCatalogClient.GetMetricsByAppIdAsync({appId}): Using cached AppMetrics");
                return metrics;
            }

            _logger?.TraceDetails($"MetricCatalogClient.GetMetricsByAppIdAsync({appId}): Can't find app metrics in cache fetching from service");
            var appMetricResponse = await _client.GetMetricsByAppIdAsync(appId, cancellationToken).ConfigureAwait(false);
            _cache.Set(cacheKey, appMetricResponse, DateTimeOffset.UtcNow.Add(_cacheExpiration));

            return appMetricResponse;
        }

        /// <summary>
        /// Executes client cleanup tasks
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
