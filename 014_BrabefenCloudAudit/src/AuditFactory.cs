/*
 * Builds audit events and AuditServiceClient instances from different mixes of inputs. Each
 * CreateClient variant starts from a plain RequestHandler and, when a session manager is
 * available, wraps it in a session-aware handler. It then passes that handler to the client along
 * with the request configuration. Some overloads forward directly to the static helpers on
 * AuditServiceClient, while the rest repeat that wiring inline.
 */
using System;
using System.Collections.Generic;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;

namespace Brabefen.Cloud.Audit
{
    // ReSharper disable once InconsistentNaming
    public class AuditFactory : IAuditServiceFactory
    {
        public IAuditEventDTO CreateAuditEvent(Guid metricId, ICoreServiceFactory factory, string action = null,
            string entityName = null, string entity = null, Dictionary<string, string> props = null,
            string entitySnapshot = null)
        {
            // The snapshot string is passed into the static helper's object parameter, so it goes
            // through the factory's JSON serializer instead of being stored as given.
            return AuditServiceClient.CreateAuditEvent(metricId, factory, action, entityName, entity, props,
                entitySnapshot);
        }

        public IAuditServiceClient CreateClient(IRequestConfig callContext, Guid appId, IClientSessionManager mgr,
            ITraceEventProvider logger = null)
        {
            // The plain handler is the innermost layer. With no manager, the client sends requests
            // with whatever token the supplied configuration already holds.
            IRequestHandler customHandler = new RequestHandler();
            if (mgr != null)
            {
                customHandler = new ClientSessionAwareRequestHandler(customHandler, mgr);
            }

            return new AuditServiceClient(callContext, appId, customHandler, logger);
        }

        public IAuditServiceClient CreateClient(Uri serviceUrl, Guid appId, Guid sessionId, IClientSessionManager mgr,
            ITraceEventProvider logger = null)
        {
            var callContext = new RequestConfig(serviceUrl) {SessionId = sessionId};
            IRequestHandler customHandler = new RequestHandler();

            if (mgr != null)
            {
                // The access token is read from the manager once, at creation. The wrapping
                // handler gets the manager itself for use on each request.
                callContext.AccessToken = mgr.Get(sessionId).Token;
                customHandler = new ClientSessionAwareRequestHandler(customHandler, mgr);
            }

            return new AuditServiceClient(callContext, appId, customHandler, logger);
        }

        public IAuditServiceClient CreateClient(IRequestConfig callContext, Guid appId, IAuthenticationServiceClient authClient,
            ITraceEventProvider logger = null)
        {
            IRequestHandler customHandler = new RequestHandler();
            // Both the auth client and its session manager must be present. Otherwise the client
            // uses the unwrapped handler.
            if (authClient != null && authClient.SessionManager != null)
            {
                customHandler = new ClientSessionAwareRequestHandler(customHandler, authClient.SessionManager);
            }

            return new AuditServiceClient(callContext, appId, customHandler, logger);
        }

        public IAuditServiceClient CreateClient(Uri serviceUrl, Guid appId, IAuthenticationServiceClient authClient, string thumbPrint = null,
            ITraceEventProvider logger = null)
        {
            return AuditServiceClient.CreateClient(serviceUrl, appId, authClient, thumbPrint, logger);
        }

        [Obsolete(
            "Deprecated, Use CreateAppClient(Uri serviceUrl, Guid appId, IRequestHandler handler, string thumbPrint = null, ITraceEventProvider logger = null) instead")]
        public IAuditServiceClient CreateAppClient(IRequestConfig callContext, Guid appId, Guid sessionId,
            IAppLocalSessionManager mgr,
            ITraceEventProvider logger = null)
        {
            IRequestHandler customHandler = new RequestHandler();
            if (mgr != null)
            {
                // In this overload the session id goes to the app session-aware handler rather
                // than into the request configuration.
                customHandler = new AppSessionAwareRequestHandler(customHandler, sessionId, mgr);
            }

            return new AuditServiceClient(callContext, appId, customHandler, logger);
        }

        [Obsolete(
            "Deprecated, Use CreateAppClient(Uri serviceUrl, Guid appId, IRequestHandler handler, string thumbPrint = null, ITraceEventProvider logger = null) instead")]
        public IAuditServiceClient CreateAppClient(Uri serviceUrl, Guid appId, Guid sessionId,
            IAppLocalSessionManager sessionMgr,
            string thumbPrint = null, ITraceEventProvider logger = null)
        {

            IRequestHandler customHandler = new RequestHandler();
            if (sessionMgr != null)
            {
                customHandler = new AppSessionAwareRequestHandler(customHandler, sessionId, sessionMgr);
            }

            // The access token is set to a fixed literal rather than a session token. It sits
            // alongside the same session id the app session handler was built with.
            var callContext = new RequestConfig(serviceUrl)
            {
                AccessToken = "auto-fill",
                SessionId = sessionId,
                ThumbPrint = thumbPrint,
            };
            return new AuditServiceClient(callContext, appId, customHandler, logger);
        }

        public IAuditServiceClient CreateAppClient(Uri serviceUrl, Guid appId, IRequestHandler handler,
            string thumbPrint = null, ITraceEventProvider logger = null)
        {
            // No session id is set here, and the caller's handler is used as is, with no wrapping,
            // so any session handling must already be inside it.
            var callContext = new RequestConfig(serviceUrl)
            {
                AccessToken = "auto-fill",
                ThumbPrint = thumbPrint
            };

            return new AuditServiceClient(callContext, appId, handler, logger);
        }
    }
}
