using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;

namespace Brabefen.Cloud.Client
{
    /// <summary>An app registered with the identity service.</summary>
    public class ApplicationDTO
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ClientId { get; set; }
    }

    public static class AuthenticationServiceFactory
    {
        /// <summary>A client of the identity service that calls with the access token of the app session <paramref name="sessionId"/>.</summary>
        public static AuthenticationServiceClient CreateAppClient(string clientId, Uri serviceUrl, Guid sessionId, IAppLocalSessionManager sessionMgr, string thumbPrint = null)
        {
            IRequestHandler handler = new RequestHandler();
            if (sessionMgr != null)
                handler = new AppSessionAwareRequestHandler(handler, sessionId, sessionMgr);
            return new AuthenticationServiceClient(clientId, serviceUrl, null, thumbPrint, handler);
        }
    }
}
