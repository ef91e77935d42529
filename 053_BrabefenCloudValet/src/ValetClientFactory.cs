/*
 * Creates IValetClient instances from a ready request configuration or from a service URL. Each
 * overload builds a handler chain and passes it, with the configuration and optional logger, to
 * the ValetClient constructor. When a session manager is supplied, the base RequestHandler is
 * wrapped in an AppSessionAwareRequestHandler bound to the given session id.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Valet.Contracts;

namespace Brabefen.Cloud.Valet
{
    public static class ValetClientFactory
    {
        [Obsolete("Use ValetClient(ValetClientOptions options) constructor instead")]
        public static IValetClient CreateAppClient(IRequestConfig callContext, Guid sessionId,
            IAppLocalSessionManager mgr, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();
            // A null mgr leaves the plain RequestHandler in place, so sessionId has no effect in
            // this overload.
            if (mgr != null)
            {
                handler = new AppSessionAwareRequestHandler(handler, sessionId, mgr);
            }
            return new ValetClient(callContext, handler, logger);
        }

        [Obsolete("Use ValetClient(ValetClientOptions options) constructor instead")]
        public static IValetClient CreateAppClient(Uri serviceUrl, Guid sessionId, IAppLocalSessionManager sessionMgr,
            string thumbPrint = null, ITraceEventProvider logger = null)
        {
            IRequestHandler handlerChain = new RequestHandler();
            if (sessionMgr != null)
            {
                handlerChain = new AppSessionAwareRequestHandler(handlerChain, sessionId, sessionMgr);
            }

            // The configuration gets the fixed AccessToken "auto-fill". The sessionId goes on the
            // configuration even when sessionMgr is null and no session wrapper is added.
            return new ValetClient(
                new RequestConfig(serviceUrl) { AccessToken = "auto-fill", ThumbPrint = thumbPrint,SessionId = sessionId}, handlerChain,
                logger);
        }

        [Obsolete("Use ValetClient(ValetClientOptions options) constructor instead")]
        public static IValetClient CreateAppClient(Uri serviceUrl, IRequestHandler handler, ITraceEventProvider logger,
            string thumbPrint = null)
        {
            // The caller supplies the whole handler chain here, and no SessionId is set on the
            // configuration.
            return new ValetClient(
                new RequestConfig(serviceUrl) { AccessToken = "auto-fill", ThumbPrint = thumbPrint }, handler,
                logger);
        }
    }
}
