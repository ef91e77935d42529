/*
 * Wraps a Box account connection as a platform session. It opens the connection, keeps its OAuth
 * token fresh, and turns core requests (enumerate, search, read, create, update, copy, delete,
 * download, upload, security descriptors, group members and user events) into Box calls whose
 * results are mapped into core models. Two transports run side by side: the Box SDK client for
 * most file and folder work, and in-house REST clients plus a throttled request handler for users,
 * permissions, trash, search and events. OpenImpersonatedAsync (or OpenAsync) has to run first,
 * because it sets the connection, builds both transports through InitBoxClient and registers the
 * named URIs in the request config. Retry policies call back into this class to classify throttled
 * and transient failures, honour Retry-After and renew the token before each retry, and a lock
 * shared across all sessions serialises token renewal.
 */
namespace Brabefen.Cloud.Core.Server.Platform.Box
{
    using Brabefen.Cloud.Core.Interfaces;
    using Brabefen.Cloud.Core.Interfaces.Constants;
    using Brabefen.Cloud.Core.Server.Constants;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.Core.Server.Interfaces.Models;
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Brabefen.Cloud.Core.Server.Models;
    using Brabefen.Cloud.Core.Server.Models.Mappers;
    using Brabefen.Cloud.Core.Server.Platform.Box.Mappers;
    using Brabefen.Cloud.Core.Server.Platform.Box.RestClient;
    using Brabefen.Cloud.Core.Server.Storage;
    using Brabefen.Cloud.Core.Server.Utilities;
    using Brabefen.Cloud.Core.Web;
    using Brabefen.Cloud.Core.Web.Extensions;
    using Brabefen.Cloud.Client.Streams;
    using Brabefen.Cloud.Platform.Box.Contracts;
    using Brabefen.Cloud.Platform.Contracts;
    using Brabefen.Cloud.Platform.Kernel;
    using Brabefen.Cloud.Metrics;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Resources;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Serves both IPlatformSession and IBoxUserEvents from one set of connection state, so
    /// GetUserEventsAsync uses the same token, request handler and retry policy as the file
    /// operations.
    /// </summary>
    public class BoxPlatformSession : IPlatformSession, IBoxUserEvents
    {
        /// <summary>
        /// The open connection. It is null until OpenImpersonatedAsync runs.
        /// RenewAccessTokenIfNeededAsync replaces it with a fresh copy from the repository, and
        /// BoxTokenRefreshed writes new token values into whichever instance is current.
        /// </summary>
        private ICloudConnection _cn;

        /// <summary>
        /// Performs the SDK token refresh and raises SessionAuthenticated, which is wired to
        /// BoxTokenRefreshed. It is rebuilt each time InitBoxClient runs.
        /// </summary>
        private global::Box.V2.Auth.IAuthRepository _authRepository;

        /// <summary>
        /// Static, so a single lock covers every session in the process: only one token
        /// check-and-refresh runs at a time, even across different connections.
        /// </summary>
        private static readonly Nito.AsyncEx.AsyncLock _mutex = new Nito.AsyncEx.AsyncLock();

        /// <summary>
        /// Item mappers turn SDK entities into core models. MapToCoreModel picks the file or folder
        /// mapper by the item's Type string.
        /// </summary>
        private FileFromBoxEntity _fileMapper;

        private FolderFromBoxEntity _folderMapper;

        private UserFromBoxEntity _userMapper;

        private CommentFromBoxEntity _commentMapper;

        /// <summary>
        /// The main retry policy. The constructor attaches this class's throttling, delay,
        /// transient and before-retry handlers to it, and InitBoxClient passes it to every REST
        /// client.
        /// </summary>
        private IRetryPolicy _retry;

        /// <summary>
        /// The in-house request handler. After construction it is always a
        /// ThrottledRequestHandler&lt;RequestHandler&gt; (or a subclass), and its OnAuthorize event
        /// stamps the current access token onto each request.
        /// </summary>
        private IRequestHandler _handler = null;

        /// <summary>
        /// Holds the API base URI, the named endpoint templates and the current access token. It is
        /// null until OpenImpersonatedAsync finishes, so trash enumeration, item search and user
        /// events cannot run before a session is opened.
        /// </summary>
        private IRequestConfig _requestConfig;

        /// <summary>
        /// A separate policy for metric reporting. No handlers are attached to it, so metric
        /// retries do not renew tokens or read Retry-After.
        /// </summary>
        private IRetryPolicy _metricRetry;

        /// <summary>
        /// The user id being impersonated, or empty. CheckAndAddHeader uses it to add the As-User
        /// header, and the upload path uses it to look up the upload size limit.
        /// </summary>
        private string _asUser;

        private IMetricServiceClient _metricClient;

        /// <summary>
        /// JSON mappers for responses from the in-house handler: item lists (trash, search),
        /// security descriptors, group members and groups.
        /// </summary>
        private IMapper<JsonString, List<ILocation>> _locationsMapper = null;

        private IMapper<JsonString, PlatformSecurityDescriptor> _platformSecurityDescriptorMapper = null;

        private IMapper<JsonString, List<IPlatformSecurityPrincipal>> _platformSecurityPrincipalsMapper = null;

        private IMapper<JsonString, List<CloudGroup>> _groupsMapper = null;

        /// <summary>
        /// The issuer repository supplies the OAuth client id and secret for InitBoxClient. The
        /// connection repository supplies fresh token state during renewal and is handed to
        /// DbAuthRepository.
        /// </summary>
        private readonly ICloudConnectionIssuerRepository _connectionIssuerRepository = null;

        private readonly ICloudConnectionRepository _connectionRepository = null;

        private readonly ITraceEventProvider _logger;

        private readonly IConfigurationManager _configManager;

        /// <summary>
        /// Kept so that each upload can build its own retry policy with extra transient rules.
        /// </summary>
        private IRetryFactory _retryFactory = null;

        /// <summary>
        /// Error markers matched as substrings of exception messages. OnIsTransient treats any
        /// match as a permanent failure, and ParseBoxException also checks the email-confirmation
        /// marker.
        /// </summary>
        private const string USER_EMAIL_CONFIRMATION_REQUIRED = "user_email_confirmation_required";

        private const string RESOURCE_NOT_FOUND = "Could not find the specified resource";

        private const string INSUFFICIENT_SCOPE = "insufficient_scope";

        private const string ACCESS_DENIED = "access_denied_insufficient_permissions";

        private const string SESSION_INVALIDATED = "BoxSessionInvalidatedException";

        private const string FORBIDDEN = "forbidden";

        private const string ITEM_NAME_INVALID = "item_name_invalid";

        /// <summary>
        /// REST clients created in InitBoxClient with the impersonated user, the shared handler,
        /// the main retry policy and the API URI.
        /// </summary>
        private IBoxPermissionRestClient _restPermissionClient = null;

        private IBoxUserRestClient _restUserClient = null;

        private IBoxFileRestClient _restFileClient = null;

        /// <summary>
        /// The upload size limit, fetched lazily on the first upload. It stays null while the limit
        /// is unknown, so each later upload tries to fetch it again.
        /// </summary>
        private long? _maxFileUploadSize = null;

        /// <summary>
        /// HTTP header name that Box uses for impersonation, added by CheckAndAddHeader.
        /// </summary>
        private const string AS_USER = "As-User";

        /// <summary>
        /// The highest total that the non-continuation folder enumeration accepts. When no limit is
        /// given it is also the default total.
        /// </summary>
        private const int MAX_ROW_LIMIT = 5000;

        /// <summary>
        /// Page size ceiling for user listing and search. Limits below 1 or above this value are
        /// replaced by it.
        /// </summary>
        public const int BoxMaxReturnLimit = 200;

        /// <summary>
        /// Set only when the platform passed in is a BoxPlatform, because of the as-cast.
        /// InitBoxClient calls BuildOAuthRequestUri on it.
        /// </summary>
        private BoxPlatform _platform;

        /// <summary>
        /// Fields requested for item listings. They are joined with commas for the trash request
        /// and passed as a list to the SDK search.
        /// </summary>
        private List<string> _itemFieldsToFetch = new List<string>()
        {
            "id", "parent", "name", "created_at", "modified_at", "size", "etag", "path_collection", "created_by", "modified_by", "owned_by", "shared_link"
        };

        /// <summary>
        /// Fields requested when SearchUserAsync lists enterprise users.
        /// </summary>
        private readonly List<string> _userFieldsToFetch = new List<string>()
        {
            "login", "name", "status", "space_amount", "job_title", "id", "space_used", "role"
        };

        /// <summary>
        /// The SDK request handler. The third constructor can inject it; otherwise InitBoxClient
        /// creates it on first use, and later re-initialisations reuse the same instance.
        /// </summary>
        private global::Box.V2.Request.IRequestHandler _boxHandler;

        /// <summary>
        /// The SDK client. It is null before opening and after Close, and most public methods guard
        /// on it first.
        /// </summary>
        private global::Box.V2.BoxClient _boxClient;

        /// <summary>
        /// Event endpoint template: {0} receives the stream position and {1} the page limit through
        /// string.Format in GetUserEventsAsync.
        /// </summary>
        private readonly Dictionary<string, string> EVENTS_API_URIS = new Dictionary<string, string>()
        {
            { "UserEvents", "2.0/events?stream_type=changes&stream_position={0}&limit={1}"}
        };

        /// <summary>
        /// Named item endpoints, registered on the request config and looked up by key in trash
        /// enumeration and item search.
        /// </summary>
        private readonly Dictionary<string, string> ITEM_API_URIS = new Dictionary<string, string>()
        {
            {"Search","2.0/search"},
            {"TrashedItems","2.0/folders/trash/items" }
        };

        private FileVersionFromBoxEntity _fileVersionMapper = null;

        #region Constructors
        /// <summary>
        /// Main constructor. It stores the dependencies, builds the mappers, makes sure a throttled
        /// request handler is in use, and creates the two retry policies, hooking this class's
        /// handlers onto the main one only.
        /// </summary>
        public BoxPlatformSession(IPlatform boxPlatform, IRetryFactory retryFactory, ICloudConnectionRepository connectionManager,
            ICloudConnectionIssuerRepository issuerManager, IConfigurationManager configManager, IMetricServiceClient metricClient, IRequestHandler handler, ITraceEventProvider logger)
        {
            // The platform is the only argument checked here; the other dependencies are used as
            // given.
            Guard.ArgumentNotNull(boxPlatform, "boxPlatform");

            // An as-cast, so a non-Box platform leaves _platform null rather than throwing here.
            this._platform = boxPlatform as BoxPlatform; // temp, until moved to platform

            _connectionIssuerRepository = issuerManager;
            _connectionRepository = connectionManager;
            _logger = logger;
            // One mapper instance per entity type, shared by every call this session makes.
            this._fileMapper = new FileFromBoxEntity();
            this._folderMapper = new FolderFromBoxEntity();
            this._userMapper = new UserFromBoxEntity();
            this._commentMapper = new CommentFromBoxEntity();

            this._locationsMapper = new ILocationsFromBoxJson();

            this._platformSecurityDescriptorMapper = new PrincipalsFromBoxJson();
            this._platformSecurityPrincipalsMapper = new MembersFromBoxJson();
            this._groupsMapper = new GroupsFromBoxJson();
            _metricClient = metricClient;
            _handler = handler;

            // Any handler that is null, or that is neither a
            // ThrottledRequestHandler<RequestHandler> nor derived from it, is discarded and
            // replaced, so the throttled type is an invariant for the rest of the class.
            if (_handler == null || (_handler != null
                && (_handler.GetType() != typeof(ThrottledRequestHandler<RequestHandler>)
                   && !_handler.GetType().IsSubclassOf(typeof(ThrottledRequestHandler<RequestHandler>)))))
            {
                _handler = new ThrottledRequestHandler<RequestHandler>(new RequestHandler(), 10, 1);
            }

            _configManager = configManager;

            _retryFactory = retryFactory;


            // Subscribed after the handler is replaced, so the token hook is attached to the
            // handler that is actually used.
            this._handler.OnAuthorize += this.Handler_OnAuthorize;
            // Both retry policies are built from identical arguments and differ only by name and
            // by the handlers attached below.
            this._retry = retryFactory.GetRetryPolicy(
                $"BoxPlatformSession",
                5,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromMinutes(5),
                TimeSpan.FromSeconds(30)
                );

            // Metric reporting gets its own policy, so that failures in it are retried without
            // token renewal.
            this._metricRetry = retryFactory.GetRetryPolicy(
                $"MetricServiceSession",
                5,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromMinutes(5),
                TimeSpan.FromSeconds(30)
                );

            // Before every retry the token is renewed if it is close to expiry, so a retried call
            // goes out with a current token.
            this._retry.OnBeforeRetry += this.BeforeRetry;
            // These three hooks decide whether a failure counts as throttling, what delay to use
            // and whether it is worth retrying at all.
            this._retry.OnIsThrottled += this.OnIsThrottled;
            this._retry.OnOverrideDelay += this.OnOverrideDelay;
            this._retry.OnIsTransient += this.OnIsTransient;

            this._fileVersionMapper = new FileVersionFromBoxEntity();

        }

        /// <summary>
        /// Ctor for Box Platform Session.
        /// </summary>
        /// <param name="factory">The core service factory</param>
        /// <param name="metricClient">The metric service client</param>
        /// <param name="platformFactory">The platform factory</param>
        public BoxPlatformSession(ICoreServiceFactory factory, IMetricServiceClient metricClient, IPlatformFactory platformFactory) : 
            this(platformFactory.GetPlatform(PlatformType.Box), 
                factory.GetRetryFactory(), 
                factory.GetConnectionManager(),
                factory.GetConnectionManager(), 
                factory.GetConfigurationManager(),
                metricClient,
                new ThrottledRequestHandler<RequestHandler>(new RequestHandler(), 10, 1),
                factory.GetTraceEventProvider("PlatformComponent"))
        { }

