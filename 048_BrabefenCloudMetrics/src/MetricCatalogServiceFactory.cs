using System;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;

namespace Brabefen.Cloud.Metrics
{
    /// <summary>
    /// Wrapper for client instance creation
    /// </summary>
    [Obsolete("Please use MetricCatalogServiceClient(MetricCatalogClientOptions options) constructor instead")]
    public static class MetricCatalogServiceFactory
    {
        /// <summary>
        /// Create an instance of Client
        /// </summary>
        /// <param name="callContext">Http call context</param>
        /// <param name="appId">Id of an app that call comes from</param>
        /// <param name="mgr">ClientSessionManager that should be used to retrieve access tokens  (Normally users of the application should be loaded in this object)</param>
        /// <param name="timeToUpdateCache">Cache expiration time. Default value is null and the default expiration will be used</param>
        /// <param name="logger">Trace event logger instance</param>
        public static IMetricCatalogServiceClient CreateClient(RequestConfig callContext, Guid appId, IClientSessionManager mgr, TimeSpan? timeToUpdateCache = null, ITraceEventProvider logger = null)
        {
            IRequestHandler httpHandler = new RequestHandler();
            if (mgr != null)
            {
                httpHandler = new ClientSessionAwareRequestHandler(httpHandler, mgr);
            }
            return new MetricCatalogServiceClient(callContext, httpHandler, timeToUpdateCache, logger);
        }

        /// <summary>
        /// Create an instance of Client
        /// </summary>
        /// <param name="serviceUrl">Base address of server endpoint</param>
        /// <param name="sessionId">SSO session id should be provide to client at construction time</param>
        /// <param name="mgr">ClientSessionManager that should be used to retrieve access tokens  (Normally users of the application should be loaded in this object)</param>
        /// <param name="timeToUpdateCache">Cache expiration time. Default value is null and the default expiration will be used</param>
        /// <param name="thumbPrint">Certificate thumbprint for server validation</param>
        /// <param name="logger">Trace event logger instance</param>
        public static IMetricCatalogServiceClient CreateClient(Uri serviceUrl, Guid sessionId, IClientSessionManager mgr, TimeSpan? timeToUpdateCache = null, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            var config = new RequestConfig(serviceUrl) { SessionId = sessionId, ThumbPrint = thumbPrint };

            IRequestHandler httpHandler = new RequestHandler();
            if (mgr != null)
            {
                config.AccessToken = mgr.Get(sessionId).Token;
                httpHandler = new ClientSessionAwareRequestHandler(httpHandler, mgr);
            }
            return new MetricCatalogServiceClient(config, httpHandler, timeToUpdateCache, logger);
        }

        /// <summary>
        /// Create an instance of Client
        /// </summary>
        /// <param name="callContext">Http call context</param>
        /// <param name="authClient">SSO client instance</param>
        /// <param name="timeToUpdateCache">Cache expiration time. Default value is null and the default expiration will be used</param>
        /// <param name="logger">Trace event logger instance</param>
        public static IMetricCatalogServiceClient CreateClient(RequestConfig callContext, IAuthenticationServiceClient authClient, TimeSpan? timeToUpdateCache = null, ITraceEventProvider logger = null)
        {
            IRequestHandler httpHandler = new RequestHandler();
            if (authClient != null && authClient.SessionManager != null)
            {
                httpHandler = new ClientSessionAwareRequestHandler(httpHandler, authClient.SessionManager);
            }
            return new MetricCatalogServiceClient(callContext, httpHandler, timeToUpdateCache, logger);
        }

        /// <summary>
        /// Create an instance of Client
        /// </summary>
        /// <param name="serviceUrl">Base address of server endpoint</param>
        /// <param name="authClient">SSO client instance</param>
        /// <param name="timeToUpdateCache">Cache expiration time. Default value is null and the default expiration will be used</param>
        /// <param name="thumbPrint">Certificate thumbprint for server validation</param>
        /// <param name="logger">Trace event logger instance</param>
        public static IMetricCatalogServiceClient CreateClient(Uri serviceUrl, IAuthenticationServiceClient authClient, TimeSpan? timeToUpdateCache = null, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            IRequestHandler httpHandler = new RequestHandler();
            if (authClient != null && authClient.SessionManager != null)
            {
                httpHandler = new ClientSessionAwareRequestHandler(httpHandler, authClient.SessionManager);
            }
            return new MetricCatalogServiceClient(new RequestConfig(serviceUrl) { AccessToken = "auto-fill", SessionId = authClient != null ? authClient.SessionId : Guid.Empty, ThumbPrint = thumbPrint }, httpHandler, timeToUpdateCache, logger);
        }

