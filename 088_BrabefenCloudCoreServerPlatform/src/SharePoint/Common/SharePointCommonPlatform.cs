/*
 * Handles Azure AD OAuth for SharePoint-style platforms and reports which platform capabilities
 * they support. A connection starts with the authorize URL from BuildOAuthRequestUri.
 * ClaimAccessToken then redeems the returned code, storing the access token, refresh token, expiry
 * and issuer id on the connection. It also adds CSOM, admin CSOM and Graph tokens to the
 * connection's Properties and runs a tenant or permission check. Later, the internal
 * RefreshAccessTokenAsync looks up the issuer by that stored id and renews all four tokens at
 * once, so a connection must have been claimed first.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Platform.ExchangeOnline;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    /// <summary>
    ///     Represents the common Platform for SharePoint (Online, OneDrive) Exposes methods to work with the Platform.
    /// </summary>
    public abstract class SharePointCommonPlatform : PlatformBase
    {
        /// <summary>
        /// Used as the OAuth resource when building the authorize URL and as the resource of the
        /// app-only token acquired on refresh.
        /// </summary>
        private const string DISCOVERY_URI = "https://api.office.com/discovery/";
        /// <summary>
        /// Default services endpoint for the tenant check; the O365DiscoveryServiceUri app setting
        /// takes precedence when present.
        /// </summary>
        private const string DISCOVERY_SERVICE_URI = DISCOVERY_URI + "v2.0/me/services";
        /// <summary>
        /// Key read from each entry of the discovery services response to collect the resource URLs
        /// the user can reach.
        /// </summary>
        private const string SERVICE_RESOURCE_ID = @"serviceResourceId";
        /// <summary>
        /// Composite format string with one placeholder, left for subclasses to fill in their
        /// permission checks.
        /// </summary>
        protected const string CONTRIBUTE_PERMISSIONS_ERR_MSG = "You do not have enough permissions to connect to this {0}. Please ensure you have at least 'Contribute' permissions before attempting this operation again.";

        /// <summary>
        /// The a dictionary keyed off PlatformCapabilities, and whether or not this Platform supports them
        /// </summary>
        protected IReadOnlyDictionary<PlatformCapabilities, bool> _capabilities =
            new Dictionary<PlatformCapabilities, bool>
            {
                {PlatformCapabilities.CanBackup, false},
                {PlatformCapabilities.CanConnectToSite, true},
                {PlatformCapabilities.CanConnectToMultipleSites, true},
                {PlatformCapabilities.CanCreateOrg, false},
                {PlatformCapabilities.CanCreateSite, false},
                {PlatformCapabilities.CanDeleteSite, true},
                {PlatformCapabilities.CanExportItem, true},
                {PlatformCapabilities.CanGetAclList, true},
                {PlatformCapabilities.CanGetAclOf, true},
                {PlatformCapabilities.CanGetExportRecordOf, true},
                {PlatformCapabilities.CanGetItemPropertiesEx, true},
                {PlatformCapabilities.CanGetItems, true},
                {PlatformCapabilities.CanGetItems2, true},
                {PlatformCapabilities.CanGetItemVersions, true},
                {PlatformCapabilities.CanGetItemViewProperties, true},
                {PlatformCapabilities.CanGetItemXml, true},
                {PlatformCapabilities.CanGetListContentTypes, true},
                {PlatformCapabilities.CanGetLists, true},
                {PlatformCapabilities.CanGetListItems, true},
                {PlatformCapabilities.CanGetListItemVersions, true},
                {PlatformCapabilities.CanGetListViewItems, true},
                {PlatformCapabilities.CanGetListViewXml, true},
                {PlatformCapabilities.CanGetOrg, false},
                {PlatformCapabilities.CanGetOrgUsers, false},
                {PlatformCapabilities.CanGetSite, true},
                {PlatformCapabilities.CanGetSiteGroupsEx, true},
                {PlatformCapabilities.CanGetSites, false},
                {PlatformCapabilities.CanGetSubsites, false},
                {PlatformCapabilities.CanGetSystemUserInfoList, true},
                {PlatformCapabilities.CanGetSystemUserInfoListUsers, true},
                {PlatformCapabilities.CanGetUpdates, false},
                {PlatformCapabilities.CanGetUpdatesEx, true},
                {PlatformCapabilities.CanGetUserRoleAssignments, true},
                {PlatformCapabilities.CanGetUsers, false},
                {PlatformCapabilities.CanHaveSourceAuthentication, false},
                {PlatformCapabilities.CanImportItem, false},
                {PlatformCapabilities.CanManageGroups, false},
                {PlatformCapabilities.CanManagePermissions, false},
                {PlatformCapabilities.CanOpenArchive, false},
                {PlatformCapabilities.IsLargeListMappingSupported, false},
                {PlatformCapabilities.IsPrivateVersionMigrationSupported, false},
                {PlatformCapabilities.IsSourcePasswordSettingIsHidden, false},
                {PlatformCapabilities.IsSourceHttpsSettingRequired, false},
                {PlatformCapabilities.IsSourceUseWindowsAuthenticationSettingIsHide, false}
            };

        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointCommonPlatform"/> class.
        /// </summary>
        /// <param name="factory">The factory.</param>
        protected SharePointCommonPlatform(ICoreServiceFactory factory) : this(
            factory.GetTraceEventProvider("PlatformComponent"),
            factory.GetConnectionManager(), factory.GetConnectionManager())
        {
        }

        /// <summary>Initializes a new instance of the <see cref="SharePointCommonPlatform"/> class.</summary>
        protected SharePointCommonPlatform(
            ITraceEventProvider logger, ICloudConnectionRepository connectionManager,
            ICloudConnectionIssuerRepository connectionIssuerManager) :
            base(logger, connectionManager, connectionIssuerManager)
        {
            
        }

        /// <summary>
        ///     Gets a value indicating whether the Platform is thread safe.
        /// </summary>
        /// <value>
        ///     <c>true</c> if the Platform is thread safe; otherwise, <c>false</c>.
        /// </value>
        public override bool IsThreadSafe => false;

        /// <summary>
        /// Called by ClaimAccessTokenAsync only for connections that are not tenant scoped, after
        /// the CSOM and Graph tokens are stored in Properties and before the admin CSOM token is
        /// requested.
        /// </summary>
        protected abstract void CheckPermission(
            ICloudConnection currentConnection);

        internal async Task<ICloudConnection> RefreshAccessTokenAsync(ICloudConnection currentConnection)
        {
            Guard.ArgumentNotNull(currentConnection, nameof(currentConnection));
            // The issuer is found by the id that ClaimAccessTokenAsync stored on the connection;
            // the explicit cast fails if the repository returns a different ICloudConnectionIssuer
            // implementation.
            CloudConnectionIssuer issuer = (CloudConnectionIssuer) _connectionIssuerManager.FindIssuerById(currentConnection.Issuer);
            // With two arguments this resolves to the private overload, which guards against a
            // null issuer and replaces the tokens on the same connection object.
            currentConnection =
                await RefreshAccessTokenAsync(issuer, currentConnection).ConfigureAwait(false);
            return currentConnection;
        }

        /// <summary>
        /// Returns a collection of Capabilities, and whether or not this platform supports them
        /// </summary>
        public override IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities => _capabilities;

        /// <summary>
        /// Returns a value indicating whether or not the platform has the specified capability
        /// </summary>
        public override bool HasCapability(PlatformCapabilities capability)
        {
            // An unlisted capability yields false instead of a KeyNotFoundException from the
            // indexer.
            return _capabilities.ContainsKey(capability) && _capabilities[capability];
        }

        /// <summary>
        /// Gets the identifier to impersonate for the given claims user.
        /// </summary>
        /// <param name="loc">The claims user.</param>
        /// <returns>
        /// The user identifier, e.g. login
        /// </returns>
        public override string GetUserToImpersonate(CloudUser loc)
        {
            // A null user throws NullReferenceException here.
            return loc.Login;
        }

        /// <summary>
        /// Builds the OAuthentication url
        /// </summary>
        /// <param name="issuer">Connection Issuer that we want to create an OAuth url for.</param>
        /// <param name="state">Unique state to random state or correlate the redirect url </param>
        /// <param name="scope">specify scope to change the URI returned for scope nullable</param>
        /// <param name="resourceUri">specify tenant scope. This is used to find the correct office 365 tenant</param>
        /// <returns>Auth url string</returns>
        public override string BuildOAuthRequestUri(ICloudConnectionIssuer issuer, string state,
            string scope = null, string resourceUri = null)
        {
            // Any caller-supplied resourceUri is overwritten, so the consent request always
            // targets the discovery resource.
            resourceUri = DISCOVERY_URI;
            StringBuilder url = new StringBuilder(issuer.AuthorizeUri);
            // The separator depends on whether AuthorizeUri already has a query part, e.g. an
            // AuthorizeUri without '?' gets '?response_type=code+id_token'. The '+' is decoded as
            // a space, asking for both a code and an id_token.
            url.AppendFormat(issuer.AuthorizeUri.Contains('?') ? "&response_type={0}+id_token" : "?response_type={0}+id_token", "code");
            url.AppendFormat("&client_id={0}", Uri.EscapeDataString(issuer.RegisteredClientId));
            url.AppendFormat("&resource={0}", Uri.EscapeDataString(resourceUri));
            url.AppendFormat("&redirect_uri={0}", Uri.EscapeDataString(issuer.RegisteredRedirectUri));
            // The state goes through UrlEncodeToUpper rather than Uri.EscapeDataString like the
            // other parameters.
            url.AppendFormat("&state={0}", UrlEncodeToUpper(state));

            url.AppendFormat("&scope={0}", Uri.EscapeDataString(issuer.DefaultTokenScope));
            // A fresh GUID is used on every call; this class does not keep the nonce.
            url.AppendFormat("&nonce={0}", Uri.EscapeDataString(Guid.NewGuid().ToString()));
            // form_post makes the authorization server return the code and id_token as form fields
            // posted to the redirect URI instead of in the query string.
            url.AppendFormat("&response_mode={0}", Uri.EscapeDataString("form_post"));

            return url.ToString();
        }

        /// <summary>
        /// Retrieves an OAuth Access token using an OAuth auth code. Parses the access token and returns as a ServerCertificate. 
        /// </summary>
        /// <param name="issuer">Connection Issuer used to query for the OAuth access token</param>
        /// <param name="authCode">Authorization code used to query for the OAuth access token</param>
        /// <param name="resourceUri">Uri of resource. Not used for Azure Office365 tokens</param>
        /// <param name="currentConnection">Connection being changed.</param>
        public override async Task<ICloudConnection> ClaimAccessToken(ICloudConnectionIssuer issuer, string authCode, string resourceUri = null, ICloudConnection currentConnection = null)
        {
            // The parameter defaults to null, but the claim writes tokens onto it, so a connection
            // is required.
            Guard.ArgumentNotNull(currentConnection, nameof(currentConnection));
            currentConnection =
                await ClaimAccessTokenAsync(issuer, authCode, resourceUri, currentConnection).ConfigureAwait(false);
            return currentConnection;
        }

        /// <summary>
        /// Determines whether or not the user has some minimal required permissions, including read and contribute permissions.
        /// </summary>
        /// <param name="effectiveBasePermissions">The permissions that have level to which they are applied.</param>
        /// <returns></returns>
        protected bool DoesUserHaveMinimalRequiredPermissions(BasePermissions effectiveBasePermissions)
        {
            bool hasEnoughPermissions = false;

            // A null permission set counts as insufficient.
            if (effectiveBasePermissions != null)
            {
                // All eight rights must be present; lacking any one, such as DeleteListItems,
                // gives false.
                hasEnoughPermissions = (effectiveBasePermissions.Has(PermissionKind.BrowseDirectories) &&
                                        effectiveBasePermissions.Has(PermissionKind.ViewPages) &&
                                        effectiveBasePermissions.Has(PermissionKind.BrowseUserInfo) &&
                                        effectiveBasePermissions.Has(PermissionKind.UseRemoteAPIs) &&
                                        effectiveBasePermissions.Has(PermissionKind.Open) &&
                                        effectiveBasePermissions.Has(PermissionKind.AddListItems) &&
                                        effectiveBasePermissions.Has(PermissionKind.EditListItems) &&
                                        effectiveBasePermissions.Has(PermissionKind.DeleteListItems));
            }

            return hasEnoughPermissions;
        }

        private async Task<string> AddCSOMAccessTokenAsync(ICloudConnectionIssuer issuer,
            ICloudConnection currentConnection)
        {
            // Only scheme, host and port of ResourceUri are kept, so a site URL with a path yields
            // a token for the whole SharePoint host.
            string resourceId = new Uri(currentConnection.ResourceUri).GetLeftPart(UriPartial.Authority);
            // Uses the stored refresh token, so the connection must already have been claimed.
            return await GetAccessTokenAsync(issuer, currentConnection.RefreshToken, resourceId).ConfigureAwait(false);
        }

        private async Task<string> AddCSOMAdminAccessTokenAsync(ICloudConnectionIssuer issuer, ICloudConnection currentConnection)
        {
            string host = new Uri(currentConnection.ResourceUri).Host;
            // Every '-my' in the first label is removed. A host without any '.' makes IndexOf
            // return -1 and Substring throw.
            string resourceUri = $"https://{host.Substring(0, host.IndexOf('.')).Replace("-my", "")}-admin.sharepoint.com";

            return await GetAccessTokenAsync(issuer, currentConnection.RefreshToken, resourceUri).ConfigureAwait(false);
        }

        private async Task<string> GetAccessTokenAsync(ICloudConnectionIssuer issuer, string refreshToken, string resourceId)
        {
            // Plain OAuth refresh_token grant posted as form content to the issuer's token
            // endpoint, with the client secret included.
            RequestHandler handler = new RequestHandler();
            IRequest request = new Request(new Uri(issuer.TokenUri))
                .Method(HttpMethod.Post)
                .ContentParam("client_id", issuer.RegisteredClientId)
                .ContentParam("refresh_token", refreshToken)
                .ContentParam("grant_type", "refresh_token")
                .ContentParam("client_secret", issuer.RegisteredClientSecret);

            // A blank resourceId sends no resource parameter, leaving the choice of audience to
            // the token endpoint.
            if (!string.IsNullOrWhiteSpace(resourceId))
            {
                request.ContentParam("resource", resourceId);
            }

            IResponse<string> response = await handler.ExecuteAsync<string>(request).ConfigureAwait(false);
            // Error responses surface as exceptions before any parsing is attempted.
            response.ThrowOnError();

            JavaScriptSerializer json = new JavaScriptSerializer();
            // Only access_token is read; a new refresh token in the response is not kept. A
            // response without access_token throws KeyNotFoundException at the lookup.
            IDictionary<string, string> jsonResponse =
                json.Deserialize<Dictionary<string, string>>(response.ContentString);
            return jsonResponse["access_token"];
        }

        private async Task<ICloudConnection> RefreshAccessTokenAsync(ICloudConnectionIssuer issuer, ICloudConnection connection)
        {
            // Passes the type name rather than the parameter name to the guard.
            Guard.ArgumentNotNull(issuer, nameof(ICloudConnectionIssuer));

            ClientCredential credential =
                new ClientCredential(issuer.RegisteredClientId, issuer.RegisteredClientSecret);

            // When the connection carries a TenantId, the URI is lowercased and every 'common' is
            // replaced with it. For example, a path segment /common/ becomes /<tenant id>/, so
            // tokens come from that tenant's authority.
            string authorityUri = issuer.AuthorizeUri;
            if (connection.Properties.ContainsKey("TenantId"))
            {
                authorityUri = issuer.AuthorizeUri.ToLower()
                    .Replace("common", connection.Properties["TenantId"]);
            }

            // false turns off ADAL's authority validation for the rewritten authority.
            AuthenticationContext authContext = new AuthenticationContext(authorityUri, false);

            // Client-credential acquisition, so this main token is app-only and does not use the
            // user's refresh token.
            Task<AuthenticationResult> accessTokenTask = authContext.AcquireTokenAsync(DISCOVERY_URI, credential);
            Task<string> csomTokenTask = AddCSOMAccessTokenAsync(issuer, connection);
            Task<string> csomAdminTokenTask = AddCSOMAdminAccessTokenAsync(issuer, connection);
            // The three other tokens come from the refresh token or app credentials independently
            // of each other, so all four requests run concurrently.
            Task<string> graphTokenTask = AddGraphAccessTokenAsync(issuer, connection);

            // If any request fails, WhenAll throws before the assignments below, so AccessToken,
            // ExpiryDate and the CSOM tokens stay unchanged.
            await Task.WhenAll(accessTokenTask, csomTokenTask, csomAdminTokenTask, graphTokenTask)
                .ConfigureAwait(false);

            // Result is safe to read without blocking here because WhenAll has completed every
            // task.
            connection.AccessToken = accessTokenTask.Result.AccessToken;
            // Expiry comes from the main token only; the CSOM, admin and Graph tokens carry no
            // expiry of their own on the connection.
            connection.ExpiryDate = accessTokenTask.Result.ExpiresOn.UtcDateTime;
            connection.Properties[OneDrive.PlatformConstants.CSOMToken] = csomTokenTask.Result;
            connection.Properties[OneDrive.PlatformConstants.AdminCSOMToken] = csomAdminTokenTask.Result;
            // AddGraphAccessTokenAsync has already stored this value itself; the assignment writes
            // the same token again. RefreshToken is left unchanged by a refresh.
            connection.Properties[OneDrive.PlatformConstants.GraphToken] = graphTokenTask.Result;

            return connection;
        }

        private async Task<ICloudConnection> ClaimAccessTokenAsync(ICloudConnectionIssuer issuer, string authCode,
            string resourceUri, ICloudConnection currentConnection)
        {
            resourceUri = DISCOVERY_URI;
            ClientCredential credential =
                new ClientCredential(issuer.RegisteredClientId, issuer.RegisteredClientSecret);

            // Same tenant rewrite as in the refresh path, so a preset TenantId sends the code to
            // that tenant's authority.
            string authorityUri = issuer.AuthorizeUri;
            if (currentConnection.Properties.ContainsKey("TenantId"))
            {
                authorityUri = issuer.AuthorizeUri.ToLower()
                    .Replace("common", currentConnection.Properties["TenantId"]);
            }
            AuthenticationContext authContext = new AuthenticationContext(authorityUri, false);
            // The redirect URI must match the one sent in BuildOAuthRequestUri, or the token
            // endpoint rejects the code.
            AuthenticationResult authResult = await authContext.AcquireTokenByAuthorizationCodeAsync(authCode,
                new Uri(issuer.RegisteredRedirectUri), credential).ConfigureAwait(false);

            currentConnection.AccessToken = authResult.AccessToken;
            // The refresh token is taken from the context through RefreshTokenOf; every later
            // CSOM, admin and non-tenant Graph token request depends on it.
            currentConnection.RefreshToken = authContext.RefreshTokenOf(authResult);
            currentConnection.ExpiryDate = authResult.ExpiresOn.UtcDateTime;
            // Storing the issuer id lets the internal RefreshAccessTokenAsync find the issuer
            // again later.
            currentConnection.Issuer = issuer.Id;

            // These calls run in order after the assignments above because they read the refresh
            // token just stored.
            string csomToken = await AddCSOMAccessTokenAsync(issuer, currentConnection).ConfigureAwait(false);
            string graphToken = await AddGraphAccessTokenAsync(issuer, currentConnection).ConfigureAwait(false);

            currentConnection.Properties[OneDrive.PlatformConstants.CSOMToken] = csomToken;
            currentConnection.Properties[OneDrive.PlatformConstants.GraphToken] = graphToken;

            // Tenant-scoped connections are checked against the discovery services list using the
            // user token; others are checked by the subclass.
            if (currentConnection.TenantScoped)
            {
                // If either check throws, the admin token is never requested, but the tokens
                // written above remain on the connection object.
                CheckForValidTenantAccess(currentConnection);
            }
            else
            {
                CheckPermission(currentConnection);
            }

            // The admin CSOM token is requested only after the access check.
            string csomAdminToken =
                await AddCSOMAdminAccessTokenAsync(issuer, currentConnection).ConfigureAwait(false);
            currentConnection.Properties[OneDrive.PlatformConstants.AdminCSOMToken] = csomAdminToken;
            return currentConnection;
        }

        private void CheckForValidTenantAccess(ICloudConnection connection)
        {
            List<string> tenantAccessList = new List<string>();
            RequestHandler handler = new RequestHandler();

            // Uses the user's access token from the claim, so the services listed are those
            // visible to that user.
            IRequest checkRequest = new Request(new Uri(System.Configuration.ConfigurationManager.AppSettings["O365DiscoveryServiceUri"] ?? DISCOVERY_SERVICE_URI))
                .Method(HttpMethod.Get)
                .Authorization(connection.AccessToken);

            // Blocks the calling thread until the request completes, since this method is
            // synchronous.
            IResponse<string> checkResponse = handler.ExecuteAsync<string>(checkRequest).ConfigureAwait(false)
                .GetAwaiter().GetResult();
            checkResponse.ThrowOnError();

            JavaScriptSerializer json = new JavaScriptSerializer();
            Dictionary<string, object> jsonResponse =
                json.Deserialize<Dictionary<string, object>>(checkResponse.ContentString);

            // Indexing a Dictionary throws KeyNotFoundException if the response has no 'value'
            // key; a present but non-array value yields an empty list.
            if (jsonResponse["value"] != null)
            {
                ArrayList valueList = jsonResponse["value"] as ArrayList;

                if (valueList != null && valueList.Count > 0)
                {
                    foreach (object obj in valueList)
                    {
                        // Each entry must deserialize as a JSON object, or this cast throws.
                        Dictionary<string, object> valueData = (Dictionary<string, object>)obj;
                        object resourceObject;
                        if (valueData.TryGetValue(SERVICE_RESOURCE_ID, out resourceObject))
                        {
                            // Entries are normalized to lowercase with trailing slashes removed,
                            // so they compare without regard to case or a final '/'.
                            tenantAccessList.Add(Convert.ToString(resourceObject).ToLowerInvariant().TrimEnd('/'));
                        }
                    }
                }
            }

            // ResourceUri gets the same normalization, e.g. a ResourceUri in capitals ending in
            // '/' still matches its lowercase form. An empty services list always leads to the
            // exception.
            if (!tenantAccessList.Contains(connection.ResourceUri.ToLowerInvariant().TrimEnd('/')))
            {
                throw new Exception(string.Format(
                    "Provided login credential for OneDrive does not have access to the tenant Url '{0}'",
                    connection.ResourceUri));
            }
        }

        private async Task<string> AddGraphAccessTokenAsync(ICloudConnectionIssuer issuer, ICloudConnection currentConnection)
        {
            string graphResource = "https://graph.microsoft.com";
            string accessToken = string.Empty;

            // Tenant-scoped connections get an app-only Graph token through client credentials on
            // the tenant authority; other connections exchange the user's refresh token for Graph.
            if (currentConnection.TenantScoped)
            {
                ClientCredential credential =
                    new ClientCredential(issuer.RegisteredClientId, issuer.RegisteredClientSecret);

                string authorityUri = issuer.AuthorizeUri;
                if (currentConnection.Properties.ContainsKey("TenantId"))
                {
                    // Same tenant rewrite of the authority as in the claim and refresh paths.
                    authorityUri = issuer.AuthorizeUri.ToLower()
                        .Replace("common", currentConnection.Properties["TenantId"]);
                }

                AuthenticationContext authContext = new AuthenticationContext(authorityUri, false);
                AuthenticationResult authResult = await authContext.AcquireTokenAsync(graphResource, credential).ConfigureAwait(false);

                accessToken = authResult.AccessToken;
            }
            else
            {
               accessToken = await GetAccessTokenAsync(issuer, currentConnection.RefreshToken, graphResource).ConfigureAwait(false);
            }

            // Removing before adding replaces any existing Graph token instead of adding a second
            // entry for the key.
            currentConnection.Properties.Remove(OneDrive.PlatformConstants.GraphToken);
            currentConnection.Properties.Add(OneDrive.PlatformConstants.GraphToken, accessToken);

            // Returns the token as well, so callers that also store it write the same value.
            return accessToken;
        }       
    }
}
