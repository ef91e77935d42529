/*
 * Describes the Yammer platform to the rest of the service. It holds a fixed table of the platform
 * capabilities it supports, builds opened sessions, and trades an OAuth authorization code for a
 * stored connection. The constructor fills the capability table through Reset before any query
 * runs, so HasCapability and Capabilities read the same dictionary. CreateSessionAsync checks a
 * connection and hands it to a new YammerPlatformSession. ClaimAccessToken posts the code to the
 * issuer's token endpoint and turns the JSON reply into a CloudConnection through YammerFromJson,
 * then either returns that new connection or copies its token fields onto an existing one.
 */
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient;
using Brabefen.Cloud.Metrics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Core.Server.Platform.Yammer
{
    /// <summary>
    /// Yammer implementation of IPlatform
    /// </summary>
    public class YammerPlatform : PlatformBase
    {

        /// <summary>
        /// The capabilities
        /// </summary>
        private IReadOnlyDictionary<PlatformCapabilities, bool> _capabilities;

        /// <summary>
        /// The metric client
        /// </summary>
        private IMetricServiceClient _metricClient;

        /// <summary>
        /// The factory
        /// </summary>
        private ICoreServiceFactory _factory;

        /// <summary>
        /// Initializes a new instance of the <see cref="YammerPlatform" /> class.
        /// </summary>
        /// <param name="factory">The core service factory.</param>
        /// <param name="metricClient">The metric service client</param>
        public YammerPlatform( ICoreServiceFactory factory, IMetricServiceClient metricClient ) : base(factory)
        {
            // Reset builds the table only when _capabilities is still null, which it is at this
            // point, so each instance gets its own dictionary; Reset touches no other field, so
            // calling it before the factory and metric client are stored does no harm.
            this.Reset();
            _factory = factory;
            _metricClient = metricClient;
        }

        /// <summary>
        /// Gets the type of the platform.
        /// </summary>
        /// <value></value>
        public override PlatformType PlatformType
        {
            get { return PlatformType.Yammer; }
        }

        /// <summary>
        /// Platform capabilities
        /// </summary>
        /// <value></value>
        public override IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities
        {
            get { return this._capabilities; }
        }

        /// <summary>
        /// Creates an asynchronous the session.
        /// </summary>
        /// <param name="cn">The cn.</param>
        /// <returns></returns>
        /// <exception cref="InvalidConnectionException"></exception>
        public override async Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn)
        {
            // The checks run in order: null, then Inactive, then Incomplete, so a connection that
            // is both inactive and incomplete is reported as deleted.
            Guard.ArgumentNotNull(cn, "cn");

            if (cn.Inactive)
                throw new InvalidConnectionException("Can not create session using deleted connection");

            if (cn.Incomplete)
                throw new InvalidConnectionException("Can not create session using unauthorized connection. Please authorize connection before acting on it");

            // The session gets the same factory and metric client as the platform and is opened
            // with the connection before it is returned, so callers receive a session that is
            // already open; if OpenAsync throws, the exception propagates and no session is
            // returned.
            YammerPlatformSession session = new YammerPlatformSession( this._factory, _metricClient);
            await session.OpenAsync(cn).ConfigureAwait(false);
            return session;
        }

        /// <summary>
        /// Determines whether this instance has capability.
        /// </summary>
        /// <param name="capability">The capability.</param>
        /// <returns></returns>
        public override bool HasCapability(PlatformCapabilities capability)
        {
            // ContainsKey guards the indexer, so a capability missing from the table yields false
            // instead of throwing; for example Sites gives true, Projects gives false, and any
            // value absent from Reset's list gives false.
            return _capabilities.ContainsKey(capability) && _capabilities[capability];
        }

        /// <summary>
        /// Redeems an authorization code for an access token.
        /// </summary>
        /// <param name="issuer">Object representing configuration settings of the external service that is
        /// granting access to your application.</param>
        /// <param name="authCode">The Authentication Code returned by the external service.</param>
        /// <param name="resourceUri">The resource that you are requesting access to.</param>
        /// <param name="currentConnection">The connection.</param>
        /// <returns></returns>
        /// <exception cref="InvalidDataException"></exception>
        public override async Task<ICloudConnection> ClaimAccessToken(ICloudConnectionIssuer issuer, string authCode, string resourceUri = null, ICloudConnection currentConnection = null)
        {
            // The exchange is a form-encoded authorization_code grant posted to the issuer's token
            // URI, with the code and the issuer's registered client id and secret in the body.
            var postUri = issuer.TokenUri;
            string result = null;

            using (var client = new HttpClient())
            {
                List<KeyValuePair<string, string>> postData =  new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("grant_type", "authorization_code"),
                    new KeyValuePair<string, string>("code", authCode),
                    new KeyValuePair<string, string>("client_id", issuer.RegisteredClientId),
                    new KeyValuePair<string, string>("client_secret", issuer.RegisteredClientSecret)
                };

              
                var formContent = new FormUrlEncodedContent(postData);

                var response = await client.PostAsync(postUri, formContent).ConfigureAwait(false);
                // The body is read whatever the HTTP status; an error reply carrying an "error"
                // key is turned into an InvalidDataException by YammerFromJson.
                result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            }

            var cloudConnection = YammerFromJson(result, issuer);

            // Without an existing connection, the freshly built one, with its new Guid, is
            // returned; with one, only the refresh token, access token, expiry and issuer are
            // copied, so its Id, Platform and any other state are kept, and its refresh token
            // becomes empty.
            if (currentConnection == null)
                currentConnection = cloudConnection;
            else
            {
                currentConnection.RefreshToken = cloudConnection.RefreshToken;
                currentConnection.AccessToken = cloudConnection.AccessToken;
                currentConnection.ExpiryDate = cloudConnection.ExpiryDate;
                currentConnection.Issuer = issuer.Id;
            }

            return currentConnection;
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        private void Reset()
        {
            // The null check makes repeat calls keep the first table rather than build a new one.
            if (this._capabilities == null)
            {
                // Only Sites and DocumentLibrariesPerProject are set to true; every other listed
                // capability is false.
                var capabilities = new Dictionary<PlatformCapabilities, bool>
                                       {
                                           {PlatformCapabilities.Projects, false},
                                           {PlatformCapabilities.Gigabytes, false},
                                           {PlatformCapabilities.GigabytesPerProject, false},
                                           {PlatformCapabilities.Meetings, false},
                                           {PlatformCapabilities.Sites, true},
                                           {PlatformCapabilities.Subsites, false},
                                           {PlatformCapabilities.DocumentLibraries, false},
                                           {PlatformCapabilities.DocumentLibrariesPerProject, true},
                                           {PlatformCapabilities.DocumentLibrariesPerSite, false},
                                           {PlatformCapabilities.DocumentLibrariesPerSubsite, false},
                                           {PlatformCapabilities.List, false},
                                           {PlatformCapabilities.ListsPerDocumentLibrary, false},
                                           {PlatformCapabilities.ListsPerProject, false},
                                           {PlatformCapabilities.ListsPerSite, false},
                                           {PlatformCapabilities.ListsPerSubsite, false},
                                           {PlatformCapabilities.IgnoresPublicCertificate, false},
                                           {PlatformCapabilities.All, false},
                                           {PlatformCapabilities.DistributionLists, false},
                                           {PlatformCapabilities.DistributionListsPerProject, false},
                                           {PlatformCapabilities.Users, false},
                                           {PlatformCapabilities.UsersPerProject, false},
                                           {PlatformCapabilities.PermissionsPerProject, false},
                                           {PlatformCapabilities.Email, false},
                                           {PlatformCapabilities.MigrationTasks, false},
                                           {PlatformCapabilities.ScheduledTasks, false},
                                           {PlatformCapabilities.AbortTasks, false},
                                           {PlatformCapabilities.EnableTextExtraction, false},
                                           {PlatformCapabilities.VersionHistory, false},
                                           {PlatformCapabilities.Metadata, false},
                                           {PlatformCapabilities.MetadataPerProject, false},
                                           {PlatformCapabilities.Groups, false},
                                           {PlatformCapabilities.GroupsPerProject, false},
                                           {PlatformCapabilities.Teams, false},
                                           {PlatformCapabilities.Channels, false},
                                           {PlatformCapabilities.Conversations, false},
                                           {PlatformCapabilities.ConversationsPerGroup, false},
                                           {PlatformCapabilities.Calendars, false},
                                           {PlatformCapabilities.Contacts, false},
                                           {PlatformCapabilities.Notes, false},
                                           {PlatformCapabilities.Archiving, false},
                                           {PlatformCapabilities.Retention, false}
                                       };
                this._capabilities = capabilities;
            }
        }

        /// <summary>
        /// Converts from json.
        /// </summary>
        /// <param name="json">The json.</param>
        /// <param name="issuer">The issuer.</param>
        /// <returns></returns>
        /// <exception cref="InvalidDataException">Token Response Error: " + jsonObject["error"] + " Detail: " + jsonObject["error_description"]</exception>
        private CloudConnection YammerFromJson(string json, ICloudConnectionIssuer issuer)
        {
            // The reply is parsed as a loose string-to-object dictionary, so nested JSON objects
            // come back as further dictionaries.
            var jsonSerializer = new JavaScriptSerializer();

            var results = jsonSerializer.Deserialize<Dictionary<string, object>>(json);

            // An "error" key takes precedence over any token data; its value and the
            // "error_description" value form the exception message.
            if (results.ContainsKey("error"))
            {
                throw new InvalidDataException($"Token Response Error: {results["error"]} Detail: {results["error_description"]}" );
            }

            // Here access_token is a nested object, not a string; the usable value is its "token"
            // member, so {"access_token":{"token":"abc"}} yields AccessToken "abc".
            var accessToken = results["access_token"] as Dictionary<string, object>;

            // The expiry is a fixed constant rather than a value read from the reply, and
            // RefreshToken is left empty below, so the connection carries no refresh token and a
            // distant expiry.
            var expireDate = new DateTime(2099,1,1,0,0,0);

            // Each call produces a new Guid Id and takes Issuer and Platform from the issuer, so
            // two claims that return the same token still give distinct connections.
            return new CloudConnection()
            {
                AccessToken = accessToken["token"].ToString(),
                RefreshToken = String.Empty,
                ExpiryDate = expireDate,
                Issuer = issuer.Id,
                Id = Guid.NewGuid(),
                Platform = issuer.Platform
            };
        }

    }
}
