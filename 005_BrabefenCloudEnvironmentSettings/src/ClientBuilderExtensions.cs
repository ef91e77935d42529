/*
 * Builds environment settings clients from older kinds of input: a ready request config, a service
 * URL plus session id, or an authentication client. Each overload starts with a plain
 * RequestHandler. When a session manager is available, it wraps that handler in a
 * ClientSessionAwareRequestHandler. It then passes the config and handler to the obsolete client
 * constructor with a null cache, so every client built here gets its own new MemoryCache. All
 * overloads are marked obsolete in favour of the options-based constructor.
 */
using System;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;

namespace Brabefen.Cloud.EnvironmentSettings
{
    public static class ClientBuilderExtensions
    {
        [Obsolete("Please use EnvironmentSettingsServiceClient(EnvironmentSettingsClientOptions options) constructor instead")]
        public static IEnvironmentSettingsServiceClient CreateEnvironmentSettingsServiceClient(
            this IClientBuilder builder,
            IRequestConfig callContext,
            IClientSessionManager mgr,
            ITraceEventProvider logger = null)
        {
            // The caller's callContext is passed through unchanged; only the handler chain depends
            // on whether mgr is given.
            IRequestHandler innerHanlder = new RequestHandler();
            if (mgr != null)
                innerHanlder = new ClientSessionAwareRequestHandler(innerHanlder, mgr);
            return new EnvironmentSettingsServiceClient(callContext, null, innerHanlder, logger);
        }

        [Obsolete("Please use EnvironmentSettingsServiceClient(EnvironmentSettingsClientOptions options) constructor instead")]
        public static IEnvironmentSettingsServiceClient CreateEnvironmentSettingsServiceClient(
            this IClientBuilder builder,
            Uri serviceUrl,
            Guid sessionId,
            IClientSessionManager mgr,
            ITraceEventProvider logger = null)
        {
            // The session id goes into the new config so every request carries it; the access
            // token is filled only when a session manager can supply it.
            var requestConfig = new RequestConfig(serviceUrl) { SessionId = sessionId };
            IRequestHandler innerHandler = new RequestHandler();
            if (mgr != null)
            {
                // The token is read from the manager once, when the client is built, so the config
                // starts with the session's current token.
                requestConfig.AccessToken = mgr.Get(sessionId).Token;
                innerHandler = new ClientSessionAwareRequestHandler(innerHandler, mgr);
            }
            return new EnvironmentSettingsServiceClient(requestConfig, null, innerHandler, logger);
        }

        [Obsolete("Please use EnvironmentSettingsServiceClient(EnvironmentSettingsClientOptions options) constructor instead")]
        public static IEnvironmentSettingsServiceClient CreateEnvironmentSettingsServiceClient(
            this IClientBuilder builder,
            IRequestConfig callContext,
            IAuthenticationServiceClient authClient,
            ITraceEventProvider logger = null)
        {
            IRequestHandler innerHandler = new RequestHandler();
            // Both the auth client and its SessionManager must be non-null before the
            // session-aware wrapper is added; otherwise requests go through the plain handler.
            if (authClient != null && authClient.SessionManager != null)
                innerHandler = new ClientSessionAwareRequestHandler(innerHandler, authClient.SessionManager);
            return new EnvironmentSettingsServiceClient(callContext, null, innerHandler, logger);
        }

        [Obsolete("Please use EnvironmentSettingsServiceClient(EnvironmentSettingsClientOptions options) constructor instead")]
        public static IEnvironmentSettingsServiceClient CreateEnvironmentSettingsServiceClient(
            this IClientBuilder builder,
            Uri serviceUrl,
            IAuthenticationServiceClient authClient,
            string thumbPrint = null,
            ITraceEventProvider logger = null)
        {
            IRequestHandler innerHandler = new RequestHandler();
            if (authClient != null && authClient.SessionManager != null)
                innerHandler = new ClientSessionAwareRequestHandler(innerHandler, authClient.SessionManager);
            
            // The session id falls back to Guid.Empty when authClient is null, and the thumbprint
            // is passed through as given, possibly null.
            return new EnvironmentSettingsServiceClient(new RequestConfig(serviceUrl) { AccessToken = "auto-fill", SessionId = authClient?.SessionId ?? Guid.Empty, ThumbPrint = thumbPrint }, null, innerHandler, logger);
        }

        [Obsolete("Please use EnvironmentSettingsServiceClient(EnvironmentSettingsClientOptions options) constructor instead")]
        public static IEnvironmentSettingsServiceClient CreateEnvironmentSettingsServiceClient(
            this IClientBuilder builder,
            IAuthenticationServiceClient authClient,
            string thumbPrint = null,
            ITraceEventProvider logger = null)
        {
            IRequestHandler innerHandler = new RequestHandler();
            if (authClient != null && authClient.SessionManager != null)
                innerHandler = new ClientSessionAwareRequestHandler(innerHandler, authClient.SessionManager);

            // Blocks on service discovery, then uses the Url of the entry keyed by ServiceName as
            // the base address; the session id comes straight from authClient.
            return new EnvironmentSettingsServiceClient(new RequestConfig(authClient.DiscoverServicesAsync().ConfigureAwait(false).GetAwaiter().GetResult()[EnvironmentSettingsServiceClient.ServiceName].Url)
            { AccessToken = "auto-fill", SessionId = authClient.SessionId, ThumbPrint = thumbPrint }, null, innerHandler, logger);
        }
    }
}
