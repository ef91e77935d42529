/*
 * Implements the shared part of a SharePoint-backed storage session. It opens a cloud connection,
 * keeps its access token fresh, and offers read, create, rename, delete, download, upload, search,
 * version and permission operations over CSOM client contexts. Public operations open an
 * OperationScope for the target URL and run each ExecuteQuery round trip through the _retry
 * policy. That policy's transient, throttling, delay and before-retry handlers are attached in the
 * constructor and renew the token between attempts. OpenAsync must run before any operation,
 * because token renewal, request authorization and tenant-scope checks all read _cn. Uploads go
 * through the nested FileUpload helper, and a content-rejection path can rename the target and
 * retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.OneDrive;
using Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Client.Streams;
using Brabefen.Cloud.Metrics;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.UserProfiles;
using Microsoft.SharePoint.Client.Utilities;
using Nito.AsyncEx;
using File = Microsoft.SharePoint.Client.File;
using FileSystemObjectType = Microsoft.SharePoint.Client.FileSystemObjectType;
using Group = Microsoft.SharePoint.Client.Group;
using GroupCollection = Microsoft.SharePoint.Client.GroupCollection;
using List = Microsoft.SharePoint.Client.List;
using User = Microsoft.SharePoint.Client.User;
using Utility = Microsoft.SharePoint.Client.Utilities.Utility;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    public abstract partial class SharePointCommonPlatformSession : IPlatformSession, IDisposable
    {
        #region Error Declaration

        /// <summary>
        /// Resolves every dependency from the factory and builds a fresh RequestHandler. The same
        /// connection manager object is cast to both the connection repository and the issuer
        /// repository interfaces, so it has to implement both or the cast throws
        /// InvalidCastException.
        /// </summary>
        protected SharePointCommonPlatformSession(
            ICoreServiceFactory factory,
            IMetricServiceClient metricClient)
            : this(
                factory.GetRetryFactory(),
                (ICloudConnectionRepository)factory.GetConnectionManager(),
                (ICloudConnectionIssuerRepository)factory.GetConnectionManager(),
                factory.GetConfigurationManager(),
                metricClient,
                new RequestHandler(),
                factory.GetTraceEventProvider("PlatformComponent"))
        {
        }

        /// <summary>
        /// Same wiring as the factory constructor above, except the caller supplies the
        /// IRequestHandler. OpenImpersonatedAsync later subscribes to that handler's OnAuthorize
        /// event, so the supplied handler gets the session token on every request it sends.
        /// </summary>
        protected SharePointCommonPlatformSession(
            ICoreServiceFactory factory,
            IMetricServiceClient metricClient,
            IRequestHandler handler)
            : this(
                factory.GetRetryFactory(),
                (ICloudConnectionRepository)factory.GetConnectionManager(),
                (ICloudConnectionIssuerRepository)factory.GetConnectionManager(),
                factory.GetConfigurationManager(),
                metricClient,
                handler,
                factory.GetTraceEventProvider("PlatformComponent"))
        {
        }

        #endregion

        #region Members

        /// <summary>
        /// HTTP statuses that OnIsTransient treats as permanent for
        /// ResponseException&lt;Stream&gt;. Any other status on that exception type is retried; for
        /// example 404 stops at once while 500 is tried again.
        /// </summary>
        private readonly List<HttpStatusCode> _nonTransientErrorCodes = new List<HttpStatusCode>
        {
            HttpStatusCode.BadRequest,
            HttpStatusCode.NotFound
        };

        /// <summary>
        /// Read only when RenewAccessTokenIfNeededAsync has to refresh an expiring token through
        /// RefreshAccessTokenAsync, so it has to be assigned before the first refresh is needed.
        /// </summary>
        protected SharePointCommonPlatform _platform;
        /// <summary>
        /// Connection set by OpenImpersonatedAsync. Token renewal replaces it with the copy
        /// reloaded from the repository or returned by the refresh. HasCapabilityAsync, uploads and
        /// folder creation read its TenantScoped flag.
        /// </summary>
        protected ICloudConnection _cn;
        /// <summary>
        /// Sends raw REST requests, such as the download fallback. OpenImpersonatedAsync hooks its
        /// OnAuthorize event so each request carries the current _accessToken.
        /// </summary>
        protected IRequestHandler _handler;

        /// <summary>
        /// Turns a role assignment into a core security principal; used through
        /// MapRoleAssignmentToCore when building security descriptors.
        /// </summary>
        protected IMapper<RoleAssignment, IPlatformSecurityPrincipal> _platformSecurityPrincipalMapper;

        /// <summary>
        /// Mappers used by the MapToCore overloads. List items are split by FileSystemObjectType
        /// into files or folders; File objects come from uploads; recycle bin items, lists and webs
        /// each have their own mapper.
        /// </summary>
        protected IMapper<ListItem, CloudFile> _fileMapper;
        protected IMapper<File, CloudFile> _fileMapperFromFile;
        protected IMapper<ListItem, CloudFolder> _folderMapper;
        protected IMapper<RecycleBinItem, CloudFile> _recycleFileMapper;
        protected IMapper<RecycleBinItem, CloudFolder> _recycleFolderMapper;
        protected IMapper<List, CloudFolder> _listMapper;
        protected IMapper<Microsoft.SharePoint.Client.Web, CloudFolder> _webMapper;

        /// <summary>
        /// Graph-user mappers, built in the constructor with this session's PlatformType and the
        /// User resource type.
        /// </summary>
        protected IMapper<List<GraphUser>, List<ILocation>>
            _graphUsersToLocationsMapper;

        protected IMapper<GraphUser, ILocation> _graphUserToLocationMapper;

        /// <summary>
        /// _retry wraps the CSOM round trips and carries this class's error handlers. _metricRetry
        /// is used for metric logging after uploads. _retryFactory builds the separate upload
        /// policy in UploadResourceContent.
        /// </summary>
        protected IRetryPolicy _retry;
        protected IRetryPolicy _metricRetry;
        protected IRetryFactory _retryFactory;

        protected ICloudConnectionRepository _connectionManager;
        protected ICloudConnectionIssuerRepository _issuerManager;
        private IConfigurationManager _configManager;

        protected Guid _sessionId = Guid.NewGuid();
        protected string _targetUrl;
        /// <summary>
        /// Starts empty. RenewAccessTokenIfNeededAsync treats an empty token as needing a reload
        /// from the connection repository, whatever the expiry date says.
        /// </summary>
        protected string _accessToken = string.Empty;
        private IMetricServiceClient _metricClient;

        /// <summary>
        /// Row cap for list queries. EnumerateFolder rejects larger limits, EnumerateFolderAsync
        /// clamps to it, and the search splits the ID range into windows of this many IDs.
        /// </summary>
        protected const int MAX_ROW_LIMIT = 5000;
        /// <summary>
        /// Static, so token renewal is serialized across every session instance in the process, not
        /// only within one session.
        /// </summary>
        private static readonly AsyncLock _mutex = new AsyncLock();
        /// <summary>
        /// Computed once by the static constructor from CsomUserAgentProvider and shared by every
        /// session.
        /// </summary>
        protected static readonly string _userAgentHeaderValue;
        protected ITraceEventProvider _logger;

        #endregion

        #region Protected Constructors

        static SharePointCommonPlatformSession()
        {
            CsomUserAgentProvider provider = new CsomUserAgentProvider();

            _userAgentHeaderValue = provider.GetUserAgent();
        }

        /// <summary>
        /// Takes two named policies from the factory: _retry for platform calls and _metricRetry
        /// for metric logging. Only _retry gets this class's handlers, so the metric policy keeps
        /// the factory's default decisions on transient errors, throttling and delays.
        /// </summary>
        protected SharePointCommonPlatformSession(
            IRetryFactory retryFactory,
            ICloudConnectionRepository connectionManager,
            ICloudConnectionIssuerRepository issuerManager,
            IConfigurationManager configManager,
            IMetricServiceClient metricClient,
            IRequestHandler handler,
            ITraceEventProvider logger)
        {
            _retry = retryFactory.GetRetryPolicy("OneDrivePlatformSession");
            _metricRetry = retryFactory.GetRetryPolicy("MetricServiceSession");

            _logger = logger;

            _connectionManager = connectionManager;
            _issuerManager = issuerManager;
            _retryFactory = retryFactory;

            // Connecting to RAD error handlers
            _retry.OnBeforeRetry += BeforeRetry;
            // The four handlers together decide, for each failure, whether to retry, whether it is
            // throttling, how long to wait, and whether the token must be renewed first.
            _retry.OnIsTransient += OnIsTransient;
            _retry.OnOverrideDelay += OnOverrideDelay;
            _retry.OnIsThrottled += OnIsThrottled;

            _metricClient = metricClient;
            _handler = handler;

            _configManager = configManager;
            // PlatformType is a virtual call made during base construction. The base getter throws
            // PlatformNotSupportedException, so a derived session must override it, and that
            // override runs before the derived constructor body has executed.
            _graphUsersToLocationsMapper = new UsersFromOneDriveGraphUsers(PlatformType, PlatformResourceType.User);
            _graphUserToLocationMapper = new UserFromOneDriveGraphUser(PlatformType, PlatformResourceType.User);
        }

        #endregion

        #region Abstract Members

        public abstract Task<ILocation> RequestUserResourceAsync(string id);

        public abstract Task<IList<ILocation>> EnumerateUsersAsync(int limit = -1, bool fetchActiveOnly = true);

        public abstract Task<List<ILocation>> DeleteResourceAsync(List<ILocation> entries);

        internal abstract OperationScope GetSiteOperationScopeByResourceUrl(string resourceUrl);

        public abstract Task<ILocation> RequestQuotaInfoAsync(string id);

        #endregion

        #region RAD Error Handlers

        /// <summary>
        /// Marks a failure as throttling when it carries 429 or 503. For ClientRequestException the
        /// codes are searched for as text in the message; for the listed ResponseException&lt;T&gt;
        /// types the HTTP status is compared. Types are matched exactly, so a subclass of these
        /// exceptions, or any other type, leaves Result false. Example: a
        /// ResponseException&lt;Stream&gt; with status 503 sets Result to true, and OnOverrideDelay
        /// will then look for a Retry-After header.
        /// </summary>
        protected void OnIsThrottled(object sender, OnIsThrottledEventArgs e)
        {
            var result = false;

            var resultEx = e.Exception;
            int[] expectedErrorCodes = { 429, 503 };
            var exceptionType = resultEx.GetType();

            if (exceptionType.Equals(typeof(ClientRequestException)))
            {
                result = expectedErrorCodes.Any(code => resultEx.Message.Contains(code.ToString()));
            }
            else if (exceptionType.Equals(typeof(ResponseException<ILocation>)))
            {
                var exception = resultEx as ResponseException<ILocation>;
                result = expectedErrorCodes.Contains((int)exception.Response.StatusCode);
            }
            else if (exceptionType.Equals(typeof(ResponseException<Stream>)))
            {
                var exception = resultEx as ResponseException<Stream>;
                result = expectedErrorCodes.Contains((int)exception.Response.StatusCode);
            }
            else if (exceptionType.Equals(typeof(ResponseException<List<ILocation>>)))
            {
                var exception = resultEx as ResponseException<List<ILocation>>;
                result = expectedErrorCodes.Contains((int)exception.Response.StatusCode);
            }
            else if (exceptionType.Equals(typeof(ResponseException<List<CloudFileVersion>>)))
            {
                var exception = resultEx as ResponseException<List<CloudFileVersion>>;
                result = expectedErrorCodes.Contains((int)exception.Response.StatusCode);
            }
            else if (exceptionType.Equals(typeof(ResponseException<List<CloudFile>>)))
            {
                var exception = resultEx as ResponseException<List<CloudFile>>;
                result = expectedErrorCodes.Contains((int)exception.Response.StatusCode);
            }
            else if (exceptionType.Equals(typeof(ResponseException<List<CloudFolder>>)))
            {
                var exception = resultEx as ResponseException<List<CloudFolder>>;
                result = expectedErrorCodes.Contains((int)exception.Response.StatusCode);
            }
            else if (exceptionType.Equals(typeof(ResponseException<List<CloudUser>>)))
            {
                var exception = resultEx as ResponseException<List<CloudUser>>;
                result = expectedErrorCodes.Contains((int)exception.Response.StatusCode);
            }

            // Result starts as false, so an exception type not listed above is never reported as
            // throttled.
            e.Result = result;
        }

        /// <summary>
        /// For throttled failures, replaces the delay the policy computed with the server's
        /// Retry-After value when the exception is one of the listed ResponseException&lt;T&gt;
        /// types and the header is present. Example: Retry-After of 30 sets ComputedDelay to 30
        /// seconds. A throttled ClientRequestException has no response headers here, so it keeps
        /// the policy's own delay.
        /// </summary>
        protected void OnOverrideDelay(object sender, OnOverrideDelayEventArgs e)
        {
            if (e.IsThrottled)
            {
                var exceptionType = e.Exception.GetType();

                var timeSpan = TimeSpan.Zero;
                if (exceptionType.Equals(typeof(ResponseException<ILocation>)))
                {
                    var exception = (ResponseException<ILocation>)e.Exception;
                    timeSpan = FetchRetryHeaderValue(exception);
                }
                else if (exceptionType.Equals(typeof(ResponseException<Stream>)))
                {
                    var exception = (ResponseException<Stream>)e.Exception;
                    timeSpan = FetchRetryHeaderValue(exception);
                }
                else if (exceptionType.Equals(typeof(ResponseException<List<ILocation>>)))
                {
                    var exception = (ResponseException<List<ILocation>>)e.Exception;
                    timeSpan = FetchRetryHeaderValue(exception);
                }
                else if (exceptionType.Equals(typeof(ResponseException<List<CloudFileVersion>>)))
                {
                    var exception = (ResponseException<List<CloudFileVersion>>)e.Exception;
                    timeSpan = FetchRetryHeaderValue(exception);
                }
                else if (exceptionType.Equals(typeof(ResponseException<List<CloudFile>>)))
                {
                    var exception = (ResponseException<List<CloudFile>>)e.Exception;
                    timeSpan = FetchRetryHeaderValue(exception);
                }
                else if (exceptionType.Equals(typeof(ResponseException<List<CloudFolder>>)))
                {
                    var exception = (ResponseException<List<CloudFolder>>)e.Exception;
                    timeSpan = FetchRetryHeaderValue(exception);
                }
                else if (exceptionType.Equals(typeof(ResponseException<List<CloudUser>>)))
                {
                    var exception = (ResponseException<List<CloudUser>>)e.Exception;
                    timeSpan = FetchRetryHeaderValue(exception);
                }

                // TimeSpan.Zero doubles as the value for no header, so a Retry-After of 0 also
                // falls back to the policy delay.
                if (timeSpan != TimeSpan.Zero)
                {
                    e.ComputedDelay = timeSpan;
                }
            }
        }

        /// <summary>
        /// Runs before each retry of _retry, and of the upload policy, which chains to it. It
        /// renews the token when it is missing or within five minutes of expiry, reopens the
        /// session with the renewed connection, and then pushes the current token into the active
        /// OperationScope so the retried call uses it.
        /// </summary>
        protected async Task BeforeRetry(object sender, OnBeforeRetryEventArgs e)
        {
            // Refresh the Access Token.  It may have expired.
            // Could be triggered by HTTP 401 (Unauthorized) retried through _handler\
            // Also triggered by the Authorization prep stage on every request to office365
            // When Token is expired, the DefaultRequestPrep and OnPrepareRequest are not called
            _logger.TraceInfo("OneDrivePlatformSession BeforeRetry checking for expired token...  (RetryScopeId: {0})",
                _retry.CurrentOperationId);
            // A retry before OpenAsync has run would have no connection to renew, so this throws
            // instead of continuing with a null _cn.
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(_cn, "_cn");

            // True means the connection was reloaded from the repository and possibly refreshed.
            // The new connection is then applied through OpenAsync, which stores it, reloads the
            // token and re-attaches the authorization handler.
            if (await RenewAccessTokenIfNeededAsync().ConfigureAwait(false))
            {
                _logger.TraceInfo("OneDrivePlatformSession beginning reconnect after token refresh.");
                await OpenAsync(_cn).ConfigureAwait(false);
                _logger.TraceInfo("OneDrivePlatformSession finished reconnecting after token refresh.");
            }

            // OperationScope.Current is null outside a scope. When a scope exists, it receives the
            // token even if no renewal happened.
            if (OperationScope.Current != null)
                OperationScope.Current.SetAccessToken(_accessToken);
        }

        /// <summary>
        /// Decides whether _retry may try again. Checks run in order and the first matching branch
        /// wins. Known permanent failures return false: HTTP 400 web errors, unauthorized access,
        /// missing principals, name and conflict exceptions, and messages naming invalid_client,
        /// NotFound, a bad MIME length, a virus scan finding, invalid object state or a missing
        /// file. A ResponseException&lt;Stream&gt; is retried unless its status is 400 or 404.
        /// Everything else is transient.
        /// </summary>
        protected void OnIsTransient(object sender, OnIsTransientEventArgs e)
        {
            // A WebException is permanent only if its message contains 400; other web errors fall
            // through to the later checks.
            if (e.Exception is WebException && e.Exception.Message.Contains("400"))
            {
                e.Result = false;
            }
            else if (e.Exception is ServerUnauthorizedAccessException)
            {
                e.Result = false;
            }
            else if (e.Exception is ServerException && (e.Exception.Message.Contains("Can not find the principal with")
                                                        || e.Exception.Message.Contains("could not be found")))
            {
                e.Result = false;
            }
            else if (e.Exception is NameTooLongConflict || e.Exception is AlreadyExistsConflictException ||
                     e.Exception.Message.Contains("invalid_client") ||
                     e.Exception.Message.Contains("NotFound") ||
                     e.Exception.Message.Contains("Invalid MIME content-length header encountered on read") ||
                     e.Exception.Message.Contains("The virus scanner discovered an issue while scanning the file") ||
                     e.Exception.Message.Contains(
                         "Operation is not valid due to the current state of the object") ||
                     e.Exception.Message.Contains("File Not Found"))
            {
                // The message checks in this branch apply to every exception type. For example, a
                // ResponseException<Stream> whose message contains NotFound stops here before its
                // status code is examined below.
                e.Result = false;
            }
            else if (e.Exception is ResponseException<Stream>)
            {
                // Example: status 404 is in _nonTransientErrorCodes, so Result is false; status
                // 502 is not, so the call is retried.
                var isTransient =
                    !_nonTransientErrorCodes.Contains(
                        ((ResponseException<Stream>)e.Exception).Response.StatusCode);
                e.Result = isTransient;
            }
            else
            {
                e.Result = true;
            }
        }

        /// <summary>
        /// Returns false only when a token is already held and the connection expiry is more than
        /// five minutes away. Otherwise it reloads the connection by id from the repository, where
        /// another session may already have stored a newer token, and takes that token. If that
        /// token is within five minutes of expiry, it refreshes through _platform and saves the
        /// result back. Every path past the early exit returns true, including when the reloaded
        /// token is empty and no refresh is attempted.
        /// </summary>
        protected async Task<bool> RenewAccessTokenIfNeededAsync()
        {
            // The static lock stops two sessions from refreshing and saving the same connection at
            // once; the second caller waits and then usually finds the stored token already fresh.
            using (await _mutex.LockAsync().ConfigureAwait(false))
            {
                Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(_cn, "_cn");

                if (!string.IsNullOrEmpty(_accessToken))
                {
                    // is Access token expired
                    if (_cn.ExpiryDate.Subtract(TimeSpan.FromMinutes(5)) > DateTime.UtcNow)
                    {
                        // Token is still valid, no action needed.
                        return false;
                    }
                }

                // Reloading by id picks up a token another session may have refreshed and stored,
                // so a refresh is only attempted when the stored copy is also close to expiry.
                _cn = _connectionManager.FindConnectionById(_cn.Id);
                _accessToken = _cn.GetAccessToken();

                if (!string.IsNullOrEmpty(_accessToken))
                {
                    // Example: with the clock at 12:00 UTC, an expiry of 12:04 is inside the
                    // five-minute margin and triggers a refresh, while an expiry of 12:06 does
                    // not.
                    if (_cn.ExpiryDate.Subtract(TimeSpan.FromMinutes(5)) < DateTime.UtcNow)
                    {
                        // Token has expired, retrieve a new one
                        _logger.TraceInfo("OneDrivePlatformSession beginning token refresh.");
                        // The refreshed connection is written back through the repository so other
                        // sessions reloading the same id get the new token.
                        _cn = await _platform.RefreshAccessTokenAsync(_cn).ConfigureAwait(false);
                        _connectionManager.UpdateConnection(_cn);

                        // Update access token
                        _accessToken = _cn.GetAccessToken();
                        _logger.TraceInfo("OneDrivePlatformSession completed token refresh.");
                    }
                }

                return true;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Runs Dispose(false) when the object is finalized; the base Dispose(bool) does nothing,
        /// so any release logic lives in derived overrides.
        /// </summary>
        ~SharePointCommonPlatformSession()
        {
            Dispose(false);
        }

        #endregion

        #region Public Methods

        public void Close()
        {
        }

        /// <summary>
        /// The base getter throws PlatformNotSupportedException. The constructor, the string
        /// conversion, content rejection and security descriptors all read this property, so
        /// derived sessions must override it.
        /// </summary>
        public virtual PlatformType PlatformType
        {
            get { throw new PlatformNotSupportedException(); }
        }

        public abstract Task<IList<ILocation>> SearchResourceAsync(string searchText,
            ILocation container = null, int limit = -1);

        public abstract Task<IList<ILocation>> SearchResourceAsync(IQueryOptions query, ILocation container = null,
            int limit = -1);

        /// <summary>
        /// Enumeration is left to derived sessions; this base implementation throws
        /// PlatformNotSupportedException.
        /// </summary>
        public virtual Task<IList<ILocation>> EnumerateResourceAsync(ILocation container = null, int limit = -1)
        {
            throw new PlatformNotSupportedException();
        }

        public virtual Task<IContinuableList<ILocation>> EnumerateResourceWithContinuationAsync(
            ILocation container = null, int pageSize = -1, string continuationToken = "")
        {
            throw new PlatformNotSupportedException();
        }

        public virtual Task<IContinuableList<ILocation>> EnumerateTrashedItemsAsync(CancellationToken cancellationToken,
            ILocation container = null, int pageSize = -1,
            string continuationToken = "")
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Opens the session as the connection's own identity by delegating with an empty asUser.
        /// </summary>
        public Task<Boolean> OpenAsync(ICloudConnection cn)
        {
            return OpenImpersonatedAsync(cn);
        }

        /// <summary>
        /// Rejects inactive or not yet authorized connections, stores the connection, takes its
        /// stored token and renews it if it is close to expiry. It then publishes the token to the
        /// active scope and to the request handler. The result is always true; failures come out as
        /// exceptions.
        /// </summary>
        public async Task<Boolean> OpenImpersonatedAsync(ICloudConnection cn, String asUser = "")
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(cn, "cn");

            // Both checks run before any field is set, so a failed open leaves the previous _cn
            // and token in place.
            if (cn.Inactive)
                throw new InvalidConnectionException("Can not open deleted connection");

            if (cn.Incomplete)
                throw new InvalidConnectionException(
                    "Can not open unauthorized connection. Please authorize connection before acting on it");

            _cn = cn;

            // When we create a new OneDrive+ platform session, we start using an access token from the blob.

            _accessToken = _cn.GetAccessToken();

            // The return value is ignored here: renewed or not, _accessToken now holds the token
            // to use.
            await RenewAccessTokenIfNeededAsync().ConfigureAwait(false);

            if (OperationScope.Current != null)
                OperationScope.Current.SetAccessToken(_accessToken);

            // Removing the handler first keeps exactly one subscription when OpenAsync runs again,
            // for example from BeforeRetry after a token refresh.
            _handler.OnAuthorize -= Handler_OnAuthorize;
            _handler.OnAuthorize += Handler_OnAuthorize;

            return true;
        }

        /// <summary>
        /// Loads the current web user only when LoginName or Email has not been loaded yet. This
        /// needs an active OperationScope, and repeated calls on the same context cost at most one
        /// round trip.
        /// </summary>
        protected void LoadCurrentUserIfRequired()
        {
            // IsPropertyAvailable checks only what is already loaded on the client object, so no
            // request is made when both properties are present.
            if (!OperationScope.Current.ClientContext.Web.CurrentUser.IsPropertyAvailable("LoginName")
                || !OperationScope.Current.ClientContext.Web.CurrentUser.IsPropertyAvailable("Email"))
            {
                _retry.Execute(() =>
                {
                    OperationScope.Current.ClientContext.Load(OperationScope.Current.ClientContext.Web.CurrentUser);
                    OperationScope.Current.ClientContext.ExecuteQuery();
                });
            }
        }

        /// <summary>
        /// Sets the current token on each outgoing request. The field is read at call time, so
        /// requests sent after a renewal pick up the new token without resubscribing.
        /// </summary>
        private void Handler_OnAuthorize(object sender, OnAuthorizeEventArgs args)
        {
            if (args.Request != null)
                args.Request.Authorization = _accessToken;
        }

        /// <summary>
        /// Dispatches on resourceType inside a scope opened for id. File, Directory, Document and
        /// Folder all use the same list-item lookup; Website and Library use the web and list
        /// readers; User goes to the derived implementation. Any other type returns null. Errors
        /// are logged and rethrown unchanged.
        /// </summary>
        public async Task<ILocation> RequestResourceAsync(string id, PlatformResourceType resourceType)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNullOrEmptyString(id, "id");

            // The scope is opened before the try, so a failure while creating it propagates
            // without being logged here.
            using (GetSiteOperationScopeByResourceUrl(id))
            {
                ILocation result = null;

                try
                {
                    switch (resourceType)
                    {
                        case PlatformResourceType.Website:
                            result = RequestWebResource(id);
                            break;
                        case PlatformResourceType.Library:
                            result = RequestListResource(id);
                            break;
                        case PlatformResourceType.File:
                        case PlatformResourceType.Directory:
                            result = RequestFileResource(id);
                            break;
                        case PlatformResourceType.Document:
                        case PlatformResourceType.Folder:
                            result = RequestFileResource(id);
                            break;
                        case PlatformResourceType.User:
                            result = await RequestUserResourceAsync(id).ConfigureAwait(false);
                            break;
                    }
                }

                catch (Exception ex)
                {
                    _logger.TraceError(ex);
                    throw;
                }

                return result;
            }
        }

        /// <summary>
        /// Overload that creates without preserving authorship.
        /// </summary>
        public virtual async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent)
        {
            return await CreateResourceAsync(toCreate, parent, false);
        }

        /// <summary>
        /// Only folders are created here; any other ILocation type returns null without contacting
        /// the server. The scope is opened for parent.Id, so parent must be non-null. An
        /// AlreadyExistsConflictException is rethrown without logging; other errors are logged
        /// first.
        /// </summary>
        public virtual async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent,
            bool shouldPreserveAuthorship)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(toCreate, "toCreate");

            using (OperationScope _ = GetSiteOperationScopeByResourceUrl(parent.Id))
            {
                ILocation result = null;

                try
                {
                    // Files are not created here; content is written through UploadResourceContent
                    // instead.
                    if (toCreate is CloudFolder)
                    {
                        result = await CreateFolderAsync(toCreate as CloudFolder, parent, shouldPreserveAuthorship)
                            .ConfigureAwait(false);
                    }
                }
                catch (AlreadyExistsConflictException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex);
                    throw;
                }

                return result;
            }
        }

        /// <summary>
        /// Overload that renames without preserving authorship.
        /// </summary>
        public Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent)
        {
            return UpdateResourceAsync(toRename, parent, false);
        }

        /// <summary>
        /// Renames a file or folder by moving it to a new leaf name in the same directory, then
        /// reads the renamed item back. The move passes MoveOperations.Overwrite. All work is
        /// synchronous and the result is returned as a completed task.
        /// </summary>
        public Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent,
            bool shouldPreserveAuthorship)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(toRename, "toRename");

            using (OperationScope _ = GetSiteOperationScopeByResourceUrl(parent.Id))
            {
                ILocation result = null;
                // resourceType drives both the read-back and any conflict exception: files are
                // read back as Document and everything else as Folder.
                var resourceType = PlatformResourceType.Folder;
                if (toRename is CloudFile)
                {
                    resourceType = PlatformResourceType.Document;
                }

                try
                {
                    File spFile = null;

                    // The first round trip loads the item's fields so FileDirRef, the containing
                    // folder path, is known for the move target.
                    _retry.Execute(() =>
                    {
                        spFile =
                            OperationScope.Current.ClientContext.Web
                                .GetFileByServerRelativePath(ResourcePath.FromDecodedUrl(toRename.Id));

                        OperationScope.Current.ClientContext.Load(spFile.ListItemAllFields);
                        OperationScope.Current.ClientContext.ExecuteQuery();
                    });

                    _retry.Execute(() =>
                    {
                        // Example: FileDirRef /sites/a/Docs and a new name ' report.docx ' move
                        // the item to /sites/a/Docs/report.docx; the name is trimmed first.
                        spFile.MoveTo(spFile.ListItemAllFields["FileDirRef"] + "/" + toRename.Name.Trim(),
                            MoveOperations.Overwrite);
                        OperationScope.Current.ClientContext.ExecuteQuery();
                    });
                    // The read-back id is built from parent.Id when it is given. With an empty
                    // parent id, the new name replaces the last segment of the old id.
                    string existingLocationId = parent.Id;
                    if (string.IsNullOrEmpty(existingLocationId))
                    {
                        // Example: toRename.Id /Docs/old.txt/ becomes /Docs/old.txt after TrimEnd,
                        // Remove keeps /Docs/, and the result is /Docs/new.txt.
                        existingLocationId = toRename.Id.TrimEnd('/');
                        existingLocationId = string.Format("{0}{1}",
                            existingLocationId.Remove(existingLocationId.LastIndexOf('/') + 1), toRename.Name.Trim());
                    }
                    else
                    {
                        // Example: parent /Docs and name 'b.txt ' give /Docs/b.txt.
                        existingLocationId = string.Format("{0}/{1}", existingLocationId, toRename.Name.Trim());
                    }

                    // Blocks on the async read-back; RequestResourceAsync opens its own scope for
                    // the new id.
                    result = RequestResourceAsync(existingLocationId, resourceType).GetAwaiter().GetResult();
                }
                catch (ServerException e)
                {
                    // The conflict code becomes AlreadyExistsConflictException pointing at the old
                    // item's directory plus the new name. The too-long code becomes
                    // NameTooLongConflict. Any other server error is rethrown.
                    if (e.ServerErrorCode == (int)OneDriveHttpStatusCode.Conflict)
                    {
                        var conflict = new AlreadyExistsConflictException
                        {
                            ExistingResourceType = resourceType,
                            ExistingLocationId = string.Format("{0}/{1}", GetSafeDirectoryName(toRename.Id.TrimEnd('/')), toRename.Name)
                        };

                        throw conflict;
                    }

                    if (e.ServerErrorCode == (int)OneDriveHttpStatusCode.StructureTooLong)
                    {
                        throw new NameTooLongConflict();
                    }
                    else
                    {
                        throw;
                    }
                }


                return Task.FromResult(result);
            }
        }

        /// <summary>
        /// Deleting a single entry without a deletion type sends it to the recycle bin.
        /// </summary>
        public async Task<Boolean> DeleteResourceAsync(ILocation entry)
        {
            return await SoftDeleteResourceAsync(entry).ConfigureAwait(false);
        }

        /// <summary>
        /// Chooses recycle-bin or permanent deletion. Any other enum value throws
        /// PlatformNotSupportedException before a scope is opened.
        /// </summary>
        public async Task<Boolean> DeleteResourceAsync(ILocation entry,
            PlatformResourceDeletionType deletionType)
        {
            switch (deletionType)
            {
                case PlatformResourceDeletionType.RecycleBin:
                    return await SoftDeleteResourceAsync(entry).ConfigureAwait(false);
                case PlatformResourceDeletionType.Permanent:
                    return await HardDeleteResourceAsync(entry).ConfigureAwait(false);
                default:
                    throw new PlatformNotSupportedException(
                        "Requested resource deletion Type for delete is unknown, please request with valid deletion type");
            }
        }

        /// <summary>
        /// Finds every list item whose FileRef equals the entry id, searching the whole list
        /// recursively, and recycles them in one batch. An id with no match still returns true,
        /// because the loop simply has nothing to recycle.
        /// </summary>
        private async Task<Boolean> SoftDeleteResourceAsync(ILocation entry)
        {
            using (GetSiteOperationScopeByResourceUrl(entry.Id))
            {
                // LoadList resolves the list from the item path and turns a missing list into
                // ResourceNotFoundException before any query runs.
                List list = LoadList(entry.Id);
                try
                {
                    // The leading slash is trimmed from the id, and SecurityElement.Escape
                    // replaces characters such as &, < and quotes so the id cannot break the CAML
                    // XML.
                    var cQuery = new CamlQuery();
                    cQuery.ViewXml =
                        "<View Scope='RecursiveAll'><Query><Where><Eq><FieldRef Name='FileRef' /><Value Type='Url'>" +
                        System.Security.SecurityElement.Escape(entry.Id.TrimStart('/')) + "</Value></Eq></Where></Query></View>";
                    ListItemCollection listItems = null;

                    _retry.Execute(() =>
                    {
                        listItems = list.GetItems(cQuery);
                        OperationScope.Current.ClientContext.Load(listItems);
                        OperationScope.Current.ClientContext.ExecuteQuery();
                    });

                    // Recycle calls are only queued in the loop and sent together by a single
                    // ExecuteQuery.
                    _retry.Execute(() =>
                    {
                        foreach (var item in listItems)
                        {
                            item.Recycle();
                        }

                        OperationScope.Current.ClientContext.ExecuteQuery();
                    });
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex);
                    throw;
                }

                return await Task.FromResult(true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same lookup as SoftDeleteResourceAsync, but DeleteObject removes the items permanently
        /// instead of moving them to the recycle bin.
        /// </summary>
        private async Task<Boolean> HardDeleteResourceAsync(ILocation entry)
        {
            using (GetSiteOperationScopeByResourceUrl(entry.Id))
            {
                List list = LoadList(entry.Id);
                try
                {
                    var cQuery = new CamlQuery();
                    cQuery.ViewXml =
                        "<View Scope='RecursiveAll'><Query><Where><Eq><FieldRef Name='FileRef' /><Value Type='Url'>" +
                        System.Security.SecurityElement.Escape(entry.Id.TrimStart('/')) + "</Value></Eq></Where></Query></View>";
                    ListItemCollection listItems = null;

                    _retry.Execute(() =>
                    {
                        listItems = list.GetItems(cQuery);
                        OperationScope.Current.ClientContext.Load(listItems);
                        OperationScope.Current.ClientContext.ExecuteQuery();
                    });

                    _retry.Execute(() =>
                    {
                        foreach (var item in listItems)
                        {
                            item.DeleteObject();
                        }

                        OperationScope.Current.ClientContext.ExecuteQuery();
                    });
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex);
                    throw;
                }

                return await Task.FromResult(true).ConfigureAwait(false);
            }
        }

        public Task<Boolean> CopyResourceAsync(ILocation resource, ILocation newParent)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Copies a file, or one stored version of it, into targetDataStream and reports progress
        /// through progressCallback. A manual abort becomes a generic exception, and a missing
        /// source becomes ResourceNotFoundException. ResourceNotFoundException is rethrown without
        /// logging; every other failure is logged first.
        /// </summary>
        public async Task DownloadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream,
            FileOperationProgressChanged progressCallback, object progressContext)
        {
            try
            {
                var siteUrl = fileSystemEntry.Id;
                // Both checks are needed: the entry must be a CloudFileVersion and also carry the
                // DocumentVersion resource type before the scope is opened for its ParentId; a
                // FileVersion keeps its own id as the scope URL.
                if (fileSystemEntry is CloudFileVersion &&
                    fileSystemEntry.ResourceType == PlatformResourceType.DocumentVersion)
                {
                    siteUrl = fileSystemEntry.ParentId;
                }

                using (GetSiteOperationScopeByResourceUrl(siteUrl))
                {
                    // The source stream is disposed at the end of this using block, after the copy
                    // and the result checks.
                    using (Stream sourceDataStream = await CreateDownloadStreamAsync(fileSystemEntry).ConfigureAwait(false))
                    {
                        StreamHelperResult res = null;

                        _retry.Execute(() =>
                        {
                            res = StreamHelper.CopyStreamData(this, sourceDataStream, targetDataStream, null,
                                progressCallback, fileSystemEntry, progressContext);
                        });

                        // Only these two result codes are turned into errors; any other code,
                        // success included, lets the method complete normally.
                        if (res.ResultCode == StreamHelperResultCodes.TransferAbortedManually)
                            throw new Exception("Platform Download Error - TransferAbortedManually");
                        else if (res.ResultCode == StreamHelperResultCodes.SourceStreamNotExists)
                            throw new ResourceNotFoundException();
                    }
                }
            }
            catch (ResourceNotFoundException)
            {
                throw;
            }

            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
        }

        /// <summary>
        /// Opens a read stream for a version or for the current file. For a version, it loads the
        /// parent file's version list and opens the entry whose Url equals the entry id; for a
        /// file, it opens the binary stream directly. A CSOM FormatException about the MIME
        /// content-length header switches to a REST download. No stream at the end becomes a
        /// generic exception, and not-found server or HTTP errors become ResourceNotFoundException.
        /// </summary>
        private async Task<Stream> CreateDownloadStreamAsync(CloudFile fileSystemEntry)
        {
            File file = null;
            FileVersionCollection versions = null;
            Stream downloadStream = null;
            //a large timeout value for large uploads
            int uploadTimeout = 3600000;
            //To locate a specific version, send a request containing a path in the form:
            //      /_vti_history/(version #)/(relative path)/(file name)
            try
            {
                if (fileSystemEntry is CloudFileVersion)
                {
                    // Returns a list of Versions on file.
                    _retry.Execute(() =>
                    {
                        // Versions are reached through the parent file named by ParentId; only its
                        // Name and its Versions collection are loaded.
                        file = OperationScope.Current.ClientContext.Web
                            .GetFileByServerRelativePath(ResourcePath.FromDecodedUrl(fileSystemEntry.ParentId));
                        OperationScope.Current.ClientContext.Load(file, f => f.Name);
                        versions = file.Versions;
                        OperationScope.Current.ClientContext.Load(versions);
                        OperationScope.Current.ClientContext.ExecuteQuery();
                    });

                    // A file without stored versions skips the open and ends with the Unable to
                    // get stream exception below.
                    if (versions != null && versions.Count > 0)
                    {
                        _retry.Execute(() =>
                        {
                            // Matching is by exact equality of the version Url and the entry id;
                            // no match leaves downloadStream null.
                            var versionToDownload = versions.FirstOrDefault(a => a.Url == fileSystemEntry.Id);
                            var ret = versionToDownload?.OpenBinaryStream();
                            if (ret != null)
                            {
                                // RequestTimeout is in milliseconds, so 3600000 gives an hour for
                                // the request that fetches the content.
                                OperationScope.Current.ClientContext.RequestTimeout = uploadTimeout;
                                OperationScope.Current.ClientContext.ExecuteQuery();

                                downloadStream = ret?.Value;
                            }
                        });
                    }
                }
                else
                {
                    try
                    {
                        _retry.Execute(() =>
                        {
                            file = OperationScope.Current.ClientContext.Web
                                .GetFileByServerRelativePath(ResourcePath.FromDecodedUrl(fileSystemEntry.Id));
                            OperationScope.Current.ClientContext.Load(file);

                            // OpenBinaryStream only queues the download; the stream value exists
                            // after ExecuteQuery has run.
                            var ret = file?.OpenBinaryStream();
                            if (ret != null)
                            {
                                OperationScope.Current.ClientContext.RequestTimeout = uploadTimeout;
                                OperationScope.Current.ClientContext.ExecuteQuery();

                                downloadStream = ret?.Value;
                            }
                        });
                    }
                    catch (FormatException e)
                    {
                        // The exact message text, trailing period included, selects the REST
                        // fallback; any other format error goes to the general handler below.
                        if (e.Message.Equals("Invalid MIME content-length header encountered on read."))
                        {
                            var stream = await GetDownloadStreamUsingRESTAsync(fileSystemEntry, uploadTimeout)
                                .ConfigureAwait(false);
                            downloadStream = stream;
                            return downloadStream;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                // Null here means no version matched or the open returned nothing.
                if (downloadStream == null)
                    throw new Exception("Unable to get stream");

                return downloadStream;
            }
                // When attempt to download a directory got 500, when attempt to download non-existing file got 404
            catch (ServerException ex)
            {
                // Only this exact server message, compared case-insensitively, counts as not
                // found; other server errors are rethrown unchanged.
                if (ex.Message.Equals("File Not Found.", StringComparison.InvariantCultureIgnoreCase))
                {
                    var message = string.Format("File {0} not found", fileSystemEntry.Name);
                    throw new ResourceNotFoundException(message, ex);
                }

                throw;
            }
            catch (ResponseException<Stream> exception)
            {
                // A ResponseException<Stream> with status 404 becomes ResourceNotFoundException
                // naming the file; other statuses are rethrown.
                if (exception.Response.StatusCode.Equals(HttpStatusCode.NotFound))
                {
                    var message = string.Format("File {0} not found", fileSystemEntry.Name);
                    throw new ResourceNotFoundException(message, exception);
                }

                throw;
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
        }

        /// <summary>
        /// Downloads a file through the REST endpoint instead of CSOM. It makes sure the web Url is
        /// loaded, builds a GetFileByServerRelativeUrl('id')/$value address with single quotes
        /// doubled and the id percent-encoded, and sends it through _handler. OnAuthorize therefore
        /// adds the token, and ThrowOnError raises on a failed response before the stream is
        /// returned.
        /// </summary>
        private async Task<Stream> GetDownloadStreamUsingRESTAsync(CloudFile fileSystemEntry, int uploadTimeout)
        {
            if (!OperationScope.Current.ClientContext.Web.IsObjectPropertyInstantiated(nameof(Microsoft.SharePoint.Client.Web.Url)))
            {
                _retry.Execute(() =>
                {
                    OperationScope.Current.ClientContext.Load(OperationScope.Current.ClientContext.Web, w => w.Url);
                    OperationScope.Current.ClientContext.ExecuteQuery();
                });
            }

            var siteUrl = OperationScope.Current.ClientContext.Web.Url;
            // A slash is appended only when the site URL lacks one, so the path never gets a
            // double slash before _api.
            var url = new Uri(string.Concat(
                siteUrl + (siteUrl.EndsWith("/") ? string.Empty : "/"),
                string.Format("_api/web/GetFileByServerRelativeUrl('{0}')/$value",
                    Uri.EscapeDataString(fileSystemEntry.Id.Replace("'", "''")))));
            var request = new Request(url);
            request.Method = HttpMethod.Get;
            request.Timeout = TimeSpan.FromMilliseconds(uploadTimeout);

            // ExecuteAsync is given _retry, so the throttling, Retry-After and token handling of
            // this class also apply to the REST call.
            var response = await _handler.ExecuteAsync<Stream>(request, _retry).ConfigureAwait(false);
            response.ThrowOnError();

            return response.ResponseObject;
        }

        public Task<ILocation> UploadResourceContentAsync(
            CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback,
            object progressContext)
        {
            return UploadResourceContentAsync(fileSystemEntry, targetDataStream, progressCallback, progressContext,
                false);
        }

        /// <summary>
        /// Runs the synchronous upload inside a task started with Task.Factory.StartNew; the task
        /// completes with the mapped file or faults with the upload's exception.
        /// </summary>
        public Task<ILocation> UploadResourceContentAsync(
            CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback,
            object progressContext, bool shouldPreserveAuthorship)
        {
            return Task.Factory.StartNew(() => UploadResourceContent(fileSystemEntry, targetDataStream,
                progressCallback, progressContext, shouldPreserveAuthorship));
        }

        public ILocation UploadResourceContent(
            CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback,
            object progressContext)
        {
            return UploadResourceContent(fileSystemEntry, targetDataStream, progressCallback, progressCallback, false);
        }

        /// <summary>
        /// Writes content to ParentId/Filename of the entry and returns the mapped file. A
        /// dedicated retry policy handles this upload: its before-retry hook can raise a
        /// content-rejection event on the first failed attempt and then renews the token, and its
        /// transient check stops on conflicts and on blocked or too-long names. After the write,
        /// the file is reloaded and mapped, authorship is optionally stamped, metrics are sent, and
        /// the caller's stream is closed.
        /// </summary>
        public ILocation UploadResourceContent(
            CloudFile @fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback,
            object progressContext, bool shouldPreserveAuthorship)
        {
            // Locals shared with the retry hooks through closures: firstTry limits rejection
            // handling to the first retry, and disposition and isContentRejection are copied into
            // FileUpload once it exists.
            var firstTry = true;
            FileUpload objFileUpload = null;
            var isContentRejection = false;
            var disposition = RejectedContentDisposition.Retry;
            using (GetSiteOperationScopeByResourceUrl(fileSystemEntry.ParentId))
            {
                // A separate policy per call lets its handlers capture this upload's state without
                // touching the handlers on _retry.
                var uploadRetry =
                    _retryFactory.GetRetryPolicy("OneDrivePlatformSessionUpload", 5, TimeSpan.FromSeconds(1),
                        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5),
                        TimeSpan.FromSeconds(30));

                // The hook is async and ends by awaiting BeforeRetry, so every upload retry also
                // gets the same token check that retries of _retry get.
                uploadRetry.OnBeforeRetry += async (sender, e) =>
                {
                    _logger.TraceInfo(
                        "OneDrivePlatformSession.UploadResourceContent BeforeRetry checking for ContentRejection...  (RetryScopeId: {0})",
                        _retry.CurrentOperationId);

                    //path too long exception. It happens only with first try
                    if (firstTry && e.Exception is ServerException)
                    {
                        // A ServerException on the first failure is treated as a rejection of the
                        // content. The resulting disposition is stored and copied into FileUpload,
                        // so the next attempt honours it; for example, an Ignore disposition skips
                        // the write.
                        isContentRejection = true;
                        var serverException = e.Exception as ServerException;
                        var eventArgs = new ContentRejectionEventArgs(fileSystemEntry, ContentRejectedReason.Other,
                            serverException.Message);
                        // The default handler can rename the entry in place. FileUpload holds the
                        // same CloudFile object, so the retried attempt writes to the sanitized
                        // name and directory.
                        disposition = RaiseContentRejectedEvent(eventArgs);
                        if (objFileUpload != null)
                        {
                            objFileUpload.Disposition = disposition;
                            objFileUpload.IsContentRejection = isContentRejection;
                        }
                    }

                    firstTry = false;

                    // Refresh the Access Token.  It may have expired.
                    await BeforeRetry(sender, e).ConfigureAwait(false);
                };

                // Replaces the default transient decision with isExceptionTransient, which knows
                // the upload target and can raise rejection events.
                uploadRetry.OnIsTransient += (sender, args) =>
                {
                    args.Result = isExceptionTransient(fileSystemEntry, args.Exception);
                };
                // Placeholder used in the error log when the failure happens before the entry has
                // been validated.
                var id = "unknown";
                File objFile = null;
                try
                {
                    Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(fileSystemEntry, "fileSystemEntry");
                    id = string.Format("ParentId:{0}   {1}", fileSystemEntry.ParentId, fileSystemEntry.ToString());

                    ILocation result = null;
                    // The using block disposes FileUpload as soon as the content is written,
                    // releasing any temporary copy of a non-seekable stream before the file is
                    // read back.
                    using (objFileUpload = new FileUpload(this, _configManager, fileSystemEntry, targetDataStream,
                        disposition, isContentRejection))
                    {
                        // upload returns a File reference whose properties are loaded in the next
                        // step.
                        objFile = objFileUpload.upload(uploadRetry);
                    }

                    _retry.Execute(() =>
                    {
                        // Loads the properties the file mapper reads, plus ListItemAllFields,
                        // which both the sharing check inside MapToCore and the authorship update
                        // below use.
                        OperationScope.Current.ClientContext.Load(objFile, f => f.Name, f => f.Length, f => f.TimeCreated, f => f.TimeLastModified, f => f.ServerRelativePath, f => f.ServerRelativeUrl, f => f.ListItemAllFields,
                            f => f.ModifiedBy, f => f.Author);
                        OperationScope.Current.ClientContext.ExecuteQuery();

                        result = MapToCore(objFile);
                    });

                    // Authorship is written only when requested, on tenant-scoped connections, and
                    // when at least one date or user could be set. UpdateOverwriteVersion saves
                    // the fields without adding a new version.
                    if (shouldPreserveAuthorship && _cn.TenantScoped &&
                        UpdateAuthorshipFieldsForItem(fileSystemEntry, objFile.ListItemAllFields))
                    {
                        _retry.Execute(() =>
                        {
                            objFile.ListItemAllFields.UpdateOverwriteVersion();
                            OperationScope.Current.ClientContext.ExecuteQuery();
                        });
                    }

                    // Metric calls are awaited synchronously through _metricRetry; the entry's
                    // Size is reported as bytes written and one file is counted.
                    PlatformHelper.LogMetricsDetailsAsync(_metricRetry, _metricClient,
                            WellKnownMetricIds.BytesWritten, "BytesWritten", fileSystemEntry.Size)
                        .GetAwaiter()
                        .GetResult();
                    PlatformHelper.LogMetricsDetailsAsync(_metricRetry, _metricClient,
                            WellKnownMetricIds.FilesWritten, "FilesWritten", 1)
                        .GetAwaiter()
                        .GetResult();

                    // The caller's stream is closed here, once the upload has succeeded.
                    targetDataStream.Close();

                    return result;
                }
                catch (ServiceFailedException ex)
                {
                    _logger.TraceError(ex);
                    throw;
                }
                catch (ServerException ex)
                {
                    // Every server failure is logged with the target description before it is
                    // classified.
                    _logger.TraceError(
                        new Exception(string.Format("Failed Uploading OneDrive Content '{0}.' Error: {1}", id,
                            ex.Message), ex));
                    // Conflict maps to AlreadyExistsConflictException naming ParentId/Filename,
                    // which may already reflect a rename made by the rejection handler.
                    if (ex.ServerErrorCode == (int)OneDriveHttpStatusCode.Conflict)
                    {
                        var conflict = new AlreadyExistsConflictException
                        {
                            ExistingResourceType = PlatformResourceType.Document,
                            ExistingLocationId = string.Format("{0}/{1}", fileSystemEntry.ParentId,
                                fileSystemEntry.Filename)
                        };

                        throw conflict;
                    }

                    // Blocked file types become ContentRejectedConfict with reason TypeBlocked.
                    if (ex.ServerErrorCode == (int)OneDriveHttpStatusCode.TypeBlocked)
                    {
                        throw new ContentRejectedConfict()
                        {
                            Reason = ContentRejectedReason.TypeBlocked,
                            ResourceType = PlatformResourceType.Document,
                            LocationId = String.Format("{0}/{1}", fileSystemEntry.ParentId, fileSystemEntry.Filename)
                        };
                    }

                    // After retries, the error becomes a plain Exception whose message adds the
                    // count; for example, a message Timeout after three retries becomes Timeout.
                    // Retried 3 time(s).
                    if (uploadRetry.CurrentRetryNumber > 0)
                    {
                        throw new Exception(string.Format("{0}. Retried {1} time(s)", ex.Message,
                            uploadRetry.CurrentRetryNumber));
                    }

                    throw;
                }
                catch (Exception ex)
                {
                    _logger.TraceError(
                        new Exception(string.Format("Failed Uploading OneDrive Content '{0}.' Error: {1}", id,
                            ex.Message), ex));
                    if (uploadRetry.CurrentRetryNumber > 0)
                    {
                        throw new Exception(string.Format("{0}. Retried {1} time(s)", ex.Message,
                            uploadRetry.CurrentRetryNumber));
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Stamps the rejected content with this session's platform, then lets OnContentRejected
        /// subscribers decide the disposition; with no subscribers, the default handler decides.
        /// The return value is whatever Result the chosen handler left on the event args.
        /// </summary>
        private RejectedContentDisposition RaiseContentRejectedEvent(ContentRejectionEventArgs eventArgs)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(eventArgs, "eventArgs");
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(eventArgs.RejectedContent, "eventArgs.RejectedContent");

            eventArgs.RejectedContent.Platform = PlatformType;

            _logger.TraceInfo("Raising Content Rejected Event for: {0} because of error msg: {1}",
                eventArgs.RejectedContent, eventArgs.Reason);

            // If there are events wait for result
            if (OnContentRejected != null)
            {
                // Invoke runs the subscribers synchronously; with several, the Result set by the
                // last one is the one returned.
                OnContentRejected.Invoke(this, eventArgs);
                return eventArgs.Result;
            }

            // Otherwise, use default handler
            DefaultContentRejectionHandler(this, eventArgs);
            return eventArgs.Result;
        }

        // This method should be called only for errors happening during content upload to check if
        // further attempts to upload to same destination can be done. In case of errors like "already exists"
        // or "invalid name" no further actions can be done, so we don't need to retry.
        private bool isExceptionTransient(ILocation fileSystemEntry, Exception exception)
        {
            // Exceptions that are not ServerException stay transient. Among server errors, only
            // conflict, blocked type and path too long stop retries, and the last two first raise
            // a rejection event whose result is discarded.
            var result = true;
            var ex = exception as ServerException;

            if (ex != null)
            {
                // Conflict means the name is taken, so repeating the same write cannot succeed.
                if (ex.ServerErrorCode == (int)OneDriveHttpStatusCode.Conflict)
                {
                    result = false;
                }

                else if (ex.ServerErrorCode == (int)OneDriveHttpStatusCode.TypeBlocked)
                {
                    var eventArgs = new ContentRejectionEventArgs(fileSystemEntry, ContentRejectedReason.TypeBlocked,
                        ex.Message);
                    RaiseContentRejectedEvent(eventArgs);
                    result = false;
                }
                else if (ex.ServerErrorTypeName == "System.IO.PathTooLongException")
                {
                    var eventArgs = new ContentRejectionEventArgs(fileSystemEntry, ContentRejectedReason.NameTooLong,
                        ex.Message);
                    RaiseContentRejectedEvent(eventArgs);
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Reports security-descriptor support only for Document, Folder, File and Directory
        /// locations on tenant-scoped connections. Other locations asking for these capabilities
        /// get NotSupported, and every other capability gets Unknown. No server call is made, but
        /// _cn must already be set.
        /// </summary>
        public async Task<PlatformCapabilityStatus> HasCapabilityAsync(ILocation location,
            PlatformCapabilities capability)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(location, "location");

            var locationType = location.ResourceType;
            switch (capability)
            {
                case PlatformCapabilities.GetSecurityDescriptorForSite:
                case PlatformCapabilities.GetSecurityDescriptorForContainer:
                    if (_cn.TenantScoped)
                    {
                        if (locationType == PlatformResourceType.Document ||
                            locationType == PlatformResourceType.Folder ||
                            locationType == PlatformResourceType.File ||
                            locationType == PlatformResourceType.Directory)
                        {
                            return PlatformCapabilityStatus.Supported;
                        }
                    }

                    return PlatformCapabilityStatus.NotSupported;

                default:
                    return PlatformCapabilityStatus.Unknown;
            }
        }

        /// <summary>
        /// Reads the list item at the location, with its role assignments, and adds one principal
        /// per assignment. Assignments whose only binding is RoleType.Guest, the Limited Access
        /// level, are skipped, so the descriptor lists only principals with real permissions.
        /// </summary>
        public async Task<IPlatformSecurityDescriptor> RequestSecurityDescriptorAsync(string securableLocationId,
            PlatformResourceType resourceType)
        {
            using (GetSiteOperationScopeByResourceUrl(securableLocationId))
            {
                // GetListItem throws if nothing in the list matches the id.
                ListItem item = GetListItem(securableLocationId);
                var securityDescriptor = new PlatformSecurityDescriptor
                {
                    LocationId = securableLocationId,
                    Platform = PlatformType
                };
                foreach (RoleAssignment roleAssignment in item.RoleAssignments)
                {
                    if (!DoesPrincipalHaveOnlyLimitedAccess(roleAssignment))
                    {
                        securityDescriptor.AddSecurityPrincipal(MapRoleAssignmentToCore(roleAssignment));
                    }
                }

                return securityDescriptor;
            }
        }

        /// <summary>
        /// Finds the item whose FileRef equals the id through a recursive CAML query and loads its
        /// role assignments as well. The first match is returned; with no match, the collection
        /// indexer throws.
        /// </summary>
        private ListItem GetListItem(string id)
        {
            List list = LoadList(id);
            //Use a CAML query to find the item with the specified url
            XDocument xml =
                XDocument.Parse(
                    "<View Scope='RecursiveAll'><Query><Where><Eq><FieldRef Name='FileRef' /><Value Type='Url'></Value></Eq></Where></Query></View>");
            // Setting the Value through XDocument escapes XML special characters in the id, and
            // the leading slash is trimmed as in the delete queries.
            xml.Descendants("Value").First().Value = id.TrimStart('/');
            var query = new CamlQuery();
            query.ViewXml = xml.ToString();
            ListItemCollection items = LoadItemWithRoleAssignments(query, list);
            return items[0];
        }

        /// <summary>
        /// Loads the matching items with their default properties and their RoleAssignments
        /// collection in a single retried round trip.
        /// </summary>
        protected ListItemCollection LoadItemWithRoleAssignments(CamlQuery cQuery, List list)
        {
            ListItemCollection listItems = null;

            _retry.Execute(() =>
            {
                listItems = list.GetItems(cQuery);
                OperationScope.Current.ClientContext.Load(listItems, ls => ls.IncludeWithDefaultProperties(j => j.RoleAssignments));
                OperationScope.Current.ClientContext.ExecuteQuery();
            });

            return listItems;
        }

        /// <summary>
        /// Adds a principal. keepExistingPermission decides whether inherited permissions are
        /// copied when inheritance has to be broken, and a missing group may be created.
        /// </summary>
        public Task AddPrincipalToSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType,
            IPlatformSecurityPrincipal principal, bool keepExistingPermission)
        {
            return AddUpdatePermission(securableLocationId, principal, keepExistingPermission, false, true);
        }

        /// <summary>
        /// Updates an existing principal's roles. Inherited permissions are copied if inheritance
        /// must be broken, and the principal must already have an assignment on the item.
        /// </summary>
        public Task UpdatePrincipalInSecurityDescriptorAsync(string securableLocationId,
            PlatformResourceType resourceType, IPlatformSecurityPrincipal principal)
        {
            return AddUpdatePermission(securableLocationId, principal, true, true, true);
        }

        /// <summary>
        /// Strips every role from a principal's assignment on an item that already has unique
        /// permissions. An inheriting item is refused with InvalidOperationException. A group name
        /// that does not exist is ignored, because EnsurePrincipalExist returns null when creation
        /// is off. A principal without an assignment raises ArgumentException. Errors are logged
        /// and rethrown.
        /// </summary>
        public Task RemovePrincipalFromSecurityDescriptorAsync(string securableLocationId,
            PlatformResourceType resourceType, string principalName, bool isGroup)
        {
            using (OperationScope _ = GetSiteOperationScopeByResourceUrl(securableLocationId))
            {
                try
                {
                    Microsoft.SharePoint.Client.Web currentWeb = _.ClientContext.Web;
                    ListItem item = GetListItem(securableLocationId);
                    // Unique assignments are required here; unlike AddUpdatePermission, this
                    // method never breaks inheritance.
                    if (!item.HasUniqueRoleAssignments)
                    {
                        throw new InvalidOperationException(string.Format(
                            "Resource '{0}' is inheriting permission from it's parent, so cannot remove principal from it.",
                            securableLocationId));
                    }

                    RoleAssignment assignmentToUpdate = null;
                    // createGroup is false, so removing a missing group does nothing rather than
                    // creating it.
                    Principal spPrincipal = EnsurePrincipalExist(principalName, isGroup, currentWeb, false);

                    if (spPrincipal != null)
                    {
                        assignmentToUpdate = GetRoleAssignmentByPrincipal(spPrincipal, item);

                        if (assignmentToUpdate == null)
                        {
                            throw new ArgumentException(string.Format(
                                "Principal '{0}' does not exist in target location '{1}'.",
                                principalName, securableLocationId));
                        }

                        RemoveAllPermissions(assignmentToUpdate);
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex);
                    throw;
                }

                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Looks up a site group by title on the root web and converts each member; an unknown
        /// group gives an empty list. The scope is opened with an empty URL.
        /// </summary>
        public Task<List<IPlatformSecurityPrincipal>> RequestGroupMembersAsync(string groupName)
        {
            var result = new List<IPlatformSecurityPrincipal>();

            using (GetSiteOperationScopeByResourceUrl(String.Empty))
            {
                try
                {
                    // CheckGroupExist returns an entry from SiteGroups or null, so grp is either a
                    // group or null.
                    var grp = (Group)CheckGroupExist(groupName, OperationScope.Current.ClientContext.Site.RootWeb);

                    if (grp != null)
                    {
                        _retry.Execute(() =>
                        {
                            OperationScope.Current.ClientContext.Load(grp.Users);
                            OperationScope.Current.ClientContext.ExecuteQuery();
                        });

                        if (grp.Users != null)
                        {
                            foreach (var user in grp.Users)
                            {
                                result.Add(ConvertUserToPlatformSecurityPrincipal(user));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex);
                    throw;
                }
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Members whose PrincipalType is SharePointGroup become CloudGroup without an email; all
        /// others become CloudUser with Email copied.
        /// </summary>
        private IPlatformSecurityPrincipal ConvertUserToPlatformSecurityPrincipal(Microsoft.SharePoint.Client.User user)
        {
            IPlatformSecurityPrincipal retPrincipal = null;
            if (user.PrincipalType == PrincipalType.SharePointGroup)
            {
                retPrincipal = new CloudGroup();
                retPrincipal.Id = user.Id.ToString();
                retPrincipal.Login = user.LoginName;
                retPrincipal.Name = user.Title;
            }
            else
            {
                retPrincipal = new CloudUser();
                retPrincipal.Id = user.Id.ToString();
                retPrincipal.Login = user.LoginName;
                retPrincipal.Name = user.Title;
                retPrincipal.Email = user.Email;
            }

            return retPrincipal;
        }

        /// <summary>
        /// Adds a user to an existing site group. Membership is checked by email, so adding a
        /// member already present raises ArgumentException. If the principal resolves to null, the
        /// call does nothing.
        /// </summary>
        public Task AddPrincipalToGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            using (GetSiteOperationScopeByResourceUrl(String.Empty))
            {
                Tuple<Group, User> tuple = ValidatePrincipalForGroup(groupName, principal);
                var grp = tuple.Item1;
                var usr = tuple.Item2;

                if (usr != null)
                {
                    // A non-null result from CheckMemberExistsInGroup means a member with the same
                    // email is already there, so the else branch throws instead of adding.
                    if (CheckMemberExistsInGroup(usr.Email, grp) == null)
                    {
                        _retry.Execute(() =>
                        {
                            grp.Users.AddUser(usr);
                            OperationScope.Current.ClientContext.ExecuteQuery();
                        });
                    }
                    else
                    {
                        throw new ArgumentException(string.Format(
                            "Principal '{0}' is already exist in Group '{1}'.", principal.Name, grp.Title));
                    }
                }
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// Removes a user from an existing site group. A user who is not a member, compared by
        /// email, raises ArgumentException; a principal that resolves to null leaves the group
        /// unchanged.
        /// </summary>
        public Task RemovePrincipalFromGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            using (GetSiteOperationScopeByResourceUrl(String.Empty))
            {
                Tuple<Group, User> tuple = ValidatePrincipalForGroup(groupName, principal);
                var grp = tuple.Item1;
                var usr = tuple.Item2;

                if (usr != null)
                {
                    if (CheckMemberExistsInGroup(usr.Email, grp) == null)
                    {
                        throw new ArgumentException(string.Format(
                            "Principal '{0}' does not exist in Group '{1}'.", principal.Name, grp.Title));
                    }

                    _retry.Execute(() =>
                    {
                        grp.Users.Remove(usr);
                        OperationScope.Current.ClientContext.ExecuteQuery();
                    });
                }
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// Resolves the group on the site's root web and throws ArgumentException if no group has
        /// that title, then resolves the principal without creating groups. Errors are logged and
        /// rethrown.
        /// </summary>
        private Tuple<Group, User> ValidatePrincipalForGroup(string groupName, IPlatformSecurityPrincipal principal)
        {
            Group grp = null;
            User usr = null;

            try
            {
                // Groups are looked up and users ensured on the site's root web, whatever web the
                // current scope points at.
                Microsoft.SharePoint.Client.Web currentWeb = OperationScope.Current.ClientContext.Site.RootWeb;

                grp = (Group)CheckGroupExist(groupName, currentWeb);

                if (grp != null)
                {
                    usr = (User)EnsurePrincipalExist(principal.Name, principal.IsGroup, currentWeb, false);
                }
                else
                {
                    throw new ArgumentException(string.Format("Group '{0}' does not exist.", groupName));
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }

            return new Tuple<Group, User>(grp, usr);
        }

        /// <summary>
        /// Maps core roles to built-in permission level names: Owner shares Full Control, and Edit
        /// shares Contribute with MinimumOfContribute. Values not listed return null.
        /// </summary>
        public IPlatformRole MapToPlatformRole(CloudRoleType cloudRole)
        {
            switch (cloudRole)
            {
                case CloudRoleType.FullControl:
                case CloudRoleType.Owner:
                    return new PlatformRole { Name = "Full Control" };
                case CloudRoleType.MinimumOfDesign:
                    return new PlatformRole { Name = "Design" };
                case CloudRoleType.Edit:
                case CloudRoleType.MinimumOfContribute:
                    return new PlatformRole { Name = "Contribute" };
                case CloudRoleType.Read:
                    return new PlatformRole { Name = "Read" };
                case CloudRoleType.ViewOnly:
                    return new PlatformRole { Name = "View Only" };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Names are compared case-insensitively. Both Design and Edit give MinimumOfDesign, and
        /// any unknown name gives None.
        /// </summary>
        public CloudRoleType MapToCloudRole(IPlatformRole platformRole)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(platformRole, "platformRole");
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(platformRole.Name, "platformRole.Name");

            var roleNameToCheck = platformRole.Name;
            if (roleNameToCheck.Equals("Full Control", StringComparison.InvariantCultureIgnoreCase))
                return CloudRoleType.FullControl;

            if (roleNameToCheck.Equals("Design", StringComparison.InvariantCultureIgnoreCase) ||
                roleNameToCheck.Equals("Edit", StringComparison.InvariantCultureIgnoreCase))
                return CloudRoleType.MinimumOfDesign;

            if (roleNameToCheck.Equals("Contribute", StringComparison.InvariantCultureIgnoreCase))
                return CloudRoleType.MinimumOfContribute;

            if (roleNameToCheck.Equals("Read", StringComparison.InvariantCultureIgnoreCase))
                return CloudRoleType.Read;

            if (roleNameToCheck.Equals("View Only", StringComparison.InvariantCultureIgnoreCase))
                return CloudRoleType.ViewOnly;

            return CloudRoleType.None;
        }

        /// <summary>
        /// Shared path for adding and updating. It breaks inheritance on the item if needed and
        /// resolves the principal, creating a missing group if allowed. With no assignment, adding
        /// proceeds and updating throws. With an assignment, adding throws unless the principal has
        /// only Limited Access; in the remaining cases the existing bindings are cleared. Finally
        /// the requested roles are bound.
        /// </summary>
        private Task AddUpdatePermission(string securableLocationId,
            IPlatformSecurityPrincipal principal,
            bool keepExistingPermission,
            bool isUpdate,
            bool createGroup)
        {
            using (OperationScope _ = GetSiteOperationScopeByResourceUrl(securableLocationId))
            {
                try
                {
                    var currentWeb = _.ClientContext.Web;

                    var item = GetListItem(securableLocationId);
                    if (!item.HasUniqueRoleAssignments)
                    {
                        _retry.Execute(() =>
                        {
                            // The first argument decides whether inherited assignments are copied
                            // as unique ones; false for the second leaves child items' own unique
                            // permissions in place.
                            item.BreakRoleInheritance(keepExistingPermission, false);
                            OperationScope.Current.ClientContext.ExecuteQuery();
                        });
                    }

                    // Both callers pass true for createGroup, so a group principal that does not
                    // exist is created before it is assigned roles.
                    Principal spPrincipal = EnsurePrincipalExist(principal.Name, principal.IsGroup, currentWeb,
                        createGroup);
                    if (spPrincipal != null)
                    {
                        RoleAssignment assignmentToUpdate = GetRoleAssignmentByPrincipal(spPrincipal, item);

                        if (assignmentToUpdate == null)
                        {
                            if (isUpdate)
                            {
                                throw new ArgumentException(string.Format(
                                    "Principal '{0}' does not exist in target location '{1}'.",
                                    principal.Name, securableLocationId));
                            }
                        }
                        else
                        {
                            // A principal present only with Limited Access counts as not yet
                            // added, so an add replaces that binding instead of failing.
                            var expectedPrincipalFound = DoesPrincipalHaveOnlyLimitedAccess(assignmentToUpdate);
                            if (!isUpdate && !expectedPrincipalFound)
                            {
                                throw new ArgumentException(string.Format(
                                    "Principal '{0}' is already exist in target location '{1}'.",
                                    principal.Name, securableLocationId));
                            }

                            RemoveAllPermissions(assignmentToUpdate);
                        }

                        // assignmentToUpdate is null for a new principal; AddUpdateRole then
                        // creates the assignment with the first role.
                        AddUpdateRole(currentWeb, item, spPrincipal, assignmentToUpdate, principal.Roles);
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex);
                    throw;
                }

                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// True when the only binding is RoleType.Guest, the Limited Access level.
        /// RoleDefinitionBindings must already be loaded; GetRoleAssignmentByPrincipal loads them
        /// together with the member.
        /// </summary>
        private bool DoesPrincipalHaveOnlyLimitedAccess(RoleAssignment assignmentToUpdate)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(assignmentToUpdate, "assignmentToUpdate");
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(assignmentToUpdate.RoleDefinitionBindings, "RoleDefinitionBindings");

            return assignmentToUpdate.RoleDefinitionBindings.Count == 1 &&
                   assignmentToUpdate.RoleDefinitionBindings[0].RoleTypeKind == RoleType.Guest;
        }

        /// <summary>
        /// Clears every binding and saves the assignment. An assignment with no bindings is left as
        /// it is, so no round trip is made.
        /// </summary>
        private void RemoveAllPermissions(RoleAssignment assignmentToUpdate)
        {
            if (assignmentToUpdate.RoleDefinitionBindings.Count > 0)
            {
                try
                {
                    _retry.Execute(() =>
                    {
                        assignmentToUpdate.RoleDefinitionBindings.RemoveAll();
                        assignmentToUpdate.Update();
                        OperationScope.Current.ClientContext.ExecuteQuery();
                    });
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Binds each requested role to the principal on the item. Roles are matched to the web's
        /// definitions by name; an unknown name gets a custom definition built from its permission
        /// names. Limited Access (Guest) definitions are never bound. The first bound role creates
        /// the assignment when none exists or it has no bindings; later roles are appended only if
        /// not already present.
        /// </summary>
        private void AddUpdateRole(
            Microsoft.SharePoint.Client.Web currentWeb,
            ListItem item,
            Principal spPrincipal,
            RoleAssignment assignmentToUpdate,
            IReadOnlyList<IPlatformRole> principalRoles)
        {
            try
            {
                RoleDefinitionCollection roleDefColl = null;
                _retry.Execute(() =>
                {
                    // Role definitions are loaded once per call and reused for every requested
                    // role.
                    roleDefColl = currentWeb.RoleDefinitions;
                    OperationScope.Current.ClientContext.Load(roleDefColl);
                    OperationScope.Current.ClientContext.ExecuteQuery();
                });

                foreach (IPlatformRole role in principalRoles)
                {
                    // Matching ignores case, so a role named read finds the Read definition.
                    var roleDefinition =
                        roleDefColl.FirstOrDefault(x =>
                            x.Name.Equals(role.Name, StringComparison.InvariantCultureIgnoreCase));

                    if (roleDefinition == null)
                    {
                        // Creates a new RoleDefinition and adds it to RoleDefinitions
                        roleDefinition = CreateCustomRoleDefinition(role);
                    }

                    // Guest definitions are skipped, so asking for Limited Access adds nothing.
                    if (roleDefinition != null && roleDefinition.RoleTypeKind != RoleType.Guest)
                    {
                        // No role assignment exists on the item
                        if (assignmentToUpdate == null || assignmentToUpdate.RoleDefinitionBindings.Count == 0)
                        {
                            // The new assignment is loaded with its bindings, so the next role in
                            // the loop takes the else branch and appends to it instead of creating
                            // a second assignment.
                            _retry.Execute(() =>
                            {
                                var roleDefColl2 = new RoleDefinitionBindingCollection(OperationScope.Current.ClientContext);
                                roleDefColl2.Add(roleDefinition);
                                assignmentToUpdate =
                                    item.RoleAssignments.Add(spPrincipal, roleDefColl2);
                                OperationScope.Current.ClientContext.Load(assignmentToUpdate,
                                    ra => ra.Member, ra => ra.RoleDefinitionBindings);
                                OperationScope.Current.ClientContext.ExecuteQuery();
                            });
                        }
                        else
                        {
                            // The check covers bindings already on the assignment, including any
                            // added earlier in this loop.
                            RoleDefinitionBindingCollection roleDefColl3 = assignmentToUpdate.RoleDefinitionBindings;
                            var isRoleAdded =
                                roleDefColl3.FirstOrDefault(t =>
                                    t.Name.Equals(role.Name, StringComparison.InvariantCultureIgnoreCase));

                            if (isRoleAdded == null)
                            {
                                // Allows to add only permissions (RoleDefinition instances) that were not added during this session 
                                // to avoid double calling of RoleDefinitionBindings.Add and RoleAssignment.Update methods (and getting an exception)
                                assignmentToUpdate.RoleDefinitionBindings.Add(roleDefinition);
                                _retry.Execute(() =>
                                {
                                    assignmentToUpdate.Update();
                                    OperationScope.Current.ClientContext.ExecuteQuery();
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
        }

        /// <summary>
        /// Builds a BasePermissions mask from permission names that parse case-insensitively as
        /// PermissionKind, skipping names that do not parse. It then adds the definition to the
        /// current web and reads it back by name. Example: ViewListItems and openitems set those
        /// two permissions, while an unrecognised name adds nothing.
        /// </summary>
        private RoleDefinition CreateCustomRoleDefinition(IPlatformRole role)
        {
            var perms = new BasePermissions();

            List<IPlatformPermission> colPerms = role.Permissions.ToList();

            foreach (PlatformPermission plPerm in colPerms)
            {
                if (Enum.TryParse(plPerm.Name, true, out PermissionKind spPerm))
                {
                    perms.Set(spPerm);
                }
            }

            var roleDefinitionCreationInfo = new RoleDefinitionCreationInformation();
            roleDefinitionCreationInfo.BasePermissions = perms;
            roleDefinitionCreationInfo.Name = role.Name;
            RoleDefinition returnRoleDefinition = null;
            _retry.Execute(() =>
            {
                // Add and GetByName are queued together and sent by one ExecuteQuery, so the
                // returned object is the server's copy with its properties loaded.
                returnRoleDefinition = OperationScope.Current.ClientContext.Web.RoleDefinitions.Add(roleDefinitionCreationInfo);
                returnRoleDefinition = OperationScope.Current.ClientContext.Web.RoleDefinitions.GetByName(role.Name);
                OperationScope.Current.ClientContext.Load(returnRoleDefinition);
                OperationScope.Current.ClientContext.ExecuteQuery();
            });

            return returnRoleDefinition;
        }

        /// <summary>
        /// For groups, returns the site group with that title; a missing group is created under the
        /// given web only when createGroup is set, and otherwise null is returned. For users,
        /// EnsureUser resolves the name and adds the user to the web if needed, so the result is
        /// never null when the call succeeds.
        /// </summary>
        private Principal EnsurePrincipalExist(string principalName, bool isGroup, Microsoft.SharePoint.Client.Web currentWeb,
            bool createGroup)
        {
            Principal spPrincipal = null;
            try
            {
                if (isGroup)
                {
                    spPrincipal = CheckGroupExist(principalName, currentWeb);

                    if (spPrincipal == null && createGroup)
                    {
                        // Creation and loading are separate retried steps, so a retry of the load
                        // does not add the group a second time.
                        _retry.Execute(() =>
                        {
                            GroupCollection groupColl = currentWeb.SiteGroups;

                            spPrincipal = groupColl.Add(new GroupCreationInformation
                            {
                                Title = principalName
                            });

                            OperationScope.Current.ClientContext.ExecuteQuery();
                        });

                        _retry.Execute(() =>
                        {
                            OperationScope.Current.ClientContext.Load(spPrincipal);
                            OperationScope.Current.ClientContext.ExecuteQuery();
                        });
                    }
                }
                else
                {
                    _retry.Execute(() =>
                    {
                        spPrincipal = currentWeb.EnsureUser(principalName);
                        OperationScope.Current.ClientContext.Load(spPrincipal);
                        OperationScope.Current.ClientContext.ExecuteQuery();
                    });
                }
            }
            catch
            {
                throw;
            }

            return spPrincipal;
        }

        /// <summary>
        /// Matches by Email only, with an exact comparison; members without an email never match.
        /// Returns the member or null.
        /// </summary>
        private Principal CheckMemberExistsInGroup(string principalName, Group group)
        {
            _retry.Execute(() =>
            {
                OperationScope.Current.ClientContext.Load(group.Users);
                OperationScope.Current.ClientContext.ExecuteQuery();
            });

            return group.Users.Where(x => x.Email == principalName).FirstOrDefault();
        }

        /// <summary>
        /// Titles are compared case-insensitively with the invariant culture, and the first match
        /// wins.
        /// </summary>
        private Principal CheckGroupExist(string principalName, Microsoft.SharePoint.Client.Web currentWeb)
        {
            GroupCollection groupColl = currentWeb.SiteGroups;

            _retry.Execute(() =>
            {
                OperationScope.Current.ClientContext.Load(groupColl);
                OperationScope.Current.ClientContext.ExecuteQuery();
            });

            return groupColl.FirstOrDefault(x =>
                x.Title.Equals(principalName, StringComparison.InvariantCultureIgnoreCase));
        }

        private RoleAssignment GetRoleAssignmentByPrincipal(Principal spPrincipal, ListItem item)
        {
            // GetByPrincipal only queues a reference. The load below is the first server request,
            // and any failure there, after retries, is turned into a null result meaning no
            // assignment.
            RoleAssignment assignmentToUpdate = item.RoleAssignments.GetByPrincipal(spPrincipal);

            try
            {
                _retry.Execute(() =>
                {
                    OperationScope.Current.ClientContext.Load(assignmentToUpdate, ra => ra.Member,
                        ra => ra.RoleDefinitionBindings);
                    OperationScope.Current.ClientContext.ExecuteQuery();
                });
            }
            catch (Exception)
            {
                assignmentToUpdate = null;
            }

            return assignmentToUpdate;
        }

        #endregion

        /// <summary>
        /// Calls Dispose(true); the base Dispose(bool) does nothing, so release logic belongs in
        /// derived overrides.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Treats the user as provisioned when the loaded profile properties contain a non-blank
        /// PersonalSpace value. A blank value logs a warning; a missing property returns false
        /// without logging. With throwIfOneDriveNotProvisioned set, a false result throws
        /// OneDriveNotProvisionedException with the same message.
        /// </summary>
        protected bool CheckOneDriveProvisioned(PersonProperties personProperties, string userName,
            bool throwIfOneDriveNotProvisioned)
        {
            var result = false;
            var logMessage = string.Format("OneDrive is not provisioned for user {0}.",
                userName);
            // UserProfileProperties must have been loaded, as GetPersonPropertiesForAccount does,
            // or IsPropertyAvailable reports false.
            if (personProperties.IsPropertyAvailable("UserProfileProperties") &&
                personProperties.UserProfileProperties.ContainsKey("PersonalSpace"))
            {
                if (!string.IsNullOrEmpty(Convert.ToString(personProperties.UserProfileProperties["PersonalSpace"])
                    .Trim()))
                {
                    result = true;
                }
                else
                {
                    _logger.TraceWarning(logMessage);
                }
            }

            if (!result && throwIfOneDriveNotProvisioned)
                throw new OneDriveNotProvisionedException(logMessage);

            return result;
        }

        /// <summary>
        /// Looks up profile properties using id as an account name first. If AccountName did not
        /// come back instantiated, it resolves id as a user principal from all sources and looks up
        /// again by the resolved login name.
        /// </summary>
        protected PersonProperties GetPersonProperties(String id)
        {
            var personProperties = GetPersonPropertiesForAccount(id);

            // An uninstantiated AccountName means the first lookup found no profile for id as
            // given.
            if (!(personProperties.IsObjectPropertyInstantiated("AccountName")))
            {
                ClientResult<PrincipalInfo> persons = null;
                _retry.Execute(() =>
                {
                    persons = Utility.ResolvePrincipal(OperationScope.Current.ClientContext, OperationScope.Current.ClientContext.Web,
                        id, PrincipalType.User, PrincipalSource.All, null, true);
                    OperationScope.Current.ClientContext.ExecuteQuery();
                });

                var principalResult = persons.Value;
                personProperties = GetPersonPropertiesForAccount(principalResult.LoginName);
            }

            return personProperties;
        }

        /// <summary>
        /// Copies creation and modification dates and the creator and modifier onto the list item
        /// without saving it. Users are given by email and converted to Id;#LoginName lookup
        /// values. Dates are converted to UTC. Returns true when any field was set, which tells
        /// callers whether a save is needed.
        /// </summary>
        private bool UpdateAuthorshipFieldsForItem(IAutoProperties autoProperties, ListItem item)
        {
            var modified = false;
            var authorID = string.Empty;
            var editorID = string.Empty;

            if (!string.IsNullOrWhiteSpace(autoProperties.CreatedBy))
            {
                authorID = GetUserLoginName(autoProperties.CreatedBy);
            }

            if (!string.IsNullOrWhiteSpace(autoProperties.ModifiedBy))
            {
                editorID = GetUserLoginName(autoProperties.ModifiedBy);
            }

            // Example: CreatedBy resolves but ModifiedBy is empty or fails to resolve, so Editor
            // becomes the connection's own user, looked up by that user's email.
            if (!string.IsNullOrWhiteSpace(authorID) && string.IsNullOrWhiteSpace(editorID))
            {
                LoadCurrentUserIfRequired();
                editorID = GetUserLoginName(OperationScope.Current.ClientContext.Web.CurrentUser.Email);
            }

            // Dates are set whenever present, independent of whether the user lookups succeeded.
            if (autoProperties.Created.HasValue)
            {
                item["Created"] = autoProperties.Created.Value.ToUniversalTime();
                modified = true;
            }

            if (autoProperties.LastModified.HasValue)
            {
                item["Modified"] = autoProperties.LastModified.Value.ToUniversalTime();
                modified = true;
            }

            if (!string.IsNullOrWhiteSpace(authorID))
            {
                item["Author"] = authorID;
                modified = true;
            }

            if (!string.IsNullOrWhiteSpace(editorID))
            {
                item["Editor"] = editorID;
                modified = true;
            }

            return modified;
        }

        /// <summary>
        /// Ensures the user on the current web and formats the value as Id;#LoginName, the form
        /// user fields accept; for example, user 12 with login name L gives 12;#L. Failures are
        /// logged and return an empty string, so the caller skips that field.
        /// </summary>
        private string GetUserLoginName(string emailAddress)
        {
            var loginName = string.Empty;

            try
            {
                _retry.Execute(() =>
                {
                    var context = OperationScope.Current.ClientContext;
                    var user = context.Web.EnsureUser(emailAddress);
                    context.Load(user);
                    context.ExecuteQuery();
                    loginName = string.Format("{0};#{1}", user.Id, user.LoginName);
                });
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
            }

            return loginName;
        }

        /// <summary>
        /// Fetches the profile for accountName through PeopleManager, loading the fields that
        /// GetPersonProperties and CheckOneDriveProvisioned read, UserProfileProperties included.
        /// </summary>
        protected PersonProperties GetPersonPropertiesForAccount(String accountName)
        {
            var peopleManager = new PeopleManager(OperationScope.Current.ClientContext);
            PersonProperties personProperties = null;
            _retry.Execute(() =>
            {
                personProperties = peopleManager.GetPropertiesFor(accountName);
                OperationScope.Current.ClientContext.Load(personProperties, p => p.AccountName, p => p.DisplayName,
                    p => p.Email, p => p.PersonalUrl, p => p.Title, p => p.UserProfileProperties);
                OperationScope.Current.ClientContext.ExecuteQuery();
            });
            return personProperties;
        }

        #region Private Error Handlers

        /// <summary>
        /// Subscribers decide what happens to rejected content by setting Result on the event args;
        /// with no subscribers, DefaultContentRejectionHandler applies.
        /// </summary>
        public event ContentRejectionHandler OnContentRejected;

        /// <summary>
        /// Decides how to react to rejected content. Content that is not a CloudFile aborts. A
        /// version with an id gets ParentId and Filename recomputed from that id and is retried.
        /// Other files get a sanitized name and directory; if either changed, the CloudFile is
        /// updated in place and Result becomes Retry, otherwise Result is left unchanged.
        /// Exceptions are logged and swallowed.
        /// </summary>
        private void DefaultContentRejectionHandler(Object sender, ContentRejectionEventArgs args)
        {
            try
            {
                _logger.TraceInfo("Handling Content Rejected Event for: {0} in RetryScope: {2} because of error msg: {1}",
                    args.RejectedContent, args.Reason, this._retry.CurrentOperationId);

                CloudFile file = args.RejectedContent as CloudFile;
                if (file == null)
                {
                    _logger.TraceInfo("Bailing out of Content Rejected Event because RejectedContent argument was null.");
                    args.Result = RejectedContentDisposition.Abort;
                    return;
                }

                CloudFileVersion version = args.RejectedContent as CloudFileVersion;
                if (version != null && !string.IsNullOrEmpty(version.Id))
                {
                    // Example: version id /Docs/a.txt gives ParentId /Docs and Filename a.txt.
                    version.ParentId = GetSafeDirectoryName(version.Id);
                    version.Filename = GetSafeFileName(version.Id);
                    args.Result = RejectedContentDisposition.Retry;
                    return;
                }

                // Example: ParentId /Docs and Filename a:b.aspx become /Docs/ab._aspx, which
                // differs from the old path, so the file is renamed and the upload retried.
                string oldFileName = string.Format("{0}/{1}", file.ParentId, file.Filename);
                var newName = GetSanitizedFileName(oldFileName);
                string newFileName = string.Format("{0}/{1}", newName.Item2, newName.Item1);

                if (oldFileName != newFileName)
                {
                    file.Filename = newName.Item1;
                    file.ParentId = newName.Item2;

                    string message = string.Format("File '{0}' has been renamed to '{1}'. ({2})", oldFileName,
                        newFileName, this._retry.CurrentOperationId);
                    _logger.TraceInfo(message);
                    args.Result = RejectedContentDisposition.Retry;
                }
                else
                {
                    // This shouldn't stop the upload
                    String message = String.Format("Content Rejected but no rename could be performed for : {0}   ({1})", oldFileName, this._retry.CurrentOperationId);
                    _logger.TraceInfo(message);
                }
            }

            catch (Exception e)
            {
                _logger.TraceError(e);
            }
        }

        /// <summary>
        /// Splits the path into a file name and a directory and cleans both. It removes reserved
        /// characters from the name, collapses runs of dots, drops a leading dot from the name and
        /// after each separator, drops a trailing dot from the name and before each separator, and
        /// renames blocked extensions by inserting an underscore. If name and directory together
        /// exceed 400 characters, directories are kept from the left while they fit, and a name
        /// that still does not fit becomes a GUID. Returns (file name, directory).
        /// </summary>
        protected Tuple<string, string> GetSanitizedFileName(string oldFileName)
        {
            const int maxLength = 400;
            // The character class removes |, /, :, *, ?, ", <, >, # and % from the file name only;
            // directory names keep them.
            const string fileNameRegEx = @"[\|/|:|*|?|""|<|>|||#|%]";
            const string startSanitizeRegEx = @".";
            const string endSanitizeRegEx = @".";
            var invalidExtensions = new[]
            {
                ".swf", ".aspx", ".ashx", ".asmx", ".json", ".soap", ".svc", ".xamlx", ".master", ".xap", ".jar", ".ascx",
                ".xsf", ".htc"
            };
            string safeFileName = GetSafeFileName(oldFileName);
            string safeDirectoryName = GetSafeDirectoryName(oldFileName) ?? string.Empty;

            safeFileName = Regex.Replace(safeFileName, fileNameRegEx, string.Empty);

            // Repeats because one pass can leave new pairs: a....b becomes a..b and then a.b.
            while (safeFileName.Contains(".."))
            {
                safeFileName = Regex.Replace(safeFileName, @"\.\.", ".");
            }

            // Each loop runs over a one-element array, so only the single '.' rule is applied.
            foreach (string startRegEx in new[] { startSanitizeRegEx })
            {
                safeFileName = safeFileName.StartsWith(startRegEx, StringComparison.CurrentCulture)
                    ? safeFileName.Substring(startRegEx.Length)
                    : safeFileName;
                safeDirectoryName = safeDirectoryName.StartsWith(startRegEx, StringComparison.CurrentCulture)
                    ? safeDirectoryName.Substring(startRegEx.Length)
                    : safeDirectoryName;
                // Example: /Docs/.hidden/x becomes /Docs/hidden/x.
                safeDirectoryName = safeDirectoryName.Replace($@"\{startRegEx}", @"\");
                safeDirectoryName = safeDirectoryName.Replace($"/{startRegEx}", "/");
            }

            foreach (string endRegEx in new[] { endSanitizeRegEx })
            {
                safeFileName = safeFileName.EndsWith(endRegEx, StringComparison.CurrentCulture)
                    ? safeFileName.Remove(safeFileName.Length - endRegEx.Length, endRegEx.Length)
                    : safeFileName;
                // Example: /Docs/dir./x becomes /Docs/dir/x.
                safeDirectoryName = safeDirectoryName.Replace(endRegEx + @"\", @"\");
                safeDirectoryName = safeDirectoryName.Replace(endRegEx + "/", "/");
            }

            foreach (string extension in invalidExtensions)
            {
                if (safeFileName.EndsWith(extension, StringComparison.CurrentCulture))
                {
                    // Only the first matching extension is handled; for example, page.aspx becomes
                    // page._aspx.
                    safeFileName = safeFileName.Replace(extension, "._" + extension.Substring(1));
                    break;
                }
            }

            // The extension is taken after the renaming above, so a changed extension such as
            // ._aspx is what a GUID name keeps.
            string safeFileExtension = GetSafeFileExtension(safeFileName);
            
            // Example: a 380-character directory and a 50-character name total 430.
            // availableLength is min(50, 36) = 36, and since 380 > 364 the directory is rebuilt
            // from its segments while under 364 characters. If the name is still longer than the
            // space left, it becomes a 36-character GUID, with the extension appended if that
            // still fits within 400.
            if (safeFileName.Length + safeDirectoryName.Length > maxLength)
            {
                const int resultMaxLength = 400;
                const int uidLength = 36;
                int availableLength = Math.Min(safeFileName.Length, uidLength);
                if (safeDirectoryName.Length > resultMaxLength - availableLength)
                {
                    string[] safeDirectories = safeDirectoryName.Split('/');
                    // Appends directory names from left to right until resulting path length reaches maximum available length.
                    // Remaining space is reserved for guid and file extension.
                    string directoryPath = string.Empty;
                    // The loop stops at the first segment that does not fit, so later segments are
                    // dropped even when shorter; empty segments, such as the one before a leading
                    // slash, are skipped.
                    for (int i = 0; i < safeDirectories.Length 
                        && directoryPath.Length + safeDirectories[i].Length + 1 < resultMaxLength - availableLength; i++)
                    {
                        if (!string.IsNullOrEmpty(safeDirectories[i]))
                        {
                            directoryPath += string.Format("/{0}", safeDirectories[i]);
                        }
                    }

                    safeDirectoryName = directoryPath;
                }


                if (safeFileName.Length > resultMaxLength - safeDirectoryName.Length)
                {
                    // Guid.ToString() is 36 characters long, the same as uidLength.
                    safeFileName = Guid.NewGuid().ToString();
                    // Try to preserve original extension
                    if (safeDirectoryName.Length + safeFileName.Length + safeFileExtension.Length <= maxLength)
                    {
                        safeFileName += safeFileExtension;
                    }
                }
            }

            return new Tuple<string, string>(safeFileName, safeDirectoryName);
        }

        /// <summary>
        /// Returns the text after the last / or \, an empty string when the path ends with a
        /// separator, and the whole input when there is no separator. Example: /Docs/a.txt gives
        /// a.txt.
        /// </summary>
        private string GetSafeFileName(string fullPath)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(fullPath, "fullPath");

            string safeFileName = string.Empty;

            int indexOfLastPathSeparator = fullPath.LastIndexOfAny(new char[] { '/', '\\' });

            if (indexOfLastPathSeparator >= 0 && fullPath.Length > indexOfLastPathSeparator)
            {
                safeFileName = fullPath.Substring(indexOfLastPathSeparator + 1);
            }
            else if (indexOfLastPathSeparator == fullPath.Length)
            {
                safeFileName = string.Empty;
            }
            else
            {
                safeFileName = fullPath;
            }

            return safeFileName;
        }

        /// <summary>
        /// Takes the file-name part and returns everything from its last dot onward, dot included;
        /// a name without a dot gives an empty string. Example: /Docs/a.tar.gz gives .gz.
        /// </summary>
        private string GetSafeFileExtension(string fullPath)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(fullPath, "fullPath");

            string safeFileExt = string.Empty;
            string safeFileName = GetSafeFileName(fullPath);

            int indexOfExt = safeFileName.LastIndexOf('.');

            if (indexOfExt >= 0 && safeFileName.Length > indexOfExt)
            {
                safeFileExt = safeFileName.Substring(indexOfExt);
            }
            else
            {
                safeFileExt = string.Empty;
            }

            return safeFileExt;
        }

        /// <summary>
        /// Returns everything before the last / or \. Without a separator the whole input comes
        /// back, not an empty string. Example: /Docs/a.txt gives /Docs.
        /// </summary>
        private string GetSafeDirectoryName(string fullPath)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(fullPath, "fullPath");

            string safeDirectoryPath = string.Empty;

            int indexOfLastPathSeparator = fullPath.LastIndexOfAny(new char[] { '/', '\\' });

            if (indexOfLastPathSeparator >= 0)
            {
                safeDirectoryPath = fullPath.Substring(0, indexOfLastPathSeparator);
            }
            else
            {
                safeDirectoryPath = fullPath;
            }

            return safeDirectoryPath;
        }

        /// <summary>
        /// Fetches the item's sharing information and reports whether any sharing link has a kind
        /// other than Direct and a non-blank URL. Null information or a null link list counts as
        /// not shared. Each call is a separate round trip, so mapping items through MapToCore costs
        /// one extra request per file or folder.
        /// </summary>
        private Boolean IsItemSharedViaLink(ListItem item)
        {
            ObjectSharingInformation sharingInformation = null;
            _retry.Execute(() =>
                {
                    sharingInformation = ObjectSharingInformation.GetObjectSharingInformation(OperationScope.Current.ClientContext,
                        item, true, true, true, true, false, false, false);
                    OperationScope.Current.ClientContext.Load(sharingInformation);
                    OperationScope.Current.ClientContext.ExecuteQuery();
                });

            return sharingInformation?.SharingLinks?.Any(s => s.LinkKind != SharingLinkKind.Direct && !string.IsNullOrWhiteSpace(s.Url)) ?? false;
        }

        /// <summary>
        /// Reads the first Retry-After value as whole seconds; for example, 120 gives two minutes.
        /// A missing header gives TimeSpan.Zero, which OnOverrideDelay treats as no override.
        /// </summary>
        private TimeSpan FetchRetryHeaderValue<T>(ResponseException<T> responseException) where T : class
        {
            if (responseException.Response.Headers.TryGetValues("Retry-After", out IEnumerable<string> retryAfterVal))
            {
                return new TimeSpan(0, 0, Convert.ToInt32(retryAfterVal.First()));
            }

            return TimeSpan.Zero;
        }

        #endregion

        #region IDisposable, ProtectedDispose Methods

        /// <summary>
        /// The base class has nothing to release; both Dispose() and the finalizer route here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Resolves the list for url and loads its title, base type and root folder path. Access
        /// denial becomes TenantAdminIsNotSiteAdminException, with the current user loaded only to
        /// name them in the message. The file-not-found server code becomes
        /// ResourceNotFoundException. Both are captured inside the retried action and thrown after
        /// it, so the retry policy sees a completed attempt and does not repeat them.
        /// </summary>
        protected List LoadList(string url)
        {
            Exception ferriedException = null;
            List list = null;
            _retry.Execute(() =>
            {
                try
                {
                    // Callers pass file, folder and list paths alike as url.
                    list = OperationScope.Current.ClientContext.Web.GetListUsingPath(ResourcePath.FromDecodedUrl(url));
                    OperationScope.Current.ClientContext.Load(list, l => l.Title, l => l.BaseType, l => l.RootFolder,
                        l => l.RootFolder.ServerRelativePath);
                    OperationScope.Current.ClientContext.ExecuteQuery();
                }
                catch (ServerUnauthorizedAccessException)
                {
                    LoadCurrentUserIfRequired();

                    var message = string.Format(
                        "The authenticated user '{0}' in this connection does not have site collection admin rights on site collection '{1}'.",
                        OperationScope.Current.ClientContext.Web.CurrentUser.Title, url);

                    ferriedException = new TenantAdminIsNotSiteAdminException(message)
                    {
                        Detail = message
                    };
                }
                catch (ServerException ex)
                {
                    // This can be returned in favor of ServerUnauthorizedAccessException
                    // when both occur preserve previous exception-generating behavior.
                    if (ex.ServerErrorCode == (int)OneDriveHttpStatusCode.FileNotFound)
                    {
                        ferriedException = new ResourceNotFoundException(ex.Message, ex);
                    }
                    else
                    {
                        throw;
                    }
                }
            });

            // The captured exception is thrown outside Execute so the retry handlers never see it.
            if (ferriedException != null)
                throw ferriedException;

            return list;
        }

        /// <summary>
        /// Runs a CAML query against the list and loads the items with their default properties in
        /// one retried round trip.
        /// </summary>
        protected ListItemCollection LoadItems(CamlQuery cQuery, List list)
        {
            ListItemCollection listItems = null;

            _retry.Execute(() =>
            {
                listItems = list.GetItems(cQuery);
                OperationScope.Current.ClientContext.Load(listItems);
                OperationScope.Current.ClientContext.ExecuteQuery();
            });
            return listItems;
        }

        /// <summary>
        /// Lists up to limit items under parent, or all of them when limit is negative, fetching
        /// pages of up to MAX_ROW_LIMIT rows ordered by directory and then leaf name. When parent
        /// is the list root, no folder path is set; otherwise the query is scoped to parent.Id.
        /// Limits above MAX_ROW_LIMIT are rejected, pointing callers to the continuation-based
        /// enumeration.
        /// </summary>
        protected IList<ILocation> EnumerateFolder(ILocation parent, int limit)
        {
            // Checked before any server call is made.
            if (string.IsNullOrEmpty(parent.Id))
            {
                throw new ArgumentException("Folder id was not specified", "parent");
            }

            IList<ILocation> result = new List<ILocation>();
            List list = LoadList(parent.Id);
            // The limit check runs after LoadList, so a bad parent fails with the list error
            // before the limit is checked.
            if (limit > MAX_ROW_LIMIT)
            {
                throw new ArgumentOutOfRangeException(string.Format(
                    "Limit should be less then {0}, please use EnumerateResourceWithContinuationAsync to get all results",
                    MAX_ROW_LIMIT));
            }

            ListItemCollectionPosition itemPosition = null;

            // A negative limit means no limit, so every page asks for the full MAX_ROW_LIMIT rows.
            int innerLimit = limit < 0 ? MAX_ROW_LIMIT : limit;
            do
            {
                // Example: limit 3000 asks for 3000 rows in one page and stops. With limit -1,
                // each page asks for 5000 rows and the loop continues while the server returns a
                // position.
                if (limit >= 0 && limit - result.Count < MAX_ROW_LIMIT)
                {
                    innerLimit = limit - result.Count;
                }

                var query = new CamlQuery();
                query.ListItemCollectionPosition = itemPosition;
                // When the context URL plus the root folder name ends with parent.Id, the parent
                // is the list root and the query runs unscoped; otherwise it is limited to that
                // folder.
                if (!string.Format("{0}/{1}", OperationScope.Current.ClientContext.Url.TrimEnd('/'), list.RootFolder.Name)
                    .EndsWith(parent.Id))
                {
                    query.FolderServerRelativePath = ResourcePath.FromDecodedUrl(parent.Id);
                }

                // Override=TRUE replaces any view ordering, so sorting by FileDirRef then
                // FileLeafRef gives a fixed order that the paging positions follow.
                query.ViewXml = string.Format(@"<View>
                                     <Query>
                                        <OrderBy Override=""TRUE"">
                                            <FieldRef Name=""FileDirRef"" Ascending=""TRUE"" /><FieldRef Name=""FileLeafRef"" Ascending=""TRUE"" />
                                        </OrderBy>
	                                 </Query><RowLimit>{0}</RowLimit>
                                   </View>", innerLimit);

                ListItemCollection itemCollection = LoadItems(query, list);
                // A null position from the server marks the last page and ends the loop.
                itemPosition = itemCollection.ListItemCollectionPosition;

                foreach (ListItem item in itemCollection)
                {
                    result.Add(MapToCore(item));
                }
            } while (itemPosition != null && (limit < 0 || result.Count < limit));


            return result;
        }

        /// <summary>
        /// Returns one page of items under parent, resuming from continuationToken when given; the
        /// token is the server's PagingInfo string. The page size is limit, clamped to
        /// MAX_ROW_LIMIT when negative or larger. The returned token is the next page's PagingInfo,
        /// or empty after the last page. Despite the async signature, all work runs synchronously.
        /// </summary>
        protected async Task<IContinuableList<ILocation>> EnumerateFolderAsync(ILocation parent, int limit,
            String continuationToken)
        {
            IList<ILocation> result = new List<ILocation>();
            List list = LoadList(parent.Id);
            ListItemCollectionPosition itemPosition = null;
            var resultContinuationToken = string.Empty;
            // An empty token starts from the first page.
            if (!String.IsNullOrEmpty(continuationToken))
            {
                itemPosition = new ListItemCollectionPosition();
                itemPosition.PagingInfo = continuationToken;
            }

            // Example: -1 and 8000 both become 5000, while 200 stays 200.
            limit = limit < 0 || limit > MAX_ROW_LIMIT ? MAX_ROW_LIMIT : limit;
            var query = new CamlQuery();
            query.ListItemCollectionPosition = itemPosition;
            if (!string
                .Format("{0}/{1}", OperationScope.Current.ClientContext.Url.TrimEnd('/'), list.RootFolder.Name)
                .EndsWith(parent.Id))
            {
                query.FolderServerRelativePath = ResourcePath.FromDecodedUrl(parent.Id);
            }

            query.ViewXml = String.Format(@"<View>
                                     <Query>
                                        <OrderBy Override=""TRUE"">
                                            <FieldRef Name=""FileDirRef"" Ascending=""TRUE"" /><FieldRef Name=""FileLeafRef"" Ascending=""TRUE"" />
                                        </OrderBy>
	                                 </Query><RowLimit>{0}</RowLimit>
                                   </View>", limit);

            ListItemCollection itemCollection = LoadItems(query, list);
            itemPosition = itemCollection.ListItemCollectionPosition;
            if (itemPosition != null)
            {
                resultContinuationToken = itemPosition.PagingInfo;
            }

            foreach (ListItem item in itemCollection)
            {
                result.Add(MapToCore(item));
            }

            return new CloudResources<ILocation>()
            {
                Resources = result,
                ContinuationToken = resultContinuationToken
            };
        }

        /// <summary>
        /// Lists the stored versions of the file named by the container's ParentId, newest first,
        /// as CloudFileVersion entries. Each entry's id is the version Url, and its download and
        /// resource URLs are the site URL joined with that Url. A file without stored versions
        /// gives an empty list.
        /// </summary>
        protected IList<ILocation> EnumerateFileVersions(ILocation container, int limit)
        {
            //Convert to proper filetype for this method
            var tempVersion = (CloudFileVersion)container;

            FileVersionCollection versions = null;

            File file = null;
            _retry.Execute(() =>
            {
                file = OperationScope.Current.ClientContext.Web
                    .GetFileByServerRelativePath(ResourcePath.FromDecodedUrl(tempVersion.ParentId));
                OperationScope.Current.ClientContext.Load(file, f => f.Name);
                versions = file.Versions;
                OperationScope.Current.ClientContext.Load(versions);
                OperationScope.Current.ClientContext.ExecuteQuery();
            });

            var colVersions = new List<ILocation>();

            // The methods returns a list of file versions.
            // An empty list will be returned if the requested file hasn't any versions.

            var parentFolderPath = Extensions.GetItemHierarchy(tempVersion, tempVersion.ParentId);

            // When the item hierarchy contains the file name, /name is removed to leave the folder
            // path, which is stored as the ItemPath property. Example: /Docs/sub/a.txt with file
            // a.txt gives /Docs/sub.
            var index2DeletePath = parentFolderPath.Contains(file.Name)
                ? parentFolderPath.Replace("/" + file.Name, "")
                : parentFolderPath;

            // Version.Parse needs labels such as 3.0 or 2.1; ordering is numeric, so 10.0 sorts
            // above 9.0.
            foreach (var version in versions.OrderByDescending(v => Version.Parse(v.VersionLabel)))
            {
                var spvs = new CloudFileVersion();
                spvs.ParentId = tempVersion.ParentId;
                spvs.Id = version.Url;

                //Trim the url string to get just the filename

                spvs.Filename = file.Name;

                Uri uri = new Uri(OperationScope.Current.ClientContext.Site.Url);

                spvs.DownloadUrl = uri.ToString() + "/" + version.Url;

                spvs.Version = version.VersionLabel;
                if (version.CreatedBy != null)
                {
                    spvs.CreatedBy = version.CreatedBy.Email;
                }

                spvs.Created = version.Created;
                // LastModified is set to the version's creation time, as versions carry no
                // separate modified time here.
                spvs.LastModified = version.Created;
                spvs.AsOf = DateTime.UtcNow;
                spvs.Extension = Path.GetExtension(spvs.Filename);
                spvs.Size = version.Size;
                spvs.Platform = tempVersion.Platform;
                // SharePointOnline versions are DocumentVersion, the type
                // DownloadResourceContentAsync checks before scoping by ParentId; other platforms
                // get FileVersion.
                spvs.ResourceType = tempVersion.Platform == PlatformType.SharePointOnline
                    ? PlatformResourceType.DocumentVersion
                    : PlatformResourceType.FileVersion;
                spvs.ResourceUrl = uri.ToString() + "/" + version.Url;
                spvs.AddProperty(PlatformProperties.ItemPath, index2DeletePath);

                colVersions.Add(spvs);
            }

            return colVersions;
        }

        /// <summary>
        /// Finds the item whose FileRef equals id anywhere in its list and maps it. No match
        /// returns null; if several matched, the last one mapped would be returned.
        /// </summary>
        protected ILocation RequestFileResource(string id)
        {
            ILocation resource = null;
            // Get a reference to the library that contains the file by the path.
            List library = LoadList(id);
            //Use a CAML query to find the file with the specified url
            // Sending the core the root level to get all nested file items
            XDocument xml =
                XDocument.Parse(
                    "<View Scope='RecursiveAll'><Query><Where><Eq><FieldRef Name='FileRef' /><Value Type='Url'></Value></Eq></Where></Query></View>");

            xml.Descendants("Value").First().Value = id.TrimStart('/');
            var query = new CamlQuery();
            query.ViewXml = xml.ToString();
            ListItemCollection items = LoadItems(query, library);
            foreach (ListItem item in items)
            {
                resource = MapToCore(item);
            }

            return resource;
        }

        /// <summary>
        /// Maps the web of the current scope, which the caller opened for id. Loads the properties
        /// the web mapper reads, including the author's email and the child webs.
        /// </summary>
        protected ILocation RequestWebResource(string id)
        {
            Microsoft.SharePoint.Client.Web oWebsite = null;

            // Pull all properties that we care about from the Web
            _retry.Execute(() =>
            {
                oWebsite = OperationScope.Current.ClientContext.Web;
                OperationScope.Current.ClientContext.Load(oWebsite, website => website.Created,
                    website => website.Author.Email, website => website.Description,
                    website => website.Id, website => website.RootFolder.ServerRelativeUrl,
                    website => website.LastItemModifiedDate, website => website.Webs, website => website.Title);
                OperationScope.Current.ClientContext.ExecuteQuery();
            });

            return MapToCore(oWebsite);
        }

        /// <summary>
        /// Gets the list whose URL is id and loads the properties the list mapper reads. The
        /// file-not-found server code becomes ResourceNotFoundException, captured inside the retry
        /// so it is thrown once, after Execute returns.
        /// </summary>
        protected ILocation RequestListResource(string id)
        {
            Exception ferriedException = null;
            // Get a list by URL
            List list = null;
            _retry.Execute(() =>
            {
                list = OperationScope.Current.ClientContext.Web.GetList(id);
                // Pull all properties that we care about from the List
                OperationScope.Current.ClientContext.Load(list, l => l.Created, l => l.Description, l => l.Hidden,
                    l => l.Id, l => l.RootFolder.ServerRelativeUrl, l => l.LastItemModifiedDate, l => l.Title);
                try
                {
                     OperationScope.Current.ClientContext.ExecuteQuery();
                }
                catch (ServerException e)
                {
                    // For personal sites
                    if (e.ServerErrorCode == (int)OneDriveHttpStatusCode.FileNotFound)
                    {
                        ferriedException = new ResourceNotFoundException(e.Message, e);
                    }
                    else
                    {
                        throw;
                    }
                }
                

            });
            
            if (ferriedException != null)
                throw ferriedException;

            return MapToCore(list);
        }

        /// <summary>
        /// Creates a folder item named toCreate.Name. The target folder is the list's root folder
        /// when parent is the list itself, or parent.Id when parent is a CloudFolder. Authorship
        /// fields are copied for tenant-scoped requests, Title is set to the trimmed name, and the
        /// item is saved without a new version. Conflicts and over-long names become typed
        /// exceptions; on success the folder is read back at FolderPath/Title.
        /// </summary>
        protected async Task<ILocation> CreateFolderAsync(CloudFolder toCreate, ILocation parent,
            bool shouldPreserveAuthorship)
        {
            Brabefen.Cloud.Core.Server.Interfaces.Utilities.Guard.ArgumentNotNull(toCreate, "toCreate");

            List list = LoadList(parent.Id);
            var info = new ListItemCreationInformationUsingPath
            {
                UnderlyingObjectType = FileSystemObjectType.Folder,
                LeafName = ResourcePath.FromDecodedUrl(toCreate.Name)
            };
            // Here the list Title, not the root folder name used in enumeration, decides whether
            // parent is the list itself.
            if (string.Format("{0}/{1}", OperationScope.Current.ClientContext.Url.TrimEnd('/'), list.Title).EndsWith(
                parent.Id))
            {
                info.FolderPath = ResourcePath.FromDecodedUrl(list.RootFolder.ServerRelativeUrl);
            }
            else if (parent is CloudFolder)
            {
                info.FolderPath = ResourcePath.FromDecodedUrl(parent.Id);
            }

            ListItem newItem = null;

            _retry.Execute(() =>
            {
                try
                {
                    newItem = list.AddItemUsingPath(info);

                    // Authorship fields are written on the new item before the same save, so no
                    // extra round trip is needed.
                    if (shouldPreserveAuthorship && _cn.TenantScoped)
                    {
                        UpdateAuthorshipFieldsForItem(toCreate, newItem);
                    }

                    // Title is also what the read-back path at the end is built from.
                    newItem["Title"] = toCreate.Name.Trim();
                    newItem.UpdateOverwriteVersion();
                }
                catch (ArgumentException e)
                {
                    // AddItemUsingPath rejects an invalid leaf name with this exact message before
                    // any request; it is reported as a name-too-long conflict.
                    if (e.Message.ToString().Equals("The 'parameters.LeafName' argument is invalid."))
                    {
                        throw new NameTooLongConflict();
                    }
                    else
                    {
                        throw;
                    }
                }

                try
                {
                    // ExecuteQuery has its own try so server conflicts are handled apart from the
                    // argument errors raised while queuing.
                    OperationScope.Current.ClientContext.ExecuteQuery();
                }
                catch (ServerException ex)
                {
                    // Catching the scenario where AddItem gets called and the folder exists already
                    // if we have Current.ClientContext then we should have this rest of the properties
                    // and there is not need to check if they are actually there
                    if (ex.ServerErrorCode == (int)OneDriveHttpStatusCode.FolderConflict)
                    {
                        // ExistingLocationId points at FolderPath plus the trimmed name, the
                        // folder that already exists.
                        var conflict = new AlreadyExistsConflictException();
                        conflict.ExistingResourceType = PlatformResourceType.Folder;
                        conflict.ExistingLocationId = string.Format("{0}/{1}", info.FolderPath.DecodedUrl,
                                                                    toCreate.Name.Trim());
                        throw conflict;
                    }

                    if (ex.ServerErrorCode == (int)OneDriveHttpStatusCode.StructureTooLong)
                    {
                        throw new NameTooLongConflict();
                    }

                    throw;
                }
            });
            // The Title read from the new item is the trimmed name set above, so the path matches
            // the folder just created.
            return await RequestResourceAsync(string.Format("{0}/{1}", info.FolderPath.DecodedUrl, (newItem["Title"]).ToString()), PlatformResourceType.Folder)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the query over a list in windows of item IDs so no request returns more than
        /// MAX_ROW_LIMIT rows. Each pass adds ID &gt;= start and ID &lt; start + 5000 to the
        /// caller's filter, scopes to containerId when given, and maps results until limit is
        /// reached. Passes continue while more results are wanted and the window start has not
        /// passed the highest ID. A negative limit means no limit; large limits only log a warning.
        /// </summary>
        protected IList<ILocation> GetSearchResultFromList(List lib, IQueryOptions query, int limit,
            string containerId = "")
        {
            var cQuery = new CamlQuery();
            IList<ILocation> result = new List<ILocation>();
            // The lowest ID opens the first window; an empty list gives 0.
            var listStartItemId = GetFirstItemIdFromList(lib);
            if (limit > MAX_ROW_LIMIT)
            {
                _logger.TraceWarning(
                    ($"Detected potentially dangerous call Search method with unreasonable high " +
                     $"limit ({limit}) specified.\r\n") +
                    "This can lead to process hang and memory leaks");
            }

            // Int32.MaxValue stands for no limit, so the loop then stops only when the ID range is
            // exhausted.
            if (limit < 0)
            {
                limit = Int32.MaxValue;
                _logger.TraceWarning(@"Detected potentially dangerous call Search method without limit specified.
                            This can lead to process hang and memory leaks");
            }

            // Example: lowest ID 1 and highest 12000 give windows [1, 5001), [5001, 10001) and
            // [10001, 15001); after the third pass the start is 15001, above 12000, so the loop
            // ends.
            var ret = 1;
            var listEndItemId = listStartItemId + MAX_ROW_LIMIT;
            do
            {
                var visitor = new SharePointFilterVisitor();
                // Each pass builds fresh View XML for the current window, always capped at
                // MAX_ROW_LIMIT rows.
                cQuery.ViewXml = this.ConvertToCamlQuery(query, visitor, listStartItemId, listEndItemId,
                                                        MAX_ROW_LIMIT);

                if (!String.IsNullOrEmpty(containerId))
                {
                    cQuery.FolderServerRelativePath = ResourcePath.FromDecodedUrl(containerId);
                }

                ListItemCollection items = LoadItems(cQuery, lib);

                foreach (ListItem item in items)
                {
                    // Items beyond limit in the last window are fetched from the server but not
                    // mapped.
                    if (result.Count == limit)
                        break;
                    result.Add(MapToCore(item));
                }

                listStartItemId += MAX_ROW_LIMIT;
                listEndItemId = listStartItemId + MAX_ROW_LIMIT;
                // The highest ID is read again after each pass, so items added during the search
                // extend the range.
                ret = GetFirstItemIdFromList(lib, true);
            } while (result.Count < limit && listStartItemId <= ret);

            return result;
        }

        /// <summary>
        /// Returns the lowest item ID in the list, or the highest with fromTheEnd, by ordering on
        /// ID across all folders and taking one row; an empty list gives 0.
        /// </summary>
        private int GetFirstItemIdFromList(List list, bool fromTheEnd = false)
        {
            var firstItemId = 0;
            var cQuery = new CamlQuery();
            cQuery.ViewXml = $@"<View Scope='RecursiveAll'>
                                <Query><OrderBy Override='TRUE'><FieldRef Name='ID' Ascending='{(fromTheEnd ? "FALSE" : "TRUE")}' /></OrderBy></Query><RowLimit>1</RowLimit></View>";
            ListItemCollection listItems = null;
            _retry.Execute(() =>
            {
                listItems = list.GetItems(cQuery);
                OperationScope.Current.ClientContext.Load(listItems);
                OperationScope.Current.ClientContext.ExecuteQuery();
            });
            if (listItems != null && listItems.Count > 0)
                firstItemId = Convert.ToInt32(listItems[0].Id);

            return firstItemId;
        }
        
        /// <summary>
        /// Builds the View XML for one ID window. The caller's Where is combined with the ID
        /// bounds, converted by the visitor into a CAML Where clause, and followed by the row
        /// limit. If the visitor cannot parse the filter, the Query element stays empty and only
        /// the row limit applies.
        /// </summary>
        private string ConvertToCamlQuery(IQueryOptions query, SharePointFilterVisitor visitor, int startId, int endId, int limit)
        {
            // Changed to use scopes default row limit if -1 is passed as limit to method.
            limit = limit == -1 ? MAX_ROW_LIMIT : limit;

            var viewXml = new StringBuilder();
            viewXml.Append("<View Scope='RecursiveAll'><Query>");

            var processingQuery = FilterBuilder.QueryOptions();

            var endIdFilter = FilterBuilder.IsLessThan("ID", endId);
            var startIdFilter = FilterBuilder.IsGreaterThanOrEqual("ID", startId);
            // And() skips a null operand, so with no Where this is And(startIdFilter, endIdFilter).
            processingQuery.Where =
                FilterBuilder.And(startIdFilter,
                FilterBuilder.And(endIdFilter, query.Where));

            // FilterWhereClause is appended only when parsing succeeded.
            if (visitor.ParseWhereString(processingQuery.Where))
            {
                viewXml.Append(visitor.FilterWhereClause);
            }

            viewXml.Append($"</Query><RowLimit>{limit}</RowLimit></View>");
            return viewXml.ToString();
        }

        /// <summary>
        /// Files and folders go through their mappers and then get IsSharedViaLink, which costs one
        /// extra server call per item; invalid and web items map to null.
        /// </summary>
        protected ILocation MapToCore(ListItem item)
        {
            ILocation result = null;
            var contentType = item.FileSystemObjectType;
            
            switch (contentType)
            {
                case FileSystemObjectType.Invalid:
                    break;
                case FileSystemObjectType.File:
                    CloudFile cloudFile = _fileMapper.MapFrom(item);
                    if (cloudFile != null)
                    {
                        cloudFile.IsSharedViaLink = IsItemSharedViaLink(item);
                    }
                    result = cloudFile;

                    break;
                case FileSystemObjectType.Folder:
                    CloudFolder cloudFolder = _folderMapper.MapFrom(item);
                    if (cloudFolder != null)
                    {
                        cloudFolder.IsSharedViaLink = IsItemSharedViaLink(item);
                    }
                    result = cloudFolder;

                    break;
                case FileSystemObjectType.Web:
                    break;
            }

            return result;
        }

        /// <summary>
        /// Recycle bin files and folders use their own mappers; None and Web items map to null.
        /// </summary>
        protected ILocation MapToCore(RecycleBinItem item)
        {
            ILocation result = null;

            switch (item.ItemType)
            {
                case RecycleBinItemType.File:
                    result = _recycleFileMapper.MapFrom(item);
                    break;
                case RecycleBinItemType.Folder:
                    result = _recycleFolderMapper.MapFrom(item);
                    break;
                case RecycleBinItemType.None:
                    break;
                case RecycleBinItemType.Web:
                    break;
            }

            return result;
        }

        /// <summary>
        /// The file's ListItemAllFields must be loaded for the sharing check, as the upload path
        /// does before calling this.
        /// </summary>
        protected ILocation MapToCore(File pFile)
        {
            CloudFile cloudFile = _fileMapperFromFile.MapFrom(pFile);

            if (cloudFile != null)
            {
                cloudFile.IsSharedViaLink = IsItemSharedViaLink(pFile.ListItemAllFields);
            }

            return cloudFile;
        }

        protected ILocation MapToCore(List item)
        {
            return _listMapper.MapFrom(item);
        }

        protected ILocation MapToCore(Microsoft.SharePoint.Client.Web item)
        {
            return _webMapper.MapFrom(item);
        }

        protected IPlatformSecurityPrincipal MapRoleAssignmentToCore(RoleAssignment roleAssignment)
        {
            return _platformSecurityPrincipalMapper.MapFrom(roleAssignment);
        }

        #endregion

        #region Overloaded Operators

        /// <summary>
        /// Formats as connection name then platform, for example Finance SharePointOnline, or (not
        /// connected) before OpenAsync. Reading PlatformType throws on a session that does not
        /// override it.
        /// </summary>
        public static implicit operator string(SharePointCommonPlatformSession session)
        {
            return string.Format("{1} {0}", session.PlatformType, session._cn != null ? session._cn.Name : "(not connected)");
        }

        /// <summary>
        /// Uses the implicit string conversion above.
        /// </summary>
        public override string ToString()
        {
            return (string)this;
        }

        #endregion

        #region Internal Methods
        
        /// <summary>
        /// Per-call upload helper. The constructor rewinds a seekable source, or copies a
        /// non-seekable one into a temporary stream, and wraps the result in
        /// NonClosingStreamWrapper. upload() sends content up to the configured chunk size in one
        /// request and larger content through StartUpload, ContinueUpload and FinishUpload.
        /// Disposition and IsContentRejection are updated by the session's retry hook between
        /// attempts.
        /// </summary>
        private class FileUpload : IDisposable
        {
            private SharePointCommonPlatformSession plaformSession { get; set; }

            private CloudFile file { get; set; }

            private NonClosingStreamWrapper stream { get; set; }

            private int chunkByteSize { get; set; }

            public RejectedContentDisposition Disposition { get; set; }

            public bool IsContentRejection { get; set; }

            /// <summary>
            /// One hour in milliseconds, applied to the client context before each content request.
            /// </summary>
            private int uploadTimeout = 3600000;

            private Stream tempStream;

            private IConfigurationManager _configManager;

            public FileUpload(SharePointCommonPlatformSession plaformSession, IConfigurationManager configManager, CloudFile file,
                Stream stream, RejectedContentDisposition rejectedContentDisposition,
                bool isContentRejection)
            {
                this.plaformSession = plaformSession;
                this.file = file;

                // chunking will break for rejected content, so we have to format the data before splitting
                // max upload size is 4 megabytes, so a stream could be much bigger.
                Stream streamToUse = null;

                this.Disposition = rejectedContentDisposition;
                this.IsContentRejection = isContentRejection;
                this._configManager = configManager;
                // A seekable source is used directly, while a non-seekable one is first copied
                // into a TempStream so its length is known and it can be read again.
                if (stream.CanSeek)
                {
                    // Rewinding makes the upload start from the first byte even if the caller left
                    // the stream part-way through.
                    if (stream.Position != 0)
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                    }

                    streamToUse = stream;
                }
                else
                {
                    streamToUse = new TempStream(4 * 1024 * 1024);
                    this.tempStream = streamToUse;
                    StreamHelper.CopyStreamData(this, stream, streamToUse, null);
                }

                if (streamToUse.CanSeek && streamToUse.Position != 0)
                {
                    streamToUse.Seek(0, SeekOrigin.Begin);
                }

                this.stream = new NonClosingStreamWrapper(streamToUse);
                // The setting is in megabytes, and a missing value counts as 1, giving 1,048,576
                // bytes. Example: a setting of 4 gives 4,194,304-byte chunks.
                this.chunkByteSize = Convert.ToInt32(_configManager.GetSetting("OneDriveUploadFileChunkSize") ?? "1") * 1024 * 1024;
            }

            /// <summary>
            /// Rewinds and picks a single request or a chunked upload by comparing the stream
            /// length with chunkByteSize; a stream exactly chunkByteSize long goes in one request.
            /// </summary>
            public File upload(IRetryPolicy uploadRetry)
            {
                try
                {
                    if (!stream.CanSeek)
                    {
                        this.stream = new NonClosingStreamWrapper(stream.BaseStream);
                    }

                    this.stream.Seek(0, SeekOrigin.Begin);

                    // Example: with 1 MB chunks, a 700 KB file goes in one request, while a 3 MB
                    // file takes an empty create followed by start, continue and finish calls.
                    if (this.stream.Length <= this.chunkByteSize)
                    {
                        return uploadFile(uploadRetry);
                    }
                    else
                    {
                        return this.chunkUploadFile(uploadRetry);
                    }
                }
                catch
                {
                    throw;
                }
            }

            /// <summary>
            /// Adds the file at ParentId/Filename and returns a reference to it. With isEmpty it
            /// writes a zero-length stream, which is how chunked uploads create the file before
            /// starting the session. An empty ParentId defaults to the root folder of the Documents
            /// list under the context URL. The returned File has no properties loaded; the session
            /// loads what it needs afterwards.
            /// </summary>
            private File uploadFile(IRetryPolicy uploadRetry, bool isEmpty = false)
            {
                File newFileObj = null;
                var fileParam = new FileCollectionAddParameters();
                Stream contentStream = new MemoryStream();
                ResourcePath filePath = null;

                uploadRetry.Execute(() =>
                {
                    // With rejected content and an Ignore disposition, nothing is written on this
                    // attempt.
                    if (IsContentRejection && Disposition == RejectedContentDisposition.Ignore)
                    {
                        return;
                    }

                    // isEmpty swaps in a zero-length stream in place of the content.
                    contentStream = !isEmpty ? stream : new MemoryStream();

                    if (String.IsNullOrWhiteSpace(file.ParentId))
                    {
                        String webRelativeUrl = String.Format("{0}/Documents",
                            OperationScope.Current.ClientContext.Url.TrimEnd('/'));
                        file.ParentId = plaformSession.LoadList(webRelativeUrl).RootFolder.ServerRelativeUrl;
                    }

                    filePath = ResourcePath.FromDecodedUrl($@"{file.ParentId}/{file.Filename}");

                    // An entry without an id is treated as new, so an existing file is not
                    // replaced; an entry with an id overwrites the file at that path.
                    if (String.IsNullOrEmpty(file.Id))
                    {
                        fileParam.Overwrite = false;
                    }
                    else
                    {
                        fileParam.Overwrite = true;
                    }

                    Folder targetFolder = null;
                    OperationScope.Current.ClientContext.RequestTimeout = this.uploadTimeout;
                    targetFolder = OperationScope.Current.ClientContext.Web.GetFolderByServerRelativePath(ResourcePath
                        .FromDecodedUrl(file.ParentId));
                    if (String.IsNullOrWhiteSpace(file.ParentId))
                    {
                        OperationScope.Current.ClientContext.Load(targetFolder, f => f.ServerRelativePath);
                        OperationScope.Current.ClientContext.ExecuteQuery();
                    }
                    targetFolder.Files.AddUsingPath(filePath,
                    fileParam, contentStream);
                    OperationScope.Current.ClientContext.ExecuteQuery();
                });

                uploadRetry.Execute(() =>
                {
                    newFileObj = OperationScope.Current.ClientContext.Web.GetFileByServerRelativePath(filePath);
                    OperationScope.Current.ClientContext.ExecuteQuery();
                });

                return newFileObj;
            }


            /// <summary>
            /// Reads the stream in chunkByteSize buffers under one upload id. The first chunk
            /// creates an empty file and starts the session, middle chunks continue at the offset
            /// the server returned, and the chunk that reaches the stream length finishes it.
            /// Example: 2.5 MB with 1 MB chunks gives start, continue and a finish with 0.5 MB.
            /// </summary>
            private File chunkUploadFile(IRetryPolicy uploadRetry)
            {
                byte[] buffer = new byte[this.chunkByteSize];
                byte[] lastBuffer = null;
                long fileoffset = 0;
                long totalstreamoffset = 0;
                int bytesRead;
                // One upload id ties the start, continue and finish calls for this file together.
                Guid fileId = System.Guid.NewGuid();
                File objFile = null;

                using (BinaryReader br = new BinaryReader(this.stream))
                {
                    while ((bytesRead = br.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        totalstreamoffset += bytesRead;
                        // fileoffset is 0 only before the first chunk, because StartUpload returns
                        // the number of bytes accepted so far.
                        if (fileoffset == 0)
                        {
                            fileoffset = this.startUpload(fileId, buffer, uploadRetry);
                        }
                        else if (totalstreamoffset == this.stream.Length) //last buffer chunk
                        {
                            // The last read may be shorter than the buffer, so only bytesRead
                            // bytes are copied and sent to FinishUpload.
                            uploadRetry.Execute(() =>
                            {
                                lastBuffer = new byte[bytesRead];
                                Array.Copy(buffer, 0, lastBuffer, 0, bytesRead);
                                objFile = finishUpload(fileId, lastBuffer, fileoffset);
                            });
                        }
                        else
                        {
                            fileoffset = this.ContinueUpload(fileId, buffer, fileoffset, uploadRetry);
                        }
                    }
                }

                return objFile;
            }

            /// <summary>
            /// Creates the file empty through uploadFile, starts the chunk session with the first
            /// buffer, and returns the offset the server reports.
            /// </summary>
            private long startUpload(Guid fileId, byte[] stream, IRetryPolicy uploadRetry)
            {
                long bytesUpload = 0;
                // The empty file has to exist before StartUpload can be called on it.
                File objFile = uploadFile(uploadRetry, true);

                uploadRetry.Execute(() =>
                {
                    using (var fs = new System.IO.MemoryStream(stream))
                    {
                        OperationScope.Current.ClientContext.RequestTimeout = uploadTimeout;
                        var res = objFile.StartUpload(fileId, fs);
                        OperationScope.Current.ClientContext.ExecuteQuery();
                        bytesUpload = res.Value;
                    }
                });

                return bytesUpload;
            }

            /// <summary>
            /// Sends one middle chunk to the file at ParentId/Filename and returns the new offset,
            /// which the next call passes back in.
            /// </summary>
            private long ContinueUpload(Guid fileId, byte[] stream, long offset, IRetryPolicy uploadRetry)
            {
                long bytesUpload = 0;

                File objFile =
                    OperationScope.Current.ClientContext.Web
                        .GetFileByServerRelativePath(ResourcePath.FromDecodedUrl($@"{file.ParentId}/{file.Filename}"));
                uploadRetry.Execute(() =>
                {
                    using (var fs = new System.IO.MemoryStream(stream))
                    {
                        OperationScope.Current.ClientContext.RequestTimeout = uploadTimeout;
                        // offset is the byte count the server reported after the previous chunk.
                        var res = objFile.ContinueUpload(fileId, offset, fs);
                        OperationScope.Current.ClientContext.ExecuteQuery();
                        bytesUpload = res.Value;
                    }
                });


                return bytesUpload;
            }

            /// <summary>
            /// Commits the last chunk and returns a fresh reference to the file by its path, which
            /// the session then loads and maps.
            /// </summary>
            private File finishUpload(Guid fileId, byte[] stream, long offset)
            {
                File objFile =
                    OperationScope.Current.ClientContext.Web
                        .GetFileByServerRelativePath(ResourcePath.FromDecodedUrl($@"{file.ParentId}/{file.Filename}"));

                using (var fs = new System.IO.MemoryStream(stream))
                {
                    OperationScope.Current.ClientContext.RequestTimeout = uploadTimeout;
                    objFile = objFile.FinishUpload(fileId, offset, fs);
                    OperationScope.Current.ClientContext.ExecuteQuery();

                    File newFile = OperationScope.Current.ClientContext.Web.GetFileByServerRelativePath(
                        ResourcePath.FromDecodedUrl($@"{file.ParentId}/{file.Filename}"));
                    OperationScope.Current.ClientContext.ExecuteQuery();

                    return newFile;
                }
            }

            /// <summary>
            /// Drops the wrapper and disposes only the temporary copy made for a non-seekable
            /// source; the caller's stream is not disposed here.
            /// </summary>
            public void Dispose()
            {
                this.stream = null;
                this.tempStream?.Dispose();
                this.tempStream = null;
            }
        }

        /// <summary>
        /// Server error codes compared with ServerException.ServerErrorCode to sort failures; each
        /// name is how this class treats the matching code.
        /// </summary>
        private enum OneDriveHttpStatusCode : int
        {
            Conflict = -2130575257,
            TypeBlocked = -2147024891,
            StructureTooLong = -2146232832,
            FolderConflict = -2130245363,
            FileNotFound = -2147024894,
        }

        #endregion
    }
}