        /// <summary>
        /// Create an instance of Client
        /// </summary>
        /// <param name="callContext">Http call context</param>
        /// <param name="sessionId">SSO session id should be provide to client at construction time</param>
        /// <param name="mgr">Object used to create and retrieve SSO access tokens for app</param>
        /// <param name="timeToUpdateCache">Cache expiration time. Default value is null and the default expiration will be used</param>
        /// <param name="logger">Trace event logger instance</param>
        [Obsolete("Deprecated, Use IClientBuilder.CreateMetricCatalogServiceAppClient(Uri metricCatalogServiceUrl, Uri authServiceUrl, IUserContextProvider userContext, ITraceEventProvider logger, TimeSpan? timeToUpdateCache = null, string thumbPrint = null) instead")]
        public static IMetricCatalogServiceClient CreateAppClient(RequestConfig callContext, Guid sessionId, IAppLocalSessionManager mgr, TimeSpan? timeToUpdateCache = null, ITraceEventProvider logger = null)
        {
            IRequestHandler httpHandler = new RequestHandler();
            if (mgr != null)
            {
                httpHandler = new AppSessionAwareRequestHandler(httpHandler, sessionId, mgr);
            }
            return new MetricCatalogServiceClient(callContext, httpHandler, timeToUpdateCache, logger);
        }

        /// <summary>
        /// Create an instance of Client
        /// </summary>
        /// <param name="serviceUrl">Base address of server endpoint</param>
        /// <param name="sessionId">SSO session id should be provide to client at construction time</param>
        /// <param name="sessionMgr">Object used to create and retrieve SSO access tokens for app</param>
        /// <param name="timeToUpdateCache">Cache expiration time. Default value is null and the default expiration will be used</param>
        /// <param name="thumbPrint">Certificate thumbprint for server validation</param>
        /// <param name="logger">Trace event logger instance</param>
        [Obsolete("Deprecated, Use IClientBuilder.CreateMetricCatalogServiceAppClient(Uri metricCatalogServiceUrl, Uri authServiceUrl, IUserContextProvider userContext, ITraceEventProvider logger, TimeSpan? timeToUpdateCache = null, string thumbPrint = null) instead")]
        public static IMetricCatalogServiceClient CreateAppClient(Uri serviceUrl, Guid sessionId, IAppLocalSessionManager sessionMgr, TimeSpan? timeToUpdateCache = null, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            IRequestHandler httpHandler = new RequestHandler();
            if (sessionMgr != null)
            {
                httpHandler = new AppSessionAwareRequestHandler(httpHandler, sessionId, sessionMgr);
            }
            return new MetricCatalogServiceClient(new RequestConfig(serviceUrl) { AccessToken = "auto-fill", SessionId = sessionId, ThumbPrint = thumbPrint }, httpHandler, timeToUpdateCache, logger);
        }

        /// <summary>
        /// Create an instance of Client
        /// </summary>
        /// <param name="serviceUrl">Base address of server endpoint</param>
        /// <param name="handler">IRequestHandler will be used to send session to server by the client through HTTP</param>
        /// <param name="timeToUpdateCache">Cache expiration time. Default value is null and the default expiration will be used</param>
        /// <param name="thumbPrint">Certificate thumbprint for server validation</param>
        /// <param name="logger">Trace event logger instance</param>
        [Obsolete("Deprecated, Use IClientBuilder.CreateMetricCatalogServiceAppClient(Uri metricCatalogServiceUrl, Uri authServiceUrl, IUserContextProvider userContext, ITraceEventProvider logger, TimeSpan? timeToUpdateCache = null, string thumbPrint = null) instead")]
        public static IMetricCatalogServiceClient CreateAppClient(Uri serviceUrl, IRequestHandler handler, TimeSpan? timeToUpdateCache = null, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            return new MetricCatalogServiceClient(new RequestConfig(serviceUrl) { AccessToken = "auto-fill", ThumbPrint = thumbPrint }, handler, timeToUpdateCache, logger);
        }
    }
}
