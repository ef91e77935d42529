namespace Brabefen.Cloud.Core.Server.Platform.Google
{
    using Brabefen.Cloud.Core.Interfaces;
    using Brabefen.Cloud.Core.Interfaces.Constants;
    using Brabefen.Cloud.Core.Server.Constants;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.Core.Server.Interfaces.Models;
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Brabefen.Cloud.Core.Server.Models;
    using Brabefen.Cloud.Core.Server.Platform.Google.Mappers;
    using Brabefen.Cloud.Core.Server.Storage;
    using Brabefen.Cloud.Core.Server.Utilities;

    using Brabefen.Cloud.Core.Web;
    using Brabefen.Cloud.Core.Web.Extensions;
    using Brabefen.Cloud.Metrics;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;

    /// <summary>
    /// prepared connection to the Google Drive.
    /// </summary>
    public class GooglePlatformSession : DependencyInjectedObject, IPlatformSession
    {
        /// <summary>
        /// The platform.
        /// </summary>
        private GooglePlatform _platform;

        /// <summary>
        /// The connection.
        /// </summary>
        private ICloudConnection _connection;

        /// <summary>
        /// The request API configuration.
        /// </summary>
        private IRequestConfig _requestApiConfig;

        /// <summary>
        /// The handler.
        /// </summary>
        private IRequestHandler _handler;

        /// <summary>
        /// The handler.
        /// </summary>
        private IBatchRequestHandler _batchHandler;

        /// <summary>
        /// Error string when 403 is thrown when daily limit is exceeded.
        /// </summary>
        private const string DAILY_LIMIT_EXCEEDED = "dailyLimitExceeded";

        /// <summary>
        /// Error string when 403 is thrown when storage limit is exceeded.
        /// </summary>
        private const string STORAGE_LIMIT_EXCEEDED = "quotaExceeded";

        /// <summary>
        /// User rate limit exceeded string use only in 403 exception string to throttle the api request.
        /// </summary>
        private const string USER_RATE_LIMIT_EXCEEDED = "userRateLimitExceeded";

        /// <summary>
        /// The rate limit exceeded.
        /// </summary>
        private const string RATE_LIMIT_EXCEEDED = "rateLimitExceeded";

        /// <summary>
        /// The sharing rate limit exceeded.
        /// </summary>
        private const string SHARING_RATE_LIMIT_EXCEEDED = "sharingRateLimitExceeded";

        /// <summary>
        /// The metric client.
        /// </summary>
        private IMetricServiceClient _metricClient;

        /// <summary>
        /// The locations mapper.
        /// </summary>
        private IMapper<JsonString, List<ILocation>> _locationsMapper;

        /// <summary>
        /// The google API json to locations mapper.
        /// </summary>
        private IMapper<JsonString, List<ILocation>> _googleApiJsonToLocationsMapper;

        /// <summary>
        /// The google API json to location mapper.
        /// </summary>
        private IMapper<JsonString, ILocation> _googleApiJsonToLocationMapper;

        /// <summary>
        /// The google API json to dictionary mapper.
        /// </summary>
        private IMapper<JsonString, Dictionary<string, object>> _googleApiJsonToDictionaryMapper;

        /// <summary>
        /// The google API json to message and attachment mapper.
        /// </summary>
        private IMapper<JsonString, List<ILocation>> _googleApiJsonToMessageAndAttachmentMapper;

        /// <summary>
        /// The location mapper.
        /// </summary>
        private IMapper<JsonString, ILocation> _locationMapper;

        /// <summary>
        /// The retry.
        /// </summary>
        private IRetryPolicy _retry;

        /// <summary>
        /// The metric retry.
        /// </summary>
        private IRetryPolicy _metricRetry;

        private string _asUser = string.Empty;

        /// <summary>
        /// API URIs map
        /// </summary>
        private Dictionary<string, string> API_URIS = new Dictionary<string, string>
                                            {
                                                { "Children", "drive/v2/files/{0}/children" },
                                                { "Files", "drive/v2/files" },
                                                { "File", "drive/v2/files/{0}?alt=media" },
                                                { "FileVersion", "drive/v2/files/{0}?revisionId={1}&alt=media" },
                                                { "Export", "drive/v2/files/{0}/export?mimeType={1}" },
                                                { "ParentList", "drive/v2/files/{0}/parents" },
                                                { "Upload", "upload/drive/v2/files" },
                                                { "Account", "drive/v2/about?fields=name,user,quotaBytesTotal,quotaBytesUsedAggregate" },
                                                { "Users", "admin/directory/v1/users" },
                                                { "User", "admin/directory/v1/users/{0}" },
                                                { "Labels", "gmail/v1/users/{0}/labels" },
                                                { "Messages", "gmail/v1/users/{0}/messages" },
                                                { "Message", "gmail/v1/users/{0}/messages/{1}?fields=id,labelIds,payload/headers,sizeEstimate,payload/parts/body/attachmentId,payload/parts/body/size" },
                                                { "Attachment", "gmail/v1/users/{0}/messages/{1}/attachments/{2}?fields=size" },
                                                {"Batch", "batch" }
                                            };

        /// <summary>
        /// Max limit for the Row
        /// </summary>
        private const int MAX_ROW_LIMIT = 5000;

        /// <summary>
        /// Platform session constructor initializes the platform, mapper, and retry.
        /// </summary>
        ///
        /// <param name="factory">
        /// target platform type.
        /// </param>
        public GooglePlatformSession(ICoreServiceFactory factory, IMetricServiceClient metricClient, Brabefen.Cloud.Platform.Contracts.IPlatformFactory platformFactory)
            : base(factory, "PlatformComponent")
        {
            this._platform = (GooglePlatform)platformFactory.GetPlatform(PlatformType.GooglePlatform);
            this._locationsMapper = new ILocationsFromGoogleDriveJson(factory);
            this._googleApiJsonToLocationsMapper = new ILocationsFromGoogleApiJson(factory);
            this._googleApiJsonToLocationMapper = new ILocationFromGoogleApiJson(factory);
            this._googleApiJsonToDictionaryMapper = new DictionaryFromGoogleApiJson(factory);
            this._googleApiJsonToMessageAndAttachmentMapper = new MessageAndAttachmentFromGoogleApiJson(factory);
            this._locationMapper = new ILocationFromGoogleDriveJson(factory);
            this._retry = factory.GetRetryPolicy("GooglePlatformSession", 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30));
            this._metricRetry = factory.GetRetryPolicy("MetricServiceSession", 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30));
            this._retry.OnBeforeRetry += this.BeforeRetry;
            this._retry.OnIsThrottled += this.OnIsThrottled;
            this._retry.OnOverrideDelay += this.OnOverrideDelay;
            this._retry.OnIsTransient += this.OnIsTransient;
            this._metricClient = metricClient;
        }

        public GooglePlatformSession(ICoreServiceFactory factory, IMetricServiceClient metricClient, IRequestHandler requestHandler)
            : this(factory, metricClient, factory.Resolve<Brabefen.Cloud.Platform.Contracts.IPlatformFactory>())
        {
            this._handler = requestHandler;
            this._handler.OnAuthorize += this.Handler_OnAuthorize;
        }

        /// <summary>
        /// Process before retry request
        /// 
        /// </summary>
        private async Task BeforeRetry(object sender, OnBeforeRetryEventArgs e)
        {
            Guard.ArgumentNotNull(this._connection, "_connection");
            await RenewAccessTokenIfNeededAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Processed when request is throttled
        /// </summary>
        private void OnIsThrottled(object sender, OnIsThrottledEventArgs e)
        {
            bool result = false;
            string exp = e.Exception.ToString();
            if (exp.Contains("403"))
            {
                string[] errors = new string[] { USER_RATE_LIMIT_EXCEEDED, RATE_LIMIT_EXCEEDED, SHARING_RATE_LIMIT_EXCEEDED };
                result = errors.Any(e.Exception.Message.Contains);
            }
            else if (exp.Contains("429") || exp.Contains("503") || exp.Contains("500") || exp.Contains("410"))
            {
                e.Result = true;
                return;
            }

            e.Result = result;
        }

        /// <summary>
        /// Delay response for the throttled request
        /// </summary>
        private void OnOverrideDelay(object sender, OnOverrideDelayEventArgs e)
        {
            if (e.IsThrottled)
            {
                e.ComputedDelay = TimeSpan.FromSeconds(ExponentialDelay(e.RetryCount, 300));
            }
        }

        private void OnIsTransient(object sender, OnIsTransientEventArgs e)
        {
            string[] errors = new string[] { DAILY_LIMIT_EXCEEDED, STORAGE_LIMIT_EXCEEDED };
            e.Result = !errors.Any(e.Exception.Message.Contains);
        }

        /// <summary>
        /// Get exponential delay
        /// </summary>
        /// <param name="retryNumber">The retry count</param>
        /// <param name="maxDelayInSeconds">Maximum delay</param>
        /// <returns></returns>
        private static double ExponentialDelay(int retryNumber, double maxDelayInSeconds)
        {
            var random = new Random();
            double exponentialDelay = (Math.Pow(2, retryNumber)) + ((double)random.Next(1000) / 1000);
            return maxDelayInSeconds < exponentialDelay ? maxDelayInSeconds : exponentialDelay;
        }

        /// <summary>
        /// The renew access token if needed.
        /// </summary>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        protected async Task<bool> RenewAccessTokenIfNeededAsync()
        {
            Guard.ArgumentNotNull(this._connection, "_connection");

            bool toRet = false;
            if (string.IsNullOrEmpty(this._asUser))
            {
                if (!string.IsNullOrEmpty(this._connection.AccessToken))
                {
                    DateTime exp = this._connection.ExpiryDate;
                    exp = exp.ToUniversalTime();
                    if (exp.Subtract(TimeSpan.FromMinutes(5)) > DateTime.UtcNow)
                    {
                        return false;
                    }
                }
            }

            var mgr = this._factory.GetConnectionManager();
            this._connection = mgr.FindConnectionById(this._connection.Id);

            if (string.IsNullOrEmpty(this._asUser))
            {
                if (!string.IsNullOrEmpty(this._connection.AccessToken))
                {
                    DateTime exp = this._connection.ExpiryDate;
                    exp = exp.ToUniversalTime();
                    if (exp.Subtract(TimeSpan.FromMinutes(5)) >= DateTime.UtcNow)
                    {
                        return false;
                    }
                }
            }

            try
            {
                var newConn = await this._platform.RefreshAccessTokenAsync(this._connection, this._asUser).ConfigureAwait(false);
                this._connection = newConn;
                mgr.UpdateConnection(this._connection);
                toRet = true;
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    this._connection.Incomplete = true;
                    mgr.UpdateConnection(this._connection);
                    throw new ConnectionConflict()
                    {
                        PlatformName = PlatformType.GooglePlatform.ToString()
                    };
                }
                else
                {
                    throw;
                }
            }

            return toRet;
        }


        /// <summary>
        /// Override parent function for string conversion of self.
        /// </summary>
        ///
        /// <param name="session">
        /// active session
        /// </param>
        public static implicit operator string(GooglePlatformSession session)
        {
            return string.Format("{1} {0}", session.PlatformType, session._connection != null ? session._connection.Name : "(not connected)");
        }

        /// <summary>
        /// Override parent function for ToString conversion of self.
        /// </summary>
        ///
        /// <returns>
        /// converted string
        /// </returns>
        public override string ToString()
        {
            return this;
        }

        /// <summary>
        /// Frees the resources being used.
        /// </summary>
        public void Close()
        {
        }


        /// <summary>
        /// Event handler to that will be invoked when a content is rejected
        /// </summary>
        ///
        /// <seealso cref="IPlatformSession.OnContentRejected"/>
        public event Brabefen.Cloud.Core.Interfaces.ContentRejectionHandler OnContentRejected;

        /// <summary>
        /// Gets the platform type.
        /// </summary>
        ///
        /// <seealso cref="IPlatformSession.PlatformType"/>
        public PlatformType PlatformType
        {
            get { return PlatformType.GooglePlatform; }
        }

        


        /// <summary>
        /// Opens the connection to the platform.
        /// </summary>
        ///
        /// <seealso cref="IPlatformSession.OpenAsync(ICloudConnection)"/>
        ///
        /// <param name="cn">
        /// name for the cloud connection.
        /// </param>
        /// 
        /// <returns>
        /// True, if the operation succeeded.
        /// </returns>
        public Task<bool> OpenAsync(ICloudConnection cn)
        {
            return OpenImpersonatedAsync(cn, string.Empty);
        }

        /// <summary>
        /// The open async.
        /// </summary>
        ///
        /// <param name="cn">
        /// The cn.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<bool> OpenImpersonatedAsync(ICloudConnection cn, string asUser)
        {
            Guard.ArgumentNotNull(cn, "cn");
            if (cn.Inactive)
            {
                throw new InvalidConnectionException("Can not open deleted connection");
            }

            if (cn.Incomplete)
            {
                throw new InvalidConnectionException("Can not open unauthorized connection. Please authorize connection before acting on it");
            }

            this._connection = cn;
            this._asUser = asUser;

            var conIssuer = this._factory.GetConnectionManager().FindIssuerById(this._connection.Issuer);
            var connectionIssuer = conIssuer as CloudConnectionIssuer;

            await RenewAccessTokenIfNeededAsync().ConfigureAwait(false);

            this._requestApiConfig = new RequestConfig(new Uri(System.Configuration.ConfigurationManager.AppSettings["GoogleApiUri"] ?? "https://www.googleapis.com/"))
            {
                AccessToken = this._connection.AccessToken,
                ClientId = connectionIssuer.RegisteredClientId,
                ClientSecret = connectionIssuer.RegisteredClientSecret
            };

            foreach (var p in this.API_URIS)
            {
                this._requestApiConfig.AddApiUri(p.Key, p.Value);
            }

            if (this._handler == null)
            {
                this._handler = new ThrottledRequestHandler<RequestHandler>(new RequestHandler(), 25, 3);
                this._handler.OnAuthorize += this.Handler_OnAuthorize;
            }

            this._batchHandler = new ThrottledBatchRequestHandler<BatchRequestHandler>(new BatchRequestHandler(), 1, 1);
            this._batchHandler.OnAuthorize += this.BatchHandler_OnAuthorize;

            return true;
        }


        /// <summary>
        /// Handle authorization of requests
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Handler_OnAuthorize(object sender, OnAuthorizeEventArgs args)
        {
            if (args.Request != null)
            {
                args.Request.Authorization = this._connection.AccessToken;
            }
        }

        /// <summary>
        /// Handle authorization of batched requests
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void BatchHandler_OnAuthorize(object sender, OnAuthorizeBatchEventArgs args)
        {
            if (args.BatchRequest != null)
            {
                foreach (var request in args.BatchRequest.AllRequests)
                {
                    request.Authorization = this._connection.AccessToken;
                }
            }
        }

        /// <summary>
        /// The enumerate drive.
        /// </summary>
        ///
        /// <param name="container">
        /// container as parent folder
        /// </param>
        /// <param name="limit">Limits result</param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        ///
        /// <exception cref="ResponseException{T}">
        /// </exception>
        public async Task<IList<ILocation>> EnumerateResourceAsync(ILocation container = null, int limit = -1, string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            IList<ILocation> results = null;
            try
            {
                if (container == null)
                {
                    container = new CloudFolder
                    {
                        Id = "root"
                    };
                }

                if (container is CloudFolder && container.ResourceType == PlatformResourceType.GoogleUserRoot)
                {
                    results = await this.EnumerateMailboxesAsync().ConfigureAwait(false);
                }
                else if (container is CloudUser)
                {
                    results = await this.EnumerateUsersAsync(limit, true).ConfigureAwait(false);
                }
                else if (container is CloudMailbox)
                {
                    results = await this.EnumerateLabelsAsync(container, limit).ConfigureAwait(false);
                }
                else if (container is CloudEWSFolder)
                {
                    results = await this.EnumerateMessagesAsync(container, limit).ConfigureAwait(false);
                }
                else if (container is CloudFolder)
                {
                    results = await this.EnumerateFoldersAsync(container, limit).ConfigureAwait(false);
                }
                else if (container is CloudComment)
                {
                    results = await this.EnumerateCommentsAsync(container as CloudComment, limit).ConfigureAwait(false);
                }
                else if (container is CloudFileVersion)
                {
                    results = await this.EnumerateFileVersionsAsync(container as CloudFileVersion, limit).ConfigureAwait(false);
                }
            }
            catch (ResponseException<List<ILocation>> ex)
            {
                _logger.TraceError(ex);
                throw ParseResponseException(ex);
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }

            return results;
        }

        /// <summary>
        /// Enumerates Resource that should act as a container with Limit
        /// </summary>
        ///
        /// <param name="container">
        /// Container or folder collection with size limit
        /// </param>
        /// <param name="pageSize">resources should be retrieve with limit</param>
        /// <param name="continuationToken">token of the page to continue from</param>
        /// <returns>
        /// list of IListItems in a container
        /// </returns>
        public async Task<IContinuableList<ILocation>> EnumerateResourceWithContinuationAsync(ILocation container = null, int pageSize = -1, string continuationToken = "", string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            bool retrieveOnlyTrashedItems = false;

            try
            {
                if (container == null)
                {
                    container = new CloudFolder();
                }

                if (container is CloudFolder && container.ResourceType == PlatformResourceType.GoogleUserRoot)
                {
                    return await this.EnumerateMailboxesAsync(pageSize, continuationToken).ConfigureAwait(false);
                }

                if (container is CloudEWSFolder)
                {
                    return await this.EnumerateMessagesAsync(container, pageSize, continuationToken).ConfigureAwait(false);
                }

                if (container is CloudFolder)
                {
                    return await this.EnumerateFoldersAsync(container, pageSize, continuationToken, retrieveOnlyTrashedItems, CancellationToken.None).ConfigureAwait(false);
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            catch (ResponseException<IContinuableList<ILocation>> ex)
            {
                _logger.TraceError(ex);
                throw ParseResponseException(ex);
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
        }

        /// <summary>
        /// Search in with container
        /// </summary>
        /// <param name="searchText"></param>
        /// <param name="container"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        public async Task<IList<ILocation>> SearchResourceAsync(string searchText, ILocation container = null, int limit = -1)
        {
            IList<ILocation> results = null;
            try
            {
                if (container == null)
                {
                    container = new CloudFolder
                    {
                        Id = "root"
                    };
                }

                if (container is CloudFolder)
                {
                    var queryOptions = FilterBuilder.QueryOptions();
                    queryOptions.Where = FilterBuilder.Contains("Title", searchText);

                    results = await SearchResourceAsync(queryOptions, container, limit);
                }
                else if (container is CloudUser)
                {
                    results = await this.SearchUsersAsync(searchText, limit).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw ex;
            }

            return results;
        }

        /// <summary>
        /// Search in with container
        /// </summary>
        /// <param name="query"></param>
        /// <param name="container"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        public Task<IList<ILocation>> SearchResourceAsync(IQueryOptions query, ILocation container = null, int limit = -1)
        {
            if (query.Where != null)
            {
                if (!CheckIfFieldExist(query.Where, "Trashed"))
                {
                    query.Where = FilterBuilder.And(query.Where, FilterBuilder.IsEqual("Trashed", false));
                }

                if (container != null && !string.IsNullOrEmpty(container.Id) && !container.Id.Equals("root"))
                {
                    query.Where = FilterBuilder.And(query.Where, FilterBuilder.In("ContainerId", container.Id));
                }
            }

            string searchQuery = null;
            var visitor = new GoogleFilterVisitor();
            if (visitor.ParseWhereString(query.Where))
            {
                searchQuery = visitor.FilterWhereClause;
            }

            return SearchFolderAsync(container, limit, searchQuery);
        }

        /// <summary>
        /// Requests the specified resource.
        /// </summary>
        ///
        ///
        /// <seealso cref="IPlatformSession.RequestResourceAsync(string, PlatformResourceType)"/>
        ///
        /// <param name="resourceType">
        /// /// Type of the resource.
        /// </param>
        /// <param name="id">
        /// The resource.
        /// </param>
        ///
        /// <returns>
        /// the retrieved items.
        /// </returns>
        ///
        /// <exception cref="ResponseException{T}">
        /// thrown if the request fails
        /// </exception>
        public async Task<ILocation> RequestResourceAsync(string id, PlatformResourceType resourceType)
        {
            Guard.ArgumentNotNullOrEmptyString(id, "id");

            ILocation result = null;

            try
            {
                switch (resourceType)
                {
                    case PlatformResourceType.GoogleFile:
                    case PlatformResourceType.GoogleFolder:
                        result = await this.RequestFileResourceAsync(id).ConfigureAwait(false);
                        break;
                    case PlatformResourceType.GoogleUser:
                        result = await this.RequestUserResourceAsync(id).ConfigureAwait(false);
                        break;
                    case PlatformResourceType.GoogleMailbox:
                        result = await this.RequestUserAsync().ConfigureAwait(false);
                        break;
                }
                if ((result != null) && (result.IsDeleted))
                {
                    throw new ResourceNotFoundException(string.Format("Item '{0}' is trashed.", id));
                }
            }
            catch (ResponseException<ILocation> ex)
            {
                _logger.TraceError(ex);
                throw ParseResponseException(ex);
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Creates the resource under the given parent.
        /// </summary>
        ///
        /// <param name="toCreate">
        /// name for the newly created resource
        /// </param>
        /// <param name="parent">
        /// parent for the resource
        /// </param>
        /// 
        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent)
        {
            return await this.CreateResourceAsync(toCreate, parent, false);
        }

        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(toCreate, "toCreate");

            ILocation toRet = null;
            try
            {
                if (toCreate is CloudFolder)
                {
                    toRet = await this.CreateFolderAsync(toCreate as CloudFolder, parent).ConfigureAwait(false);
                }
                else if (toCreate is CloudComment)
                {
                    toRet = await this.CreateCommentAsync(toCreate as CloudComment, parent).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }

            return toRet;
        }

        /// <summary>
        /// The rename async.
        /// </summary>
        ///
        /// <param name="toRename">
        /// The to rename.
        /// </param>
        /// <param name="parent">
        /// The parent.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent)
        {
            return await this.UpdateResourceAsync(toRename, parent, false);
        }

        public async Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(toRename, "toRename");

            try
            {
                var body = new JavaScriptSerializer().Serialize(new { title = toRename.Name.Trim() });

                var request = new Request(new Uri(string.Format("{0}/{1}", this._requestApiConfig.GetUri("Files"), toRename.Id))).Authorization(this._connection.AccessToken).Method(new HttpMethod("PATCH")).Content(new StringContent(body, Encoding.UTF8, "application/json"));

                var response = await this._handler.ExecuteAsync<ILocation>(request, this._retry).ConfigureAwait(false);
                if (response.Status == ResponseStatus.Success)
                {
                    response = response.ParseResults(this._locationMapper);
                }

                this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);
                return response.ResponseObject;
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
        }

        /// <summary>
        /// The delete.
        /// </summary>
        ///
        /// <param name="entry">
        /// The entry.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        /// <remarks>
        /// By default it will do soft delete.
        /// To do hard delete, use the overloaded version
        /// </remarks>
        public async Task<bool> DeleteResourceAsync(ILocation entry)
        {
            return await this.SoftDeleteResourceAsync(entry).ConfigureAwait(false);
        }

        /// <summary>
        /// The delete.
        /// </summary>
        ///
        /// <param name="entry">
        /// The entry.
        /// </param>
        /// <param name="deletionType">
        /// The operational type. 0 - SoftDelete 1- Hard Delete
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<bool> DeleteResourceAsync(ILocation entry, PlatformResourceDeletionType deletionType)
        {
            switch (deletionType)
            {
                case PlatformResourceDeletionType.SoftDelete:
                    return await this.SoftDeleteResourceAsync(entry).ConfigureAwait(false);
                case PlatformResourceDeletionType.HardDelete:
                    return await this.HardDeleteResourceAsync(entry).ConfigureAwait(false);
                default:
                    throw new PlatformNotSupportedException("Requested resource deletion Type for delete is unknown, please request with valid deletion type");
            }
        }

        /// <summary>
        /// Deletes the list of resources in a batch manner.
        /// </summary>
        ///
        /// <param name="entries">The list of resources to delete</param>
        ///
        /// <returns>Task completion</returns>
        public async Task<List<ILocation>> DeleteResourceAsync(List<ILocation> entries)
        {
            var batch = new BatchRequest(new Uri(this._requestApiConfig.GetUri("Batch").ToString()), entries.Count);

            foreach (var entry in entries)
            {
                var r = new Request<ILocation>(new Uri(string.Format("{0}/{1}/trash", this._requestApiConfig.GetUri("Files"), entry.Id))).Authorization(this._requestApiConfig.AccessToken).Method(HttpMethod.Post);

                r.OnResponse += (req, args) =>
                {
                    if (args != null && args.Response != null)
                    {
                        if (args.Response.StatusCode.Equals(HttpStatusCode.OK))
                        {
                            entry.IsDeleted = true;
                        }
                        else
                        {
                            entry.IsDeleted = false;
                        }
                    }
                    else
                    {
                        entry.IsDeleted = false;
                    }
                };

                batch.AddRequest(r);
            }

            await this._batchHandler.ExecuteAsync(batch, this._retry);

            return await Task.FromResult(entries).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies the resource item to different parent
        /// </summary>
        ///
        /// <seealso cref="IPlatformSession.CopyResourceAsync(ILocation, ILocation)"/>
        ///
        /// <param name="resource">
        /// The source.
        /// </param>
        /// <param name="newParent">
        /// The new parent.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        ///
        /// <exception cref="NotImplementedException">
        /// Google Drive candidate is not supported
        /// </exception>
        public System.Threading.Tasks.Task<bool> CopyResourceAsync(ILocation resource, ILocation newParent)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The download source data.
        /// </summary>
        ///
        /// <param name="fileSystemEntry">
        /// Source file entry
        /// </param>
        /// <param name="targetDataStream">
        /// Stream the data is written to
        /// </param>
        /// <param name="progressCallback">
        /// To track the current download progress and to communicate back to event args
        /// </param>
        /// <param name="progressContext">
        /// workflow session object to app
        /// </param>
        ///
        /// <returns>
        /// Task completion status
        /// </returns>
        ///
        /// <exception cref="ResponseException{T}">
        /// </exception>
        /// <seealso cref="IPlatformSession.DownloadResourceContentAsync(CloudFile, Stream, FileOperationProgressChanged, object)"/>
        public async Task DownloadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext)
        {
            Guard.ArgumentNotNull(fileSystemEntry, "fileSystemEntry");

            try
            {
                using (var data = await this.CreateDownloadStreamAsync(fileSystemEntry).ConfigureAwait(false))
                {
                    StreamHelperResult res = null;

                    this._retry.Execute(() => res = StreamHelper.CopyStreamData(this, data, targetDataStream, null, progressCallback, fileSystemEntry, progressContext));
                    if (res.ResultCode == StreamHelperResultCodes.TransferAbortedManually)
                    {
                        throw new Exception("Platform Download Error - TransferAbortedManually");
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
        }

        /// <summary>
        /// The create download stream async.
        /// </summary>
        ///
        /// <param name="fileSystemEntry">
        /// The file system entry.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        ///
        /// <exception cref="ArgumentNullException">
        /// </exception>

        public async Task<Stream> CreateDownloadStreamAsync(CloudFile fileSystemEntry)
        {
            Guard.ArgumentNotNull(fileSystemEntry, "fileSystemEntry");
            Uri requestUri = null;

            Uri sourceUri = null;

            if (Uri.IsWellFormedUriString(fileSystemEntry.DownloadUrl, UriKind.Absolute))
            {
                sourceUri = new Uri(fileSystemEntry.DownloadUrl);
            }
            else
            {
                CloudFile fileDetails = (CloudFile)await RequestResourceAsync(fileSystemEntry.Id, PlatformResourceType.GoogleFile).ConfigureAwait(false);
                sourceUri = new Uri(fileDetails.DownloadUrl);
            }

            if (sourceUri.Host.ToLower().Equals("docs.google.com"))
            {
                requestUri = new Uri(string.Format(this._requestApiConfig.GetUri("Export").ToString(), fileSystemEntry.Id, MimeTypeProvider.GetMimeType(fileSystemEntry.Extension)));
            }
            else if (sourceUri.Query.Contains("rid="))
            {
                requestUri = new Uri(string.Format(this._requestApiConfig.GetUri("FileVersion").ToString(), fileSystemEntry.ParentId, fileSystemEntry.Id));
            }
            else
            {
                requestUri = new Uri(string.Format(this._requestApiConfig.GetUri("File").ToString(), fileSystemEntry.Id));
            }

            var request = new Request(requestUri).Authorization(this._connection.AccessToken).Method(HttpMethod.Get);
            request.Timeout = TimeSpan.FromMinutes(60);
            IResponse<Stream> response = null;

            response = await this._handler.ExecuteAsync<Stream>(request, this._retry).ConfigureAwait(false);

            this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);

            return response.ResponseObject;
        }

        /// <summary>
        /// The upload source data.
        /// </summary>
        ///
        /// <param name="fileSystemEntry">
        /// Filesystem entry - Destination File Item
        /// </param>
        /// <param name="sourceDataStream">
        /// Source data to be uploaded
        /// </param>
        /// <param name="progressCallback">
        /// Delegate which will be used to call while uploadproceeds
        /// </param>
        /// <param name="progressContext">
        /// workflow session object to app
        /// </param>
        ///
        /// <returns>
        /// std result
        /// </returns>
        ///
        /// <exception cref="ArgumentNullException">
        /// </exception>
        /// <exception cref="ResponseException{T}">
        /// </exception>
        /// <exception cref="ServiceFailedException">
        /// </exception>
        /// 
        public ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream sourceDataStream, FileOperationProgressChanged progressCallback, object progressContext)
        {
            return this.UploadResourceContentAsync(fileSystemEntry, sourceDataStream, null, null).Result;
        }

        public ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext, bool shouldPreserveAuthorship)
        {
            return this.UploadResourceContentAsync(fileSystemEntry, targetDataStream, null, null, shouldPreserveAuthorship).Result;
        }

        public async Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream sourceDataStream, FileOperationProgressChanged progressCallback, object progressContext)
        {
            return await this.UploadResourceContentAsync(fileSystemEntry, sourceDataStream, progressCallback, progressContext, false);
        }

        public async Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream sourceDataStream, FileOperationProgressChanged progressCallback, object progressContext, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(fileSystemEntry, "fileSystemEntry");

            await this.ValidateExistentFilename(fileSystemEntry).ConfigureAwait(false);

            ILocation fileResource = null;

            if (string.IsNullOrEmpty(fileSystemEntry.Id))
            {
                fileResource = await this.UploadLargeResource(fileSystemEntry, sourceDataStream).ConfigureAwait(false);
            }
            else
            {
                fileResource = await this.UpdateResource(fileSystemEntry, sourceDataStream).ConfigureAwait(false);
            }

            return fileResource;
        }
        /// <summary>
        /// Retrieve the drive quota info
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<ILocation> RequestQuotaInfoAsync(string id)
        {
            var request = new Request(this._requestApiConfig.GetUri("Account")).Authorization(this._requestApiConfig.AccessToken).Method(HttpMethod.Get);
            var response = await this._handler.ExecuteAsync<ILocation>(request, this._retry).ConfigureAwait(false);
            response.ThrowOnError();
            return response.ParseResults(this._locationMapper).ResponseObject;
        }

        /// <summary>
        /// The enumerate users.
        /// </summary>
        /// <param name="limit"></param>
        /// <param name="fetchActiveOnly">If false, it will return both active and suspended users</param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task<IList<ILocation>> EnumerateUsersAsync(int limit = -1, bool fetchActiveOnly = true)
        {
            var users = new List<ILocation>();

            if (this._connection.TenantScoped)
            {
                users = await this.FetchUsersForTenantConnection().ConfigureAwait(false);
                
                //Filter based on activity status
                if (fetchActiveOnly)
                {
                    users = users.Where(u => ((CloudUser)u).IsActive).ToList();
                }

                else
                {
                    users.AddRange(await this.FetchUsersForTenantConnection(!fetchActiveOnly).ConfigureAwait(false));
                }
            }
            else
            {
                users.Add(await this.RequestUserAsync().ConfigureAwait(false));
            }

            return users;
        }

        /// <summary>
        /// Retrieve all the trashed items of a particular location
        /// </summary>
        /// <returns></returns>
        public async Task<IContinuableList<ILocation>> EnumerateTrashedItemsAsync(CancellationToken cancellationToken, ILocation container = null, int limit = -1, string continuationToken = "")
        {
            int itemsToReturn = limit < 0 ? MAX_ROW_LIMIT : limit;
            int pageSize = 1000;

            if (itemsToReturn < pageSize)
            {
                pageSize = itemsToReturn;
            }

            var results = new List<ILocation>();
            IContinuableList<ILocation> locations = null;

            bool retrieveOnlyTrashedItems = true;

            if (container == null)
            {
                container = new CloudFolder();
            }

            do
            {
                locations = await this.EnumerateFoldersAsync(container, pageSize, locations != null ? locations.ContinuationToken : continuationToken, retrieveOnlyTrashedItems, cancellationToken).ConfigureAwait(false);

                if (locations != null && locations.Resources != null)
                {
                    results.AddRange(locations.Resources);
                }

                if (results.Count + pageSize > itemsToReturn)
                {
                    pageSize = itemsToReturn - results.Count;
                }

            } while (locations != null && !string.IsNullOrEmpty(locations.ContinuationToken) && results.Count < itemsToReturn);

            return new CloudResources<ILocation>
            {
                ContinuationToken = locations != null ? locations.ContinuationToken : null,
                Resources = results
            };
        }

        /// <summary>
        /// Returns whether the current session platform has said capability applied to the given location.
        /// </summary>
        ///
        /// <param name="location">
        /// Location on which to check the capability
        /// </param>
        /// <param name="capability">
        /// Capability to be searched in the location
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public Task<PlatformCapabilityStatus> HasCapabilityAsync(ILocation location, PlatformCapabilities capability)
        {
            if (capability == PlatformCapabilities.HasSecurityDescriptor || capability == PlatformCapabilities.SupportsGroups)
            {
                return Task.FromResult(PlatformCapabilityStatus.Unsupported);
            }

            return Task.FromResult(PlatformCapabilityStatus.Unknown);
        }

        /// <summary>
        /// Asynchronously gets the Security Descriptor for the given resource
        /// </summary>
        /// <param name="securableLocationId">Location Id</param>
        /// <param name="resourceType">Location Resource Type</param>
        /// <exception cref="System.NotImplementedException">
        /// </exception>
        /// <returns>
        /// PlatformSecurityDescriptor of the given resource
        /// </returns>
        public Task<IPlatformSecurityDescriptor> RequestSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType)
        {
            throw new NotImplementedException(string.Format("RequestSecurityDescriptorAsync is not supported in '{0}' platform", this.PlatformType));
        }

        /// <summary>
        /// Asynchronously adds the given principal to the
        /// Security Descriptor for the given resource
        /// </summary>
        /// <param name="securableLocationId">Location Id</param>
        /// <param name="resourceType">Location Resource Type</param>
        /// <param name="principal">The principal to add</param>
        /// <param name="keepExistingPermission">Flag to indicate if existing permission to be kept as is</param>
        /// <exception cref="System.NotImplementedException">
        /// </exception>
        /// <returns>
        /// Task
        /// </returns>
        public Task AddPrincipalToSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal, bool keepExistingPermission)
        {
            throw new NotImplementedException(string.Format("AddPrincipalToSecurityDescriptorAsync is not supported in '{0}' platform", this.PlatformType));
        }

        /// <summary>
        /// Asynchronously updates the given principal to the
        /// Security Descriptor for the given resource
        /// </summary>
        /// <param name="securableLocationId">Location Id</param>
        /// <param name="resourceType">Location Resource Type</param>
        /// <param name="principal">The principal to update</param>
        /// <exception cref="System.NotImplementedException">
        /// </exception>
        /// <returns>
        /// Task
        /// </returns>
        public Task UpdatePrincipalInSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException(string.Format("UpdatePrincipalInSecurityDescriptorAsync is not supported in '{0}' platform", this.PlatformType));
        }

        /// <summary>
        /// Asynchronously removes the given principal from the
        /// Security Descriptor for the given resource
        /// </summary>
        /// <param name="securableLocationId">Location Id</param>
        /// <param name="resourceType">Location Resource Type</param>
        /// <param name="principalName">principal Name</param>
        /// <param name="isGroup">Is principal a group</param>
        /// <exception cref="System.NotImplementedException">
        /// </exception>
        /// <returns>
        /// Task
        /// </returns>
        public Task RemovePrincipalFromSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, string principalName, bool isGroup)
        {
            throw new NotImplementedException(string.Format("RemovePrincipalFromSecurityDescriptorAsync is not supported in '{0}' platform", this.PlatformType));
        }

        /// <summary>
        /// Asynchronously gets the members of the given group
        /// </summary>
        /// <remarks>
        /// On platforms where it can be determined, for each member that is a group their
        /// IsCrossFarm property is set, as well as all sub groups recursively flattened into a single list
        /// </remarks>
        /// <exception cref="System.NotImplementedException">
        /// </exception>
        /// <returns>
        /// Group members
        /// </returns>
        public Task<List<IPlatformSecurityPrincipal>> RequestGroupMembersAsync(string groupName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Asynchronously adds a member to a group
        /// </summary>
        /// <exception cref="System.NotImplementedException">
        /// </exception>
        /// <returns>
        /// Task
        /// </returns>
        public Task AddPrincipalToGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Removes the given principal from the given group
        /// </summary>
        ///
        /// <param name="groupName">
        /// name for the group
        /// </param>
        /// <param name="principal">
        /// The principal.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        ///
        /// <exception cref="System.NotImplementedException">
        /// </exception>
        public Task RemovePrincipalFromGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Map a IPlatformSecurityRole to CloudRoleType
        /// </summary>
        /// <param name="cloudRole"></param>
        /// <exception cref="System.NotImplementedException">
        /// </exception>
        /// <returns>
        /// </returns>
        public IPlatformRole MapToPlatformRole(CloudRoleType cloudRole)
        {
            throw new NotImplementedException(string.Format("MapToPlatformRole is not supported in '{0}' platform", this.PlatformType));
        }

        /// <summary>
        /// Map a Cloud Type to Platform Role 
        /// </summary>
        /// <param name="platformRole"></param>
        /// <exception cref="System.NotImplementedException">
        /// </exception>
        /// <returns>
        /// </returns>
        public CloudRoleType MapToCloudRole(IPlatformRole platformRole)
        {
            throw new NotImplementedException(string.Format("MapToCloudRole is not supported in '{0}' platform", this.PlatformType));
        }

        public Task<IResource> FetchRootAsync(CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        public Task<IEnumerable<Brabefen.Cloud.Platform.Schema.IResourceTypeDefinition>> GetTypesAsync(ILocation location, CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        #region Private methods

        /// <summary>
        /// Retrives the specific file/folder information either updated/empty file.
        /// </summary>
        ///
        /// <param name="id">The Id of the resource to search for</param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task<ILocation> RequestFileResourceAsync(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Equals("0"))
            {
                id = "root";
            }

            var request = new Request(new Uri(string.Format("{0}/{1}", this._requestApiConfig.GetUri("Files").ToString(), id))).Authorization(this._requestApiConfig.AccessToken).Method(HttpMethod.Get);
            var response = await this._handler.ExecuteAsync<ILocation>(request, this._retry).ConfigureAwait(false);
            response.ThrowOnError();
            return response.ParseResults(this._locationMapper).ResponseObject;
        }


        /// <summary>
        /// Enumerates the child folders with in the specified folder considering the maximum limit applier over them.
        /// </summary>
        ///
        /// <param name="parent">
        /// instance of parent folder.
        /// </param>
        /// <param name="limit">
        /// maximum limit on the child folders.
        /// </param>
        /// <param name="continuationToken"></param>
        ///
        /// <returns>
        /// ICollection object that contains child folders.
        /// </returns>
        private async Task<IContinuableList<ILocation>> EnumerateFoldersAsync(ILocation parent, int limit, string continuationToken, bool retrieveOnlyTrashedItems, CancellationToken cancellationToken)
        {
            var results = new List<ILocation>();
            string queryPageToken = null;

            string parentId = null;

            if (string.IsNullOrWhiteSpace(parent.Id))
            {
                parent.Id = "root";
            }

            parentId = parent.Id;

            string maxResults = limit.ToString();
            var listingUri = new Uri(this._requestApiConfig.GetUri("Files").ToString());

            var request = new Request(listingUri).Method(HttpMethod.Get).Param("q", string.Format("'{0}' in parents and trashed = {1}", parentId, retrieveOnlyTrashedItems.ToString())).Authorization(this._requestApiConfig.AccessToken);

            if (limit >= 0)
            {
                request.Param("maxResults", maxResults);
            }

            if (!string.IsNullOrEmpty(continuationToken))
            {
                request.Param("pageToken", continuationToken);
            }

            IResponse<List<ILocation>> response = null;

            if (cancellationToken == default(CancellationToken))
            {
                response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry).ConfigureAwait(false);
            }
            else
            {
                response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry, cancellationToken).ConfigureAwait(false);
            }

            response.ThrowOnError();

            response = response.ParseResults(this._locationsMapper);

            if (response.ResponseObject != null)
            {
                Dictionary<string, object> responseValues = null;
                if (!string.IsNullOrEmpty(response.ContentString))
                {
                    responseValues = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response.ContentString);
                }

                if (responseValues != null && responseValues.ContainsKey("nextPageToken"))
                {
                    queryPageToken = responseValues["nextPageToken"].ToString();
                }
                else
                {
                    queryPageToken = string.Empty;
                }

                results.AddRange(response.ResponseObject);
            }

            return new CloudResources<ILocation>
            {
                Resources = results,
                ContinuationToken = queryPageToken
            };
        }

        /// <summary>
        /// Enumerate the folders, then assign those folders to CloudFolder Resource list
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        private async Task<IList<ILocation>> EnumerateFoldersAsync(ILocation parent, int limit = -1)
        {
            if (limit > MAX_ROW_LIMIT)
            {
                throw new ArgumentOutOfRangeException($"Limit should be less than {MAX_ROW_LIMIT}, please use EnumerateResourceWithContinuationAsync to get all results");
            }

            int itemsToReturn = limit < 0 ? MAX_ROW_LIMIT : limit;
            int pageSize = 460;

            if (itemsToReturn < pageSize)
            {
                pageSize = itemsToReturn;
            }

            var results = new List<ILocation>();
            IContinuableList<ILocation> locations = null;

            bool retrieveOnlyTrashedItems = false;

            do
            {
                locations = await this.EnumerateFoldersAsync(parent, pageSize, locations != null ? locations.ContinuationToken : string.Empty, retrieveOnlyTrashedItems, CancellationToken.None).ConfigureAwait(false);

                if (locations != null && locations.Resources != null)
                {
                    results.AddRange(locations.Resources);
                }

                if (results.Count + pageSize > itemsToReturn)
                {
                    pageSize = itemsToReturn - results.Count;
                }

            } while (locations != null && !string.IsNullOrEmpty(locations.ContinuationToken) && results.Count < itemsToReturn);

            return results;
        }

        /// <summary>
        /// The create folder sync.
        /// </summary>
        ///
        /// <param name="cloudFolder">
        /// The cloud folder.
        /// </param>
        /// <param name="parent">
        /// The parent.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task<ILocation> CreateFolderAsync(CloudFolder cloudFolder, ILocation parent)
        {
            cloudFolder.Name = cloudFolder.Name.Replace("\"", "\'");

            if (parent == null || string.IsNullOrEmpty(parent.Id) || parent.Id.Equals("0"))
            {
                parent = new CloudFolder
                {
                    Id = "root"
                };
            }

            var body = new JavaScriptSerializer().Serialize(new { title = cloudFolder.Name.Trim(), parents = new[] { new { id = parent.Id } }, mimeType = "application/vnd.google-apps.folder" });

            var request = new Request(this._requestApiConfig.GetUri("Files")).Authorization(this._connection.AccessToken).Method(HttpMethod.Post).Content(new StringContent(body, Encoding.UTF8, "application/json"));

            var response = await this._handler.ExecuteAsync<ILocation>(request, this._retry).ConfigureAwait(false);
            if (response.Status == ResponseStatus.Success)
            {
                response = response.ParseResults(this._locationMapper);
            }

            this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);
            return response.ResponseObject;
        }


        /// <summary>
        /// Replaces the content of an existing drive item.
        /// </summary>
        ///
        /// <param name="fileSystemEntry">
        /// target drive item.
        /// </param>
        /// <param name="sourceDataStream">
        /// source file stream contains file data.
        /// </param>
        ///
        /// <returns>
        /// completion status of the upload
        /// </returns>
        ///
        /// <exception cref="ResponseException{T}">
        /// </exception>
        /// <exception cref="ServiceFailedException">
        /// </exception>
        private async Task<ILocation> UpdateResource(CloudFile fileSystemEntry, Stream sourceDataStream)
        {
            ILocation result;
            try
            {
                var request = new Request(new Uri(string.Format("{0}/{1}", this._requestApiConfig.GetUri("Upload").ToString(), fileSystemEntry.Id))).Param("pinned", "true").Method(HttpMethod.Put).Authorization(this._connection.AccessToken).Content(new StreamContent(sourceDataStream));

                var response = await this._handler.ExecuteAsync<ILocation>(request, this._retry).ConfigureAwait(false);
                this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);
                response = response.ParseResults(this._locationMapper);
                result = response.ResponseObject;

                await PlatformHelper.LogMetricsDetailsAsync(this._metricRetry, this._metricClient, WellKnownMetricIds.BytesWritten, "BytesWritten", fileSystemEntry.Size).ConfigureAwait(false);
                await PlatformHelper.LogMetricsDetailsAsync(this._metricRetry, this._metricClient, WellKnownMetricIds.FilesWritten, "FilesWritten", 1).ConfigureAwait(false);
            }
            catch (ServiceFailedException ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }

            return result;
        }

        /// <summary>
        /// The upload large resource.
        /// </summary>
        ///
        /// <param name="fileSystemEntry">
        /// The file system entry.
        /// </param>
        /// <param name="targetDataStream">
        /// The data stream to upload.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        ///
        /// <exception cref="ArgumentNullException">
        /// </exception>
        /// <exception cref="ResponseException{T}">
        /// </exception>
        /// <exception cref="ServiceFailedException">
        /// </exception>
        /// <exception cref="Exception">
        /// </exception>
        private async Task<ILocation> UploadLargeResource(CloudFile fileSystemEntry, Stream targetDataStream)
        {
            Guard.ArgumentNotNull(targetDataStream, "targetDataStream");
            try
            {
                string fileName = fileSystemEntry.Name;
                string fileExtension = this.GetExtension(fileName);

                Uri requestUri = new Uri(this._requestApiConfig.GetUri("Upload").ToString() + "?uploadType=resumable");

                var jsonString = this.CreateJsonContent(fileSystemEntry);
                var request = new Request(requestUri)
                {
                    Method = HttpMethod.Post,
                    Content = new StringContent(jsonString),
                    ContentType = "application/json"
                };

                request.HttpHeaders["X-Upload-Content-Type"] = MimeTypeProvider.GetMimeType(fileExtension);
                request.HttpHeaders["Host"] = this._requestApiConfig.BaseUri.Authority;

                var response = await this._handler.ExecuteAsync<ILocation>(request, this._retry).ConfigureAwait(false);
                this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);

                response.ThrowOnError();

                string uploadID;
                if (response.Headers.TryGetValues("X-GUploader-UploadID", out IEnumerable<string> values))
                {
                    uploadID = values.First();
                }
                else
                {
                    throw new Exception("UploadLargeResource: No X-GUploader-UploadID header found on response.");
                }

                var uploadRequest = new Request(new Uri(this._requestApiConfig.GetUri("Upload").ToString() + "?uploadType=resumable&upload_id=" + uploadID)).Method(HttpMethod.Put).Header("Content-Length", targetDataStream.Length.ToString()).Content(new StreamContent(targetDataStream));
                uploadRequest.Timeout = TimeSpan.FromMinutes(60);
                var uploadResponse = await this._handler.ExecuteAsync<ILocation>(uploadRequest, this._retry).ConfigureAwait(false);
                this.ThrowOnDailyLimitExceeded(uploadResponse.StatusCode, uploadResponse.ContentString);
                uploadResponse.ThrowOnError();
                await PlatformHelper.LogMetricsDetailsAsync(this._metricRetry, this._metricClient, WellKnownMetricIds.BytesWritten, "BytesWritten", fileSystemEntry.Size).ConfigureAwait(false);
                await PlatformHelper.LogMetricsDetailsAsync(this._metricRetry, this._metricClient, WellKnownMetricIds.FilesWritten, "FilesWritten", 1).ConfigureAwait(false);

                uploadResponse = uploadResponse.ParseResults(this._locationMapper);
                return uploadResponse.ResponseObject;
            }
            catch (ServiceFailedException ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
            catch (ResponseException<ILocation> ex)
            {
                this._logger.TraceError(ex);

                int retryCount = ex.Response.CurrentRetryNumber;
                if (retryCount > 0)
                {
                    throw new Exception(string.Format("{0}. Retried {1} time(s)", ex.Message, retryCount));
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }
        }

        /// <summary>
        /// Creates the JSON metadata of a new file.
        /// </summary>
        /// <param name="fileSystemEntry"></param>
        private string CreateJsonContent(CloudFile fileSystemEntry)
        {
            object jsonObject = new object();
            if (fileSystemEntry.ParentId == null)
            {
                jsonObject = new
                {
                    title = fileSystemEntry.Name
                };
            }
            else
            {
                var parentObject = new
                {
                    kind = "drive#parentReference",
                    id = fileSystemEntry.ParentId
                };

                jsonObject = new
                {
                    title = fileSystemEntry.Name,
                    parents = new[]
                    {
                        parentObject
                    }
                };
            }

            return new JavaScriptSerializer().Serialize(jsonObject);
        }

        /// <summary>
        /// The validate existent filename.
        /// </summary>
        ///
        /// <param name="taretDataStream">
        /// The target file.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task ValidateExistentFilename(CloudFile taretDataStream)
        {
            IList<ILocation> searchResults = null;

            if (string.IsNullOrWhiteSpace(taretDataStream.ParentId))
            {
                taretDataStream.ParentId = "root";
            }

            searchResults = await this.SearchFileAsync(taretDataStream.Filename, taretDataStream.ParentId).ConfigureAwait(false);

            if (searchResults.Count > 0)
            {
                taretDataStream.Id = searchResults[0].Id;
            }
        }

        /// <summary>
        /// The search file async.
        /// </summary>
        ///
        /// <param name="targetFilename">
        /// The target filename.
        /// </param>
        /// <param name="parentId">
        /// The parent Id.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task<IList<ILocation>> SearchFileAsync(string targetFilename, string parentId = "")
        {
            var results = new List<ILocation>();

            if (string.IsNullOrWhiteSpace(parentId))
            {
                parentId = "root";
            }

            string escapedFilename = targetFilename == null ? null : targetFilename.Replace("\\", "\\\\").Replace("'", "\\'");

            var request = new Request(this._requestApiConfig.GetUri("Files")).Method(HttpMethod.Get).Param("q", string.Format("'{0}' in parents and title = '{1}' and trashed = false", parentId, escapedFilename)).Param("fields", "items").Authorization(this._requestApiConfig.AccessToken);
            var response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry).ConfigureAwait(false);

            this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);

            response = response.ParseResults(this._locationsMapper);

            if (response != null && response.ResponseObject != null)
            {
                results.AddRange(response.ResponseObject);
            }

            return results;
        }

        private async Task<IList<ILocation>> SearchFolderAsync(ILocation container, int limit, string searchQuery)
        {
            string maxResults = "1000";
            string queryPageToken = "";
            var results = new List<ILocation>();
            do
            {
                var request = new Request(this._requestApiConfig.GetUri("Files")).Method(HttpMethod.Get).Param("q", searchQuery).Param("maxResults", maxResults).Authorization(this._requestApiConfig.AccessToken);

                if (!string.IsNullOrEmpty(queryPageToken))
                {
                    request.Param("pageToken", queryPageToken);
                }

                var response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry).ConfigureAwait(false);
                this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);

                queryPageToken = Convert.ToString(JObject.Parse(response.ContentString)["nextPageToken"]);

                response = response.ParseResults(this._locationsMapper);

                if (response != null && response.ResponseObject != null)
                {
                    results.AddRange(response.ResponseObject);
                }

            } while (!string.IsNullOrEmpty(queryPageToken) && (limit <= 0 || results.Count < limit));

            if (limit > 0 && results.Count > limit)
            {
                results = results.Take(limit).ToList();
            }

            results = await this.LinkParentReferences(results).ConfigureAwait(false);

            return results;
        }

        private async Task<IList<ILocation>> SearchUsersAsync(string searchText, int limit)
        {
            var result = new List<ILocation>();
            var domain = string.Empty;
            if (this._connection.Properties.ContainsKey("AdminUser"))
            {
                domain = this.GetDomain(this._connection.Properties["AdminUser"]);
            }

            var request = new Request(new Uri(this._requestApiConfig.GetUri("Users").ToString())).Method(HttpMethod.Get).Param("domain", domain);
            request = request.Param("query", "name:" + searchText);
                request.Authorization(this._requestApiConfig.AccessToken);

            var response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry).ConfigureAwait(false);
            this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);
            response = response.ParseResults(this._locationsMapper);

            if (response != null && response.ResponseObject != null)
            {
                result = response.ResponseObject;
            }

            return result;
        }

        /// <summary>
        /// Dynamically include parent references
        /// </summary>
        /// <param name="results"></param>
        /// <returns></returns>
        private async Task<List<ILocation>> LinkParentReferences(List<ILocation> results)
        {
            var hashTable = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
            await results.ForEachAsync(this._platform.RecommendedParallelOptions, async x =>
            {
                string parentId = x.Id;

                while (parentId != null)
                {
                    string encodedId;
                    if (!hashTable.TryGetValue(parentId, out encodedId))
                    {
                        encodedId = await this.GetParentId(parentId).ConfigureAwait(false);
                        hashTable.TryAdd(parentId, encodedId);
                    }

                    parentId = encodedId;
                    if (!string.IsNullOrEmpty(parentId))
                    {
                        x.ParentReference.Add(parentId);
                    }
                }

                if (x.ParentReference.Any())
                {
                    x.ParentReference.Reverse();
                    x.ParentReference.RemoveAt(0);
                }
            }).ConfigureAwait(false);
            return results;
        }


        private async Task<string> GetParentId(string id)
        {
            var parentReferenceList = await this.GetParentReferences(id).ConfigureAwait(false);

            if (parentReferenceList != null && parentReferenceList.Any())
            {
                return parentReferenceList.First().Id;
            }

            return null;
        }

        private async Task<List<ILocation>> GetParentReferences(string id)
        {

            var request = new Request(new Uri(string.Format(this._requestApiConfig.GetUri("ParentList").ToString(), id))).Method(HttpMethod.Get).Authorization(this._requestApiConfig.AccessToken);
            var response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry).ConfigureAwait(false);
            this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);

            response = response.ParseResults(this._locationsMapper);

            return response.ResponseObject;
        }

        private async Task<IList<ILocation>> EnumerateCommentsAsync(CloudComment comment, int limit)
        {
            var results = new List<ILocation>();
            var request = new Request(new Uri(string.Format("{0}/{1}/comments", this._requestApiConfig.GetUri("Files"), comment.ParentId))).Method(HttpMethod.Get).Authorization(this._requestApiConfig.AccessToken);
            var response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry).ConfigureAwait(false);
            response = response.ParseResults(this._locationsMapper);

            if (response != null && response.ResponseObject != null)
            {
                results.AddRange(response.ResponseObject);
            }

            return results;
        }

        /// <summary>
        /// Creates Comment in Target location
        /// </summary>
        /// <param name="comment"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        private async Task<ILocation> CreateCommentAsync(CloudComment comment, ILocation parent)
        {
            var commentBody = this._factory.GetJsonSerializer().ToJson(new { content = comment.Message });
            var request = new Request(new Uri(string.Format("{0}/{1}/comments", this._requestApiConfig.GetUri("Files"), parent.Id))).Authorization(this._connection.AccessToken).Method(HttpMethod.Post).Content(new StringContent(commentBody, Encoding.UTF8, "application/json"));
            var response = await this._handler.ExecuteAsync<ILocation>(request, this._retry).ConfigureAwait(false);
            this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);
            response = response.ParseResults(this._locationMapper);
            return response.ResponseObject;
        }

        /// <summary>
        /// Retrieves the list of file versions
        /// </summary>
        /// <param name="revision"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        private async Task<IList<ILocation>> EnumerateFileVersionsAsync(CloudFileVersion revision, int limit)
        {
            var results = new List<ILocation>();
            var request = new Request(new Uri(string.Format("{0}/{1}/revisions", this._requestApiConfig.GetUri("Files"), revision.ParentId))).Method(HttpMethod.Get).Authorization(this._requestApiConfig.AccessToken);
            var response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry).ConfigureAwait(false);
            response.ThrowOnError();

            response = response.ParseResults(this._locationsMapper);

            if (response.ResponseObject != null && response.ResponseObject.Count > 0)
            {
                //Remove the newest item from the list as it is the current file version
                response.ResponseObject.Remove(response.ResponseObject.OrderByDescending(x => ((CloudFileVersion)x).Created).First());

                results.AddRange(response.ResponseObject);

                //Normalize
                this.NormalizeFileVersions(results, revision.ParentId);
            }

            return results;
        }

        /// <summary>
        /// The fetch users for tenant connection
        /// </summary>
        /// <param name="showDeleted">If true, fetch deleted users else active users</param>
        private async Task<List<ILocation>> FetchUsersForTenantConnection(bool showDeleted = false)
        {
            var users = new List<ILocation>();

            var domain = string.Empty;

            //In case of tenant connection, there is an Admin User recorded
            //extract domain out of it and pass it to retrive users
            if (this._connection.Properties.ContainsKey("AdminUser"))
            {
                domain = this.GetDomain(this._connection.Properties["AdminUser"]);
            }

            var request = new Request(new Uri(this._requestApiConfig.GetUri("Users").ToString())).Method(HttpMethod.Get).Param("domain", domain.ToLower());

            request = request.Authorization(this._requestApiConfig.AccessToken);

            if (showDeleted)
            {
                request = request.Param("showDeleted", showDeleted.ToString());
            }

            var response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry).ConfigureAwait(false);
            response.ThrowOnError();

            response = response.ParseResults(this._locationsMapper);

            if (response != null && response.ResponseObject != null)
            {
                users = response.ResponseObject;
            }

            return users;
        }

        /// <summary>
        /// Retrieves all members under the current user domain (if any)
        /// </summary>
        ///
        /// <returns>
        /// List of Members/Mailboxes
        /// </returns>
        private async Task<IList<ILocation>> EnumerateMailboxesAsync()
        {
            //Set the default mailboxCount to 500
            int limit = 500;

            var results = new List<ILocation>();
            IContinuableList<ILocation> locations = null;
            do
            {
                locations = await this.EnumerateMailboxesAsync(limit, locations != null ? locations.ContinuationToken : string.Empty).ConfigureAwait(false);

                if (locations != null && locations.Resources != null)
                {
                    results.AddRange(locations.Resources);
                }

            } while (locations != null && !string.IsNullOrEmpty(locations.ContinuationToken));

            return results;
        }

        /// <summary>
        /// Retrieves all members under the current user domain (if any) with pagination
        /// </summary>
        ///
        /// <returns>
        /// List of Members/Mailboxes
        /// </returns>
        private async Task<IContinuableList<ILocation>> EnumerateMailboxesAsync(int limit, string continuationToken)
        {
            var listingUri = new Uri(this._requestApiConfig.GetUri("Users").ToString());
            var results = new List<ILocation>();
            string nextPageToken = null;

            var domain = string.Empty;

            if (this._connection.Properties.ContainsKey("AdminUser"))
            {
                domain = this.GetDomain(this._connection.Properties["AdminUser"]);
            }

            var request = new Request(listingUri).Method(HttpMethod.Get).Param("domain", domain).Param("maxResults", limit.ToString()).Authorization(this._requestApiConfig.AccessToken);

            if (!string.IsNullOrEmpty(continuationToken))
            {
                request.Param("pageToken", continuationToken);
            }

            var response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry).ConfigureAwait(false);

            response.ThrowOnError();

            response = response.ParseResults(this._googleApiJsonToLocationsMapper);

            if (response.ResponseObject != null)
            {
                Dictionary<string, object> responseValues = null;
                if (!string.IsNullOrEmpty(response.ContentString))
                {
                    responseValues = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response.ContentString);
                }

                if (responseValues != null && responseValues.ContainsKey("nextPageToken"))
                {
                    nextPageToken = responseValues["nextPageToken"].ToString();
                }
                else
                {
                    nextPageToken = string.Empty;
                }

                results.AddRange(response.ResponseObject);
            }

            return new CloudResources<ILocation>
            {
                Resources = results,
                ContinuationToken = nextPageToken
            };
        }

        /// <summary>
        /// Retrieves all labels for selected accounts/Mailboxes
        /// </summary>
        ///
        /// <param name="parent">
        /// Mailbox for which labels has to be retrieved
        /// </param>
        /// <param name="limit">
        /// Maximum Row limit
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task<IList<ILocation>> EnumerateLabelsAsync(ILocation parent, int limit)
        {
            var results = new List<ILocation>();
            var parentMailbox = (CloudMailbox)parent;

            var request = new Request(new Uri(string.Format(this._requestApiConfig.GetUri("Labels").ToString(), parentMailbox.Email))).Method(HttpMethod.Get).Authorization(this._requestApiConfig.AccessToken);
            var response = await this._handler.ExecuteAsync<List<ILocation>>(request, this._retry).ConfigureAwait(false);
            response.ThrowOnError();

            response = response.ParseResults(this._googleApiJsonToLocationsMapper);

            if (response.ResponseObject != null)
            {
                results.AddRange(response.ResponseObject);

                results.ForEach(item => ((CloudEWSFolder)item).ParentUsername = parentMailbox.Email);
            }

            return results;
        }

        /// <summary>
        /// Enumerate the Messages, then assign those messages to CloudFolder Resource list
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        private async Task<IList<ILocation>> EnumerateMessagesAsync(ILocation parent, int limit)
        {
            var results = new List<ILocation>();
            IContinuableList<ILocation> locations = null;

            do
            {
                locations = await this.EnumerateMessagesAsync(parent, limit, locations != null ? locations.ContinuationToken : string.Empty).ConfigureAwait(false);

                if (locations != null && locations.Resources != null)
                {
                    results.AddRange(locations.Resources);
                }
            } while (locations != null && !string.IsNullOrEmpty(locations.ContinuationToken));

            return results;
        }

        /// <summary>
        /// Retrieves messages along with its attachments
        /// </summary>
        ///
        /// <param name="parent">
        /// The parent.
        /// </param>
        /// <param name="limit">
        /// The limit.
        /// </param>
        /// <param name="continuationToken">
        /// The token.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task<IContinuableList<ILocation>> EnumerateMessagesAsync(ILocation parent, int limit, string continuationToken)
        {
            var resources = new List<ILocation>();
            var parentFolder = (CloudEWSFolder)parent;
            var messageList = new ArrayList();
            var token = string.Empty;

            token = await this.GetMessageList(messageList, parentFolder.ParentUsername, limit, continuationToken).ConfigureAwait(false);

            var batch = new BatchRequest(new Uri(this._requestApiConfig.GetUri("Batch").ToString()), 1000);

            foreach (Dictionary<string, object> message in messageList)
            {
                var r = new Request<List<ILocation>>(new Uri(string.Format(this._requestApiConfig.GetUri("Message").ToString(), parentFolder.ParentUsername, message["id"].ToString()))).Method(HttpMethod.Get).Authorization(this._requestApiConfig.AccessToken);

                r.OnResponse += (req, args) =>
                {
                    if (args != null && args.Response != null)
                    {
                        args.Response.ThrowOnError();

                        args.Response = args.Response.ParseResults(this._googleApiJsonToMessageAndAttachmentMapper);
                        if (args.Response.ResponseObject != null)
                        {
                            resources.AddRange(args.Response.ResponseObject);
                        }
                    }
                };

                batch.AddRequest(r);
            }

            await this._batchHandler.ExecuteAsync(batch, this._retry);

            return new CloudResources<ILocation>
            {
                Resources = resources,
                ContinuationToken = token
            };
        }

        /// <summary>
        /// The get message list.
        /// </summary>
        ///
        /// <param name="messageList">
        /// The message list.
        /// </param>
        /// <param name="username">
        /// The username.
        /// </param>
        /// <param name="maxResults">
        /// The max results.
        /// </param>
        ///
        /// <returns>
        /// 
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task<string> GetMessageList(ArrayList messageList, string username, int maxResults, string continuationToken)
        {
            var uri = new Uri(string.Format(this._requestApiConfig.GetUri("Messages").ToString(), username));
            string nextPageToken = null;

            IRequest request;
            if (string.IsNullOrEmpty(continuationToken))
            {
                request = new Request(uri).Method(HttpMethod.Get).Param("maxResults", maxResults.ToString()).Param("includeSpamTrash", "true").Authorization(this._requestApiConfig.AccessToken);
            }
            else
            {
                request = new Request(uri).Method(HttpMethod.Get).Param("maxResults", maxResults.ToString()).Param("pageToken", continuationToken).Param("includeSpamTrash", "true").Authorization(this._requestApiConfig.AccessToken);
            }

            var response = await this._handler.ExecuteAsync<Dictionary<string, object>>(request, this._retry).ConfigureAwait(false);
            response.ThrowOnError();

            response = response.ParseResults(this._googleApiJsonToDictionaryMapper);

            if (response.ResponseObject != null && response.ResponseObject.ContainsKey("messages"))
            {
                if (response.ResponseObject.ContainsKey("nextPageToken"))
                {
                    nextPageToken = response.ResponseObject["nextPageToken"].ToString();
                }
                else
                {
                    nextPageToken = string.Empty;
                }

                if (response.ResponseObject["messages"] != null)
                {
                    messageList.AddRange((ArrayList)response.ResponseObject["messages"]);
                }
            }

            return nextPageToken;
        }

        /// <summary>
        /// Normalize the filename to just revision Version (revision count)
        /// </summary>
        /// <param name="versions"></param>
        /// <param name="parentId"></param>
        private void NormalizeFileVersions(List<ILocation> versions, string parentId)
        {
            var i = 1;
            foreach (var version in versions)
            {
                var fileVersion = version as CloudFileVersion;

                fileVersion.ParentId = parentId;
                fileVersion.Extension = this.GetExtension(fileVersion.Filename);

                fileVersion.Version = i.ToString();
                ++i;
            }

            versions.Reverse();
        }

        /// <summary>
        /// The get extension.
        /// </summary>
        ///
        /// <param name="fileName">
        /// The file name.
        /// </param>
        ///
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        ///
        /// <exception cref="ArgumentNullException">
        /// </exception>
        private string GetExtension(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            string[] extensionSplitter = fileName.Split('.');
            if (extensionSplitter.Count() == 0)
            {
                return "";
            }

            return extensionSplitter.Last();
        }

        /// <summary>
        /// Retrieves the domain part of the email id
        /// </summary>
        ///
        /// <param name="email">
        /// email Id
        /// </param>
        ///
        /// <returns>
        /// domain name
        /// </returns>
        private string GetDomain(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                throw new ArgumentNullException("email");
            }

            string[] emailSplitter = email.Split('@');
            if (emailSplitter.Count() == 0)
            {
                return string.Empty;
            }

            return emailSplitter.Last();
        }

        /// <summary>
        /// Retrieves the information of the specified user.
        /// </summary>
        ///
        /// <param name="userEmail">The user ID of the user to search for</param>
        ///
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task<ILocation> RequestUserResourceAsync(string userEmail)
        {
            var results = new List<ILocation>();
            var domain = string.Empty;

            if (this._connection.Properties.ContainsKey("AdminUser"))
            {
                domain = this.GetDomain(this._connection.Properties["AdminUser"]);
            }

            var request = new Request(new Uri(string.Format(this._requestApiConfig.GetUri("User").ToString(), userEmail))).Method(HttpMethod.Get).Authorization(this._requestApiConfig.AccessToken);
            var response = await this._handler.ExecuteAsync<ILocation>(request, this._retry).ConfigureAwait(false);
            response.ThrowOnError();

            response = response.ParseResults(this._googleApiJsonToLocationMapper);

            return response.ResponseObject;
        }

        private async Task<ILocation> RequestUserAsync()
        {
            var request = new Request(this._requestApiConfig.GetUri("Account")).Authorization(this._requestApiConfig.AccessToken).Method(HttpMethod.Get);
            var response = await this._handler.ExecuteAsync<ILocation>(request, this._retry).ConfigureAwait(false);
            response.ThrowOnError();
            return response.ParseResults(this._locationMapper).ResponseObject;
        }

        /// <summary>
        /// Moves the drive item to Trash
        /// </summary>
        ///
        /// <param name="entry">
        /// The drive item
        /// </param>
        ///
        /// <returns>
        /// boolean result
        /// </returns>
        private async Task<bool> SoftDeleteResourceAsync(ILocation entry)
        {
            try
            {
                var request = new Request(new Uri(string.Format("{0}/{1}/trash", this._requestApiConfig.GetUri("Files"), entry.Id))).Authorization(this._requestApiConfig.AccessToken).Method(HttpMethod.Post);
                var response = await this._handler.ExecuteAsync<HttpResponseMessage>(request).ConfigureAwait(false);
                this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);

                if (!response.StatusCode.Equals(HttpStatusCode.OK))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Permanetly delete the drive item
        /// </summary>
        ///
        /// <param name="entry">
        /// The drive item
        /// </param>
        ///
        /// <returns>
        /// boolean result
        /// </returns>
        private async Task<bool> HardDeleteResourceAsync(ILocation entry)
        {
            try
            {
                var request = new Request(new Uri(string.Format("{0}/{1}", this._requestApiConfig.GetUri("Files"), entry.Id))).Authorization(this._requestApiConfig.AccessToken).Method(HttpMethod.Delete);
                var response = await this._handler.ExecuteAsync<HttpResponseMessage>(request).ConfigureAwait(false);
                this.ThrowOnDailyLimitExceeded(response.StatusCode, response.ContentString);

                if (!response.StatusCode.Equals(HttpStatusCode.NoContent))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                this._logger.TraceError(ex);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Check the weather instance contains the specified field or not.
        /// </summary>
        ///
        /// <param name="filterExpression">
        /// expression of the filter instance.
        /// </param>
        /// <param name="fieldName">
        /// name of the field to be checked.
        /// </param>
        ///
        /// <returns>
        /// true/false
        /// </returns>
        private bool CheckIfFieldExist(IFilterExpression filterExpression, string fieldName)
        {
            bool isFound = false;

            if (filterExpression != null)
            {
                foreach (var child in filterExpression.Children)
                {
                    if (isFound)
                    {
                        break;
                    }

                    if (child.Children.Count() > 0)
                    {
                        isFound = this.CheckIfFieldExist(child, fieldName);
                    }
                    else if (child is PropertyNameNode)
                    {
                        isFound = ((PropertyNameNode)child).PropertyName.Equals(fieldName);
                    }
                }
            }

            return isFound;
        }

        /// <summary>
        /// Parse the response exception error and raise specific exception based on content available in response.
        /// </summary>
        /// <typeparam name="T">Type of response content</typeparam>
        /// <param name="ex">Response exception thrown by API</param>
        /// <returns>Platform specific exception</returns>
        private Exception ParseResponseException<T>(ResponseException<T> ex) where T : class
        {
            var statusCode = ex.Response.StatusCode;

            if (statusCode.Equals(HttpStatusCode.Forbidden) && ex.Message.Contains(DAILY_LIMIT_EXCEEDED))
            {
                return new DailyLimitExceedException(this.CalculateRecommendedDelay());
            }

            if (ex.Message.Contains(STORAGE_LIMIT_EXCEEDED))
            {
                return new StorageQuotaOverException();
            }

            if (ex.Response != null)
            {
                statusCode = ex.Response.StatusCode;
                if (statusCode == HttpStatusCode.NotFound)
                {
                    return new ResourceNotFoundException(ex.Message, ex);
                }
            }

            return ex;
        }

        /// <summary>
        /// Throw exception if access limit finished the day - this will ensure the resumable queue saves the item for the following day.
        /// </summary>
        /// <param name="statusCode">Server response status</param>
        /// <param name="contentString">Server response content</param>
        private void ThrowOnDailyLimitExceeded(HttpStatusCode statusCode, string contentString)
        {
            if (statusCode.Equals(HttpStatusCode.Forbidden) && contentString.Contains(DAILY_LIMIT_EXCEEDED))
            {
                throw new DailyLimitExceedException(this.CalculateRecommendedDelay());
            }
        }

        /// <summary>
        /// Calculate the recommended delay between the current time and the next daily quota reset (UTC midnight)
        /// </summary>
        /// <returns></returns>
        private TimeSpan CalculateRecommendedDelay()
        {
            var midnight = new TimeSpan(24, 0, 0);
            return midnight.Subtract(DateTime.UtcNow.TimeOfDay);
        }
        #endregion Private methods
    }

}