        /// <summary>
        /// Same wiring as the factory constructor, plus an injected SDK request handler. The
        /// connection manager is passed as both the connection repository and the issuer
        /// repository.
        /// </summary>
        public BoxPlatformSession(ICoreServiceFactory factory,
            IMetricServiceClient metricClient, global::Box.V2.Request.IRequestHandler requestHandler, IPlatformFactory platformFactory)
           : this(platformFactory.GetPlatform(PlatformType.Box),
                 factory.GetRetryFactory(),
                 factory.GetConnectionManager(),
                 factory.GetConnectionManager(),
                factory.GetConfigurationManager(),
                metricClient,
                new ThrottledRequestHandler<RequestHandler>(new RequestHandler(), 10, 1),
                factory.GetTraceEventProvider("PlatformComponent"))
        {
            // Assigned after the chained constructor. Because InitBoxClient only creates a default
            // SDK handler when this field is null, the injected handler is the one that gets used.
            this._boxHandler = requestHandler;
        }

        /// <summary>
        /// Retry hook: it runs before each retry attempt on any policy it is attached to.
        /// </summary>
        private async Task BeforeRetry(object sender, OnBeforeRetryEventArgs e)
        {
            // Retries can only happen after a session is open, because the refresh needs the
            // connection.
            Guard.ArgumentNotNull(this._cn, "_cn");

            await this.RenewAccessTokenIfNeededAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Decides whether a failure is throttling. A BoxException (thrown directly or wrapped as
        /// the inner exception) is judged by its status code; anything else goes to the
        /// ResponseException check.
        /// </summary>
        internal void OnIsThrottled(object sender, OnIsThrottledEventArgs e)
        {
            //Handle Permission API which will not send Earlier SDK Exceptions. SharedLinks API wil send Box Exceptions.
            //So Checking For Different Exception. BOXSDK: 2.2.0  0An extra check to see if innerexception is Box Exception.
            if (e.Exception is global::Box.V2.Exceptions.BoxException || (e.Exception.InnerException is global::Box.V2.Exceptions.BoxException))
            {
                // Picks the BoxException from either level. The cast on the inner exception is
                // valid because the enclosing condition already matched one of the two.
                global::Box.V2.Exceptions.BoxException exBox = null;

                if ((e.Exception is global::Box.V2.Exceptions.BoxException))
                {
                    exBox = (global::Box.V2.Exceptions.BoxException)e.Exception;
                }
                else if (e.Exception.InnerException != null)
                {
                    exBox = (global::Box.V2.Exceptions.BoxException)e.Exception.InnerException;
                }

                // Only the status code counts here; the message is not consulted.
                if (exBox != null && HttpStatusCodeExtension.IsThrottledStatusCode(exBox.StatusCode))
                {
                    e.Result = true;
                }
                else
                {
                    e.Result = false;
                }
            }
            else
            {
                // Non-Box failures come from the in-house handler, so throttling is read from the
                // HTTP response carried by a ResponseException.
                e.Result = this.IsThrottledResponseException(e);
            }
        }

        /// <summary>
        /// For throttled failures, replaces the policy's computed delay with the server's
        /// Retry-After value when one is present. A zero result leaves the computed delay
        /// unchanged.
        /// </summary>
        internal void OnOverrideDelay(object sender, OnOverrideDelayEventArgs e)
        {
            if (e.IsThrottled)
            {
                TimeSpan retryAfter = TimeSpan.Zero;

                global::Box.V2.Exceptions.BoxException boxException = e.Exception as global::Box.V2.Exceptions.BoxException;
                if (boxException != null)
                {
                    // For example, a BoxException carrying Retry-After: 30 sets a 30-second delay.
                    retryAfter = this.FetchRetryHeaderValue(boxException);
                }

                // Checked separately because in-house REST failures arrive as ResponseException,
                // not BoxException.
                ResponseException responseException = e.Exception as ResponseException;
                if (responseException != null)
                {
                    retryAfter = this.FetchRetryHeaderValue(responseException);
                }

                if (retryAfter != TimeSpan.Zero)
                {
                    e.ComputedDelay = retryAfter;
                }
            }
        }

        /// <summary>
        /// Reads the first Retry-After header value from an in-house response as whole seconds. For
        /// example, "12" gives 00:00:12; an absent header gives zero.
        /// </summary>
        private TimeSpan FetchRetryHeaderValue(ResponseException responseException)
        {

            IEnumerable<string> retryAfterHeader;

            if (responseException?.Response.Headers.TryGetValues("Retry-After", out retryAfterHeader) == true)
            {
                int retryAfter = Convert.ToInt32(retryAfterHeader.First());
                return new TimeSpan(0, 0, retryAfter);

            }
            return TimeSpan.Zero;
        }


        /// <summary>
        /// Decides whether a failure is worth retrying. Not-found is never retried, errors whose
        /// message contains one of the listed markers are not retried, and anything else is.
        /// </summary>
        internal void OnIsTransient(object sender, OnIsTransientEventArgs e)
        {
            if (e.Exception is ResourceNotFoundException)
            {
                e.Result = false;
                return;
            }
            // Markers for failures that another attempt cannot change, such as missing
            // permissions, an unconfirmed email, an invalid name or an invalidated session.
            string[] specificErrorMessages =
            {
                    USER_EMAIL_CONFIRMATION_REQUIRED, RESOURCE_NOT_FOUND, INSUFFICIENT_SCOPE, ACCESS_DENIED, SESSION_INVALIDATED, FORBIDDEN, ITEM_NAME_INVALID
                };
            // An ordinal, case-sensitive substring test. For example, a message containing
            // insufficient_scope gives Result = false.
            e.Result = !specificErrorMessages.Any(e.Exception.Message.Contains);
        }
        /// <summary>
        /// Called by the auth repository after every successful token refresh. It copies the new
        /// token pair and expiry into the connection and the request config, so both transports use
        /// the new token.
        /// </summary>
        private void BoxTokenRefreshed(object sender, global::Box.V2.Auth.SessionAuthenticatedEventArgs e)
        {
            Guard.ArgumentNotNull(_cn, "_connection");

            _cn.AccessToken = e.Session.AccessToken;
            _cn.RefreshToken = e.Session.RefreshToken;
            // The expiry is computed from now, not from the server's clock. For example, ExpiresIn
            // = 3600 gives an expiry one hour after the event is handled.
            _cn.ExpiryDate = DateTime.UtcNow.Add(TimeSpan.FromSeconds(e.Session.ExpiresIn));
            // The request config exists only once opening has finished, and a refresh during
            // OpenImpersonatedAsync happens before that point.
            if (_requestConfig != null)
            {
                _requestConfig.AccessToken = e.Session.AccessToken;
            }
        }

        #endregion

        #region IPlatformSession Members

        public event ContentRejectionHandler OnContentRejected;

        /// <summary>
        /// Conversion operator to a string format of the platform session
        /// </summary>
        /// <param name="session">the platform session to convert</param>
        public static implicit operator string(BoxPlatformSession session)
        {
            // The connection name comes first and the platform type second, for example "Sales
            // Box", or "(not connected) Box" before OpenAsync.
            return string.Format("{1} {0}",
                session.PlatformType,
                session._cn != null ? session._cn.Name : "(not connected)");
        }

        /// <summary>
        /// ToString override
        /// </summary>
        public override string ToString()
        {
            // Uses the implicit string conversion defined above.
            return this;
        }

        /// <summary>
        /// The platform type this seesion object represents
        /// </summary>
        public PlatformType PlatformType
        {
            get
            {
                return PlatformType.Box;
            }
        }

        /// <summary>
        /// Open a new session on this object, Asynchronous
        /// </summary>
        /// <param name="cn">The connection to open a session for (provides the service context)</param>
        /// <returns>bool</returns>
        public async Task<bool> OpenAsync(ICloudConnection cn)
        {
            // An empty asUser means no impersonation: no As-User header and no current-user
            // lookup.
            return await this.OpenImpersonatedAsync(cn, string.Empty).ConfigureAwait(false);
        }

        /// <summary>
        /// Open a new session on this object, Asynchronous with a specified user id to impersonate
        /// </summary>
        /// <param name="cn">The connection to open a session for (provides the service context)</param>
        /// <param name="asUser">The user id to impersonate</param>
        /// <returns>bool</returns>
        public async Task<bool> OpenImpersonatedAsync(ICloudConnection cn, string asUser)
        {
            // Checks the connection's state before anything else so that a deleted or unauthorised
            // connection fails early, before any tokens or clients are touched.
            Guard.ArgumentNotNull(cn, "cn");

            if (cn.Inactive)
            {
                throw new InvalidConnectionException("Can not open deleted connection");
            }

            if (cn.Incomplete)
            {
                throw new InvalidConnectionException("Can not open unauthorized connection. Please authorize connection before acting on it");
            }
            // The issuer carries the registered OAuth client id and secret that the SDK needs for
            // refreshes.
            var connectionIssuer = this._connectionIssuerRepository.FindIssuerById(cn.Issuer);

            // Assigned before InitBoxClient and the token check, because both read _cn.
            this._cn = cn;
            // The first build uses no impersonation, so that the lookup below returns the
            // connection's own user.
            this.InitBoxClient(_cn, connectionIssuer, "");
            // Renewed before the first API call so the user lookup and the config below start from
            // a valid token.
            await this.RenewAccessTokenIfNeededAsync().ConfigureAwait(false);

            // With impersonation, id "0" asks Box for the current user. Clients are rebuilt with
            // As-User only when the target is someone else; asking to impersonate yourself keeps
            // the plain clients.
            if (!string.IsNullOrEmpty(asUser))
            {
                var user = await this.RequestResourceAsync("0", PlatformResourceType.User).ConfigureAwait(false);
                if (!user.Id.Equals(asUser))
                {
                    this.InitBoxClient(_cn, connectionIssuer, asUser);
                }
            }
            
            // Built last, so it carries the token in force after any refresh. GetUri later
            // resolves the keys registered below against this base URI.
            this._requestConfig = new RequestConfig(this.ApiUri)
            {
                AccessToken = this._cn.AccessToken,
            };

            foreach (var item in EVENTS_API_URIS)
            {
                this._requestConfig.AddApiUri(item.Key, item.Value);
            }

            foreach (var item in ITEM_API_URIS)
            {
                this._requestConfig.AddApiUri(item.Key, item.Value);
            }

            // Always true on success; every failure path above throws instead.
            return true;
        }

        /// <summary>The Box API host (setting BoxApiUri, else Box's own).</summary>
        private Uri ApiUri => new Uri(this._configManager.GetSetting("BoxApiUri") ?? "https://api.box.com/");

        /// <summary>
        /// Builds both transports for a connection: the SDK config, auth repository and client, and
        /// the three REST clients. All of them carry the same asUser value.
        /// </summary>
        private void InitBoxClient(ICloudConnection cn, ICloudConnectionIssuer connectionIssuer, string asUser)
        {
            var converter = new global::Box.V2.Converter.BoxJsonConverter();

            // The SDK handler is created once and reused when the clients are rebuilt for
            // impersonation.
            if (this._boxHandler == null)
            {
                this._boxHandler = new global::Box.V2.Request.ThrottledRequestHandler<global::Box.V2.Request.HttpRequestHandler>(new global::Box.V2.Request.HttpRequestHandler());
            }

            var service = new global::Box.V2.Services.BoxService(this._boxHandler);

            // The redirect URI is derived by the platform from the issuer and the connection id.
            // Together with the client credentials it lets the SDK refresh tokens.
            var config = new global::Box.V2.Config.BoxConfig(connectionIssuer.RegisteredClientId,
                connectionIssuer.RegisteredClientSecret,
                new Uri(
                    _platform.BuildOAuthRequestUri(
                        connectionIssuer,
                        cn.Id.ToString(),
                        null,
                        null
                    )
                ), asUser);
            // Points the SDK at the same host as the REST clients, taken from the BoxApiUri
            // setting when present.
            config.BoxApiHostUri = this.ApiUri;

            // Recorded here so the upload size lookup and the As-User header follow the latest
            // initialisation.
            _asUser = asUser;
            // A new repository is created on every initialisation and subscribed to
            // BoxTokenRefreshed, so a refresh through it updates _cn and the request config.
            _authRepository = new DbAuthRepository(config, service, converter, _connectionRepository, cn, this._retryFactory);
            _authRepository.SessionAuthenticated += BoxTokenRefreshed;

            _boxClient = new global::Box.V2.BoxClient(config, converter, _boxHandler, service, _authRepository);
            // The REST clients share _handler (with its token hook) and _retry (with its
            // throttling and renewal hooks).
            this._restPermissionClient = new BoxPermissionRestClient(asUser, this._handler, this._retry, this.ApiUri);
            this._restUserClient = new BoxUserRestClient(asUser, this._handler, this._retry, this.ApiUri);
            this._restFileClient = new BoxFileRestClient(asUser, this._handler, this._retry, this.ApiUri);
        }

        /// <summary>
        /// Adds the As-User header only while impersonating; GetUserEventsAsync calls it before
        /// sending.
        /// </summary>
        private void CheckAndAddHeader(IRequest request)
        {
            if (!string.IsNullOrEmpty(_asUser))
            {
                request.HttpHeaders.Add(AS_USER, _asUser);
            }
        }
        /// <summary>
        /// Close an existing session on this object
        /// </summary>
        public void Close()
        {
            // Only the SDK client is released. Later SDK-based calls then fail their _boxClient
            // guard, while the connection, the REST clients and the request config stay as they
            // were.
            if (this._boxClient != null)
            {
                this._boxClient = null;
            }
        }

        /// <summary>
        /// Returns a streaming iterator for a given internal location that the provided session can read and return to the requesting code
        /// </summary>
        /// <param name="container">The cloud location container in which to qnumerate, null signifies enumeration from a root container</param>
        /// <returns>IList of CloudLocation objects</returns>
        public async Task<IList<ILocation>> EnumerateResourceAsync(ILocation container = null, int limit = -1, string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            // Dispatches on the container's runtime type to the user, folder, comment or
            // file-version enumeration. Any other type returns null.
            Guard.ArgumentNotNull(this._boxClient, "_client");
            IList<ILocation> results = null;
            var callToken = _logger.TraceIn();
            try
            {
                // A null container means the root folder, which Box identifies as "0".
                if (container == null)
                {
                    container = new CloudFolder() { Id = "0" };
                }
                if (container is CloudUser)
                {
                    // User enumeration ignores the container and lists users reachable through the
                    // connection, active ones only.
                    results = await this.EnumerateUsersAsync(limit, true).ConfigureAwait(false);
                }
                else if (container is CloudFolder)
                {
                    results = await this.EnumerateFolderAsync(container, limit).ConfigureAwait(false);
                }
                else if (container is CloudComment)
                {
                    results = await this.EnumerateCommentsAsync(container, limit).ConfigureAwait(false);
                }
                else if (container is CloudFileVersion)
                {
                    results = await this.EnumerateFileVersionsAsync(container, limit).ConfigureAwait(false);
                }
            }
            catch (global::Box.V2.Exceptions.BoxException boxEx)
            {
                // BoxExceptions are converted by ParseBoxException, so a 404 surfaces as
                // ResourceNotFoundException and an unconfirmed email as
                // EmailConfirmationRequiredException.
                this._logger.TraceError(boxEx);
                throw ParseBoxException(boxEx);
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
            // Null when the container type matched none of the branches.
            return results;
        }

        /// <summary>
        /// Implements a means of accessing the trashed items with an iterative continuation.
        /// </summary>
        public async Task<IContinuableList<ILocation>> EnumerateTrashedItemsAsync(CancellationToken cancellationToken, ILocation container = null, int limit = -1, string continuationToken = "")
        {
            // Box returns at most this many trashed items per page, so larger or non-positive
            // limits are clamped to it.
            int maxBatchLimit = 1000;
            int offset = 0;
            List<ILocation> batchResults = new List<ILocation>();
            string nextContinuation = string.Empty;
            var callToken = _logger.TraceIn();
            try
            {
                if (limit <= 0 || limit > maxBatchLimit)
                {
                    limit = maxBatchLimit;
                }
                // The continuation token is the numeric offset. An empty or non-numeric token
                // leaves offset at 0 and starts from the beginning.
                Int32.TryParse(continuationToken, out offset);

                // The request uses the TrashedItems URI registered at open time, so opening is
                // required first. The token is attached here and stamped again by the handler's
                // OnAuthorize hook.
                IRequest request = new Request(new Uri(this._requestConfig.GetUri("TrashedItems").ToString()))
                    .Authorization(this._cn.AccessToken)
                    .Method(HttpMethod.Get)
                    .Param("offset", Convert.ToString(offset))
                    .Param("limit", Convert.ToString(limit))
                    .Param("fields", String.Join(",", _itemFieldsToFetch));

                // Runs through the throttled handler under the main retry policy, so throttling,
                // Retry-After and token renewal apply.
                IResponse<List<ILocation>> response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                // Turns an HTTP error response into an exception before any parsing.
                response.ThrowOnError();
                // Maps the JSON entries into core locations using the shared locations mapper.
                response = response.ParseResults(_locationsMapper);
                if (response.ResponseObject != null)
                {
                    batchResults.AddRange(response.ResponseObject);
                }
                if (batchResults != null)
                {
                    // The next offset is the previous offset plus the items received. A full page
                    // implies more may follow. For example, offset 0 with limit 1000 and 1000
                    // items gives the token "1000", while 400 items give an empty token, which
                    // ends paging.
                    offset = offset + batchResults.Count;
                    if (batchResults.Count == limit)
                    {
                        nextContinuation = offset.ToString();
                    }
                }

                return new CloudResources<ILocation>()
                {
                    Resources = batchResults,
                    ContinuationToken = nextContinuation
                };
            }
            catch (global::Box.V2.Exceptions.BoxException boxEx)
            {
                _logger.TraceError(boxEx);
                throw ParseBoxException(boxEx);
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }

        }

        /// <summary>
        /// Extends the enumerate method for Folders only and provides continuation token and a page size.
        /// </summary>
        public async Task<IContinuableList<ILocation>> EnumerateResourceWithContinuationAsync(ILocation container = null, int pageSize = -1, string continuationToken = "", string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            // Continuation paging is offered for folders only.
            Guard.ArgumentNotNull(this._boxClient, "_client");
            var callToken = _logger.TraceIn();
            try
            {
                // A null container defaults to the root folder "0", as in the other enumerations.
                if (container == null)
                {
                    container = new CloudFolder() { Id = "0" };
                }
                if (container is CloudFolder)
                {
                    return await this.EnumerateFolderAsync(container, pageSize, continuationToken).ConfigureAwait(false);
                }
                else
                {
                    // Any other container type raises NotSupportedException, which the general
                    // catch logs before rethrowing.
                    throw new NotSupportedException();
                }

            }
            catch (global::Box.V2.Exceptions.BoxException boxEx)
            {
                this._logger.TraceError(boxEx);
                throw ParseBoxException(boxEx);
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
        }

        /// <summary>
        /// Lists users as core locations. A tenant-scoped connection lists enterprise users (one
        /// request, up to limit entries); otherwise only the connection's own user is returned.
        /// </summary>
        public async Task<IList<ILocation>> EnumerateUsersAsync(int limit = -1, bool fetchActiveOnly = true)
        {
            IList<ILocation> results = new List<ILocation>();

            // Clamped to BoxMaxReturnLimit. For example, -1 or 500 both become 200.
            if (limit < 1 || limit > BoxMaxReturnLimit)
            {
                limit = BoxMaxReturnLimit;
            }

            // Relies on _cn and _restUserClient, so a session has to be open; there is no
            // _boxClient guard here.
            if (this._cn.TenantScoped)
            {
                var boxUserList = await this._restUserClient.EnumerateUsersAsync(null, limit, CancellationToken.None)
                    .ConfigureAwait(continueOnCapturedContext: false);

                foreach (global::Box.V2.Models.BoxUser user in boxUserList.Entries)
                {
                    results.Add(this.MapUserToCoreModel(user));
                }
            }
            else
            {
                var boxUser = await this._restUserClient.RequestCurrentUserAsync(CancellationToken.None)
                    .ConfigureAwait(continueOnCapturedContext: false);
                results.Add(this.MapUserToCoreModel(boxUser));
            }

            // Relies on the user mapper producing CloudUser instances; inactive users are dropped
            // after mapping, so fewer than limit entries may come back.
            if (fetchActiveOnly)
            {
                results = results.Where(location => ((CloudUser)location).IsActive).ToList();
            }

            return results;
        }

        public async Task<IList<ILocation>> SearchResourceAsync(string searchText, ILocation container = null, int limit = -1)
        {
            // Text search dispatches on the container type: folders search items and users search
            // enterprise users. Any other container yields null.
            Guard.ArgumentNotNull(this._boxClient, "_client");
            IList<ILocation> results = null;
            var callToken = _logger.TraceIn();
            try
            {
                if (container == null)
                {
                    container = new CloudFolder() { Id = "0" };
                }
                // Two separate if statements; a container matches at most one of them, and the
                // user search replaces nothing found by the folder branch.
                if (container is CloudFolder)
                {
                    results = await this.SearchFolderAsync(container, limit, searchText).ConfigureAwait(false);
                }
                if (container is CloudUser)
                {
                    results = await this.SearchUserAsync(container, limit, searchText).ConfigureAwait(false);
                }
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
            return results;
        }

        /// <summary>
        /// Structured search: the query's Where clause is translated into Box search syntax by
        /// SearchItemsAsync. The container only defaults here and is not used in the request.
        /// </summary>
        public async Task<IList<ILocation>> SearchResourceAsync(IQueryOptions query, ILocation container = null, int limit = -1)
        {
            Guard.ArgumentNotNull(this._boxClient, "_client");
            IList<ILocation> results = null;
            if (container == null)
            {
                container = new CloudFolder() { Id = "0" };
            }
            results = await this.SearchItemsAsync(query, container, limit);
            return results;
        }

        /// <summary>
        /// Returns the meta-data of a given resource at the given internal location, asynchronously
        /// </summary>
        /// <param name="id">The identifier of the resource to request</param>
        /// <returns>Task of ILocation</returns>
        public async Task<ILocation> RequestResourceAsync(string id, PlatformResourceType resourceType)
        {
            // Fetches a single resource by id and type and maps it to a core model. Box
            // BoxExceptions are translated by ParseBoxException.
            Guard.ArgumentNotNull(this._boxClient, "_client");
            ILocation result = null;
            // A blank id means "0", which is the root folder for folders and the current user for
            // users.
            if (string.IsNullOrWhiteSpace(id))
            {
                id = "0";
            }
            var callToken = _logger.TraceIn();
            try
            {
                // File and default share one body, so any resource type not listed here is fetched
                // as a file.
                switch (resourceType)
                {
                        
                    case PlatformResourceType.Folder:
                        var folder = await _restFileClient.RequestFolderAsync(id, CancellationToken.None).ConfigureAwait(false);
                        // A successful response with an empty body is turned into a logged
                        // NullReferenceException rather than being mapped.
                        if (folder == null)
                        {
                            LogAndThrowNullResultOnSuccess(id, resourceType);
                        }
                        result = this.MapToCoreModel(folder);
                        break;
                    case PlatformResourceType.File:
                    default:
                        var file = await _restFileClient.RequestFileAsync(id, CancellationToken.None).ConfigureAwait(false);
                        if (file == null)
                        {
                            LogAndThrowNullResultOnSuccess(id, resourceType);
                        }
                        result = this.MapToCoreModel(file);
                        break;
                    case PlatformResourceType.User:
                        // "0" asks for the user behind the connection (or the impersonated user).
                        if (id == "0")
                        {
                            //The Current User
                            var boxUser = await this._restUserClient.RequestCurrentUserAsync(CancellationToken.None)
                                .ConfigureAwait(continueOnCapturedContext: false);
                            result = this.MapUserToCoreModel(boxUser);
                        }
                        else
                        {
                            //Fetching user details without email id
                            //When we create a box app with 'manage user' to be false.
                            //Very first Batch assignment with 'Box' will fail.
                            var boxUsers = await this._restUserClient.EnumerateUsersAsync(id, 1,
                                 CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);

                            foreach (var bUser in boxUsers.Entries)
                            {
                                result = this.MapUserToCoreModel(bUser);
                            }
                        }
                        break;
                    case PlatformResourceType.Comment:
                        // The comment is mapped as returned, with no empty-body check.
                        var cmt = await _restFileClient.RequestCommentAsync(id, CancellationToken.None).ConfigureAwait(false);
                        result = this.MapCommentToCoreModel(cmt);
                        break;
                }

            }
            catch (global::Box.V2.Exceptions.BoxException boxEx)
            {
                this._logger.TraceError(boxEx);
                throw ParseBoxException(boxEx);
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
            return result;
        }

        /// <summary>
        /// Create a new resource in the given internal location starting from a root location if provided location is null, Asynchronous
        /// </summary>
        /// <param name="toCreate">The location to create on the remote service</param>
        /// <param name="Parent">The container in which it is created, this should be provided.   If not will attempt a best guess.</param>
        /// <returns>A Task containing a CloudLocation of the newly create entitty</returns>
        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent)
        {
            // Passes false for shouldPreserveAuthorship.
            return await this.CreateResourceAsync(toCreate, parent, false);
        }

        /// <summary>
        /// Create a new resource in the given internal location starting from a root location if provided location is null, Asynchronous
        /// </summary>
        /// <param name="toCreate">The location to create on the remote service</param>
        /// <param name="Parent">The container in which it is created, this should be provided.   If not will attempt a best guess.</param>
        /// <param name="shouldPreserveAuthorship">Unable to preserve Authorship</param>
        /// <returns>A Task containing a CloudLocation of the newly create entitty</returns>
        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent,
                                                          bool shouldPreserveAuthorship)
        {
            // Creates a file, folder or comment under the given parent and maps the created entity
            // back. Conflicts on folders and comments are carried out of the retry lambda, so they
            // are thrown once, not retried.
            Guard.ArgumentNotNull(this._boxClient, "_client");
            Guard.ArgumentNotNull(toCreate, "toCreate");

            ILocation result = null;
            var callToken = _logger.TraceIn();
            try
            {
                if (toCreate is CloudFile)
                {
                    // we are creating a file
                    var tempFile = (CloudFile)toCreate;

                    // Starts from the root and then takes the parent's id when a parent is given.
                    tempFile.ParentId = "0";
                    if (parent != null)
                    {
                        tempFile.ParentId = parent.Id;
                    }
                    // The upload sends this empty stream, so the created file has no content;
                    // content is sent later through UploadResourceContentAsync.
                    using (MemoryStream stm = new MemoryStream())
                    { 
                        var req = this.BoxFileRequestFromILocation(tempFile);

                        global::Box.V2.Models.BoxItem file = null;
                        await this._retry.ExecuteAsync(
                            async () =>
                            {
                                try
                                {
                                    // The timeout setting is in minutes and is read on each
                                    // attempt. A missing BoxRequestTimeOut setting means 60
                                    // minutes.
                                    TimeSpan boxRequestTimeOut = 
                                        TimeSpan.FromMinutes(Convert.ToDouble(
                                                                this._configManager.GetSetting("BoxRequestTimeOut") ?? "60")
                                                            );
                                    file = await this._boxClient.FilesManager.UploadAsync(req, stm, 
                                                    timeout: boxRequestTimeOut).ConfigureAwait(continueOnCapturedContext: false);
                                }
                                catch (Exception ex)
                                {
                                    this._logger.TraceError(ex);
                                    throw;
                                }
                            }).ConfigureAwait(false);

                        // Metrics report the declared size of the entry, not the number of bytes
                        // sent.
                        await PlatformHelper.LogMetricsDetailsAsync(this._metricRetry, this._metricClient, WellKnownMetricIds.BytesWritten, "BytesWritten", tempFile.Size).ConfigureAwait(continueOnCapturedContext: false);
                        await PlatformHelper.LogMetricsDetailsAsync(this._metricRetry, this._metricClient, WellKnownMetricIds.FilesWritten, "FilesWritten", 1).ConfigureAwait(continueOnCapturedContext: false);

                        result = this.MapToCoreModel(file);
                    }
                }
                else if (toCreate is CloudFolder)
                {
                    // we are creating a folder
                    var tempFile = (CloudFolder)toCreate;

                    // Unlike the file branch, an empty parent id from the given parent is also
                    // reset to the root "0".
                    tempFile.ParentId = "0";
                    if (parent != null)
                    {
                        tempFile.ParentId = parent.Id;
                    }

                    if (string.IsNullOrEmpty(tempFile.ParentId))
                    {
                        tempFile.ParentId = "0";
                    }

                    var req = this.BoxFolderRequestFromILocation(tempFile);

                    global::Box.V2.Models.BoxFolder folder = null;

                    // A conflict is stored instead of thrown inside the lambda, so the retry
                    // policy sees a finished attempt and does not retry a name clash.
                    Exception ferriedException = null;
                    await this._retry.ExecuteAsync(
                        async () =>
                        {
                            try
                            {
                                folder = await this._boxClient.FoldersManager.CreateAsync(req).ConfigureAwait(continueOnCapturedContext: false);
                            }
                            catch (global::Box.V2.Exceptions.BoxException boxEx)
                            {
                                _logger.TraceError(boxEx);
                                if (boxEx.StatusCode == HttpStatusCode.Conflict)
                                {
                                    // The id of the existing folder is read from the JSON carried
                                    // in the exception message, so callers can reuse that folder.
                                    ferriedException = new AlreadyExistsConflictException
                                    {
                                        ExistingResourceType = PlatformResourceType.Folder,
                                        ExistingLocationId = Cloud.JsonPeek("id", boxEx.Message)
                                    };
                                }
                                else
                                {
                                    // Other Box errors are rethrown so the retry policy can
                                    // classify and retry them.
                                    throw;
                                }
                            }
                        }).ConfigureAwait(false);
                    if (ferriedException != null)
                    {
                        throw ferriedException;
                    }
                    result = this.MapToCoreModel(folder);
                }
                else if (toCreate is CloudComment)
                {
                    var comment = (CloudComment)toCreate;

                    // A comment is always attached to something, so a parent is required.
                    Guard.ArgumentNotNull(parent, "parent");
                    comment.ParentId = parent.Id;

                    // The parent type defaults to file. A CloudComment parent makes this a reply
                    // to that comment.
                    global::Box.V2.Models.BoxType typeOfParent = global::Box.V2.Models.BoxType.file;
                    if (parent is CloudComment)
                    {
                        typeOfParent = global::Box.V2.Models.BoxType.comment;
                    }
                    else if (parent is CloudFile)
                    {
                        typeOfParent = global::Box.V2.Models.BoxType.file;
                    }

                    var req = this.BoxCommentRequestFromILocation(comment, typeOfParent);

                    global::Box.V2.Models.BoxComment cmt = null;

                    // Box reports a recently posted, similar comment as a 409 conflict. It is
                    // captured here so the retry policy does not resend the comment.
                    Exception similiarCommentDelivered = null;

                    await this._retry.ExecuteAsync(
                        async () =>
                        {
                            try
                            {
                                cmt = await this._boxClient.CommentsManager.AddCommentAsync(req).ConfigureAwait(continueOnCapturedContext: false);
                            }
                            catch (global::Box.V2.Exceptions.BoxException boxEx)
                            {
                                _logger.TraceError(boxEx, true);
                                if (boxEx.StatusCode == HttpStatusCode.Conflict)
                                {
                                    // Recently delivered similar comment was notified.
                                    similiarCommentDelivered = new RecentSimilarCommentConflict()
                                    {
                                        Detail = Cloud.JsonPeek("message", boxEx.Message)
                                    };
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            catch (Exception ex)
                            {
                                this._logger.TraceError(ex, true);
                                throw;
                            }
                        }).ConfigureAwait(false);
                    // Thrown outside the retry, so it reaches the caller through the general catch
                    // below, which logs it wrapped.
                    if (similiarCommentDelivered != null)
                    {
                        throw similiarCommentDelivered;
                    }

                    result = this.MapCommentToCoreModel(cmt);

                }

            }
            catch (ServiceFailedException ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            catch (AlreadyExistsConflictException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The wrapper exists only for the log entry; the original exception is rethrown
                // unchanged.
                this._logger.TraceError(new Exception("CreateResourceAsync Failed", ex));
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
            // Null when toCreate is not a file, folder or comment.
            return result;
        }

        /// <summary>
        /// Delete a resource from the service, Asynchronous
        /// </summary>
        /// <param name="entry">The cloud node to be deleted</param>
        /// <returns>Task of bool holding false if failed or true if success</returns>
        public async Task<bool> DeleteResourceAsync(ILocation entry)
        {
            // Without a deletion type, deletion is soft, which moves the item to the Box trash.
            return await this.SoftDeleteResourceAsync(entry).ConfigureAwait(false);
        }

        /// <summary>
        /// Delete a resource from the service, Asynchronous
        /// </summary>
        /// <param name="entry">The cloud node to be deleted</param>
        /// <param name="deletionType">Soft or hard deletion of the resource</param>
        /// <returns>Task of bool holding false if failed or true if success</returns>
        public async Task<bool> DeleteResourceAsync(ILocation entry, PlatformResourceDeletionType deletionType)
        {
            // Soft deletion trashes the item; hard deletion also purges it from the trash.
            switch (deletionType)
            {
                case PlatformResourceDeletionType.SoftDelete:
                    { return await this.SoftDeleteResourceAsync(entry).ConfigureAwait(false); }
                case PlatformResourceDeletionType.HardDelete:
                    { return await this.HardDeleteResourceAsync(entry).ConfigureAwait(false); }
                // Any other deletion type is rejected with PlatformNotSupportedException.
                default:
                    { throw new PlatformNotSupportedException("Requested resource deletion Type for delete is unknown, please request with valid deletion type"); }
            }
        }

        public async Task<List<ILocation>> DeleteResourceAsync(List<ILocation> entries)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Update a resource from the service, Asynchronous
        /// </summary>
        /// <param name="toRename">The cloud node to be updated</param>
        /// <returns>Task of the updated location</returns>
        public async Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent)
        {
            return await this.UpdateResourceAsync(toRename, parent, false);
        }

        /// <summary>
        /// Update a resource from the service, Asynchronous
        /// </summary>
        /// <param name="toRename">The cloud node to be updated</param>
        /// <param name="shouldPreserveAuthorship">Unable to preserve Authorship</param>
        public async Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent,
                                                    bool shouldPreserveAuthorship)
        {
            // Renames a folder or file from the location's name and id and maps the updated entity
            // back. A 409 conflict becomes AlreadyExistsConflictException with the id of the
            // existing item.
            Guard.ArgumentNotNull(toRename, "toRename");
            // Shared by both branches; set inside the retry lambda and thrown after the retry
            // finishes.
            Exception ferriedException = null;
            var callToken = _logger.TraceIn();
            try
            {
                switch (toRename.ResourceType)
                {
                    case PlatformResourceType.Folder:
                        {
                            // The request carries only name, id and type, so this renames in place
                            // and does not move the folder.
                            var req = this.UpdateBoxFolderRequestFromILocation(toRename);

                            global::Box.V2.Models.BoxFolder folder = null;

                            await this._retry.ExecuteAsync(
                                async () =>
                                {
                                    try
                                    {
                                        folder = await this._boxClient.FoldersManager.UpdateInformationAsync(req: req).ConfigureAwait(continueOnCapturedContext: false);
                                    }
                                    catch (global::Box.V2.Exceptions.BoxException boxException)
                                    {
                                        _logger.TraceError(boxException);
                                        // Every BoxException is captured here instead of thrown,
                                        // so the retry policy treats the attempt as finished and
                                        // does not retry it. The stored error is thrown after the
                                        // retry.
                                        ferriedException = boxException;
                                        if (boxException.StatusCode == HttpStatusCode.Conflict)
                                        {
                                            ferriedException = new AlreadyExistsConflictException
                                            {
                                                ExistingResourceType = PlatformResourceType.Folder,
                                                ExistingLocationId = Cloud.JsonPeek("id", boxException.Message)
                                            };
                                        }
                                    }
                                }
                                ).ConfigureAwait(false);
                            if (ferriedException != null)
                            {
                                throw ferriedException;
                            }
                            return this.MapToCoreModel(folder);
                        }
                    case PlatformResourceType.File:
                        {
                            // Same flow as the folder branch: rename only, errors captured and
                            // thrown after the retry.
                            var req = this.UpdateBoxFileRequestFromILocation(toRename);

                            global::Box.V2.Models.BoxItem file = null;
                            await this._retry.ExecuteAsync(
                                async () =>
                                {
                                    try
                                    {
                                        file =
                                            await this._boxClient.FilesManager.UpdateInformationAsync(req: req)
                                                .ConfigureAwait(continueOnCapturedContext: false);
                                    }
                                    catch (global::Box.V2.Exceptions.BoxException boxException)
                                    {
                                        this._logger.TraceError(boxException);
                                        ferriedException = boxException;
                                        if (boxException.StatusCode == HttpStatusCode.Conflict)
                                        {
                                            ferriedException = new AlreadyExistsConflictException
                                            {
                                                ExistingResourceType = PlatformResourceType.File,
                                                ExistingLocationId = Cloud.JsonPeek("id", boxException.Message)
                                            };
                                        }
                                    }
                                }
                            ).ConfigureAwait(false);
                            if (ferriedException != null)
                            {
                                throw ferriedException;
                            }
                            return this.MapToCoreModel(file);
                        }
                    case PlatformResourceType.User:
                        throw new NotImplementedException();
                    default:
                        throw new NotImplementedException();
                }
            }
            catch (AlreadyExistsConflictException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are logged inside a wrapper, and the original exception is
                // rethrown.
                this._logger.TraceError(new Exception("UpdateResourceAsync Failed", ex));
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
        }

        /// <summary>
        /// Copy a resource from crrent object to parent
        /// </summary>
        /// <param name="resource">The source resource to copy</param>
        /// <param name="newParent">The parent resource in which the copy should occur</param>
        /// <returns>Task of bool holding true if success</returns>
        public async Task<bool> CopyResourceAsync(ILocation resource, ILocation newParent)
        {
            // Copies a resource into newParent by sending a request built from the source whose
            // parent is replaced with the target folder. It returns true on success; failures
            // throw.
            Guard.ArgumentNotNull(this._boxClient, "_client");
            Guard.ArgumentNotNull(resource, "resource");
            Guard.ArgumentNotNull(newParent, "newParent");
            var callToken = _logger.TraceIn();
            try
            {
                // The source has to be a CloudFile or CloudFolder, otherwise the request builder
                // throws InvalidDataException.
                var req = this.BoxFileRequestFromILocation(resource);
                req.Parent = new global::Box.V2.Models.BoxRequestEntity()
                {
                    Id = newParent.Id,
                    Type = global::Box.V2.Models.BoxType.folder
                };

                await this._retry.ExecuteAsync(
                    async () =>
                        {
                            await this._boxClient.FilesManager.CopyAsync(req).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    ).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this._logger.TraceError(new Exception("CopyResourceAsync Failed", ex));
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
            return true;
        }

        /// <summary>
        /// Download a resource content from a remote location
        /// </summary>
        /// <remarks>NOT FOR USE IN THE UI LAYER, like downloading HUGE files</remarks>
        public async Task DownloadResourceContentAsync(CloudFile fileSystemEntry, System.IO.Stream targetDataStream, Interfaces.FileOperationProgressChanged progressCallback, Object progressContext)
        {
            // Streams a file's content into targetDataStream and reports progress through
            // progressCallback. A cancel request from the callback becomes an exception.
            var callToken = _logger.TraceIn();
            try
            {
                // The download stream is disposed when the copy finishes or fails.
                using (var data = await this.CreateDownloadStreamAsync(fileSystemEntry).ConfigureAwait(false))
                {
                    StreamHelperResult res = null;
                    // The copy runs under the synchronous form of the main retry policy.
                    this._retry.Execute(() =>
                    {
                        // The last three arguments reach FileStreamCopyCallback as its three data
                        // items (callback, file entry and context), which is the count it checks
                        // for.
                        res = StreamHelper.CopyStreamData(
                        this,
                        data,
                        targetDataStream,
                        FileStreamCopyCallback,
                        progressCallback,
                        fileSystemEntry,
                        progressContext);
                    }
                    );
                    // A callback that set Cancel makes the copy stop with TransferAbortedManually,
                    // which is raised as an error here.
                    if (res.ResultCode == StreamHelperResultCodes.TransferAbortedManually)
                    {
                        throw new Exception($"Platform Download Error - {nameof(StreamHelperResultCodes.TransferAbortedManually)}");
                    }
                }
            }
            catch (global::Box.V2.Exceptions.BoxException boxEx)
            {
                // Box errors from opening or reading the stream are translated by
                // ParseBoxException.
                this._logger.TraceError(boxEx);
                throw ParseBoxException(boxEx);
            }
            catch (Exception ex)
            {
                this._logger.TraceError(new Exception("DownloadResourceContentAsync Failed", ex));
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
        }

        /// <summary>
        /// Create the download stream for performing PUU downloads
        /// </summary>
        /// <param name="fileSystemEntry">The file entry to download</param>
        /// <returns>DataStream or streaming object</returns>
        public async Task<System.IO.Stream> CreateDownloadStreamAsync(CloudFile fileSystemEntry)
        {

            // Opens a download stream for a file, or for one version of a file. The caller owns
            // the stream and has to dispose it.
            Guard.ArgumentNotNull(this._boxClient, "_client");
            Guard.ArgumentNotNull(fileSystemEntry, "fileSystemEntry");

            Stream stm = null;
            // Setting in minutes; 60 when BoxRequestTimeOut is missing.
            TimeSpan boxRequestTimeOut = TimeSpan.FromMinutes(Convert.ToDouble(
                                                                this._configManager.GetSetting("BoxRequestTimeOut") ?? "60"));
            var callToken = _logger.TraceIn();
            try
            {
                // For a CloudFileVersion, ParentId holds the file id and Id the version id,
                // matching how EnumerateFileVersionsAsync fills them.
                if (fileSystemEntry is CloudFileVersion)
                {
                    await this._retry.ExecuteAsync(
                        async () =>
                        {
                            stm = await this._boxClient.FilesManager.DownloadStreamAsync(fileSystemEntry.ParentId, fileSystemEntry.Id, timeout: boxRequestTimeOut).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    ).ConfigureAwait(false);
                }
                else
                {
                    await this._retry.ExecuteAsync(
                        async () =>
                        {
                            stm = await this._boxClient.FilesManager.DownloadStreamAsync(fileSystemEntry.Id, timeout: boxRequestTimeOut).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    ).ConfigureAwait(false);
                }
            }
            catch (global::Box.V2.Exceptions.BoxException boxEx)
            {
                this._logger.TraceError(boxEx);
                throw;
            }
            catch (Exception ex)
            {
                this._logger.TraceError(new Exception("CreateDownloadStreamAsync Failed", ex));
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
            return stm;
        }

        /// <summary>
        /// Upload a resources content to the remote location
        /// </summary>
        /// <remarks>NOT FOR USE IN THE UI LAYER - please create a streaming solution for HUGE files</remarks>
        /// <param name="fileSystemEntry">The remote file entry</param>
        /// <param name="sourceDataStream">The stream with the data to upload to the destination</param>
        /// <param name="progressCallback">A progress callback to invoke when progress occurs on the transfer</param>
        /// <param name="progressContext">Any extra data to provide on the callback</param>
        public ILocation UploadResourceContent(CloudFile fileSystemEntry, System.IO.Stream sourceDataStream, Interfaces.FileOperationProgressChanged progressCallback, Object progressContext)
        {
            // Blocks on the async upload. GetAwaiter().GetResult() surfaces the original exception
            // rather than an AggregateException.
            return this.UploadResourceContentAsync(fileSystemEntry, sourceDataStream, progressCallback, progressContext).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Upload a resources content to the remote location
        /// </summary>
        /// <remarks>NOT FOR USE IN THE UI LAYER - please create a streaming solution for HUGE files</remarks>
        /// <param name="fileSystemEntry">The remote file entry</param>
        /// <param name="sourceDataStream">The stream with the data to upload to the destination</param>
        /// <param name="progressCallback">A progress callback to invoke when progress occurs on the transfer</param>
        /// <param name="progressContext">Any extra data to provide on the callback</param>
        /// <param name="shouldPreserveAuthorship">Unable to preserve Authorship</param>
        public ILocation UploadResourceContent(CloudFile fileSystemEntry, System.IO.Stream sourceDataStream,
                                                   Interfaces.FileOperationProgressChanged progressCallback, Object progressContext,
                                                    bool shouldPreserveAuthorship)
        {
            return this.UploadResourceContentAsync(fileSystemEntry, sourceDataStream, progressCallback, progressContext, shouldPreserveAuthorship).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Upload a resources content to the remote location
        /// </summary>
        /// <remarks>NOT FOR USE IN THE UI LAYER - please create a streaming solution for HUGE files</remarks>
        /// <param name="fileSystemEntry">The remote file entry</param>
        /// <param name="sourceDataStream">The stream with the data to upload to the destination</param>
        /// <param name="progressCallback">A progress callback to invoke when progress occurs on the transfer</param>
        /// <param name="progressContext">Any extra data to provide on the callback</param>
        public async Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, System.IO.Stream sourceDataStream,
            Interfaces.FileOperationProgressChanged progressCallback, Object progressContext)
        {
            // Passes false for shouldPreserveAuthorship.
            return await this.UploadResourceContentAsync(fileSystemEntry, sourceDataStream, progressCallback, progressContext, shouldPreserveAuthorship: false);
        }

        /// <summary>
        /// Upload a resources content to the remote location
        /// </summary>
        /// <remarks>NOT FOR USE IN THE UI LAYER - please create a streaming solution for HUGE files</remarks>
        /// <param name="fileSystemEntry">The remote file entry</param>
        /// <param name="sourceDataStream">The stream with the data to upload to the destination</param>
        /// <param name="progressCallback">A progress callback to invoke when progress occurs on the transfer</param>
        /// <param name="progressContext">Any extra data to provide on the callback</param>
        /// <param name="shouldPreserveAuthorship">Unable to preserve Authorship</param>
        public async Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, System.IO.Stream sourceDataStream,
                                                        Interfaces.FileOperationProgressChanged progressCallback, Object progressContext,
                                                         bool shouldPreserveAuthorship)
        {
            // The user's upload limit is fetched once and cached. A null result from the lookup
            // leaves it unset, so the next upload asks again.
            if (!this._maxFileUploadSize.HasValue)
            {
                this._maxFileUploadSize = await this.GetMaxFileUploadSizeAsync(this._asUser).ConfigureAwait(false);
            }

            // Throws before any transfer when the declared size exceeds the limit. With no known
            // limit the lifted comparison with null is false, and the check passes.
            this.ValidateFileUploadSize(fileSystemEntry);

            var callToken = _logger.TraceIn();

            global::Box.V2.Models.BoxFile newFile = null;

            Stream tempSourceStream = null;

            // ensure that the source stream supports seek for the non-retry operation below (Issue with TempFileStream for Recycle/Restore operation)
            try
            {
                //
                // ensure that the source stream supports seek for the retry operation outside of this try block, using our in-memory stream
                //
                if(sourceDataStream.CanSeek)
                {
                    if(sourceDataStream.Position != 0)
                    {
                        sourceDataStream.Seek(0, SeekOrigin.Begin);
                    }
                    tempSourceStream = sourceDataStream;
                }
                else
                {
                    // A non-seekable stream is first copied into a TempStream, which gives the
                    // retry path below a seekable source.
                    tempSourceStream = new TempStream(4 * 1024 * 1024);

                    StreamHelper.CopyStreamData(this, sourceDataStream, tempSourceStream);
                }
                
                // Rewinds after the copy, which leaves the position at the end.
                if (tempSourceStream.CanSeek)
                {
                    if(tempSourceStream.Position != 0)
                    {
                        tempSourceStream.Seek(0, SeekOrigin.Begin);
                    }
                }

                //
                // create stream wrapper to avoid Box SDK stream closure behaviour
                //
                var wrappedStream = new NonClosingStreamWrapper(tempSourceStream);

                // The request is built from the file entry, with parent "0" when none is set.
                var boxFileRequest = this.BoxFileRequestFromILocation(fileSystemEntry);

                //
                // create a variation on the retry policy, to ensure we dont retry when the content already exists (i.e. we are retrying)
                //
                IRetryPolicy uploadRetry = this._retryFactory.GetRetryPolicy(
                    $"BoxPlatformSessionUpload",
                    5,
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(10),
                    TimeSpan.FromMinutes(5),
                    TimeSpan.FromSeconds(30)
                    );

                //
                // install event handlers on our new retry policy
                //
                uploadRetry.OnBeforeRetry += new OnBeforeRetryHandler(this.BeforeRetry);
                // The same throttling, delay and transient handlers as the main policy.
                uploadRetry.OnIsThrottled += this.OnIsThrottled;
                uploadRetry.OnOverrideDelay += this.OnOverrideDelay;
                uploadRetry.OnIsTransient += this.OnIsTransient;
                // Added after OnIsTransient and invoked after it in subscription order, so its
                // Result is the one that counts. Conflicts and unreadable streams are not retried,
                // and every other failure is, including messages OnIsTransient marks as permanent.
                uploadRetry.OnIsTransient += (obj, args) =>
                {
                    this._logger.TraceInfo("uploadRetry.OnIsTransient started...");

                    if (args.Exception is AlreadyExistsConflictException)
                    {
                        this._logger.TraceInfo("uploadRetry.OnIsTransient found content already exists - do not retry.");
                        args.Result = false;
                    }
                    else if (!wrappedStream.CanRead)
                    {
                        this._logger.TraceInfo("uploadRetry.OnIsTransient cannot read on stream so bail out - do not retry...");
                        args.Result = false;
                    }
                    else
                    {
                        this._logger.TraceInfo("uploadRetry.OnIsTransient completed - should retry...");
                        args.Result = true;
                    }
                };

                // Setting in minutes; 60 when BoxRequestTimeOut is missing.
                TimeSpan boxRequestTimeOut = TimeSpan.FromMinutes(Convert.ToDouble(
                                                                this._configManager.GetSetting("BoxRequestTimeOut") ?? "60"));
                // An entry without an Id is uploaded as a new file; an entry with an Id gets a new
                // version of that file.
                if (string.IsNullOrEmpty(fileSystemEntry.Id))
                {
                    // i.e. the file entry is a new file in this context
                    await uploadRetry.ExecuteAsync(
                       async () =>
                       {
                           try
                           {
                               newFile = await this._boxClient.FilesManager.UploadAsync(boxFileRequest, wrappedStream, timeout: boxRequestTimeOut).ConfigureAwait(continueOnCapturedContext: false);
                           }
                           catch (global::Box.V2.Exceptions.BoxException boxEx)
                           {
                               this._logger.TraceInfo("Upload Catch started...");
                               this._logger.TraceError(boxEx);
                               // A 409 means a file with that name already exists in the parent.
                               // The id of the existing file is read from the error JSON, and the
                               // transient rule above stops any retry.
                               if (boxEx.StatusCode == HttpStatusCode.Conflict)
                               {
                                   var boxAlreadyExistsConflictEx = new AlreadyExistsConflictException
                                   {
                                       ExistingResourceType = PlatformResourceType.File,
                                       ExistingLocationId = Cloud.JsonPeek("id", boxEx.Message)
                                   };

                                   throw boxAlreadyExistsConflictEx;
                               }
                               else if (uploadRetry.CurrentRetryNumber > 0)
                               {
                                   throw new Exception($"{boxEx.Message}. Retried {uploadRetry.CurrentRetryNumber} time(s)");
                               }
                               else
                               {
                                   throw;
                               }
                           }
                       }).ConfigureAwait(false);
                }
                else
                {
                    // i.e. the file entry is existing, replace the content
                    try
                    {
                        await uploadRetry.ExecuteAsync(
                       async () =>
                       {
                           // Uploads new content for the existing file id under the entry's
                           // filename.
                           newFile = await this._boxClient.FilesManager.UploadNewVersionAsync(fileSystemEntry.Filename, fileSystemEntry.Id, wrappedStream,
                           timeout: boxRequestTimeOut).ConfigureAwait(continueOnCapturedContext: false);
                       }).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        this._logger.TraceError(ex);
                        // Adds the retry count to the message in the same way as the new-file
                        // path.
                        if (uploadRetry.CurrentRetryNumber > 0)
                        {
                            throw new Exception($"{ex.Message}. Retried {uploadRetry.CurrentRetryNumber} time(s)");
                        }
                        throw;
                    }
                }

                // Metrics report the size Box returned for the stored file.
                await PlatformHelper.LogMetricsDetailsAsync(this._metricRetry, this._metricClient, WellKnownMetricIds.BytesWritten, "BytesWritten", Convert.ToDouble(newFile.Size)).ConfigureAwait(false);
                await PlatformHelper.LogMetricsDetailsAsync(this._metricRetry, this._metricClient, WellKnownMetricIds.FilesWritten, "FilesWritten", 1).ConfigureAwait(false);

                // Closes the wrapper and then the stream it wraps, since the wrapper itself does
                // not close it.
                wrappedStream.Close();
                wrappedStream.BaseStream.Close();
                return this.MapToCoreModel(newFile);
            }
            catch (AlreadyExistsConflictException)
            {
                throw;
            }
            catch (ServiceFailedException ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                this._logger.TraceError(new Exception("UploadResourceContentAsync Failed", ex));
                throw;
            }
            finally
            {
            // Disposes only a TempStream created here; the caller's own stream is not disposed by
            // this block.
            if (tempSourceStream != null && !ReferenceEquals(tempSourceStream, sourceDataStream))
            {
                tempSourceStream.Dispose();
            }
            _logger.TraceOut(callToken);
            }
        }

        /// <summary>
        /// Request quota information for current user ID
        /// </summary>
        /// <param name="id">user id</param>
        public async Task<ILocation> RequestQuotaInfoAsync(string id)
        {
            // Returns the user entity, which carries quota fields, by looking the id up through
            // the enterprise user listing with a limit of 1.
            Guard.ArgumentNotNull(this._boxClient, "_client");
            Guard.ArgumentNotNullOrEmptyString(id, "id");
            ILocation result = null;
            var callToken = _logger.TraceIn();
            try
            {
                global::Box.V2.Models.BoxCollection<global::Box.V2.Models.BoxUser> boxUsers =
                        await this._restUserClient.EnumerateUsersAsync(id, 1, CancellationToken.None);

                // The last matching entry wins; no match returns null.
                foreach (var bUser in boxUsers.Entries)
                {
                    result = this.MapUserToCoreModel(bUser);
                }

            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
            return result;
        }

        public Task<IResource> FetchRootAsync(CancellationToken cancellationToken)
        {
            // Box sessions do not offer a root resource; callers get
            // PlatformNotSupportedException.
            throw new PlatformNotSupportedException();
        }

        public Task<IEnumerable<Brabefen.Cloud.Platform.Schema.IResourceTypeDefinition>> GetTypesAsync(ILocation location, CancellationToken cancellationToken)
        {
            // Resource type schemas are not offered for Box either.
            throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// Returns whether the resource at the provided location has the provided capability, Async
        /// </summary>
        /// <param name="location">The location to inspect</param>
        /// <param name="capability">The desired capability desired</param>
        /// <returns>PlatformCapabilityStatus</returns>
        public async Task<PlatformCapabilityStatus> HasCapabilityAsync(ILocation location, PlatformCapabilities capability)
        {
            // Answers only the combined read-and-write question. Any other flag value, including
            // HasRead alone, returns Unknown.
            Guard.ArgumentNotNull(location, "location");

            // An exact equality test, not a flag test: HasRead | HasWrite matches, while HasRead |
            // HasWrite | anything else does not.
            if (capability == (PlatformCapabilities.HasRead | PlatformCapabilities.HasWrite))
            {
                switch (location.ResourceType)
                {
                    // return yes for read and write access to files and folders
                    case PlatformResourceType.File:
                    case PlatformResourceType.Folder:
                        // Files and folders report Yes; users, comments and other types report No.
                        return PlatformCapabilityStatus.Yes;
                    default:
                        return PlatformCapabilityStatus.No;
                }
            }

            return PlatformCapabilityStatus.Unknown;
        }

        /// <summary>
        /// Requests all of the file or folder's current permissions and permission settings.
        /// </summary>
        /// <param name="securableLocationId">platform file or folder's identifier.</param>
        /// <param name="resourceType">file or folder platform resource type.</param>
        /// <returns>file or folder platform security descriptor containing all of its current permissions and permission settings.</returns>
        public async Task<IPlatformSecurityDescriptor> RequestSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType)
        {
            // Fetches the Box permissions of a file or folder through the REST permission client
            // and maps them into a security descriptor.
            IResponse<PlatformSecurityDescriptor> responseDescriptor = null;
            switch (resourceType)
            {
                case PlatformResourceType.File:

                    responseDescriptor = await this._restPermissionClient.RequestFileSecurityDescriptorAsync(securableLocationId, CancellationToken.None)
                                                                         .ConfigureAwait(continueOnCapturedContext: false);
                    break;

                case PlatformResourceType.Folder:

                    responseDescriptor = await this._restPermissionClient.RequestFolderSecurityDescriptorAsync(securableLocationId, CancellationToken.None)
                                                                         .ConfigureAwait(continueOnCapturedContext: false);
                    break;

                default:
                    // Users, comments and other types have no descriptor here.
                    throw new ArgumentOutOfRangeException(nameof(resourceType), "Security Descriptor retrieval only supported for BoxFile and BoxFolder.");
            }

            // Replaces the raw response object with the mapped descriptor.
            responseDescriptor = responseDescriptor.ParseResults(_platformSecurityDescriptorMapper);
            if (responseDescriptor.ResponseObject != null)
            {
                // The location id is stamped onto the mapped descriptor after mapping.
                responseDescriptor.ResponseObject.LocationId = securableLocationId;
            }

            // May be null when the mapper produced nothing.
            return responseDescriptor.ResponseObject;
        }

        /// <summary>
        /// Adds a principal to a cloud file or folder's security descriptor.
        /// </summary>
        /// <param name="securableLocationId">cloud file or folder's identifier.</param>
        /// <param name="resourceType">file or folder cloud resource type.</param>
        /// <param name="principal">the principal to be added to the found permissions explicitly stored on the object.</param>
        /// <param name="keepExistingPermission">if true, retains any existing permissions explicitly set on the object, separate from the passed principal.</param>
        /// <returns>An asynchronous operation.</returns>
        public Task AddPrincipalToSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal, bool keepExistingPermission)
        {
            throw new NotImplementedException($"{nameof(AddPrincipalToSecurityDescriptorAsync)} is not supported in '{this.PlatformType}' platform");
        }

        /// <summary>
        /// Updates a principal in the cloud file or folder's security descriptor.
        /// </summary>
        /// <param name="securableLocationId">cloud file or folder's identifier.</param>
        /// <param name="resourceType">file or folder cloud resource type.</param>
        /// <param name="principal">the principal to be updated its existing permission explicitly stored on the object.</param>
        /// <returns>An asynchronous operation stating whether the principal could be updated already existing or not.</returns>
        public Task UpdatePrincipalInSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException($"{nameof(UpdatePrincipalInSecurityDescriptorAsync)} is not supported in '{this.PlatformType}' platform");
        }

        /// <summary>
        /// Removes explicitly defined access to a file or folder from a principal.
        /// </summary>
        /// <param name="securableLocationId">cloud file or folder's identifier.</param>
        /// <param name="resourceType">file or folder cloud resource type.</param>
        /// <param name="principalName">the principal for which to have its access removed.</param>
        /// <param name="isGroup">false if it is a principal, true if it is not.</param>
        public Task RemovePrincipalFromSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, string principalName, bool isGroup)
        {
            throw new NotImplementedException($"{nameof(RemovePrincipalFromSecurityDescriptorAsync)} is not supported in '{this.PlatformType}' platform");
        }

        /// <summary>
        /// Requests the members of a Box group.
        /// </summary>
        /// <param name="groupName">The Box group's name.</param>
        /// <returns>The members of the Box group</returns>
        public async Task<List<IPlatformSecurityPrincipal>> RequestGroupMembersAsync(string groupName)
        {
            // Resolves the group name to an id first, then lists the group's members and maps the
            // response JSON into principals.
            Guard.ArgumentNotNullOrEmptyString(groupName, nameof(groupName));
            // Null when no group matches the name; the members request is still made with it.
            string groupId = await GetGroupIdAsync(groupName).ConfigureAwait(false);
            IResponse<List<IPlatformSecurityPrincipal>> response = await this._restPermissionClient.RequestGroupMembersAsync(groupId, CancellationToken.None)
                                                                                                   .ConfigureAwait(continueOnCapturedContext: false);
            // Maps the raw response content directly.
            response.ResponseObject = this._platformSecurityPrincipalsMapper.MapFrom(new JsonString(response.ContentString));
            return response.ResponseObject;
        }

        private async Task<string> GetGroupIdAsync(string groupName)
        {
            // Looks groups up by name, then picks the first one whose name equals groupName.
            var response = await this._restPermissionClient.RequestGroupsByNameAsync(groupName, CancellationToken.None)
                                                                    .ConfigureAwait(continueOnCapturedContext: false);
            // The comparison ignores case and skips blank names. For example, "Finance" matches a
            // group named "finance". No match, or a null mapper result, gives null.
            return this._groupsMapper.MapFrom(new JsonString(response.ContentString))?
                                        .FirstOrDefault(g => !string.IsNullOrWhiteSpace(g.Name) && g.Name.Equals(groupName, StringComparison.InvariantCultureIgnoreCase))?.Id;
        }

        /// <summary>
        /// Adds a member to the box group.
        /// </summary>
        /// <remarks>Not supported in BoxApi</remarks>
        /// <param name="groupName">The Box group's name.</param>
        /// <param name="principal">The person identified in a Cloud Principal.</param>
        /// <returns>An asynchronous operation.</returns>
        public Task AddPrincipalToGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Removes a member from the Box group.
        /// </summary>
        /// <remarks>Not supported in BoxApi</remarks>
        /// <param name="groupName">The Box group's name.</param>
        /// <param name="principal">The person identified in a Cloud Principal.</param>
        /// <returns>An asynchronous operation.</returns>
        public Task RemovePrincipalFromGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Converts CloudRoleType to IPlatformRole.
        /// </summary>
        /// <param name="cloudRole">The CloudRoleType to convert.</param>
        /// <returns>The IPlatformRole.</returns>
        public IPlatformRole MapToPlatformRole(CloudRoleType cloudRole)
        {
            // Maps each supported Box role to its Box display name. Any other value, such as
            // error, gives null.
            switch(cloudRole)
            {
                case CloudRoleType.owner:
                    return new PlatformRole() { Name = "Owner" };
                case CloudRoleType.coowner:
                    return new PlatformRole() { Name = "Co-Owner" };
                case CloudRoleType.editor:
                    return new PlatformRole() { Name = "Editor" };
                case CloudRoleType.viewer_uploader:
                    return new PlatformRole() { Name = "Viewer Uploader" };
                case CloudRoleType.uploader:
                    return new PlatformRole() { Name = "Uploader" };
                case CloudRoleType.viewer:
                    return new PlatformRole() { Name = "Viewer" };
                case CloudRoleType.previewer:
                    return new PlatformRole() { Name = "Previewer" };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts IPlatformRole to CloudRoleType. 
        /// </summary>
        /// <param name="platformRole">The IPlatformRole to convert.</param>
        /// <returns>The CloudRoleType.</returns>
        public CloudRoleType MapToCloudRole(IPlatformRole platformRole)
        {
            // Reverses MapToPlatformRole by comparing names without regard to case.
            Guard.ArgumentNotNull(platformRole, nameof(platformRole));
            Guard.ArgumentNotNull(platformRole.Name, "platformRole.Name");

            var platformRoleName = platformRole.Name;
            if (platformRoleName.Equals("Owner", StringComparison.InvariantCultureIgnoreCase))
            {
                return CloudRoleType.owner;
            }

            if (platformRoleName.Equals("Co-Owner", StringComparison.InvariantCultureIgnoreCase))
            {
                return CloudRoleType.coowner;
            }

            if (platformRoleName.Equals("Editor", StringComparison.InvariantCultureIgnoreCase))
            {
                return CloudRoleType.editor;
            }

            // Two spellings are accepted for one role, so "Previewer Uploader" and "Viewer
            // Uploader" both map to viewer_uploader, which maps back to "Viewer Uploader".
            if (platformRoleName.Equals("Previewer Uploader", StringComparison.InvariantCultureIgnoreCase) ||
                platformRoleName.Equals("Viewer Uploader", StringComparison.InvariantCultureIgnoreCase))
            {
                return CloudRoleType.viewer_uploader;
            }

            if (platformRoleName.Equals("Uploader", StringComparison.InvariantCultureIgnoreCase))
            {
                return CloudRoleType.uploader;
            }

            if (platformRoleName.Equals("Viewer", StringComparison.InvariantCultureIgnoreCase))
            {
                return CloudRoleType.viewer;
            }

            if (platformRoleName.Equals("Previewer", StringComparison.InvariantCultureIgnoreCase))
            {
                return CloudRoleType.previewer;
            }

            // Any unrecognised name, for example "Co Owner" without the hyphen, gives error rather
            // than throwing.
            return CloudRoleType.error;
        }
        #endregion

        #region IBoxUserEvents Members

        /// <summary>
        /// Reads one page of the Box change event stream from a stream position and returns the
        /// parsed events with the next position.
        /// </summary>
        public async Task<StreamResult> GetUserEventsAsync(string streamPosition, CancellationToken cancellationToken,
            int limit = -1)
        {
            int maxLimit = 500;
            // Clamped to 500. For example, -1 or 800 both become 500.
            if (limit <= 0 || limit > maxLimit)
            {
                limit = maxLimit;
            }

            // An empty position becomes "now", which Box treats as the current head of the stream,
            // so only events after this call are returned.
            streamPosition = string.IsNullOrEmpty(streamPosition) ? "now" : streamPosition;

            // Fills the registered template. For example, position "now" with limit 500 gives a
            // query with stream_position=now and limit=500.
            var request = new Request(new Uri(string.Format(_requestConfig.GetUri("UserEvents").ToString(), streamPosition, limit))).Authorization(_cn.AccessToken).Method(HttpMethod.Get);
            // With impersonation the events belong to the impersonated user.
            CheckAndAddHeader(request);
            var response = await this._handler.ExecuteAsync<StreamResult>(request, this._retry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            response.ThrowOnError();

            // Parses the event entries and the next stream position out of the JSON.
            response = response.ParseResults(new StreamResultFromBoxJson());

            return response.ResponseObject;
        }
        #endregion

        #region Fields and Internal Methods

        /// <summary>
        /// Tests if the session's access token is expired.
        /// </summary>
        /// <param name="connection">the cloud connection</param>
        private bool ShouldRefreshAccessToken(ICloudConnection connection)
        {
            // A connection without an access token is never refreshed here; OpenImpersonatedAsync
            // guards it against incomplete connections.
            if (!string.IsNullOrEmpty(connection.AccessToken))
            {
                // Refreshes five minutes before expiry. For example, an expiry of 12:03 with the
                // clock at 12:00 gives 11:58, which is earlier than now, so a refresh is due.
                if (connection.ExpiryDate.Subtract(TimeSpan.FromMinutes(5)) < DateTime.UtcNow)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks and refreshes the token under the shared lock, re-reading the connection from the
        /// repository so that a refresh done elsewhere is picked up instead of repeated.
        /// </summary>
        private async Task RenewAccessTokenIfNeededAsync()
        {
            // The lock is static, so concurrent sessions wait here one at a time.
            using (await _mutex.LockAsync().ConfigureAwait(continueOnCapturedContext: false))
            {
                Guard.ArgumentNotNull(this._cn, "_cn");
                // A cheap check first; most calls return here without touching the repository.
                if (!ShouldRefreshAccessToken(this._cn))
                {
                    return;
                }

                // check it now in a lock, we might have waited for another thread to refresh
                // also check in the repository (tokens might have been updated from another client)
                this._cn = this._connectionRepository.FindConnectionById(this._cn.Id);
                if (ShouldRefreshAccessToken(this._cn))
                {
                    this._logger.TraceInfo($"{nameof(BoxPlatformSession)}: token refresh started.");
                    // A successful refresh raises SessionAuthenticated, and BoxTokenRefreshed then
                    // copies the new tokens into _cn and _requestConfig.
                    await this._authRepository.RefreshAccessTokenAsync(_cn.AccessToken).ConfigureAwait(continueOnCapturedContext: false);
                    this._logger.TraceInfo($"{nameof(BoxPlatformSession)}: token refresh completed.");
                }
            }
        }
        /// <summary>
        /// Validates the size of the file to upload against the user upload size limit set in the user account.
        /// </summary>
        /// <param name="file">The file to upload</param>
        private void ValidateFileUploadSize(CloudFile file)
        {
            // For example, a 300 MB file against a 250 MB limit throws InvalidOperationException
            // naming the file, its size and the limit.
            Guard.ArgumentNotNull(file, "file");
            if (file.Size > this._maxFileUploadSize)
            {
                throw new InvalidOperationException(
                    $"The file '{file.Name}' is {file.Size} bytes in size but the maximum upload size allowed for the user account is {this._maxFileUploadSize} bytes.");
            }
        }

        /// <summary>
        /// Gets the maximum upload size allowed by the user account.
        /// </summary>
        /// <param name="userId">The user id to get the maximum upload file size for.</param>
        private async Task<long?> GetMaxFileUploadSizeAsync(string userId)
        {
            global::Box.V2.Models.BoxUser boxUser = null;
            // With a tenant-scoped connection and a user id, the limit of the impersonated user is
            // used; otherwise the limit of the current user.
            if (this._cn.TenantScoped && !string.IsNullOrWhiteSpace(userId))
            {
                boxUser = await this._restUserClient.RequestUserAsync(userId, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                boxUser = await this._restUserClient.RequestCurrentUserAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            }

            // A missing user, a missing limit, or a limit of zero or less all give null, which
            // disables the size check in ValidateFileUploadSize.
            if (boxUser == null || !boxUser.MaxUploadSize.HasValue || boxUser.MaxUploadSize <= 0)
            {
                this._logger.TraceWarning($"Unable to retrieve maximum upload size for user {boxUser?.Name}");
                return null;
            }

            return boxUser.MaxUploadSize;
        }

        /// <summary>
        /// Reads the first Retry-After header as whole seconds. A missing or non-integer header
        /// gives zero and a warning, for example "30" gives 00:00:30.
        /// </summary>
        private TimeSpan FetchRetryHeaderValue(global::Box.V2.Exceptions.BoxException exception)
        {
            TimeSpan retryAfter = TimeSpan.Zero;

            IEnumerable<string> retryAfterHeader;
            int retryAfterSeconds;
            if (exception.ResponseHeaders.TryGetValues("Retry-After", out retryAfterHeader) && Int32.TryParse(retryAfterHeader.First(), out retryAfterSeconds))
            {
                retryAfter = new TimeSpan(0, 0, retryAfterSeconds);
            }
            else
            {
                this._logger.TraceWarning(string.Format("Conversion of Retry-After header to int failed.  Retry-After header value was :{0}:", retryAfterHeader?.FirstOrDefault()));
            }

            return retryAfter;
        }

        /// <summary>
        /// True only when a ResponseException carries a response whose status code counts as
        /// throttled.
        /// </summary>
        private bool IsThrottledResponseException(OnIsThrottledEventArgs e)
        {
            bool result = false;

            if (e.Exception is ResponseException)
            {
                ResponseException responseEx = e.Exception as ResponseException;
                if (responseEx.Response != null)
                {
                    result = HttpStatusCodeExtension.IsThrottledStatusCode(responseEx.Response.StatusCode);
                }
            }
            return result;
        }

        /// <summary>
        /// Called by _handler with the outgoing request; it sets the connection's current token, so
        /// a token refreshed between retries is used.
        /// </summary>
        private void Handler_OnAuthorize(object sender, OnAuthorizeEventArgs args)
        {
            if (args.Request != null)
            {
                args.Request.Authorization = this._cn.AccessToken;
            }
        }

        /// <summary>
        /// Progress bridge for StreamHelper.CopyStreamData. It converts copy progress into
        /// FileDataTransferEventArgs, invokes the caller's callback, and returns
        /// TransferAbortedManually when the callback sets Cancel.
        /// </summary>
        internal static StreamHelperResultCodes FileStreamCopyCallback(object sender, StreamHelperProgressEvent pe, params object[] data)
        {
            // Expects exactly the callback, the file entry and the caller's context. Any other
            // shape, or a null callback or file, skips reporting and lets the copy continue.
            if (data.Length != 3)
            {
                return StreamHelperResultCodes.TransferNormal;
            }
            FileOperationProgressChanged callback = data[0] as FileOperationProgressChanged;
            if (callback == null)
            {
                return StreamHelperResultCodes.TransferNormal;
            }
            CloudFile fse = data[1] as CloudFile;
            if (fse == null)
            {
                return StreamHelperResultCodes.TransferNormal;
            }
            Object userState = data[2];
            FileDataTransferEventArgs ioea = new FileDataTransferEventArgs();
            ioea.FileSystemEntry = fse;
            ioea.CurrentBytes = pe.ReadBytesTotal;
            ioea.CustomContext = userState;
            // A TotalLength of -1 means the stream length is unknown, so the file entry's Size is
            // used instead.
            if (pe.TotalLength == -1)
            {
                ioea.TotalBytes = fse.Size;
            }
            else
            {
                ioea.TotalBytes = pe.TotalLength;
            }
            ioea.PercentageProgress = pe.PercentageProgress;

            ioea.TransferRateTotal = pe.TransferRateTotal;
            ioea.TransferRateCurrent = pe.TransferRateCurrent;
            // Estimates the remaining time only when a positive total rate is known; otherwise the
            // estimate is TimeSpan(long.MaxValue).
            if (pe.TransferRateTotal != -1 && pe.TransferRateTotal > 0)
            {
                // Integer arithmetic. For example, a rate of 8000 gives 8000 / 8 * 1000 =
                // 1,000,000, and any rate below 8 gives 0.
                long bytesPerSecond = ioea.TransferRateTotal / 8 * 1000;
                if (bytesPerSecond > 0)
                {
                    // Remaining bytes divided by bytesPerSecond. For example, 5,000,000 remaining
                    // at 1,000,000 gives 5, and 5 × 10,000,000 ticks is a 5-second TimeSpan.
                    long estimate = (ioea.TotalBytes - ioea.CurrentBytes) / bytesPerSecond;
                    ioea.OpenTransferTime = new TimeSpan(estimate * 10000000);
                }
                else
                {
                    ioea.OpenTransferTime = new TimeSpan(long.MaxValue);
                }
            }
            else
            {
                ioea.OpenTransferTime = new TimeSpan(long.MaxValue);
            }

            // The callback can set Cancel on the args to stop the transfer.
            callback(sender, ioea);
            if (ioea.Cancel)
            {
                return StreamHelperResultCodes.TransferAbortedManually;
            }
            return StreamHelperResultCodes.TransferNormal;
        }

        /// <summary>
        /// Builds an SDK file request from a CloudFile (with a parent) or a CloudFolder (without
        /// one); any other type throws InvalidDataException.
        /// </summary>
        private global::Box.V2.Models.BoxFileRequest BoxFileRequestFromILocation(ILocation toCreate)
        {
            Guard.ArgumentNotNull(toCreate, "toCreate");

            if (toCreate is CloudFile)
            {
                var l = toCreate as CloudFile;

                string parentId = l.ParentId;

                // A blank parent id falls back to the root "0".
                if (string.IsNullOrWhiteSpace(parentId))
                {
                    parentId = "0";
                }

                var request = new global::Box.V2.Models.BoxFileRequest()
                {
                    Id = l.Id,
                    Parent = new global::Box.V2.Models.BoxRequestEntity() { Id = parentId },
                    Name = l.Name,
                    Type = global::Box.V2.Models.BoxType.file
                };

                if (l.Created.HasValue)
                {
                    // Dates are converted to local time before they are set on the request.
                    request.ContentCreatedAt = l.Created.Value.ToLocalTime();
                }

                if (l.LastModified.HasValue)
                {
                    request.ContentModifiedAt = l.LastModified.Value.ToLocalTime();
                }

                return request;
            }
            else if (toCreate is CloudFolder)
            {
                var l = toCreate as CloudFolder;

                var request = new global::Box.V2.Models.BoxFileRequest()
                {
                    Id = l.Id,
                    Name = l.Name.Trim(),
                    Type = global::Box.V2.Models.BoxType.folder
                };

                if (l.Created.HasValue)
                {
                    request.ContentCreatedAt = l.Created.Value.ToLocalTime();
                }

                if (l.LastModified.HasValue)
                {
                    request.ContentModifiedAt = l.LastModified.Value.ToLocalTime();
                }

                return request;
            }

            throw new InvalidDataException("BoxFileRequestFromILocation failed with unrecognized resource type.");
        }

        /// <summary>
        /// Builds a folder-creation request with a trimmed name and a parent that defaults to "0".
        /// Non-folder input gives null.
        /// </summary>
        private global::Box.V2.Models.BoxFolderRequest BoxFolderRequestFromILocation(ILocation toCreate)
        {
            Guard.ArgumentNotNull(toCreate, "toCreate");

            global::Box.V2.Models.BoxFolderRequest result = null;

            if (toCreate is CloudFolder)
            {
                var l = toCreate as CloudFolder;

                string parentId = l.ParentId;

                if (string.IsNullOrWhiteSpace(parentId))
                {
                    parentId = "0";
                }

                result = new global::Box.V2.Models.BoxFolderRequest()
                {
                    Name = l.Name.Trim(),
                    Parent = new global::Box.V2.Models.BoxRequestEntity() { Id = parentId },
                    Type = global::Box.V2.Models.BoxType.folder
                };
            }

            return result;
        }

        /// <summary>
        /// Builds a rename request for a folder: trimmed name and id, with no parent, so the folder
        /// stays where it is. Non-folder input gives null.
        /// </summary>
        private global::Box.V2.Models.BoxFolderRequest UpdateBoxFolderRequestFromILocation(ILocation toRename)
        {
            Guard.ArgumentNotNull(toRename, "toRename");

            global::Box.V2.Models.BoxFolderRequest result = null;

            if (toRename is CloudFolder)
            {
                var l = toRename as CloudFolder;


                result = new global::Box.V2.Models.BoxFolderRequest()
                {
                    Name = l.Name.Trim(),
                    Id = l.Id,
                    Type = global::Box.V2.Models.BoxType.folder
                };
            }

            return result;
        }

        /// <summary>
        /// Builds a rename request for a file with its id and name as given; non-file input throws
        /// InvalidDataException.
        /// </summary>
        private global::Box.V2.Models.BoxFileRequest UpdateBoxFileRequestFromILocation(ILocation toRename)
        {
            Guard.ArgumentNotNull(toRename, "toRename");

            if (toRename is CloudFile)
            {
                var l = toRename as CloudFile;

                var request = new global::Box.V2.Models.BoxFileRequest()
                {
                    Id = l.Id,
                    Name = l.Name,
                    Type = global::Box.V2.Models.BoxType.file
                };

                return request;
            }

            throw new InvalidDataException("UpdateBoxFileRequestFromILocation failed with unrecognized resource type.");
        }

        /// <summary>
        /// Builds a comment request whose item is the parent, a file or another comment according
        /// to typeOfParent. Non-comment input gives null.
        /// </summary>
        private global::Box.V2.Models.BoxCommentRequest BoxCommentRequestFromILocation(ILocation toCreate, global::Box.V2.Models.BoxType typeOfParent)
        {
            Guard.ArgumentNotNull(toCreate, "toCreate");

            global::Box.V2.Models.BoxCommentRequest result = null;

            if (toCreate is CloudComment)
            {
                var l = toCreate as CloudComment;


                result = new global::Box.V2.Models.BoxCommentRequest()
                {
                    Item = new global::Box.V2.Models.BoxRequestEntity() { Id = l.ParentId, Type = typeOfParent },
                    Message = l.Message,

                };
            }

            return result;
        }

        /// <summary>
        /// Chooses the mapper from the SDK item's Type string. Any type other than "file" or
        /// "folder" throws InvalidOperationException, which ConvertToILocationList catches.
        /// </summary>
        private ILocation MapToCoreModel(global::Box.V2.Models.BoxItem item)
        {
            Guard.ArgumentNotNull(item, "item");

            if (item.Type == "file")
            {
                return this._fileMapper.MapFrom(item);
            }
            else if (item.Type == "folder")
            {
                return this._folderMapper.MapFrom(item);
            }

            throw new InvalidOperationException("Could not map Box Platform item to Core Model");
        }

        private ILocation MapUserToCoreModel(global::Box.V2.Models.BoxUser item)
        {
            return this._userMapper.MapFrom(item);
        }

        private ILocation MapCommentToCoreModel(global::Box.V2.Models.BoxComment item)
        {
            return this._commentMapper.MapFrom(item);
        }

        #region Delete

        /// <summary>
        /// Moves a file or folder to the Box trash through the SDK under the main retry policy and
        /// returns the SDK result.
        /// </summary>
        private async Task<bool> SoftDeleteResourceAsync(ILocation entry)
        {
            Guard.ArgumentNotNull(this._boxClient, "_client");
            Guard.ArgumentNotNull(entry, "entry");
            bool result = false;
            var callToken = _logger.TraceIn();
            try
            {
                switch (entry.ResourceType)
                {
                    case PlatformResourceType.Folder:
                        await this._retry.ExecuteAsync(
                        async () =>
                        {
                            // Recursive, so a folder with content is trashed together with
                            // everything in it.
                            result = await this._boxClient.FoldersManager.DeleteAsync(entry.Id, recursive: true).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    ).ConfigureAwait(false);
                        break;
                    case PlatformResourceType.File:
                    // Any type other than Folder and User goes down the file path.
                    default:
                        await this._retry.ExecuteAsync(
                        async () =>
                        {
                            result = await this._boxClient.FilesManager.DeleteAsync(entry.Id).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    ).ConfigureAwait(false);
                        break;
                    case PlatformResourceType.User:
                        throw new NotImplementedException();
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(new Exception("SoftDeleteResourceAsync Failed", ex));
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
            return result;
        }

        /// <summary>
        /// Deletes and then purges a file or folder, as two separate retried calls. The returned
        /// value is the purge result; if the purge fails after the delete, the item stays in the
        /// trash and the exception propagates.
        /// </summary>
        private async Task<bool> HardDeleteResourceAsync(ILocation entry)
        {
            Guard.ArgumentNotNull(this._boxClient, "_client");
            Guard.ArgumentNotNull(entry, "entry");
            bool result = false;
            var callToken = _logger.TraceIn();
            try
            {
                switch (entry.ResourceType)
                {
                    case PlatformResourceType.Folder:

                        await this._retry.ExecuteAsync(
                       async () =>
                       {
                           result = await this._boxClient.FoldersManager.DeleteAsync(entry.Id, recursive: true).ConfigureAwait(continueOnCapturedContext: false);
                       }
                    ).ConfigureAwait(false);


                        // The purge targets the trashed folder by the same id the delete used.
                        await this._retry.ExecuteAsync(
                            async () =>
                            {
                                result = await this._boxClient.FoldersManager.PurgeTrashedFolderAsync(entry.Id).ConfigureAwait(continueOnCapturedContext: false);
                            }
                        ).ConfigureAwait(false);

                        break;
                    case PlatformResourceType.File:
                    default:
                        await this._retry.ExecuteAsync(
                        async () =>
                        {
                            result = await this._boxClient.FilesManager.DeleteAsync(entry.Id).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    ).ConfigureAwait(false);

                        // The purge targets the trashed file by the same id the delete used.
                        await this._retry.ExecuteAsync(
                            async () =>
                            {
                                result = await this._boxClient.FilesManager.PurgeTrashedAsync(entry.Id).ConfigureAwait(continueOnCapturedContext: false);
                            }
                        ).ConfigureAwait(false);

                        break;
                    case PlatformResourceType.User:
                        throw new NotImplementedException();
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(new Exception("HardDeleteResourceAsync Failed", ex));
                throw;
            }
            finally
            {
                _logger.TraceOut(callToken);
            }
            return result;
        }
        #endregion Delete
        #region Enumerate
        /// <summary>
        /// Collects up to limit folder entries by paging in steps of at most 1000, for callers
        /// without continuation tokens. A limit of zero or less means up to MAX_ROW_LIMIT.
        /// </summary>
        private async Task<IList<ILocation>> EnumerateFolderAsync(ILocation container, int limit)
        {
            int maxBatchLimit = 1000;
            IList<ILocation> results = new List<ILocation>();
            string id = null;
            // For example, a limit of 6000 throws and points the caller to the continuation
            // method.
            if (limit > MAX_ROW_LIMIT)
            {
                throw new ArgumentOutOfRangeException($"Limit should be less than {MAX_ROW_LIMIT}, please use {nameof(EnumerateResourceWithContinuationAsync)} to get all results");
            }

            if (container != null)
            {
                id = container.Id;
            }
            if (string.IsNullOrEmpty(id))
            {
                id = "0";
            }
            bool fetchAll = limit <= 0;
            limit = fetchAll ? MAX_ROW_LIMIT : limit;
            // The page size is the smaller of the limit and 1000. For example, a limit of 300
            // gives one page of 300.
            int limitPage = maxBatchLimit;
            if (limit < maxBatchLimit)
            {
                limitPage = limit;
            }
            int count = maxBatchLimit;
            int offset = 0;
            global::Box.V2.Models.BoxCollection<global::Box.V2.Models.BoxItem> batchAllResults = null;
            // Continues while the last page was a full 1000 and the total is below limit. For
            // example, a limit of 2500 gives pages of 1000, 1000 and 500; the third page is not
            // full, so the loop stops there.
            while (count == maxBatchLimit && offset < limit)
            {
                // Each page gets its own five-minute cancellation window.
                var batchResults = await this._restFileClient.EnumerateFoldersAsync(id, limitPage, offset, new CancellationTokenSource(TimeSpan.FromMinutes(5)).Token).ConfigureAwait(continueOnCapturedContext: false);
                count = batchResults.Entries.Count;
                offset += batchResults.Entries.Count;
                if (batchAllResults != null)
                {
                    // Later pages are appended to the first page's collection, so a single list
                    // reaches the mapper.
                    batchAllResults.Entries.AddRange(batchResults.Entries.ToList());
                }
                else
                {
                    batchAllResults = batchResults;
                }
                // Shrinks the last page so the total does not pass limit. For example, offset 2000
                // and page 1000 against limit 2500 gives 500.
                if (offset + limitPage > limit)
                {
                    limitPage = limit - offset;
                }
            }

            if (batchAllResults != null)
            {
                results = this.ConvertToILocationList(batchAllResults.Entries);
            }

            return results;
        }
        /// <summary>
        /// Enumerate folder's items and folders. It supports both paging with continuation or without page size, meant for enumerating all items in a folder and/or folders
        /// </summary>
        /// <param name="limit">used with continuation, use this to set page size for continuation. Default is 1000.</param>
        /// <param name="continuationToken">offset, used with limit to provide page size.</param>
        private async Task<IContinuableList<ILocation>> EnumerateFolderAsync(ILocation container, int limit, string continuationToken)
        {
            // Fetches one page of folder entries from the offset in continuationToken and returns
            // the next offset as the new token.
            int maxLimit = 1000;
            int offset = 0;
            string id = "0";
            IList<ILocation> results = new List<ILocation>();
            string nextContinuation = string.Empty;

            if (container != null)
            {
                id = string.IsNullOrEmpty(container.Id) ? id : container.Id;
            }
            // Clamped to 1000. For example, -1 or 5000 both become 1000.
            if (limit <= 0 || limit > maxLimit)
            {
                limit = maxLimit;
            }
            // An empty or non-numeric token leaves the offset at 0.
            Int32.TryParse(continuationToken, out offset);

            var batchResults = await this._restFileClient.EnumerateFoldersAsync(id, limit, offset,
                                                        new CancellationTokenSource(TimeSpan.FromMinutes(5)).Token)
                                                                           .ConfigureAwait(continueOnCapturedContext: false);

            if (batchResults != null)
            {
                offset = offset + batchResults.Entries.Count;
                // Only a full page yields a next token. For example, offset 1000 with limit 1000
                // and 1000 entries gives "2000"; fewer entries give an empty token, which means
                // the end.
                if (batchResults.Entries.Count == limit)
                {
                    nextContinuation = offset.ToString();
                }
                results = this.ConvertToILocationList(batchResults.Entries);
            }
            else
            {
                // A null result from the REST client throws a logged NullReferenceException.
                LogAndThrowNullResultOnSuccess(id, PlatformResourceType.Folder);
            }

            return new CloudResources<ILocation>()
            {
                Resources = results,
                ContinuationToken = nextContinuation
            };
        }

        /// <summary>
        /// Maps SDK items to core models, skipping (and logging) items that MapToCoreModel cannot
        /// map, so the result can be shorter than the input.
        /// </summary>
        private IList<ILocation> ConvertToILocationList(List<global::Box.V2.Models.BoxItem> boxEntries)
        {
            IList<ILocation> results = new List<ILocation>();
            foreach (var i in boxEntries)
            {
                try
                {
                    results.Add(this.MapToCoreModel(i));
                }
                catch (InvalidOperationException ex)
                {
                    this._logger.TraceError(ex);
                }
            }
            return results;

        }

        /// <summary>
        /// Runs an SDK text search sorted by name and collects every page until the reported total
        /// is reached.
        /// </summary>
        private async Task<IList<ILocation>> SearchFolderAsync(ILocation container, int limit, string searchText)
        {
            IList<ILocation> results = new List<ILocation>();
            string id = null;

            if (container != null)
            {
                id = container.Id;
            }

            if (string.IsNullOrEmpty(id))
            {
                id = "0";
            }

            // Clamped to BoxMaxReturnLimit (200).
            if (limit < 1 || limit > BoxMaxReturnLimit)
            {
                limit = BoxMaxReturnLimit;
            }

            global::Box.V2.Models.BoxCollection<global::Box.V2.Models.BoxItem> folderItems = null;

            global::Box.V2.Models.BoxCollection<global::Box.V2.Models.BoxItem> folderAllItems = null;
            int offset = 0;
            // The offset grows by the page size until it reaches TotalCount. For example, a total
            // of 450 with limit 200 fetches at offsets 0, 200 and 400.
            do
            {
                await this._retry.ExecuteAsync(
                    async () =>
                    {
                        folderItems = await this._boxClient.SearchManager.SearchAsync(
                            query: searchText,
                               limit: limit, offset: offset, fields: this._itemFieldsToFetch, sort: "name").ConfigureAwait(continueOnCapturedContext: false);
                    }).ConfigureAwait(false);

                offset += limit;

                if (folderAllItems != null)
                {
                    folderAllItems.Entries.AddRange(folderItems.Entries.ToList());
                }
                else
                {
                    folderAllItems = folderItems;
                }
            }
            while (offset < folderItems.TotalCount);

            if (folderAllItems != null)
            {
                results = this.ConvertToILocationList(folderAllItems.Entries);
            }

            return results;
        }

        /// <summary>
        /// Pages through enterprise users whose details match searchText and maps each one to a
        /// core user.
        /// </summary>
        private async Task<IList<ILocation>> SearchUserAsync(ILocation container, int limit, string searchText)
        {
            IList<ILocation> results = new List<ILocation>();

            if (limit < 1 || limit > BoxMaxReturnLimit)
            {
                limit = BoxMaxReturnLimit;
            }

            global::Box.V2.Models.BoxCollection<global::Box.V2.Models.BoxUser> users = null;
            uint offset = 0;
            do
            {
                await this._retry.ExecuteAsync(
                    async () =>
                    {
                        users = await this._boxClient.UsersManager.GetEnterpriseUsersAsync(filterTerm: searchText, offset: offset, limit: (uint)limit, fields: this._userFieldsToFetch).ConfigureAwait(continueOnCapturedContext: false);
                    }).ConfigureAwait(false);

                // The offset grows by the page size until it reaches TotalCount, read from the
                // most recent page.
                offset += (uint)limit;
                foreach (var boxUser in users.Entries)
                {
                    results.Add(this.MapUserToCoreModel(boxUser));
                }
            }
            while (offset < users.TotalCount);

            return results;
        }


        /// <summary>
        /// Translates the query into Box search syntax and pages through the REST search endpoint.
        /// It returns an empty list without calling Box when no search text can be produced.
        /// </summary>
        private async Task<List<ILocation>> SearchItemsAsync(IQueryOptions query, ILocation container, int limit)
        {
            var results = new List<ILocation>();
            int offset = 0;
            int totalCount = -1;

            if (limit < 1 || limit > BoxMaxReturnLimit)
            {
                limit = BoxMaxReturnLimit;
            }

            string searchQuery = null;

            // The caller's Where clause is ANDed with a type filter so that only files and folders
            // are searched.
            var typeFilter = FilterBuilder.QueryOptions();
            string type = "file,folder";
            var e = FilterBuilder.IsEqual("type", type);
            typeFilter.Where = (IFilterExpression)FilterBuilder.And(e, query.Where);

            //i.e. free text search mode
            var filterVisitor = new BoxFilterVisitor();
            // The visitor's output is used only when it parses the combined clause successfully.
            if (typeFilter.Where != null && filterVisitor.ParseWhereString(typeFilter.Where))
            {
                searchQuery = filterVisitor.FilterWhereClause;
            }

            if (!string.IsNullOrEmpty(searchQuery))
            {
                do
                {
                    NameValueCollection nvc = new NameValueCollection();
                    nvc.Add("limit", Convert.ToString(limit));
                    nvc.Add("offset", Convert.ToString(offset));

                    // The search text from the visitor is appended after ?query= as produced; the
                    // request goes to the Search URI registered at open time.
                    var request = new Request(new Uri(this._requestConfig.GetUri("Search").ToString() + "?query=" + searchQuery + "&" + nvc.ToString())).Authorization(this._cn.AccessToken).Method(HttpMethod.Get);

                    var response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry).ConfigureAwait(continueOnCapturedContext: false);
                    response.ThrowOnError();
                    response = response.ParseResults(this._locationsMapper);

                    if (response.ResponseObject != null)
                    {
                        results.AddRange(response.ResponseObject);
                    }
                    offset += limit;
                    // The total is read from the first response only, and paging stops once the
                    // offset reaches it. For example, a total of 450 with limit 200 gives 3
                    // requests.
                    if (totalCount == -1)
                    {
                        totalCount = new JsonString(response.ContentString).GetTotalCount();
                    }
                } while (offset < totalCount);
            }

            return results;
        }

        /// <summary>
        /// The container is a CloudComment whose ParentId names the file; every comment on that
        /// file is returned in one list.
        /// </summary>
        private async Task<IList<ILocation>> EnumerateCommentsAsync(ILocation container, int limit)
        {
            IList<ILocation> results = new List<ILocation>();
            CloudComment comment = (CloudComment)container;

            var comments = await _restFileClient.EnumerateCommentsAsync(comment.ParentId, CancellationToken.None).ConfigureAwait(false);
            foreach (var c in comments.Entries)
            {
                results.Add(this.MapCommentToCoreModel(c));
            }

            return results;
        }

        /// <summary>
        /// Lists the versions of the file named by the container's ParentId and numbers them from
        /// the newest down.
        /// </summary>
        private async Task<IList<ILocation>> EnumerateFileVersionsAsync(ILocation container, int limit)
        {
            IList<ILocation> results = new List<ILocation>();
            CloudFileVersion tempFileVersion = (CloudFileVersion)container;

            var fileVersions = await _restFileClient.EnumerateVersionsAsync(tempFileVersion.ParentId, CancellationToken.None).ConfigureAwait(false);

            if (fileVersions != null && fileVersions.TotalCount > 0)
            {
                int totalCount = fileVersions.TotalCount;
                //Interation is added for back compatability
                //until CloudFileVersion entity is refactored
                foreach (var fv in fileVersions.Entries)
                {
                    var version = _fileVersionMapper.MapFrom(fv);
                    version.ParentId = tempFileVersion.ParentId;
                    // The first entry is the newest version and gets the highest number. For
                    // example, with TotalCount 3 the entries are numbered "3", "2" and "1".
                    version.Version = totalCount.ToString();
                    //On Box the top most in the list is the last version
                    totalCount--;
                    results.Add(version);
                }
            }

            return results;
        }

        /// <summary>
        /// Converts selected Box errors into core exceptions. The email-confirmation marker is
        /// checked before the status code; a 404 becomes ResourceNotFoundException, which
        /// OnIsTransient never retries; anything else is returned unchanged.
        /// </summary>
        private System.Exception ParseBoxException(global::Box.V2.Exceptions.BoxException ex)
        {
            if (ex.Message.Contains(USER_EMAIL_CONFIRMATION_REQUIRED))
            {
                return new EmailConfirmationRequiredException(ex.Message);
            }
            switch (ex.StatusCode)
            {
                case HttpStatusCode.NotFound:
                    return new Brabefen.Cloud.Core.Interfaces.ResourceNotFoundException(ex.Message, ex);
                default:
                    return ex;
            }
        }
        #endregion Enumerate

        /// <summary>
        /// Used when Box answers successfully with an empty body. It logs a NullReferenceException
        /// naming the id and type, then throws it.
        /// </summary>
        private void LogAndThrowNullResultOnSuccess(string id, PlatformResourceType resourceType)
        {
            var nullResultException = new NullReferenceException(string.Format("Received a successful response from Box but the body was empty when retriving File or non-user entity from Box with ID: {0} and PlatformResourceType {1}", id, resourceType.ToString()));
            this._logger.TraceError(nullResultException);
            throw nullResultException;
        }
        #endregion Methods
    }
}
