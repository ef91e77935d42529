/*
 * Builds metric service clients by pairing a request configuration with a request handler chain.
 * Most overloads start from a plain RequestHandler. When a session source is supplied, they wrap
 * it in a session-aware decorator: a client-session one (from a manager or an authentication
 * client's manager) or an app-local one. Overloads taking a Uri build the RequestConfig
 * themselves, while those taking a RequestConfig pass it on unchanged. The last overload uses the
 * caller's handler as is.
 */
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;
using System;

namespace Brabefen.Cloud.Metrics
{
    /// <summary>
    /// Defines methods for creating <see cref="IMetricServiceClient"/> instances.
    /// </summary>
    public static class MetricServiceFactory
    {
        /// <summary>
        /// A null manager leaves the handler undecorated, so the client gets no session-aware
        /// wrapping.
        /// </summary>
        public static IMetricServiceClient CreateClient(RequestConfig callContext, Guid appId, IClientSessionManager mgr, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();
            if (mgr != null)
                handler = new ClientSessionAwareRequestHandler(handler, mgr);

            return new MetricServiceClient(callContext, appId, handler, logger);
        }

        public static IMetricServiceClient CreateClient(Uri serviceUrl, Guid appId, Guid sessionId, IClientSessionManager mgr, ITraceEventProvider logger = null)
        {
            var callContext = new RequestConfig(serviceUrl) {SessionId = sessionId};
            IRequestHandler handler = new RequestHandler();
            if (mgr != null)
            {
                // The token is copied once, at creation, from the session the manager returns for
                // sessionId. Without a manager, AccessToken is left unset and only SessionId is
                // filled in.
                callContext.AccessToken = mgr.Get(sessionId).Token;
                handler = new ClientSessionAwareRequestHandler(handler, mgr);
            }

            return new MetricServiceClient(callContext, appId, handler, logger);
        }

        public static IMetricServiceClient CreateClient(RequestConfig callContext, Guid appId, IAuthenticationServiceClient authClient, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();
            // Both authClient and its SessionManager must be non-null for the wrapper to be added;
            // if either is missing, the handler stays plain.
            if (authClient != null && authClient.SessionManager != null)
                handler = new ClientSessionAwareRequestHandler(handler, authClient.SessionManager);

            return new MetricServiceClient(callContext, appId, handler, logger);
        }

        public static IMetricServiceClient CreateClient(Uri serviceUrl, Guid appId, IAuthenticationServiceClient authClient, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();
            if (authClient != null && authClient.SessionManager != null)
                handler = new ClientSessionAwareRequestHandler(handler, authClient.SessionManager);

            // A null authClient gives Guid.Empty as the session id, and AccessToken is always the
            // literal "auto-fill" here, whatever authClient holds.
            return new MetricServiceClient(new RequestConfig(serviceUrl) { AccessToken = "auto-fill", SessionId = authClient != null ? authClient.SessionId : Guid.Empty, ThumbPrint = thumbPrint }, appId, handler, logger);
        }

        [Obsolete("Deprecated, Use CreateAppClient(Uri serviceUrl, Guid appId, IRequestHandler handler, string thumbPrint = null, ITraceEventProvider logger = null) instead")]
        public static IMetricServiceClient CreateAppClient(RequestConfig callContext, Guid appId, Guid sessionId, IAppLocalSessionManager mgr, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();
            if (mgr != null)
                handler = new AppSessionAwareRequestHandler(handler, sessionId, mgr);

            return new MetricServiceClient(callContext, appId, handler, logger);
        }

        [Obsolete("Deprecated, Use CreateAppClient(Uri serviceUrl, Guid appId, IRequestHandler handler, string thumbPrint = null, ITraceEventProvider logger = null) instead")]
        public static IMetricServiceClient CreateAppClient(Uri serviceUrl, Guid appId, Guid sessionId, IAppLocalSessionManager sessionMgr, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();
            if (sessionMgr != null)
                handler = new AppSessionAwareRequestHandler(handler, sessionId, sessionMgr);

            // Besides SessionId, this builds the same config as the authentication-client Uri
            // overload: literal AccessToken and optional ThumbPrint.
            return new MetricServiceClient(new RequestConfig(serviceUrl) { AccessToken = "auto-fill", SessionId = sessionId, ThumbPrint = thumbPrint }, appId, handler, logger);
        }

        public static IMetricServiceClient CreateAppClient(Uri serviceUrl, Guid appId, IRequestHandler handler, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            // The handler is passed through exactly as given, with no wrapping, and the config
            // sets no SessionId.
            return new MetricServiceClient(new RequestConfig(serviceUrl) { AccessToken = "auto-fill", ThumbPrint = thumbPrint }, appId, handler, logger);
        }
    }
}
