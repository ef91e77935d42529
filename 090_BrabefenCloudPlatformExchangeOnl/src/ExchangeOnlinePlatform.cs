/*
 * Connects the platform framework to Exchange Online through OAuth. It builds the authorization
 * request URI, exchanges an authorization code for tokens, refreshes the main token with the app's
 * client credential, and opens sessions only on active, authorized connections. Every token
 * acquisition ends by storing two more access tokens, one for Graph and one for Outlook, under
 * fixed keys in the connection's Properties. These come from a refresh-token post to the issuer's
 * token endpoint, except that tenant-scoped connections get the Graph token with the app
 * credential. The constructor fixes the capability table and a single-item parallel option.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Sync;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Metric.Client.Contracts;
using Brabefen.Cloud.Metrics;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;
using System.Net.Http;
using Brabefen.Cloud.Core.Server.Interfaces.Models;

namespace Brabefen.Cloud.Platform.ExchangeOnline
{
    public class ExchangeOnlinePlatform : PlatformBase, IPlatform, IExternalOAuthClient
    {
        #region Attributes

        /// <summary>
        /// Reset builds this table once; HasCapability treats a missing entry as false.
        /// </summary>
        private IReadOnlyDictionary<PlatformCapabilities, bool> _capabilities;
        private readonly IMetricServiceClient _metricClient;
        private readonly IRetryFactory _retryFactory;
        private readonly ICloudConnectionRepository _connectionManager;
        private ICloudConnectionIssuerRepository _connectionIssuerManager;

        public override IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities => _capabilities;
        #endregion

        public ExchangeOnlinePlatform(IRetryFactory retryFactory, ITraceEventProvider logger, ICloudConnectionRepository connectionManager, ICloudConnectionIssuerRepository connectionIssuerManager, IMetricServiceClient metricClient) : base(logger, connectionManager, connectionIssuerManager)
        {
            // C# runs the base constructor before this body, so the base has already received
            // these same arguments before these checks run.
            Guard.ArgumentNotNull(retryFactory, nameof(retryFactory));
            Guard.ArgumentNotNull(metricClient, nameof(metricClient));
            Guard.ArgumentNotNull(connectionManager, nameof(connectionManager));
            Guard.ArgumentNotNull(connectionIssuerManager, nameof(connectionIssuerManager));
            Guard.ArgumentNotNull(logger, nameof(logger));

            //this sets capabilities and values that don't ever change after creation.
            Reset();
            // Reset reads none of these fields, so assigning them after it is harmless.
            _retryFactory = retryFactory;
            _metricClient = metricClient;
            _connectionManager = connectionManager;
            _connectionIssuerManager = connectionIssuerManager;
        }

        #region IPlatform

        #region ExternalOAuthClientPlatform

        /// <summary>
        /// Deleted (Inactive) connections are rejected before unauthorized (Incomplete) ones, so a
        /// connection that is both reports the deleted case. The session is opened before it is
        /// returned, so callers never get an unopened session, and failures from OpenAsync reach
        /// the caller.
        /// </summary>
        public override async Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn)
        {
            Guard.ArgumentNotNull(cn, "cn");

            if (cn.Inactive)
            {
                throw new Brabefen.Cloud.Core.Interfaces.InvalidConnectionException("Can not create session using deleted connection");
            }

            if (cn.Incomplete)
            {
                throw new InvalidConnectionException("Can not create session using unauthorized connection. Please authorize connection before acting on it");
            }

            var session = new ExchangeOnlinePlatformSession(this, _retryFactory, _metricClient, _connectionManager, _connectionIssuerManager, _logger);
            await session.OpenAsync(cn).ConfigureAwait(false);
            return session;
        }

        /// <summary>
        /// loc must actually be a PlatformSecurityPrincipal; any other CloudUser makes the cast
        /// throw InvalidCastException.
        /// </summary>
        public override string GetUserToImpersonate(CloudUser loc)
        {
            return ((Core.Server.Interfaces.Models.PlatformSecurityPrincipal)loc).Login;
        }

        /// <summary>
        /// Runs the same checks as CreateSessionAsync; the only difference is that the session is
        /// opened through OpenImpersonatedAsync with asUser.
        /// </summary>
        public override async Task<IPlatformSession> CreateImpersonatedSessionAsync(ICloudConnection cn, string asUser)
        {
            Guard.ArgumentNotNull(cn, "cn");

            if (cn.Inactive)
            {
                throw new Brabefen.Cloud.Core.Interfaces.InvalidConnectionException("Can not create session using deleted connection");
            }

            if (cn.Incomplete)
            {
                throw new InvalidConnectionException("Can not create session using unauthorized connection. Please authorize connection before acting on it");
            }

            var session = new ExchangeOnlinePlatformSession(this, _retryFactory, _metricClient, _connectionManager, _connectionIssuerManager, _logger);
            await session.OpenImpersonatedAsync(cn, asUser).ConfigureAwait(false);
            return session;
        }

        /// <summary>
        /// Gets a new access token for the connection's ResourceUri with the issuer's client id and
        /// secret rather than with the stored refresh token, then derives the Graph and Outlook
        /// tokens again. All work, including the network calls, runs synchronously, and the result
        /// is wrapped in a completed task. The connection is updated in place and returned.
        /// </summary>
        internal Task<ICloudConnection> RefreshAccessTokenAsync(ICloudConnection currentConnection)
        {
            Guard.ArgumentNotNull(currentConnection, "currentConnection");
            // The connection's Issuer must name an issuer the repository knows; ClaimAccessToken
            // records it.
            ICloudConnectionIssuer issuer = _connectionIssuerManager.FindIssuerById(currentConnection.Issuer);
            ClientCredential cc = new ClientCredential(issuer.RegisteredClientId, issuer.RegisteredClientSecret);
            String currentAuthUri = issuer.AuthorizeUri;

            // When the connection carries a TenantId, the authority is lowercased and every
            // "common" in it is replaced by that id. So an authority with a /Common/ segment ends
            // up with /<tenant id>/ there. Without a TenantId, the issuer's URI is used unchanged.
            if (currentConnection.Properties.ContainsKey("TenantId"))
            {
                currentAuthUri = issuer.AuthorizeUri.ToLower().Replace("common", currentConnection.Properties["TenantId"]);
            }

            // The false argument turns off ADAL's authority validation, which the
            // tenant-substituted authority would otherwise go through.
            var ar = new AuthenticationContext(currentAuthUri, false).AcquireToken(currentConnection.ResourceUri, cc);
            currentConnection.AccessToken = ar.AccessToken;
            currentConnection.ExpiryDate = ar.ExpiresOn.UtcDateTime;
            AddGraphAccessToken(issuer, currentConnection);
            AddOutlookAccessToken(issuer, currentConnection);

            return Task.FromResult(currentConnection);
        }

        /// <summary>
        /// This interface overload forwards to the internal method; the cancellation token is not
        /// passed on.
        /// </summary>
        public Task<ICloudConnection> RefreshAccessTokenAsync(ICloudConnection currentToken, System.Threading.CancellationToken cancellationToken)
        {
            return RefreshAccessTokenAsync(currentToken);
        }

        public override PlatformType PlatformType => PlatformType.ExchangeOnline;

        /// <summary>
        /// Parameters are appended after a literal "?", so AuthorizeUri must carry no query of its
        /// own. response_type is written literally as code+id_token, and in a query string + reads
        /// as a space, so both a code and an id token are requested. Each call adds a new random
        /// nonce, so two URIs built for the same state differ. form_post has the response sent back
        /// as a posted form.
        /// </summary>
        public override string BuildOAuthRequestUri(ICloudConnectionIssuer issuer, string state, string scope = null, string resourceUri = null)
        {
            StringBuilder requestParams = new StringBuilder(issuer.AuthorizeUri);
            requestParams.AppendFormat("?response_type={0}", "code+id_token");
            requestParams.AppendFormat("&client_id={0}", Uri.EscapeDataString(issuer.RegisteredClientId));
            if (resourceUri != null)
            {
                requestParams.AppendFormat("&resource={0}", Uri.EscapeDataString(resourceUri));
            }
            requestParams.AppendFormat("&redirect_uri={0}", Uri.EscapeDataString(issuer.RegisteredRedirectUri));
            requestParams.AppendFormat("&state={0}", UrlEncodeToUpper(state));
            requestParams.AppendFormat("&scope={0}", Uri.EscapeDataString(issuer.DefaultTokenScope));
            requestParams.AppendFormat("&nonce={0}", Uri.EscapeDataString(Guid.NewGuid().ToString()));
            requestParams.AppendFormat("&response_mode={0}", Uri.EscapeDataString("form_post"));
            // An issuer whose name ends in -Tenant, in any letter case, asks for admin consent for
            // the tenant; every other issuer asks the signing-in user for consent.
            if (issuer.Name.EndsWith("-Tenant", StringComparison.InvariantCultureIgnoreCase))
            {
                requestParams.AppendFormat("&prompt={0}", Uri.EscapeDataString("admin_consent"));
            }
            else
            {
                requestParams.AppendFormat("&prompt={0}", Uri.EscapeDataString("consent"));
            }
            return requestParams.ToString();
        }

        /// <summary>
        /// Despite its default, currentConnection must be non-null. The code is redeemed against
        /// the issuer's registered redirect URI, which must match the one sent by
        /// BuildOAuthRequestUri. resourceUri is not used here.
        /// </summary>
        public override async Task<ICloudConnection> ClaimAccessToken(ICloudConnectionIssuer issuer, string authCode, string resourceUri = null, ICloudConnection currentConnection = null)
        {
            Guard.ArgumentNotNull(currentConnection, "currentConnection");

            ClientCredential cc = new ClientCredential(issuer.RegisteredClientId, issuer.RegisteredClientSecret);
            String currentAuthUri = issuer.AuthorizeUri;

            if (currentConnection.Properties.ContainsKey("TenantId"))
            {
                currentAuthUri = issuer.AuthorizeUri.ToLower().Replace("common", currentConnection.Properties["TenantId"]);
            }

            var ac = new AuthenticationContext(currentAuthUri, false);
            var ar = await ac.AcquireTokenByAuthorizationCodeAsync(authCode, new Uri(issuer.RegisteredRedirectUri), cc);
            currentConnection.AccessToken = ar.AccessToken;
            // The refresh token must be stored before the two calls below, because both read it
            // from the connection for their refresh-token grants.
            currentConnection.RefreshToken = ac.RefreshTokenOf(ar);
            currentConnection.ExpiryDate = ar.ExpiresOn.UtcDateTime;
            // Recording the issuer id lets RefreshAccessTokenAsync find the same issuer later.
            currentConnection.Issuer = issuer.Id;
            AddGraphAccessToken(issuer, currentConnection);
            AddOutlookAccessToken(issuer, currentConnection);
            return currentConnection;
        }

        #endregion

        /// <summary>
        /// A capability missing from the table counts as unsupported instead of throwing.
        /// </summary>
        public override bool HasCapability(PlatformCapabilities capability)
        {
            return _capabilities.ContainsKey(capability) && _capabilities[capability];
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Tenant-scoped connections get the Graph token with the app's client id and secret,
        /// through the same tenant-substituted authority as RefreshAccessTokenAsync. Other
        /// connections trade their refresh token for it.
        /// </summary>
        private void AddGraphAccessToken(ICloudConnectionIssuer issuer, ICloudConnection currentConnection)
        {
            string resourceId = "https://graph.microsoft.com";
            string accessToken = string.Empty;
            if (currentConnection.TenantScoped)
            {
                ClientCredential cc = new ClientCredential(issuer.RegisteredClientId, issuer.RegisteredClientSecret);
                String currentAuthUri = issuer.AuthorizeUri;

                if (currentConnection.Properties.ContainsKey("TenantId"))
                {
                    currentAuthUri = issuer.AuthorizeUri.ToLower().Replace("common", currentConnection.Properties["TenantId"]);
                }

                var currentAC = new AuthenticationContext(currentAuthUri, false);
                accessToken = currentAC.AcquireToken(resourceId, cc).AccessToken;
            }
            else
            {
                accessToken = GetAccessToken(issuer, currentConnection.RefreshToken, resourceId);
            }
            // Removing before adding means the key ends up holding the newest token, on the first
            // claim and on every refresh.
            currentConnection.Properties.Remove(Constants.GraphToken);
            currentConnection.Properties.Add(Constants.GraphToken, accessToken);
        }

        /// <summary>
        /// Unlike the Graph token, the Outlook token always comes from the refresh-token grant,
        /// even for tenant-scoped connections, so the connection needs a refresh token here.
        /// </summary>
        private void AddOutlookAccessToken(ICloudConnectionIssuer issuer, ICloudConnection currentConnection)
        {
            string resourceId = "https://outlook.office365.com";
            string accessToken = GetAccessToken(issuer, currentConnection.RefreshToken, resourceId);
            
            currentConnection.Properties.Remove(Constants.OutlookToken);
            currentConnection.Properties.Add(Constants.OutlookToken, accessToken);
        }

        /// <summary>
        /// Posts a refresh_token grant with the client id and secret to the issuer's TokenUri and
        /// blocks until it returns, so callers stay synchronous. ThrowOnError turns an error
        /// response into an exception before any parsing. The body is read as JSON into a string
        /// dictionary and only access_token is returned; a response without that key throws
        /// KeyNotFoundException.
        /// </summary>
        private string GetAccessToken(ICloudConnectionIssuer issuer, string refreshToken, string resourceId)
        {
            RequestHandler requestHandler = new RequestHandler();
            var Req = new Request(new Uri(issuer.TokenUri))
                .Method(HttpMethod.Post)
                .ContentParam("client_id", issuer.RegisteredClientId)
                .ContentParam("refresh_token", refreshToken)
                .ContentParam("grant_type", "refresh_token")
                .ContentParam("client_secret", issuer.RegisteredClientSecret);
            // The resource parameter is sent only when it is not blank; both callers in this class
            // pass one.
            if (!string.IsNullOrWhiteSpace(resourceId))
            {
                Req.ContentParam("resource", resourceId);
            }
            var returnVal = requestHandler.ExecuteAsync<string>(Req)
                .ConfigureAwait(false)
                .GetAwaiter().GetResult();
            returnVal.ThrowOnError();

            JavaScriptSerializer json_serializer = new JavaScriptSerializer();
            Dictionary<string, string> values = json_serializer.Deserialize<Dictionary<string, string>>(returnVal.ContentString);
            return values["access_token"];
        }

        /// <summary>
        /// A MaxDegreeOfParallelism of 1 recommends handling one item at a time for this platform.
        /// The capability table is built only when none exists, so a later call keeps the first
        /// table. Each flag records whether the platform supports that operation, and HasCapability
        /// reads it.
        /// </summary>
        private void Reset()
        {
            RecommendedParallelOptions = new ParallelOptions()
            {
                MaxDegreeOfParallelism = 1,
            };
            if (_capabilities == null)
            {
                _capabilities = new Dictionary<PlatformCapabilities, bool>()
                {
                    { PlatformCapabilities.Cancel, true },
                    { PlatformCapabilities.CreateClockCopyJob, false },
                    { PlatformCapabilities.CreateClockJob, false },
                    { PlatformCapabilities.CreateClockMigJob, false },
                    { PlatformCapabilities.CreateContinuousCopyJob, false },
                    { PlatformCapabilities.CreateContinuousJob, false },
                    { PlatformCapabilities.CreateContinuousMigJob, false },
                    { PlatformCapabilities.GetApplicationSites, true },
                    { PlatformCapabilities.GetCloudInfo, true },
                    { PlatformCapabilities.GetCloudUsage, true },
                    { PlatformCapabilities.GetSessionSites, true },
                    { PlatformCapabilities.GetSiteApplications, true },
                    { PlatformCapabilities.GetSiteApplicationsWithMigrated, true },
                    { PlatformCapabilities.GetSiteCollections, false },
                    { PlatformCapabilities.GetSingleSite, true },
                    { PlatformCapabilities.GetSingleWebApplication, false },
                    { PlatformCapabilities.GetSiteComponents, true },
                    { PlatformCapabilities.GetUsersByPermission, true },
                    { PlatformCapabilities.GetWebApplicationSites, false },
                    { PlatformCapabilities.GetWebApplications, false },
                    { PlatformCapabilities.HasRemoteSolution, false },
                    { PlatformCapabilities.IsCloudMigrationAware, true },
                    { PlatformCapabilities.SetCredentials, false },
                    { PlatformCapabilities.SetWellKnownConnectionName, false },
                    { PlatformCapabilities.ExternalOAuthClient, true },
                    { PlatformCapabilities.PlatformEventNotification, false },
                    { PlatformCapabilities.ImpersonationLogin, false },
                    { PlatformCapabilities.LoadUsers, false },
                    { PlatformCapabilities.SetUserPassword, false },
                    { PlatformCapabilities.SetUserPolicy, false },
                    { PlatformCapabilities.GetSharingInfo, false },
                    { PlatformCapabilities.Impersonate, false },
                    { PlatformCapabilities.AddTransferSetting, false },
                    { PlatformCapabilities.SaveTransferSetting, true },
                    { PlatformCapabilities.DeleteTransferSetting, false },
                    { PlatformCapabilities.GetTransferSettings, false },
                    { PlatformCapabilities.SupportTransferSettings, true },
                    { PlatformCapabilities.CreateListWithTemplate, false },
                    { PlatformCapabilities.SupportCloudUpload, true},
                    { PlatformCapabilities.GetAppliedFeaturesBySite, true},
                    { PlatformCapabilities.EnableFeatureOnSite, true}
                };
            }
        }
        #endregion
    }
}
