/*
 * Represents the Salesforce platform: it reports a fixed capability table, opens authenticated
 * sessions, and turns OAuth authorization codes into connections. The constructor fills the
 * capability table once through Reset and keeps the factories and metric client, which
 * CreateSessionAsync hands to each new SalesforcePlatformSession before opening it on a
 * connection. ClaimAccessToken posts the code to the issuer's token endpoint, and
 * SalesforceFromJson parses the JSON reply into a CloudConnection. That connection is either
 * returned as is or has its token fields copied onto a connection the caller already holds.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Metrics;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Platform.Contracts;
using System.Net.Http;
using System.Threading.Tasks;


namespace Brabefen.Cloud.Core.Server.Platform.Salesforce
{
    /// <summary>
    /// Defines a Salesforce platform.
    /// </summary>
    public class SalesforcePlatform : PlatformBase
    {
        /// <summary>
        /// Built once by Reset and read by Capabilities and HasCapability; a capability absent from
        /// this table counts as unsupported.
        /// </summary>
        private IReadOnlyDictionary<PlatformCapabilities, bool> _capabilities;
        /// <summary>
        /// The metric client and both factories are kept only to be passed into each session that
        /// CreateSessionAsync creates.
        /// </summary>
        private IMetricServiceClient _metricClient;
        private ICoreServiceFactory _factory;
        private readonly IPlatformFactory _platformFactory;

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="factory">the factory to be used for this instance.</param>
        /// <param name="metricClient">the metric client to be used for this instance.</param>
        /// <param name="platformFactory">the platform factory to be used for this instance.</param>
        public SalesforcePlatform(ICoreServiceFactory factory, IMetricServiceClient metricClient, IPlatformFactory platformFactory) : base(factory)
        {
            // Reset only fills _capabilities, so calling it before the other fields are assigned
            // has no effect on them.
            Reset();
            _metricClient = metricClient;
            _factory = factory;
            _platformFactory = platformFactory;
        }

        /// <summary>
        /// Create a new session.
        /// </summary>
        /// <param name="cn">the connection to authenticate the session with.</param>
        public override async Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(cn, "cn");

            // A connection must be both active and complete: deleted connections and ones still
            // awaiting authorization are rejected before any session object is built.
            if (cn.Inactive)
                throw new InvalidConnectionException(string.Format("Can not create session using deleted connection"));

            if (cn.Incomplete)
                throw new InvalidConnectionException(string.Format("Can not create session using unauthorized connection. Please authorize connection before acting on it"));

            // Each call builds a fresh session and opens it against the connection before
            // returning it, so callers always receive a session that has already been opened.
            SalesforcePlatformSession session = new SalesforcePlatformSession(_factory, _metricClient, _platformFactory);
            await session.OpenAsync(cn).ConfigureAwait(false);

            return session;
        }

        /// <summary>
        /// Internal entry point for token refresh; it awaits RefreshAccessTokenImplAsync without
        /// resuming on the caller's synchronization context.
        /// </summary>
        internal async Task<ICloudConnection> RefreshAccessTokenAsync(ICloudConnection cn)
        {
            return await RefreshAccessTokenImplAsync(cn).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the type of platform.
        /// </summary>
        public override PlatformType PlatformType
        {
            get
            {
                return PlatformType.Salesforce;
            }
        }

        public override IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities
        {
            get { return _capabilities; }
        }

        /// <summary>
        /// Returns false both for capabilities missing from the table and for those listed as
        /// false; the ContainsKey check keeps the indexer from throwing KeyNotFoundException on a
        /// missing key.
        /// </summary>
        public override bool HasCapability(PlatformCapabilities capability)
        {
            return _capabilities.ContainsKey(capability) && _capabilities[capability];
        }


        /// <summary>
        /// Exchanges an authorization code for an access token and returns the resulting connection.
        /// </summary>
        /// <param name="issuer">the issuer </param>
        /// <param name="authCode">The code returned by the third party authentication system</param>
        public override async Task<ICloudConnection> ClaimAccessToken(ICloudConnectionIssuer issuer, string authCode, string resourceUri = null, ICloudConnection currentConnection = null)
        {
            //Update access token everytime
            string tokenUri = issuer.TokenUri;
            string response = null;
            // The HttpClient lives only for this one exchange and is disposed as soon as the reply
            // body has been read.
            using (var client = new HttpClient())
            {
                // OAuth 2.0 authorization-code grant: the code is sent as a form-encoded body
                // together with the issuer's registered client credentials and redirect URI.
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "authorization_code"),
                    new KeyValuePair<string, string>("code", authCode),
                    new KeyValuePair<string, string>("client_id", issuer.RegisteredClientId),
                    new KeyValuePair<string, string>("client_secret", issuer.RegisteredClientSecret),
                    new KeyValuePair<string, string>("redirect_uri", issuer.RegisteredRedirectUri)
                });

                var httpResponse = await client.PostAsync(tokenUri, content).ConfigureAwait(false);
                // The body is read whatever the HTTP status code is; an error reply is recognised
                // afterwards by SalesforceFromJson through its error field.
                response = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            CloudConnection newCloudConnection = SalesforceFromJson(response, issuer);
            // Without an existing connection, the freshly parsed one is returned with its new
            // Guid. Otherwise only the tokens, expiry, instance URL and issuer are copied, so the
            // caller's connection keeps its own Id and Platform.
            if(currentConnection == null)
            {
                currentConnection = newCloudConnection;
            }
            else
            {
                //Copy the relevant values
                currentConnection.RefreshToken = newCloudConnection.RefreshToken;
                currentConnection.AccessToken = newCloudConnection.AccessToken;
                currentConnection.ExpiryDate = newCloudConnection.ExpiryDate;
                currentConnection.ResourceUri = newCloudConnection.ResourceUri;
                currentConnection.Issuer = issuer.Id;
            }

            return currentConnection;
        }

        /// <summary>
        /// Builds the capability table only while it is still null, so repeated calls never replace
        /// a table that already exists.
        /// </summary>
        private void Reset()
        {
            if (_capabilities == null)
            {
                // Every entry is explicit: true marks a feature this platform supports and false
                // one it does not. HasCapability treats false entries and missing keys the same
                // way.
                _capabilities = new Dictionary<PlatformCapabilities, bool>()
                {
                    {PlatformCapabilities.AnalysisAuthenticationIsGlobal, false},
                    {PlatformCapabilities.AnalysisCrossPlatformMigration, false},
                    {PlatformCapabilities.AnalysisIsSupported, false},
                    {PlatformCapabilities.AnalysisOneToMany, false},
                    {PlatformCapabilities.AnalysisPostMigrationAnalysisIsSupported, false},
                    {PlatformCapabilities.AnalysisProvidesClipboardReports, true},
                    {PlatformCapabilities.AnalysisProvidesCSVReports, true},
                    {PlatformCapabilities.AnalysisProvidesHTMLReports, true},
                    {PlatformCapabilities.AnalysisProvidesPDFReports, true},
                    {PlatformCapabilities.AnalysisProvidesReportScheduling, true},
                    {PlatformCapabilities.AnalysisProvidesXLSReports, true},
                    {PlatformCapabilities.AnalysisSupportsMultitenancy, true},
                    {PlatformCapabilities.AnalysisTargetCleaningOnly, false},
                    {PlatformCapabilities.AnalysisWellDefinedPermissions, true},
                    {PlatformCapabilities.ContentIsWellDefined, false},
                    {PlatformCapabilities.ContentRemoveRetentionPoliciesBeforeContentRemoval, false},
                    {PlatformCapabilities.ContentSupportsEmptyContainers, true},
                    {PlatformCapabilities.ContentSupportsInPlaceRecords, false},
                    {PlatformCapabilities.ContentSupportsLegalHolds, false},
                    {PlatformCapabilities.ContentSupportsRetentionPolicies, false},
                    {PlatformCapabilities.ContentSupportsZippedUploads, false},
                    {PlatformCapabilities.CopySupportsAutomap, true},
                    {PlatformCapabilities.CopySupportsCopyWorkflows, true},
                    {PlatformCapabilities.CopySupportsPreserveVersions, true},
                    {PlatformCapabilities.CopySupportsTransformation, true},
                    {PlatformCapabilities.DedupeIsSupported, false},
                    {PlatformCapabilities.DedupeSupportsAdvancedMappingOption, false},
                    {PlatformCapabilities.DedupeSupportsNestedContainers, false},
                    {PlatformCapabilities.DedupeSupportsZeroByteFiles, true},
                    {PlatformCapabilities.DedupeUsesTermCaching, false},
                    {PlatformCapabilities.DelegatedAdminSupportsDeanonymizedFederatedIdentity, false},
                    {PlatformCapabilities.DelegatedAdminSupportsEditDistributionGroups, false},
                    {PlatformCapabilities.DelegatedAdminSupportsLightEditUsers, true},
                    {PlatformCapabilities.DelegatedAdminSupportsRetryingRestore, false},
                    {PlatformCapabilities.DelegatedAdminSupportsSetPermissionHistory, false},
                    {PlatformCapabilities.DelegatedAdminSupportsSetSiteStatus, false},
                    {PlatformCapabilities.DelegatedAdminSupportsTasks, false},
                    {PlatformCapabilities.DelegatedAdminWellDefinedPermissionInheritance, false},
                    {PlatformCapabilities.JobCleanerIsSupported, false},
                    {PlatformCapabilities.JobIsScoped, false},
                    {PlatformCapabilities.MatrixRemoveBeforeMatrixGenerationSupported, false},
                    {PlatformCapabilities.MatrixSupportsInPlaceRecords, false},
                    {PlatformCapabilities.MatrixIsSupported, false},
                };
            }
        }

        /// <summary>
        /// Turns a token-endpoint JSON reply into a new CloudConnection. A reply with an error key
        /// becomes an InvalidDataException that carries error and error_description. Otherwise
        /// access_token and instance_url must be present, because the dictionary indexer throws
        /// when they are missing. refresh_token is optional and defaults to an empty string. The
        /// new connection takes its Issuer and Platform from the issuer and gets a new Guid as its
        /// Id.
        /// </summary>
        private CloudConnection SalesforceFromJson(string json, ICloudConnectionIssuer issuer)
        {
            JavaScriptSerializer s = new JavaScriptSerializer();
            Dictionary<string, object> result = s.Deserialize<Dictionary<string, Object>>(json);

            if (result.ContainsKey("error"))
            {
                throw new System.IO.InvalidDataException(string.Format("Token Response Error: {0} Detail: {1}", result["error"], result["error_description"]));
            }
            // ExpiryDate is always set from this constant and never from any field of the reply.
            DateTime expiry = new DateTime(2099, 1, 1, 0, 0, 0);
            //Never changes so assume it is greater than 20 years away
            return new CloudConnection()
            {
                AccessToken = result["access_token"].ToString(),
                RefreshToken = (result.ContainsKey("refresh_token")) ? result["refresh_token"].ToString() : string.Empty,
                ExpiryDate = expiry,
                Issuer = issuer.Id,
                ResourceUri = result["instance_url"].ToString(),
                Id = Guid.NewGuid(),
                Platform = issuer.Platform
            };
        }
    }
}
