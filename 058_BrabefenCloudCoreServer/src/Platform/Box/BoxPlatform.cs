/*
 * Provides the Box platform entry point. It reports a capability table, opens normal and
 * impersonated BoxPlatformSession objects over a connection, and checks that tenant-scoped
 * authorisations come from an admin. Every session it creates shares the platform's retry factory,
 * connection repositories, configuration, metrics client and request handler. Sessions are only
 * created for connections that are neither inactive nor incomplete, and ClaimAccessToken depends
 * on this by clearing both flags for a while as it checks the authorising user.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Web;
using PropertySetType = System.String[];

namespace Brabefen.Cloud.Core.Server.Platform.Box
{
    public class BoxPlatform : PlatformBase
    {
        private IMetricServiceClient _metricClient;
        private readonly IRetryFactory _retryFactory;
        private readonly IConfigurationManager _configManager;
        private readonly IRequestHandler _handler;

        /// <summary>
        /// Convenience constructor that pulls dependencies from the factory. The same connection
        /// manager serves as both the connection repository and the issuer repository, and the
        /// handler is a throttled wrapper around a plain RequestHandler.
        /// </summary>
        public BoxPlatform(ICoreServiceFactory factory, IMetricServiceClient metricClient) : this(factory.GetRetryFactory(), factory.GetTraceEventProvider("PlatformComponent"), factory.GetConnectionManager(), factory.GetConnectionManager(), factory.GetConfigurationManager(), metricClient, new ThrottledRequestHandler<RequestHandler>(new RequestHandler(), 10, 1))
        {
        }

        /// <summary>
        /// Capabilities returns these flags as they are. HasCapability treats a capability missing
        /// from this table as unsupported.
        /// </summary>
        protected IReadOnlyDictionary<PlatformCapabilities, bool> _capabilities = new Dictionary<PlatformCapabilities, bool>()
        {
            {PlatformCapabilities.SupportsReading, true},
            {PlatformCapabilities.SupportsCreating, true},
            {PlatformCapabilities.SupportsUpdating, true},
            {PlatformCapabilities.SupportsMoving, true},
            {PlatformCapabilities.SupportsCopying, true},
            {PlatformCapabilities.SupportsDeleting, true},
            {PlatformCapabilities.SupportsCheckIn, true},
            {PlatformCapabilities.SupportsCheckOut, true},
            {PlatformCapabilities.SupportsCrossPlatformLinks, true},
            {PlatformCapabilities.SupportsCrossPlatformSharing, true},
            {PlatformCapabilities.SupportsManagingCrossPlatformSharing, true},
            {PlatformCapabilities.SupportsTags, true},
            {PlatformCapabilities.SupportsApiBatching, false },
            {PlatformCapabilities.SupportsExternalUsers, true},
            {PlatformCapabilities.SupportsVersioning, false},

            {PlatformCapabilities.SupportsMetadata, false},
            {PlatformCapabilities.SupportsListManagement, false},
            {PlatformCapabilities.SupportsFolders, true},
            {PlatformCapabilities.SupportsListEnumeration, true},
            {PlatformCapabilities.SupportsRemoteBlobStorage, false},
            {PlatformCapabilities.SupportsCloudMigration, false},
            {PlatformCapabilities.SupportsMigration, true},
            {PlatformCapabilities.SupportsReader, true},
            {PlatformCapabilities.SupportsWriter, true},
            {PlatformCapabilities.SupportsLco, true},
            {PlatformCapabilities.SupportsMcmObjectLocking, false },
            {PlatformCapabilities.SupportsUserMapping, false },
            {PlatformCapabilities.SupportsGroupMapping, false },
            {PlatformCapabilities.SupportsFileSharing, true },
            {PlatformCapabilities.SupportsDirectorySharing, true },
               {PlatformCapabilities.SupportsUserAvatar, false }
        };

        public BoxPlatform(IRetryFactory retryFactory, ITraceEventProvider logger, ICloudConnectionRepository connectionManager, ICloudConnectionIssuerRepository issuerManager, IConfigurationManager configManager, IMetricServiceClient metricClient, IRequestHandler handler) : base(logger, connectionManager, issuerManager)
        {
            _retryFactory = retryFactory;
            _metricClient = metricClient;
            _configManager = configManager;

            // A handler that is null, or is neither a ThrottledRequestHandler<RequestHandler> nor
            // a subclass of it, is replaced by the default throttled handler. Any other
            // IRequestHandler implementation passed in is therefore not used.
            _handler = handler;
            if (_handler == null || (_handler.GetType() != typeof(ThrottledRequestHandler<RequestHandler>)
                && !_handler.GetType().IsSubclassOf(typeof(ThrottledRequestHandler<RequestHandler>))))
            {
                _handler = new ThrottledRequestHandler<RequestHandler>(new RequestHandler(), 10, 1);
            }
        }

        /// <summary>
        /// Validates the connection and opens a session on it. A null connection throws through
        /// Guard. Inactive is checked before Incomplete, so a connection with both flags set gets
        /// the deleted-connection message.
        /// </summary>
        public override async Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn)
        {
            Guard.ArgumentNotNull(cn, nameof(cn));
            if (cn.Inactive)
            {
                throw new InvalidConnectionException("Can not create session using deleted connection");
            }
            if (cn.Incomplete)
            {
                throw new InvalidConnectionException("Can not create session using unauthorized connection. Please authorize connection before acting on it");
            }

            // Each session is given this platform and the same handler instance, so all sessions
            // from one platform share that handler.
            var session = new BoxPlatformSession(this, _retryFactory, _connectionManager, _connectionIssuerManager, _configManager, _metricClient, _handler, _logger);
            await session.OpenAsync(cn).ConfigureAwait(false);
            return session;
        }

        /// <summary>
        /// Runs the same checks as CreateSessionAsync, then opens the session as the given user
        /// instead of the connection's own identity.
        /// </summary>
        public override async Task<IPlatformSession> CreateImpersonatedSessionAsync(ICloudConnection cn, string asUser)
        {
            Guard.ArgumentNotNull(cn, nameof(cn));
            if (cn.Inactive)
            {
                throw new InvalidConnectionException("Can not create session using deleted connection");
            }
            if (cn.Incomplete)
            {
                throw new InvalidConnectionException("Can not create session using unauthorized connection. Please authorize connection before acting on it");
            }

            var session = new BoxPlatformSession(this, _retryFactory, _connectionManager, _connectionIssuerManager, _configManager, _metricClient, _handler, _logger);
            await session.OpenImpersonatedAsync(cn, asUser).ConfigureAwait(false);

            return session;
        }

        /// <summary>
        /// Returns the user's Id as the impersonation value, so loc must not be null.
        /// </summary>
        public override string GetUserToImpersonate(CloudUser loc)
        {
            return loc.Id;
        }

        /// <summary>
        /// Exposes the inherited token refresh to other types in this assembly.
        /// </summary>
        internal async Task<ICloudConnection> RefreshAccessTokenAsync(ICloudConnection cn)
        {
            return await RefreshAccessTokenImplAsync(cn).ConfigureAwait(false);
        }

        public override IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities => _capabilities;

        public override bool HasCapability(PlatformCapabilities capability)
        {
            // A missing key gives false instead of throwing.
            return _capabilities.ContainsKey(capability) && _capabilities[capability];
        }

        public override PlatformType PlatformType => PlatformType.Box;

        public override async Task<ICloudConnection> ClaimAccessToken(ICloudConnectionIssuer issuer, string authCode, string resourceUri = null, ICloudConnection currentConnection = null)
        {
            // currentConnection defaults to null but is required. The base claim runs first, its
            // return value is not used, and the method goes on working with currentConnection.
            Guard.ArgumentNotNull(currentConnection, nameof(currentConnection));
            await base.ClaimAccessToken(issuer, authCode, resourceUri, currentConnection).ConfigureAwait(false);

            // Verify for tenant level admin on Box.
            if (currentConnection.TenantScoped && !string.IsNullOrEmpty(currentConnection.AccessToken))
            {
                // The flags are saved so the finally block can restore them whether the admin
                // check passes, fails or throws.
                bool priorIncompleteValue = currentConnection.Incomplete;
                bool priorInactiveValue = currentConnection.Inactive;

                try
                {
                    // The connection is saved before the flags are cleared, so the stored copy
                    // keeps the values the base claim left. This save happens even if the admin
                    // check later fails.
                    _connectionManager.UpdateConnection(currentConnection);
                    // Have to explicitly set the connection to Incomplete false and Inactive false as the changes were saved above.
                    currentConnection.Incomplete = false;
                    currentConnection.Inactive = false;

                    // Opening a session needs both flags false. The User resource "0" is read and
                    // cast to CloudUser, and any role other than exactly "admin" throws
                    // TenantLevelAuthException.
                    var session = await CreateSessionAsync(currentConnection).ConfigureAwait(false);
                    var listUsers = await session.RequestResourceAsync("0", PlatformResourceType.User).ConfigureAwait(false);
                    var user = listUsers as CloudUser;
                    if (user.Role != "admin")
                    {
                        throw new TenantLevelAuthException();
                    }
                }
                finally
                {
                    currentConnection.Incomplete = priorIncompleteValue;
                    currentConnection.Inactive = priorInactiveValue;
                }
            }

            // A connection that is not tenant-scoped, or has no access token, skips the admin
            // check and is returned as the base claim left it.
            return currentConnection;
        }
    }
}
