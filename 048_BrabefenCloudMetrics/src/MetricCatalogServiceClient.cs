using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;

namespace Brabefen.Cloud.Metrics
{
    public class MetricCatalogServiceClient : IMetricCatalogServiceClient
    {
        public const string ServiceName = "MetricCatalogService";
        private readonly IMetricCatalogServiceClient _compositeClient;

        public MetricCatalogServiceClient(MetricCatalogClientOptions options)
        {
            Guard.ArgumentNotNull(options, nameof(options));

            IRetryPolicy retryPolicy;

            if(options.RetryFactory != null)
            { 
                var hash = $"{options.RetryCount}_{options.InitialInterval.Ticks}_{options.Increment.Ticks}";
                retryPolicy = options.RetryFactory.GetRetryPolicy("MetricCatalogServiceClient" + hash, options.RetryCount, options.InitialInterval, options.Increment, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
                retryPolicy.OnIsTransient += _retryPolicy_OnIsTransient;
            }
            else
            {
                retryPolicy = new NoRetryPolicy();
            }

            var serviceContext = new RequestConfig(options.BaseUri);
            var handler = options.InnerHandler ?? new RequestHandler();
            var client = new MetricCatalogClientImpl(serviceContext, handler, retryPolicy, options.TokenProvider, options.Logger, options.DefualtRequestTimout);
            _compositeClient = new MetricCatalogClientCacheDecorator(client, options.CacheExpiration, options.CustomCache, options.Logger);
        }

        [Obsolete("Please use MetricCatalogServiceClient(MetricCatalogClientOptions options) constructor instead")]
        public MetricCatalogServiceClient(RequestConfig serviceContext, IRequestHandler handler, TimeSpan? timeToUpdateCache = null, ITraceEventProvider logger = null)
        {
            Guard.ArgumentNotNull(serviceContext, nameof(serviceContext));

            var config = serviceContext;
            var httpHandler = handler;
            if (handler == null)
            {
                httpHandler = new RequestHandler();
            }

            var client = new MetricCatalogClientImpl(config, httpHandler, new NoRetryPolicy(), logger:logger);
            _compositeClient = new MetricCatalogClientCacheDecorator(client, timeToUpdateCache, logger:logger);
        }

        /// <summary>
        /// Get information about a metric. If system is using a cache and metric information was fetched recently the cached version will be returned.
        /// </summary>
        /// <param name="metricId">Id of the metric to get</param>
        public Task<MetricCatalogEntryDTO> GetMetricByIdAsync(Guid metricId)
        {
            return _compositeClient.GetMetricByIdAsync(metricId);
        }

        /// <summary>
        /// Get information about a metric. If system is using a cache and metric information was fetched recently the cached version will be returned.
        /// </summary>
        /// <param name="metricId">Id of the metric to get</param>
        /// <param name="cancellationToken">Cancellation token used to cancel request</param>
        public Task<MetricCatalogEntryDTO> GetMetricByIdAsync(Guid metricId, CancellationToken cancellationToken)
        {
            return _compositeClient.GetMetricByIdAsync(metricId, cancellationToken);
        }

        /// <summary>
        /// Gets metric information matching given appId.
        /// If system is using a cache and metric information was fetched recently the cached version will be returned.
        /// </summary>
        /// <param name="appId">Id of an app</param>
        public Task<List<MetricCatalogEntryDTO>> GetMetricsByAppIdAsync(Guid appId)
        {
            return _compositeClient.GetMetricsByAppIdAsync(appId);
        }

        /// <summary>
        /// Gets metric information matching given appId.
        /// If system is using a cache and metric information was fetched recently the cached version will be returned.
        /// </summary>
        /// <param name="appId">Id of an app</param>
        /// <param name="cancellationToken">Cancellation token used to cancel request</param>
        public Task<IEnumerable<MetricCatalogEntryDTO>> GetMetricsByAppIdAsync(Guid appId, CancellationToken cancellationToken)
        {
            return _compositeClient.GetMetricsByAppIdAsync(appId, cancellationToken);
        }

        /// <summary>
        /// Executes client cleanup tasks
        /// </summary>
        public void Dispose()
        {
            _compositeClient.Dispose();
        }
        
        private void _retryPolicy_OnIsTransient(object sender, OnIsTransientEventArgs e)
        {
            var notAvailableStatusCodes = new[] { HttpStatusCode.Conflict, HttpStatusCode.BadRequest, HttpStatusCode.NotFound, HttpStatusCode.Forbidden };
            if (e.Exception is Core.Server.Interfaces.ResponseException)
            {
                var response = ((Core.Server.Interfaces.ResponseException)e.Exception).Response;
                e.Result = !notAvailableStatusCodes.Contains(response.StatusCode);
            }
            else if (e.Exception.IsSocketException() || e.Exception.IsConnectionException())
            {
                e.Result = true;
            }
        }
    }
}
