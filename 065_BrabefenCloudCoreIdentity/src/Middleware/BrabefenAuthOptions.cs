/*
 * Holds the settings for BrabefenAuthMiddleware: the paths it intercepts, the token, authorize and
 * logout URIs, the client id, an optional certificate thumbprint, the data protector used to read
 * access tickets, and the factory that yields the session store. The constructor fills every
 * setting with a default and creates the data protector from the app builder. Callers can override
 * properties afterwards, and the middleware reads them on each request.
 */
using Brabefen.Cloud.Core.Identity.Managers;
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.Owin;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.OAuth;
using Owin;
using System;
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    /// <summary>
    /// Configuration Options for the BrabefenAuthMiddleware
    /// </summary>
    public class BrabefenAuthOptions
    {
		/// <summary>
		/// Created once in the constructor; GetDataProtector hands out this same instance to every
		/// request.
		/// </summary>
		private IDataProtector _dataProtector = null;

		private const string DEFAULT_TOKEN_URL = "http://auth-server.example:61286/token";
		private const string DEFAULT_AUTHORIZATION_URL = "http://auth-server.example:61286/OAuth/Authorize";
		private const string DEFAULT_LOGOUT_URL = "http://auth-server.example:61286/Account/Logout";
		private const string DEFAULT_CLIENT_ID = "123456";
		private const string DEFAULT_AUTH_THUMBPRINT = "";
		/// <summary>
		/// Backing field; while it is null, the getter installs the default factory.
		/// </summary>
		private AppSessionManagerFactory _requestScopedAppSessionManagerFactory;
		/// <summary>
		/// Public readonly instance fields rather than constants, so each options object carries
		/// its own copy of the defaults.
		/// </summary>
		public readonly PathString DEFAULT_REDIRECT_PATH = new PathString("/auth/redirect");
		public readonly PathString DEFAULT_LANDING_PAGE = new PathString("/help/api");
		public readonly PathString DEFAULT_LOGOUT_PATH = new PathString("/auth/logout");
		public readonly PathString DEFAULT_BEARER_TOKEN_PATH = new PathString("/auth/token");
		public readonly PathString DEFAULT_REFRESH_PATH = new PathString("/auth/refresh");

		/// <summary>
		/// Builds the session store for a request from the core service factory taken from the OWIN
		/// context.
		/// </summary>
		public delegate IAppLocalSessionManager AppSessionManagerFactory(ICoreServiceFactory factory);

		public BrabefenAuthOptions(IAppBuilder app)
        {
			RedirectUrlPath = DEFAULT_REDIRECT_PATH;
			LandingPage = DEFAULT_LANDING_PAGE;
			LogoutUrlPath = DEFAULT_LOGOUT_PATH;
			Thumbprint = DEFAULT_AUTH_THUMBPRINT;
			BearerTokenPath = DEFAULT_BEARER_TOKEN_PATH;
			RefreshPath = DEFAULT_REFRESH_PATH;
			AllowInsecureTokenRequests = false;
			EnableAPIAuthOnly = false;
			TokenUri = new Uri(DEFAULT_TOKEN_URL);
			// These purposes match the ones the OWIN OAuth authorization server uses for access
			// tokens, so tickets protected with those purposes and the same keys can be read by
			// UnprotectTicket.
			_dataProtector = app.CreateDataProtector(
				typeof(OAuthAuthorizationServerMiddleware).Namespace,
				"Access_Token",
				"v1");
			
			AuthorizationUri = new Uri(DEFAULT_AUTHORIZATION_URL);
			AuthorizationLogOutUri = new Uri(DEFAULT_LOGOUT_URL);
			ClientId = DEFAULT_CLIENT_ID;
		}
		/// <summary>
		/// Required, Path of authorization URL Registered with the server.
		/// </summary>
		public PathString RedirectUrlPath { get; set; }
		/// <summary>
		/// Fallback target when the state on the redirect endpoint is not an absolute http or https
		/// URI on the request's host.
		/// </summary>
		public PathString LandingPage { get; set; }
		/// <summary>
		/// Requests to this path are signed out and redirected to AuthorizationLogOutUri.
		/// </summary>
		public PathString LogoutUrlPath { get; set; }
		/// <summary>
		/// Requests here receive the cookie-derived access token as JSON.
		/// </summary>
		public PathString BearerTokenPath { get; set; }
		/// <summary>
		/// Also set as the Path of the refresh cookies, so browsers send them only to this path and
		/// the paths below it.
		/// </summary>
		public PathString RefreshPath { get; set; }
		/// <summary>
		/// Token endpoint of the identity server instance
		/// </summary>
		public Uri TokenUri { get; set; }
		/// <summary>
		/// Client identifier
		/// </summary>
		public string ClientId { get; set; }
		/// <summary>
		/// https Thumbprint fingerprint of a trusted server
		/// </summary>
		public string Thumbprint { get; set; }
		/// <summary>
		/// Provider to authorize redirection Uri
		/// </summary>
		public Uri AuthorizationUri { get; set; }
		/// <summary>
		/// Provider to invoke authorization service logout middleware
		/// </summary>
		public Uri AuthorizationLogOutUri { get; set; }
		/// <summary>
		/// Use this setting with care! This can be dangerous on production environment
		/// </summary>
		public bool AllowInsecureTokenRequests { get; set; }
		public bool EnableAPIAuthOnly { get; set; }

		#region Obsolete

		/// <summary>
		/// Passing true to Obsolete turns any use of these members into a compile error, not just a
		/// warning.
		/// </summary>
		[Obsolete("Auth middleware no longer contains license validation support. Please use the Brabefen.Cloud.Licensing.Middleware nuget package.", true)]
		public Guid AppId { get; set; }
		[Obsolete("Auth middleware no longer contains license validation support. Please use the Brabefen.Cloud.Licensing.Middleware nuget package.", true)]
		public bool EnableAutoAppAuthorization { get; set; }
		[Obsolete("Auth middleware no longer contains license validation support. Please use the Brabefen.Cloud.Licensing.Middleware nuget package.", true)]
		public string AppAuthRedirect { get; set; }
		[Obsolete("Auth middleware no longer contains license validation support. Please use the Brabefen.Cloud.Licensing.Middleware nuget package.", true)]
		public string AppHomePage { get; set; }
		[Obsolete("Auth middleware no longer contains license validation support. Please use the Brabefen.Cloud.Licensing.Middleware nuget package.", true)]
		public Guid[] AllowedRoles { get; set; }

		#endregion

		public IDataProtector GetDataProtector()
		{
			return _dataProtector;
		}
		public AppSessionManagerFactory AppLocalSessionManagerFactory
		{
			get
			{
				// Installs, on first read, a default factory that ignores the service factory and
				// returns a new DefaultAppSessionManager on every call; assigning null restores
				// this default on the next read.
				if (_requestScopedAppSessionManagerFactory == null)
				{
					_requestScopedAppSessionManagerFactory = (factory) =>
					{
						return new DefaultAppSessionManager();
					};

				}
				return _requestScopedAppSessionManagerFactory;
			}
			set
			{
				_requestScopedAppSessionManagerFactory = value;
			}
		}
	}
}
