using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;
using System;

namespace Brabefen.Cloud.Core.Licensing.Client
{
  /// <summary>
  /// A factory for creating license clients.
  /// </summary>
  public static class LicenseClientFactory
  {
    /// <summary>
    /// Creates the client, using a session ID and the required access token.
    /// </summary>
    /// <param name="callContext">The call context.</param>
    /// <param name="mgr">The session manager.</param>
    /// <param name="logger">The logger.</param>
    /// <returns></returns>
    [Obsolete("Use IClientBuilder.CreateLicenseClient(IRequestConfig callContext, IClientSessionManager mgr, ITraceEventProvider logger = null) instead.", false)]
    public static ILicenseClient CreateClient(RequestConfig callContext,
                                              IClientSessionManager mgr,
                                              ITraceEventProvider logger = null)
    {
        return (new ClientBuilder()).CreateLicenseClient(callContext, mgr, logger); 
    }


    /// <summary>
    /// Creates the client using a session id. You can specify a serviceUrl or
    /// pass in null to allow the client to find the license server using 
    /// the discovery mechanism.
    /// </summary>
    /// <param name="serviceUrl">The service URL.</param>
    /// <param name="sessionId">The session id.</param>
    /// <param name="mgr">The session manager.</param>
    /// <param name="logger">The logger.</param>
    /// <returns></returns>
    [Obsolete("Use IClientBuilder.CreateLicenseClient(Uri serviceUrl, Guid sessionId, IClientSessionManager mgr, ITraceEventProvider logger = null) instead.", false)]
    public static ILicenseClient CreateClient(Uri serviceUrl,
                                              Guid sessionId,
                                              IClientSessionManager mgr,
                                              ITraceEventProvider logger = null)
    {
        return (new ClientBuilder()).CreateLicenseClient(serviceUrl, sessionId, mgr, logger);
    }

    /// <summary>
    /// Initializes the client. This method is intended to be used by clients
    /// that know the access token and session ID already. 
    /// </summary>
    /// <param name="callContext">The request configuration,
    /// which must specify a service URL, access token, and session ID.</param>
    /// <param name="authClient">The authentication client.</param>
    /// <param name="logger">The logger.</param>
    [Obsolete("Use IClientBuilder.CreateLicenseClient(IRequestConfig callContext, IAuthenticationServiceClient authClient, ITraceEventProvider logger = null) instead.", false)]
    public static ILicenseClient CreateClient(RequestConfig callContext,
                                              IAuthenticationServiceClient authClient,
                                              ITraceEventProvider logger = null)
    {
        return (new ClientBuilder()).CreateLicenseClient(callContext, authClient, logger);
    }


    /// <summary>
    /// Creates the client using a discovery client.
    /// You can specify a serviceUrl or
    /// pass in null to allow the client to find the License server using 
    /// the discovery mechanism.
    /// </summary>
    /// <param name="serviceUrl">The service URL.</param>
    /// <param name="authClient">The authentication client.</param>
    /// <param name="logger">The logger.</param>
    [Obsolete("Use IClientBuilder.CreateLicenseClient(Uri serviceUrl, IAuthenticationServiceClient authClient, string thumbPrint = null, ITraceEventProvider logger = null) instead.", false)]
    public static ILicenseClient CreateClient(Uri serviceUrl,
                                              IAuthenticationServiceClient authClient,
                                              ITraceEventProvider logger = null)
    {
        return (new ClientBuilder()).CreateLicenseClient(serviceUrl, authClient, null, logger);
    }

    /// <summary>
    /// Creates the application client.
    /// </summary>
    /// <param name="factory">The core service factory.</param>
    /// <returns></returns>
    [Obsolete("Use IClientBuilder.CreateLicenseClient (in Brabefen.Cloud.Core.Licensing.Client.Hosted nuget package).", false)]
    public static ILicenseClient CreateAppClient(ICoreServiceFactory factory)
    {
            Uri authRoot = new Uri(factory.GetConfigurationManager().GetSetting("AuthRoot"));
            IUserContextProvider userContext = factory.GetUserContextProvider();
            Uri licenseRoot = new Uri(factory.GetServiceCatalogProvider().GetService("LicenseService").Url);
            ITraceEventProvider logger = factory.GetTraceEventProvider("IdentityComponent");
            IAuthenticationServiceClient authClient = new AuthenticationServiceClient(userContext.ClientId, 
                                                                                      authRoot, 
                                                                                      userContext);
            IRequestHandler handler = new UserContextAwareRequestHandler(new RequestHandler(),
                                                                         userContext,
                                                                         authClient,
                                                                         logger);
            
            RequestConfig requestConfig = new RequestConfig(licenseRoot) { AccessToken = "auto-fill", ThumbPrint = null };

            return new LicenseClient(requestConfig, handler, logger: logger, userContextProvider: userContext);
        }
  }
}
