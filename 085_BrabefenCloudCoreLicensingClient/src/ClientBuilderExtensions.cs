using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Licensing.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;
using System;

namespace Brabefen.Cloud.Core.Licensing.Client
{
    public static class ClientBuilderExtensions
    {
        public static ILicenseClient CreateLicenseClient(this IClientBuilder builder,
                                                              IRequestConfig callContext,
                                                              IClientSessionManager mgr,
                                                              ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();
            if (mgr != null)
            {
                // If a method is passed a non-null session manager, the assumption
                // is that we are hitting the service through the normal client channels
                // and therefore need the corresponding session aware request handler
                // so that a new session can be established when the session expires.
                handler = new ClientSessionAwareRequestHandler(handler, mgr);
            }
            return new LicenseClient(callContext, handler, logger);
        }

        /// <summary>
        /// Initializes the license client. 
        /// This method assumes the access token needed to authenticate is 
        /// already populated.
        /// </summary>
        /// <param name="builder">The builder.</param>
        /// <param name="serviceUrl">The service URL.</param>
        /// <param name="sessionId">The session id.</param>
        /// <param name="mgr">The MGR.</param>
        /// <param name="logger">The logger.</param>
        /// <returns></returns>
        public static ILicenseClient CreateLicenseClient(this IClientBuilder builder, 
                                                              Uri serviceUrl,
                                                              Guid sessionId,
                                                              IClientSessionManager mgr,
                                                              ITraceEventProvider logger = null)
        {
            RequestConfig callContext = new RequestConfig(serviceUrl) { SessionId = sessionId };
            
            IRequestHandler handler = new RequestHandler();
            if (mgr != null)
            {
                // If a method is passed a non-null session manager, the assumption
                // is that we are hitting the service through the normal client channels
                // and therefore need the corresponding session aware request handler
                // so that a new session can be established when the session expires.
                callContext.AccessToken = mgr.Get(sessionId).Token;
                handler = new ClientSessionAwareRequestHandler(handler, mgr);
            }
            return new LicenseClient(callContext, handler, logger);
        }

        public static ILicenseClient CreateLicenseClient(this IClientBuilder builder,
                                                              IRequestConfig callContext,
                                                              IAuthenticationServiceClient authClient,
                                                              ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();
            if (authClient != null && authClient.SessionManager != null)
            {
                // If a method is passed an authentication service client that has a session manager, the assumption
                // is that we are hitting the service through the normal client channels
                // and therefore need the corresponding session aware request handler
                // so that a new session can be established when the session expires.
                handler = new ClientSessionAwareRequestHandler(handler, authClient.SessionManager);
            }
            return new LicenseClient(callContext, handler, logger);
        }

        /// <summary>
        /// Initializes the license client. You can specify a serviceUrl or
        /// pass in null to allow the client to find the License server using 
        /// the discovery mechanism.
        /// This method will populate the session ID and access token.
        /// </summary>
        /// <param name="builder">The builder.</param>
        /// <param name="serviceUrl">The service URL.</param>
        /// <param name="authClient">The authentication client.</param>
        /// <param name="thumbPrint">The thumb print.</param>
        /// <param name="logger">The logger.</param>
        /// <returns></returns>
        public static ILicenseClient CreateLicenseClient(this IClientBuilder builder, 
                                                              Uri serviceUrl,
                                                              IAuthenticationServiceClient authClient,
                                                              string thumbPrint = null, 
                                                              ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();
            if (authClient != null && authClient.SessionManager != null)
            {
                // If a method is passed a non-null session manager, the assumption
                // is that we are hitting the service through the normal client channels
                // and therefore need the corresponding session aware request handler
                // so that a new session can be established when the session expires.
                handler = new ClientSessionAwareRequestHandler(handler, authClient.SessionManager);
            }
            return new LicenseClient(
                new RequestConfig(serviceUrl)
                {
                    AccessToken = "auto-fill",
                    SessionId = authClient != null ? authClient.SessionId : Guid.Empty,
                    ThumbPrint = thumbPrint
                }, handler, logger);
        }


        public static ILicenseClient CreateLicenseClient(this IClientBuilder builder, 
                                                              IAuthenticationServiceClient authClient,
                                                              string thumbPrint = null, 
                                                              ITraceEventProvider logger = null)
        {            
            IRequestHandler handler = new RequestHandler();
            if (authClient != null && authClient.SessionManager != null)
            {
                // If a method is passed a non-null session manager, the assumption
                // is that we are hitting the service through the normal client channels
                // and therefore need the corresponding session aware request handler
                // so that a new session can be established when the session expires.
                handler = new ClientSessionAwareRequestHandler(handler, authClient.SessionManager);
            }
            var client = new LicenseClient(
                new RequestConfig(authClient.DiscoverServicesAsync()
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult()["LicenseService"]
                    .Url
                )
                {
                    AccessToken = "auto-fill",
                    SessionId = authClient.SessionId,
                    ThumbPrint = thumbPrint
                }, handler, logger);
            return client;
        }
    }
}
