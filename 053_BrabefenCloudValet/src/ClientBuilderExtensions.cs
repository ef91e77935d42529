/*
 * Five deprecated extension overloads on IClientBuilder each build a ValetClient from a request
 * configuration, a request handler and an optional trace logger. Each overload starts from a plain
 * RequestHandler and wraps it in a ClientSessionAwareRequestHandler only when a session manager is
 * available, either passed in directly or read from the authentication client. The overloads
 * differ in where the configuration comes from: passed in whole, built from a URL and session id,
 * or built from a URL found through service discovery.
 */
using System;
using System.Threading.Tasks;

using Brabefen.Cloud.Valet.Contracts;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Valet
{
    public static class ClientBuilderExtensions
    {
        [Obsolete("Use ValetClient(ValetClientOptions options) constructor instead")]
        public static IValetClient CreateValetClient(this IClientBuilder builder, IRequestConfig callContext, IClientSessionManager mgr, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();

            // The handler is wrapped only for a non-null manager; with null, the client uses the
            // bare RequestHandler.
            if (mgr != null)
            {
                handler = new ClientSessionAwareRequestHandler(handler, mgr);
            }

            return new ValetClient(callContext, handler, logger);
        }

        [Obsolete("Use ValetClient(ValetClientOptions options) constructor instead")]
        public static IValetClient CreateValetClient(this IClientBuilder builder, Uri serviceUrl, Guid sessionId, IClientSessionManager mgr, ITraceEventProvider logger = null)
        {
            // The config is created from the URL with the session id attached before any token is
            // set.
            IRequestConfig cfg = new RequestConfig(serviceUrl)
            {
                SessionId = sessionId
            };

            IRequestHandler handler = new RequestHandler();

            if (mgr != null)
            {
                // The token of the session found by sessionId is copied into the config, so
                // requests start with it. This happens only when mgr is non-null; otherwise
                // AccessToken stays unset.
                cfg.AccessToken = mgr.Get(sessionId).Token;
                handler = new ClientSessionAwareRequestHandler(handler, mgr);
            }

            return new ValetClient(cfg, handler, logger);
        }

        [Obsolete("Use ValetClient(ValetClientOptions options) constructor instead")]
        public static IValetClient CreateValetClient(this IClientBuilder builder, IRequestConfig callContext, IAuthenticationServiceClient authClient, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();

            // Both checks are needed because the session manager is read from the auth client; if
            // either is null, the handler stays unwrapped.
            if (authClient != null && authClient.SessionManager != null)
            {
                handler = new ClientSessionAwareRequestHandler(handler, authClient.SessionManager);
            }

            return new ValetClient(callContext, handler, logger);
        }

        [Obsolete("Use ValetClient(ValetClientOptions options) constructor instead")]
        public static IValetClient CreateValetClient(this IClientBuilder builder, Uri serviceUrl, IAuthenticationServiceClient authClient, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();

            if (authClient != null && authClient.SessionManager != null)
            {
                handler = new ClientSessionAwareRequestHandler(handler, authClient.SessionManager);
            }

            // Without an auth client, the session id falls back to Guid.Empty while the URL and
            // thumbprint are still applied.
            return
                new ValetClient(new RequestConfig(serviceUrl)
                {
                    AccessToken = "auto-fill",
                    SessionId = authClient != null ? authClient.SessionId : Guid.Empty,
                    ThumbPrint = thumbPrint
                }, handler, logger);
        }

        [Obsolete("Use ValetClient(ValetClientOptions options) constructor instead")]
        public static IValetClient CreateValetClient(this IClientBuilder builder, IAuthenticationServiceClient authClient, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();

            if (authClient != null && authClient.SessionManager != null)
            {
                handler = new ClientSessionAwareRequestHandler(handler, authClient.SessionManager);
            }

            // Blocks the calling thread until discovery completes. The result is indexed by the
            // key "Valet", and that entry's Url becomes the service address below.
            var svcs = authClient.DiscoverServicesAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            return
                new ValetClient(new RequestConfig(svcs["Valet"].Url)
                {
                    AccessToken = "auto-fill",
                    SessionId = authClient.SessionId,
                    ThumbPrint = thumbPrint
                }, handler, logger);
        }
    }
}
