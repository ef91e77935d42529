/*
 * Builds a license client whose request handler is wrapped with user context and an authentication
 * client, sending requests to the license service URL.
 */
using System;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;

namespace Brabefen.Cloud.Core.Licensing.Client
{
	public static class ClientBuilderHostedExtensions
	{
		public static ILicenseClient CreateLicenseClient(this IClientBuilder builder, Uri authRootUrl, Uri licenseServiceUrl, IUserContextProvider userContextProvider, string thumbPrint = null, ITraceEventProvider logger = null)
		{
			// Reading ClientId here means a null userContextProvider throws before anything is
			// built.
			var authenticationClient = new AuthenticationServiceClient(userContextProvider.ClientId, authRootUrl, userContextProvider, null, null);
			var contextAwareRequestHandler = new UserContextAwareRequestHandler(
				new RequestHandler(), userContextProvider, authenticationClient, logger);
			var requestConfig = new RequestConfig(licenseServiceUrl)
			{
				AccessToken = "auto-fill",
				ThumbPrint = thumbPrint
			};
			// The logger and thumbprint stay null when omitted.
			return new LicenseClient(requestConfig, contextAwareRequestHandler, logger, userContextProvider);
		}
	}
}
