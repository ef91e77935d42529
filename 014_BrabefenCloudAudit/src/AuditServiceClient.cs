/*
 * Sends audit events to the audit service over HTTP and offers static helpers that build events
 * and configured clients. Each client holds a request configuration, into which the constructor
 * registers the SendAuditEvent route. It also holds a request handler, which the helpers often
 * layer as a session-aware wrapper around a plain RequestHandler. SendAuditEventAsync validates an
 * event, serializes it to JSON and looks up the registered route on the configuration. It then
 * posts the event through the handler and throws if the response reports an error.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Audit
{
    // ReSharper disable once InconsistentNaming
    public class AuditServiceClient : IAuditServiceClient, IDisposable
    {
        #region constructor

        /// <summary>
        /// The constructor is internal, so code outside this assembly gets clients through the
        /// static helpers or AuditFactory.
        /// </summary>
        internal AuditServiceClient(IRequestConfig serviceContext, Guid appId,
            IRequestHandler customHandler = null, ITraceEventProvider logger = null)
        {
            _callContext = serviceContext;
            if (_callContext != null)
            {
                // Registering the routes here is what lets SendAuditEventAsync resolve the
                // "SendAuditEvent" key later. A null configuration is rejected before the handler
                // is stored.
                _callContext.AddApiUris(API_URIS);
            }
            else
            {
                throw new ArgumentNullException(
                    "serviceContext is required when constructing an instance of the AuditServiceClient.");
            }

            _handler = customHandler;
            // A null handler falls back to a plain RequestHandler, so the client always has a
            // handler to send through.
            if (customHandler == null)
            {
                _handler = new RequestHandler();
            }
        }
        #endregion

        #region fields and properties

        /// <summary>
        /// Maps route keys to relative API paths. Each instance has its own dictionary, which is
        /// added to its configuration at construction.
        /// </summary>
        private Dictionary<string, string> API_URIS = new Dictionary<string, string>
        {
            {"SendAuditEvent", "/api/v1.0/AuditEvents"}
        };

        private IRequestConfig _callContext;
        private IRequestHandler _handler;

        public const string ServiceName = "AuditService";
        #endregion

        #region CreateAuditEvent
        public static AuditEventDTO CreateAuditEvent(Guid metricId, ICoreServiceFactory factory, string action = null,
            string entityName = null, string entity = null, Dictionary<string, string> props = null, object entitySnapshot = null)
        {
// ReSharper disable once JoinDeclarationAndInitializer
            string entitySnapshotString;

            // The snapshot object is turned into a string with the factory's JSON serializer
            // before the DTO is built. The factory is used here before the DTO constructor's own
            // null guard is reached.
            entitySnapshotString = factory.GetJsonSerializer().ToJson(entitySnapshot);

            return new AuditEventDTO(metricId, factory, action, entityName, entity, props, entitySnapshotString);

        }

        /// <summary>
        /// This overload needs no service factory. The correlation id and actor come from the
        /// caller, and no tenant or snapshot is set.
        /// </summary>
        public static AuditEventDTO CreateAuditEvent(Guid metricId, string correlationId, string actor, string action = null, string entityName = null, string entity = null, Dictionary<string, string> props = null)
        {
            return new AuditEventDTO(metricId, action, entityName, entity, correlationId, actor, props);
        }
        #endregion

        #region client factories

        #region client session
        public static IAuditServiceClient CreateClient(RequestConfig callContext, Guid appId, IClientSessionManager mgr,
            ITraceEventProvider logger = null)
        {
            IRequestHandler customHandler = new RequestHandler();
            if (mgr != null)
            {
                customHandler = new ClientSessionAwareRequestHandler(customHandler, mgr);
            }

            return new AuditServiceClient(callContext, appId, customHandler, logger);
        }

        public static IAuditServiceClient CreateClient(Uri serviceUrl, Guid appId, Guid sessionId,
            IClientSessionManager mgr,
            ITraceEventProvider logger = null)
        {

            var callContext = new RequestConfig(serviceUrl)
            {
                SessionId = sessionId
            };

            IRequestHandler customHandler = new RequestHandler();

            if (mgr != null)
            {
                // The token is copied into the configuration once, when the client is created. The
                // wrapping handler is given the manager itself.
                callContext.AccessToken = mgr.Get(sessionId).Token;
                customHandler = new ClientSessionAwareRequestHandler(customHandler, mgr);
            }

            return new AuditServiceClient(callContext, appId, customHandler, logger);
        }
        #endregion

        #region client session + auth client
        public static IAuditServiceClient CreateClient(RequestConfig callContext, Guid appId, IAuthenticationServiceClient authClient,
            ITraceEventProvider logger = null)
        {
            IRequestHandler customHandler = new RequestHandler();
            if (authClient != null && authClient.SessionManager != null)
            {
                customHandler = new ClientSessionAwareRequestHandler(customHandler, authClient.SessionManager);
            }

            return new AuditServiceClient(callContext, appId, customHandler, logger);
        }

        public static IAuditServiceClient CreateClient(Uri serviceUrl, Guid appId, IAuthenticationServiceClient authClient, string thumbPrint = null,
            ITraceEventProvider logger = null)
        {

            IRequestHandler customHandler = new RequestHandler();
            if (authClient != null && authClient.SessionManager != null)
            {
                customHandler = new ClientSessionAwareRequestHandler(customHandler, authClient.SessionManager);
            }


            // When authClient is null the session id falls back to Guid.Empty. The access token is
            // a fixed literal rather than one taken from a session.
            var callContext = new RequestConfig(serviceUrl)
            {
                AccessToken = "auto-fill",
                SessionId = authClient?.SessionId ?? Guid.Empty,
                ThumbPrint = thumbPrint
            };

            return new AuditServiceClient(callContext, appId, customHandler, logger);
        }
        #endregion

        #region app and app session manager
        [Obsolete(
            "Deprecated, Use AuditFactory.CreateAppClient(Uri serviceUrl, Guid appId, IRequestHandler handler, string thumbPrint = null, ITraceEventProvider logger = null) instead")]
        public static IAuditServiceClient CreateAppClient(RequestConfig callContext, Guid appId, Guid sessionId,
            IAppLocalSessionManager mgr,
            ITraceEventProvider logger = null)
        {
            IRequestHandler customHandler = new RequestHandler();
            if (mgr != null)
            {
                // Unlike the client-session variants, the app session handler is given the session
                // id directly along with the manager.
                customHandler = new AppSessionAwareRequestHandler(customHandler, sessionId, mgr);
            }

            return new AuditServiceClient(callContext, appId, customHandler, logger);
        }

        [Obsolete(
        "Deprecated, Use AuditFactory.CreateAppClient(Uri serviceUrl, Guid appId, IRequestHandler handler, string thumbPrint = null, ITraceEventProvider logger = null) instead")]
        public static IAuditServiceClient CreateAppClient(Uri serviceUrl, Guid appId, Guid sessionId,
            IAppLocalSessionManager sessionMgr,
            string thumbPrint = null, ITraceEventProvider logger = null)
        {

            IRequestHandler customHandler = new RequestHandler();
            if (sessionMgr != null)
            {
                customHandler = new AppSessionAwareRequestHandler(customHandler, sessionId, sessionMgr);
            }

            var callContext = new RequestConfig(serviceUrl)
            {
                AccessToken = "auto-fill",
                SessionId = sessionId,
                ThumbPrint = thumbPrint,
            };
            return new AuditServiceClient(callContext, appId, customHandler, logger);
        }
        #endregion

        #endregion

        #region async methods
        public async Task SendAuditEventAsync(IAuditEventDTO dto)
        {
            // validation stuff

            Guard.ArgumentNotNull(_callContext, "_callContext");
            Guard.ArgumentNotNull(dto, "dto");
            // Actor, Action and a non-empty MetricId are required here, even though the DTO
            // constructors treat them as optional. For example, an event built with the
            // parameterless constructor keeps MetricId at Guid.Empty and fails this check before
            // any request is made.
            Guard.ArgumentNotNullOrEmptyString(dto.Actor, "dto.Actor");
            Guard.ArgumentNotNullOrEmptyString(dto.Action, "dto.Action");
            Guard.ArgumentNotDefaultValue(dto.MetricId, "dto.MetricId");
            // Only an unset timestamp (DateTime.MinValue) is replaced. Any timestamp the caller
            // set is kept, including the one each DTO constructor records.
            if (default(DateTime) == dto.CollectionDateTime)
            {
                dto.CollectionDateTime = DateTime.UtcNow;
            }

            // send it

            var uri = new Uri(_callContext.GetUri("SendAuditEvent").ToString());

            // The whole DTO, including the property bag and snapshot string, is serialized with
            // Newtonsoft.Json as the request body.
            HttpContent content = new StringContent(JsonConvert.SerializeObject(dto));

            // Token, session id and thumbprint are read from the shared configuration at each
            // send, not taken from the event.
            var req = new Request(uri)
            {
                Authorization = _callContext.AccessToken,
                SessionId = _callContext.SessionId,
                Method = HttpMethod.Post,
                ThumbPrint = _callContext.ThumbPrint,
                Content = content,
                ContentType = "application/json"
            };

            var res = await _handler.ExecuteAsync<string>(req).ConfigureAwait(false);

            // An error response becomes an exception here. On success the returned string is
            // discarded.
            res.ThrowOnError();
        }
        #endregion

        #region IDisposable

        /// <summary>
        /// Disposal only records that it happened; no handler or configuration is released, and
        /// repeated calls leave the flag set.
        /// </summary>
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
        }

        private bool disposedValue = false;


        #endregion
    }
}
