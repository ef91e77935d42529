/*
 * Holds the settings used to build the metric catalog client. The constructor rejects a null base
 * URI or token provider with ArgumentNullException. It also fills in defaults: three retries, a
 * one second initial interval, a two second increment, a ten second request timeout and two hours
 * of cache expiration. The remaining properties stay null until set.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
using Brabefen.Cloud.Core.Web;

namespace Brabefen.Cloud.Metrics
{
    public class MetricCatalogClientOptions
    {
        public MetricCatalogClientOptions(Uri baseUri, ITokenProvider tokenProvider)
        {
            if(baseUri == null) { throw new ArgumentNullException(nameof(baseUri)); }
            if(tokenProvider == null) { throw new ArgumentNullException(nameof(tokenProvider)); }

            BaseUri = baseUri;
            TokenProvider = tokenProvider;
            RetryCount = 3;
            InitialInterval = TimeSpan.FromSeconds(1);
            Increment = TimeSpan.FromSeconds(2);
            DefualtRequestTimout = TimeSpan.FromSeconds(10);
            CacheExpiration = TimeSpan.FromHours(2);
        }

        public Uri BaseUri { get; private set; }

        public ITokenProvider TokenProvider { get; private set; }

        /// <summary>
        /// When null, a new RequestHandler is used.
        /// </summary>
        public IRequestHandler InnerHandler { get; set; }

        /// <summary>
        /// When null, no retries are made.
        /// </summary>
        public IRetryFactory RetryFactory { get; set; }

        public ITraceEventProvider Logger { get; set; }

        /// <summary>
        /// When null, a shared static in-memory cache is used.
        /// </summary>
        public System.Runtime.Caching.ObjectCache CustomCache { get; set; }

        public TimeSpan CacheExpiration { get; set; }

        public TimeSpan DefualtRequestTimout { get; set; }

        public int RetryCount { get; set; }

        public TimeSpan InitialInterval { get; set; }

        public TimeSpan Increment { get; set; }
    }
}
