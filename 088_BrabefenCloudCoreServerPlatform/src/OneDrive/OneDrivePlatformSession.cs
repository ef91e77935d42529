/*
 * Runs file, folder, recycle-bin, user and quota operations against a user's OneDrive personal
 * site, building on the shared SharePoint session. OpenImpersonatedAsync must run before anything
 * else: it builds the Graph request config, the location mapper and the request handlers. For
 * tenant-scoped connections it also resolves `_targetUrl` to the personal site of the impersonated
 * or signed-in user. Each operation then opens an OperationScope on `_targetUrl`, so `BaseUrl` and
 * the CSOM calls resolve against that site. User data comes from paged Graph calls; quota comes
 * from the personal site's drive endpoint and is merged into the Graph user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers;
using Brabefen.Cloud.Core.Server.Platform.SharePoint.Common;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;
using Brabefen.Cloud.Metrics;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Microsoft.SharePoint.Client.UserProfiles;
using Microsoft.Online.SharePoint.TenantAdministration;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive
{
    public class OneDrivePlatformSession : SharePointCommonPlatformSession
    {
        /// <summary>
        /// Used as the Graph root only when the "GraphApiUri" app setting is absent.
        /// </summary>
        const string GRAPH_API_BASE_URI = "https://graph.microsoft.com/";
        /// <summary>
        /// Relative Graph URIs registered into `_requestConfig` by name. "Users" serves
        /// tenant-scoped connections and "CurrentUser" all others. The `{0}` in "User" is filled
        /// with a user id by RequestGraphUserAsync.
        /// </summary>
        private readonly Dictionary<string, string> GRAPHAPI_URIS = new Dictionary<string, string>
        {
            {"Users", "v1.0/users?$select=displayName,givenName,id,mail,userPrincipalName,accountEnabled,assignedPlans"},
            { "User", "v1.0/users('{0}')?$select=displayName,givenName,id,mail,userPrincipalName,accountEnabled,assignedPlans"},
            { "CurrentUser", "v1.0/me?$select=displayName,givenName,id,mail,userPrincipalName,accountEnabled,assignedPlans"}
        };
        /// <summary>
        /// Parses drive JSON from the personal-site `_api/v1.0` endpoints; it stays null until
        /// OpenImpersonatedAsync has run.
        /// </summary>
        private IMapper<JsonString, ILocation> _locationMapper;
        /// <summary>
        /// Executes Graph calls; on every request its OnAuthorize event replaces the Authorization
        /// value with the connection's Graph token.
        /// </summary>
        private IRequestHandler _handlerGraphAPI;
        /// <summary>
        /// Built on open from the connection's GraphToken property, refresh token and issuer client
        /// credentials; all Graph user requests read their URIs and access token from it.
        /// </summary>
        private RequestConfig _requestConfig;
        /// <summary>
        /// Header name sent with `_userAgentHeaderValue` on the personal-site drive requests.
        /// </summary>
        const string USER_AGENT_HEADER = "UserAgent";
        private string BaseUrl {
            // Reads `OperationScope.Current`, so it only works inside an open scope. A client
            // context URL of ".../personal/name/" yields ".../personal/name/Documents".
            get { return string.Format("{0}/Documents", OperationScope.Current.ClientContext.Url.TrimEnd('/')); }
        }

        #region Constructor
        /// <summary>
        /// Passes the same connection manager as both the connection repository and the issuer
        /// repository, and creates a fresh RequestHandler.
        /// </summary>
        public OneDrivePlatformSession(ICoreServiceFactory factory, IMetricServiceClient metricClient) :
            this(factory.GetRetryFactory(), factory.GetConnectionManager(), factory.GetConnectionManager(), factory.GetConfigurationManager(), metricClient, new RequestHandler(), factory.GetTraceEventProvider("PlatformComponent"))
        { }

        /// <summary>
        /// Same as the factory constructor, but the caller supplies the request handler instead of
        /// a new one being created.
        /// </summary>
        public OneDrivePlatformSession(ICoreServiceFactory factory, IMetricServiceClient metricClient, IRequestHandler handler) :
            this(factory.GetRetryFactory(), factory.GetConnectionManager(), factory.GetConnectionManager(), factory.GetConfigurationManager(), metricClient, handler, factory.GetTraceEventProvider("PlatformComponent"))
        { }

        public OneDrivePlatformSession(IRetryFactory retryFactory, ICloudConnectionRepository connectionManager, ICloudConnectionIssuerRepository issuerManager, IConfigurationManager configManager, IMetricServiceClient metricClient, IRequestHandler handler, ITraceEventProvider logger) :
            base(retryFactory, connectionManager, issuerManager, configManager, metricClient, handler, logger)
        {
            // Replaces the base session's platform and mappers with OneDrive variants, so shared
            // SharePoint logic maps OneDrive list items, files and recycle-bin entries.
            _platform = new OneDrivePlatform(retryFactory, logger, connectionManager, issuerManager, configManager, metricClient, handler);
            _fileMapper = new FileFromOneDriveListItem(this.PlatformType, PlatformResourceType.File);
            _fileMapperFromFile = new FileFromOneDriveFile(this.PlatformType, PlatformResourceType.File);
            _folderMapper = new FolderFromOneDriveListItem(this.PlatformType, PlatformResourceType.Folder);
            _recycleFileMapper = new FileFromOneDriveRecycleBinItem(this.PlatformType, PlatformResourceType.File);
            _recycleFolderMapper = new FolderFromOneDriveRecycleBinItem(this.PlatformType, PlatformResourceType.Folder);
            _platformSecurityPrincipalMapper = new PlatformSecurityPrincipalFromRoleAssignment();
        }

        /// <summary>
        /// Opens a connection to SharePoint and enables session operations to be performed.
        /// </summary>
        /// <param name="cn"></param>
        /// <returns></returns>
        public Task<bool> OpenAsync(ICloudConnection cn)
        {
            // An empty user means no impersonation, which sends OpenImpersonatedAsync into its
            // signed-in-user branch.
            return OpenImpersonatedAsync(cn, string.Empty);
        }

        /// <summary>
        /// Opens a connection and enables session operations to be performed as the desired user.
        /// </summary>
        /// <param name="cn">Connection obj</param>
        /// <param name="asUser">The user to login as.</param>
        /// <returns>Awaitable process</returns>
        public async Task<bool> OpenImpersonatedAsync(ICloudConnection cn, string asUser = "")
        {
            // Runs before the lines below because they read `_cn` and `_issuerManager`.
            await base.OpenImpersonatedAsync(cn, asUser).ConfigureAwait(false);
            var issuer = _issuerManager.FindIssuerById(_cn.Issuer) as CloudConnectionIssuer;

            _locationMapper = new ILocationFromOneDriveJson();

            // The app setting overrides the Graph root. The access token comes from the
            // connection's GraphToken property, and refresh uses the issuer's registered client id
            // and secret.
            _requestConfig = new RequestConfig(new Uri(System.Configuration.ConfigurationManager.AppSettings["GraphApiUri"] ?? GRAPH_API_BASE_URI))
            {
                AccessToken = _cn.Properties[PlatformConstants.GraphToken],
                RefreshToken = _cn.RefreshToken,
                ClientId = issuer.RegisteredClientId,
                ClientSecret = issuer.RegisteredClientSecret
            };
            // After registration, `GetUri("Users")`, `GetUri("User")` and `GetUri("CurrentUser")`
            // resolve against the Graph root above.
            _requestConfig.AddApiUris(GRAPHAPI_URIS);

            // An injected or earlier handler is kept; one is only created when none exists.
            if (_handlerGraphAPI == null)
            {
                _handlerGraphAPI = new RequestHandler();
            }
            // The handler subscribed here swaps in the connection's Graph token on each Graph
            // request.
            _handlerGraphAPI.OnAuthorize += HandlerGraphAPI_OnAuthorize;

            // `_handler` serves the non-Graph REST calls to the personal site's drive endpoints.
            if (_handler == null)
            {
                _handler = new RequestHandler();
            }

            // A personal site is resolved only for tenant-scoped connections that have no target
            // yet and run outside any ambient scope.
            if (_cn.TenantScoped && string.IsNullOrEmpty(_targetUrl) && OperationScope.Current == null)
            {
                // Impersonation targets the named user's OneDrive, and passing true asks
                // CheckOneDriveProvisioned to throw when that user has none.
                if (!string.IsNullOrEmpty(asUser))
                {
                    // This scope uses the still-empty `_targetUrl`, i.e. the connection's own
                    // site, which the person-property and current-user lookups need.
                    using (new OperationScope(_retryFactory, _cn, _retry, _targetUrl))
                    {
                        this.SetTargetUrl(asUser, true);
                        // Runs after SetTargetUrl because it opens its own scope on the new
                        // `_targetUrl` and checks admin rights there.
                        this.ValidateAndAddUserToSiteCollectionAdministrator();
                    }
                }
                else if (!_cn.ResourceUri.Contains("personal"))
                {
                    using (new OperationScope(_retryFactory, _cn, _retry, _targetUrl))
                    {
                        // The current user must be loaded before LoginName is read on the next
                        // line.
                        LoadCurrentUserIfRequired();
                        // Passing false means an unprovisioned OneDrive leaves `_targetUrl`
                        // unchanged instead of failing the open.
                        this.SetTargetUrl(OperationScope.Current.ClientContext.Web.CurrentUser.LoginName, false);
                        this.ValidateAndAddUserToSiteCollectionAdministrator();
                    }
                }
            }
            // Always true; failures surface as exceptions instead.
            return true;
        }
        #endregion

        /// <summary>
        /// Gets the platform which the derived class represents.
        /// </summary>
        public override PlatformType PlatformType
        {
            get { return PlatformType.OneDrive; }
        }

        #region EnumerateResourceAsync

        /// <summary>
        /// Enumerates the locations within a provided container, excluding the container's sub-folders.
        /// </summary>
        /// <param name="container">The container to enumerate.</param>
        /// <param name="limit">The maximum number of results to return.</param>
        /// <returns>A list of locations from the given container.</returns>
        public override async Task<IList<ILocation>> EnumerateResourceAsync(ILocation container = null, int limit = DEFAULT_ROW_LIMIT)
        {
            // The scope must be open before `BaseUrl` is read, because `BaseUrl` depends on
            // `OperationScope.Current`.
            using (new OperationScope(_retryFactory, _cn, _retry, _targetUrl))
            {
                if (container == null)
                {
                    // A missing container means the root of the user's Documents library.
                    container = new CloudFolder { Id = BaseUrl };
                }

                IList<ILocation> results = null;

                try
                {
                    // Dispatches on the runtime type of the container; any other type falls
                    // through and returns null.
                    if (container is CloudFolder)
                    {
                        results = EnumerateFolder(container, limit);
                    }
                    else if (container is CloudUser)
                    {
                        // User enumeration ignores the container, pages through all Graph users
                        // and keeps only active ones; `limit` sets the page size, not the total.
                        results = await EnumerateUsersAsync(limit, true).ConfigureAwait(false);
                    }
                    else if (container is CloudFileVersion)
                    {
                        // Sets the platform on the container before its versions are read.
                        container.Platform = PlatformType.OneDrive;
                        results = EnumerateFileVersions(container, limit);
                    }
                }
                catch (Exception ex)
                {
                    // Logs, then rethrows with `throw;` so the original stack trace is kept.
                    _logger.TraceError(ex);
                    throw;
                }
                return results;
            }
        }

        /// <summary>
        /// Enumerates the locations within a provided container, excluding the container's sub-folders.
        /// </summary>
        /// <param name="continuationToken">ContinuationToken to maintain state across pages.</param>
        /// <param name="container">The container to enumerate.</param>
        /// <param name="limit">The maximum number of results to return.</param>
        /// <returns>A list of locations from the given container.</returns>
        public override async Task<IContinuableList<ILocation>> EnumerateResourceWithContinuationAsync(ILocation container = null, int limit = DEFAULT_ROW_LIMIT, string continuationToken = "")
        {
            // Same dispatch as EnumerateResourceAsync, but folders are paged with a continuation
            // token.
            using (new OperationScope(_retryFactory, _cn, _retry, _targetUrl))
            {
                if (container == null)
                {
                    container = new CloudFolder { Id = BaseUrl };
                }

                IContinuableList<ILocation> results = null;

                try
                {
                    if (container is CloudFolder)
                    {
                        results = await this.EnumerateFolderAsync(container, limit, continuationToken).ConfigureAwait(false);
                    }
                    else if (container is CloudUser)
                    {
                        // Users and file versions have no paged form here; the exception passes
                        // through the catch below, where it is logged and rethrown.
                        throw new NotImplementedException();
                    }
                    else if (container is CloudFileVersion)
                    {
                        throw new NotImplementedException();
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex);
                    throw;
                }
                return results;
            }
        }

        /// <summary>
        /// Enumerates the resources which are in the recycle bin and return them all.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="container">Cloud Location for trash items</param>
        /// <param name="continuationToken">The continuation token to get the next page of data.</param>
        /// <param name="limit">The maximum number of items to return.</param>
        /// <returns>All of the trashed items.</returns>
        public override async Task<IContinuableList<ILocation>> EnumerateTrashedItemsAsync(CancellationToken cancellationToken, ILocation container = null, int limit = DEFAULT_ROW_LIMIT, string continuationToken = "")
        {
            // The continuation token is a decimal offset into the first-stage recycle bin, ordered
            // by deleted date.
            IContinuableList<ILocation> results = null;
            string nextPageLink = string.Empty;
            int pageNumber = 0;
            RecycleBinItemCollection recyclebinItems = null;
            using (new OperationScope(_retryFactory, _cn, _retry, _targetUrl))
            {
                try
                {
                    IList<RecycleBinItem> oneDriveItems = new List<RecycleBinItem>();
                    IList<ILocation> toReturn = new List<ILocation>();
                    // A negative or too-large limit becomes MAX_ROW_LIMIT; zero is kept.
                    limit = limit < 0 || limit > MAX_ROW_LIMIT ? MAX_ROW_LIMIT : limit;

                    // An empty or non-numeric token parses to 0 and so starts at the first item.
                    int.TryParse(continuationToken, out pageNumber);

                    // The retry delegate reassigns `recyclebinItems` on every attempt, so only the
                    // last successful query's result is used.
                    _retry.Execute(() =>
                    {
                        var web = OperationScope.Current.ClientContext.Web;
                        // Fetches the first `pageNumber + limit` items and skips the first
                        // `pageNumber` below. With token "50" and limit 50, 100 rows are requested
                        // and rows 51–100 form the page.
                        recyclebinItems = web.GetRecycleBinItems(null, pageNumber + limit, false, RecycleBinOrderBy.DeletedDate, RecycleBinItemState.FirstStageRecycleBin);
                        // CSOM only fills the collection once ExecuteQuery sends the batched load.
                        OperationScope.Current.ClientContext.Load(recyclebinItems);
                        OperationScope.Current.ClientContext.ExecuteQuery();
                    });
                    // The filter below applies after paging, so a container-filtered page can hold
                    // fewer than `limit` items even though more pages follow.
                    var pageItems = recyclebinItems.Skip(pageNumber).ToList();
                    if (container != null)
                    {
                        // Keeps items whose DirName equals the container id exactly; the
                        // comparison is ordinal and case-sensitive.
                        oneDriveItems = pageItems.Where(x => (x.DirName).Equals(container.Id)).ToList();
                    }
                    else
                    {
                        oneDriveItems = pageItems;
                    }
                    foreach (var item in oneDriveItems)
                    {
                        toReturn.Add(MapToCore(item));
                    }
                    // The offset advances by the unfiltered page count, so later pages stay
                    // aligned with the bin's order.
                    pageNumber += pageItems.Count;
                    // Only a full page yields a next token. With token "50", limit 50 and 50 items
                    // returned, the next token is "100"; a short page ends paging with an empty
                    // token.
                    if (pageItems.Count == limit)
                    {
                        nextPageLink = (pageNumber).ToString();
                    }
                    results = new CloudResources<ILocation>() { Resources = toReturn, ContinuationToken = nextPageLink };
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex);
                    throw;
                }
                return results;
            }
        }
        #endregion

        #region CreateResourceAsync
        /// <summary>
        /// Creates a new resource within the provided parent.
        /// </summary>
        /// <param name="toCreate">The resource to create.</param>
        /// <param name="parent">The parent in which to create the new resource.</param>
        /// <returns>A task whose result is the created resource.</returns>
        public override async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent)
        {
            // Delegates with authorship preservation turned off.
            return await CreateResourceAsync(toCreate, parent, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a new resource within the provided parent.
        /// </summary>
        /// <param name="toCreate">The resource to create.</param>
        /// <param name="parent">The parent in which to create the new resource.</param>
        /// <returns>A task whose result is the created resource.</returns>
        public override async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(toCreate, "toCreate");

            // The override at the end of this class ignores `parent.Id` and scopes to
            // `_targetUrl`; `BaseUrl` below needs this scope to be open.
            using (GetSiteOperationScopeByResourceUrl(parent.Id))
            {
                ILocation createdLocation = null;
                // An empty id or "0" stands for the root library. The caller's parent object is
                // changed in place to point at `BaseUrl`.
                if (String.IsNullOrEmpty(parent.Id) || parent.Id.Equals("0"))
                {
                    parent.Id = BaseUrl;
                }

                try
                {
                    // Only folders are created; any other resource type returns null.
                    if (toCreate is CloudFolder)
                    {
                        createdLocation = await CreateFolderAsync((toCreate as CloudFolder), parent, shouldPreserveAuthorship).ConfigureAwait(false);
                    }
                }
                catch (AlreadyExistsConflictException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Trace the exception so the user has some idea of what went wrong.
                    _logger.TraceError(ex);
                    throw;
                }

                return createdLocation;
            }
        }
        #endregion

        #region DeleteResourceAsync
        /// <summary>
        /// Sends every entry to the recycle bin in one CSOM batch, then marks the entries deleted.
        /// </summary>
        public override async Task<List<ILocation>> DeleteResourceAsync(List<ILocation> entries)
        {
            try
            {
                var itemsToDelete = new List<ListItem>();
                // The scope targets `_targetUrl`; the empty argument is ignored by the override.
                using (OperationScope scope = GetSiteOperationScopeByResourceUrl(String.Empty))
                {
                    // Each entry id is resolved against this URI by standard relative-URI rules.
                    // An id starting with "/" keeps only the host of `BaseUrl`, and an absolute id
                    // replaces it entirely.
                    var uri = new Uri(BaseUrl);
                    _retry.Execute(() =>
                    {
                        // Cleared on each retry attempt so a repeated attempt does not queue the
                        // same items twice.
                        itemsToDelete.Clear();
                        foreach (var item in entries)
                        {
                            itemsToDelete.Add(scope.ClientContext.Web.GetListItemUsingPath(ResourcePath.FromDecodedUrl(new Uri(uri,item.Id).ToString())));
                        }
                        foreach (var item in itemsToDelete)
                        {
                            // Recycle only queues the request; the server acts on all queued items
                            // at the ExecuteQuery below.
                            item.Recycle();
                        }
                        scope.ClientContext.ExecuteQuery();
                    });
                    // Reached only after the batch succeeds.
                    entries.ForEach(x => x.IsDeleted = true);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown, so the entries come back with IsDeleted
                // unchanged; callers must check that flag to learn the outcome.
                _logger.TraceError(ex);
            }
            return await Task.FromResult(entries).ConfigureAwait(false);
        }
        #endregion

        #region SearchResourceAsync
        /// <summary>
        /// Filters the given container or child of the given container matching the provided searchText.
        /// </summary>
        /// <param name="searchText">Text by which to filter.</param>
        /// <param name="container">The container to search within.</param>
        /// <param name="limit">The maximum number of results to return.</param>
        /// <returns>A list of locations that match the search.</returns>
        public override async Task<IList<ILocation>> SearchResourceAsync(string searchText, ILocation container = null, int limit = DEFAULT_ROW_LIMIT)
        {
            IList<ILocation> results = null;
            using (new OperationScope(_retryFactory, _cn, _retry, _targetUrl))
            {
                if (container == null)
                {
                    // Unlike enumeration, the default search container uses only the path part of
                    // `BaseUrl`, without scheme and host.
                    container = new CloudFolder { Id = new Uri(this.BaseUrl).AbsolutePath };
                }

                if (container is CloudFolder)
                {
                    var queryOptions = FilterBuilder.QueryOptions();
                    // Builds a contains-match of the search text on FileLeafRef and delegates to
                    // the query overload.
                    queryOptions.Where = FilterBuilder.Contains("FileLeafRef", searchText);
                    results = await SearchResourceAsync(queryOptions, container, limit).ConfigureAwait(false);
                }
                else if (container is CloudUser)
                {
                    // User search ignores the container; any container that is neither a folder
                    // nor a user returns null.
                    results = await this.SearchUserAsync(searchText, limit).ConfigureAwait(false);
                }
                return results;
            }
        }

        /// <summary>
        /// Filters the given container or child of the given container matching the provided IFilterable.
        /// </summary>
        /// <param name="query">Object to query locations</param>
        /// <param name="container">The container to search within.</param>
        /// <param name="limit">The maximum number of results to return.</param>
        /// <returns>A list of locations that match the search.</returns>
        public async override Task<IList<ILocation>> SearchResourceAsync(IQueryOptions query, ILocation container = null, int limit = DEFAULT_ROW_LIMIT)
        {
            Guard.ArgumentNotNull(query, "query");
            List<ILocation> results = new List<ILocation>();
            using (new OperationScope(_retryFactory, _cn, _retry, _targetUrl))
            {
                // Loads the list addressed by the container id, or the Documents library when no
                // container is given. The container id, or an empty string, is also passed to
                // GetSearchResultFromList.
                List list = this.LoadList(container == null ? this.BaseUrl : container.Id);
                results.AddRange(this.GetSearchResultFromList(list, query, limit, container != null ? container.Id : string.Empty));
            }
            return results;
        }
        #endregion

        #region RequestQuotaInfoAsync
        /// <summary>
        /// Gets account details based on the drive Id provided.
        /// </summary>
        /// <param name="id">Drive Id to be identified</param>
        /// <returns>Location</returns>
        public async override Task<ILocation> RequestQuotaInfoAsync(string id)
        {
            // The id is a Graph user id; GetUserDetailsAsync resolves that user's OneDrive and its
            // quota.
            Guard.ArgumentNotNullOrEmptyString(id, "id");

            using (GetSiteOperationScopeByResourceUrl(id))
            {
                try
                {
                    return await this.GetUserDetailsAsync(id).ConfigureAwait(false);
                }
                catch (ResponseException ex)
                {
                    _logger.TraceError(ex);
                    // Only a 404 from Graph or the drive endpoint becomes
                    // ResourceNotFoundException; other response errors are rethrown unchanged.
                    if (ex.Response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        throw new ResourceNotFoundException(ex.Message, ex);
                    }
                    throw;
                }
            }
        }
        #endregion

        #region RequestUserResourceAsync
        /// <summary>
        /// Gets user details based on the user Id provided.
        /// </summary>
        /// <param name="id">User Id to be identified</param>
        /// <returns>Location</returns>
        public async override Task<ILocation> RequestUserResourceAsync(string id)
        {
            Guard.ArgumentNotNullOrEmptyString(id, "id");
            try
            {
                // The id "0" asks for the connection's own drive instead of a Graph lookup.
                if (id == "0")
                {
                    //This is the case where the user is accessing his own details.
                    var webUri = _cn.ResourceUri.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    IRequest request = new Request(new Uri("https://" + webUri[1] + "/_api/v1.0/me/drive"))
                        .Authorization(_accessToken)
                        .Method(System.Net.Http.HttpMethod.Get)
                        .Header(USER_AGENT_HEADER, _userAgentHeaderValue);
                    var response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
                    response.ThrowOnError();
                    // The drive JSON is mapped to a location by the mapper created in
                    // OpenImpersonatedAsync.
                    response = response.ParseResults(_locationMapper);
                    return response.ResponseObject;
                }
                // Any other id goes through the Graph lookup, site-admin check and quota merge.
                return await this.GetUserDetailsAsync(id).ConfigureAwait(false);
            }
            catch (ResponseException ex)
            {
                _logger.TraceError(ex);
                if (ex.Response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    throw new ResourceNotFoundException(ex.Message, ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Enumerates the users.
        /// </summary>
        /// <param name="limit">The maximum number of users to retrieve.</param>
        /// <returns>A list of users.</returns>
        public override async Task<IList<ILocation>> EnumerateUsersAsync(int limit = DEFAULT_ROW_LIMIT, bool fetchActiveOnly = true)
        {
            // Requests pages until Graph returns no next link; `limit` sets each page's size, not
            // the total returned.
            List<ILocation> results = new List<ILocation>();
            IContinuableList<ILocation> users = null;
            do
            {
                users = await this.EnumerateUsersAsync(limit, users != null ? users.ContinuationToken : string.Empty).ConfigureAwait(false);
                if (users != null && users.Resources != null)
                {
                    if (fetchActiveOnly)
                    {
                        // The active filter casts each resource to CloudUser, so every mapped user
                        // must be a CloudUser.
                        users.Resources = users.Resources.Where(u => ((CloudUser)u).IsActive).ToList();
                    }
                    results.AddRange(users.Resources);
                }
            } while (users != null && !string.IsNullOrEmpty(users.ContinuationToken));
            return results;
        }

        /// <summary>
        /// Searches users based on a search text.
        /// </summary>
        /// <param name="searchText">UserName.</param>
        /// <param name="limit">The maximum number of users to retrieve.</param>
        /// <returns>A list of users.</returns>
        public async Task<IList<ILocation>> SearchUserAsync(string searchText, int limit = DEFAULT_ROW_LIMIT)
        {
            // Gathers every page of users, inactive ones included, before filtering.
            List<ILocation> users = new List<ILocation>();
            IContinuableList<ILocation> continuationUsers = null;
            do
            {
                continuationUsers = await this.EnumerateUsersAsync(limit, continuationUsers != null ? continuationUsers.ContinuationToken : string.Empty).ConfigureAwait(false);
                if (continuationUsers != null && continuationUsers.Resources != null)
                {
                    users.AddRange(continuationUsers.Resources);
                }
            } while (continuationUsers != null && !string.IsNullOrEmpty(continuationUsers.ContinuationToken));

            // Keeps users whose Name contains the search text, ignoring case; `limit` only sets
            // the page size of the fetch.
            return users.Where(a => a.Name.ToLowerInvariant().Contains(searchText.ToLowerInvariant())).ToList();
        }
        #endregion

        #region Private Methods

        private void HandlerGraphAPI_OnAuthorize(object sender, OnAuthorizeEventArgs args)
        {
            // Requests without a request object are left untouched.
            if (args.Request != null)
            {
                // Reading the token from the connection on each request picks up any token the
                // connection has refreshed.
                args.Request.Authorization = this._cn.GetGraphAccessToken();
            }
        }

        private void SetTargetUrl(string user, bool throwIfOneDriveNotProvisioned)
        {
            PersonProperties PersonProps = this.GetPersonProperties(user);
            // When CheckOneDriveProvisioned returns false, the target keeps its previous value.
            if (this.CheckOneDriveProvisioned(PersonProps, user, throwIfOneDriveNotProvisioned))
            {
                _targetUrl = PersonProps.PersonalUrl;
            }
        }

        private void ValidateAndAddUserToSiteCollectionAdministrator()
        {
            // Acts only for tenant-scoped connections whose AddAsSiteCollectionAdmin property
            // equals "true", ignoring case.
            if (_cn.TenantScoped && _cn.Properties.ContainsKey(PlatformConstants.AddAsSiteCollectionAdmin) && _cn.Properties[PlatformConstants.AddAsSiteCollectionAdmin].ToLower() == "true")
            {
                bool isSiteAdmin = false;
                string loginName = String.Empty;
                // The scope opens on the current `_targetUrl`, so CurrentUser and IsSiteAdmin
                // describe the connection's account on the target OneDrive.
                using (new OperationScope(_retryFactory, _cn, _retry, _targetUrl))
                {
                    LoadCurrentUserIfRequired();
                    loginName = OperationScope.Current.ClientContext.Web.CurrentUser.LoginName;
                    isSiteAdmin = OperationScope.Current.ClientContext.Web.CurrentUser.IsSiteAdmin;
                }
                // Nothing is added when the account is already an admin or its login name is
                // empty.
                if (!isSiteAdmin && !String.IsNullOrEmpty(loginName))
                {
                    this.AddUserToSiteCollectionAdministrator(loginName, _targetUrl);
                }
            }
        }

        protected void AddUserToSiteCollectionAdministrator(string userLoginName, string targetURL = "")
        {
            
            // Takes the resource URI up to its first '.', drops "-my", and appends
            // "-admin.sharepoint.com". A host starting "name-my." yields
            // "name-admin.sharepoint.com", keeping the scheme.
            var tenantAdminUrl = string.Format("{0}-admin.sharepoint.com", this._cn.ResourceUri.Substring(0, this._cn.ResourceUri.IndexOf('.')).Replace("-my", ""));
            using (ClientContext adminContext = new ClientContext(tenantAdminUrl))
            {
                // No built-in authentication or form digest is used; AddAdminAccessToken supplies
                // a bearer token on every request this context sends.
                adminContext.AuthenticationMode = ClientAuthenticationMode.Anonymous;
                adminContext.FormDigestHandlingEnabled = false;
                adminContext.ExecutingWebRequest += this.AddAdminAccessToken;
                _retry.Execute(() =>
                {
                    var tenant = new Tenant(adminContext);
                    // Grants site-collection admin rights on `targetURL` to the given login
                    // through the tenant admin API.
                    tenant.SetSiteAdmin(targetURL, userLoginName, true);
                    adminContext.ExecuteQuery();
                });
            }
        }

        private async Task<IContinuableList<ILocation>> EnumerateUsersAsync(int limit, string nextPageUri)
        {
            // Only -1 is mapped to the default page size; other values are sent as given.
            if (limit == -1)
            {
                limit = PlatformConstants.DefaultRecordsLimit;
            }
            string nextPage = null;
            IRequest request = BuildRequestForUsers(limit, nextPageUri);
            // Graph errors throw here before any parsing.
            IResponse<List<ILocation>> response = await _handlerGraphAPI.ExecuteAsync<List<ILocation>>(request, _retry).ConfigureAwait(false);
            response.ThrowOnError();
            // An empty body yields null, which leaves the handler's result and a null token, so
            // the callers' paging loops stop.
            ODataResponse<List<GraphUser>> oDataResponse = ParseUserResponseToGraphUsers(response.ContentString);
            if (oDataResponse != null)
            {
                // Graph's next link becomes the continuation token, and BuildRequestForUsers sends
                // it back unchanged.
                nextPage = oDataResponse.NextLink;
                response.ResponseObject = _graphUsersToLocationsMapper.MapFrom(oDataResponse.Value);
            }
            return new CloudResources<ILocation> { Resources = response.ResponseObject, ContinuationToken = nextPage };
        }

        /// <summary>
        /// Adds the connection's AdminCSOMToken as a bearer header on tenant-admin CSOM requests;
        /// this token is separate from the Graph token.
        /// </summary>
        private void AddAdminAccessToken(object sender, WebRequestEventArgs e)
        {
            e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + this._cn.Properties[PlatformConstants.AdminCSOMToken];
        }

        private IRequest BuildRequestForUsers(int limit, string nextPageUri)
        {
            Uri requestUri = null;
            if (string.IsNullOrEmpty(nextPageUri))
            {
                // The first page lists all users for tenant-scoped connections, and only the
                // signed-in user otherwise.
                requestUri = this._cn.TenantScoped ? this._requestConfig.GetUri("Users") : this._requestConfig.GetUri("CurrentUser");
            }
            else
            {
                requestUri = new Uri(nextPageUri);
            }
            IRequest request;
            if (string.IsNullOrWhiteSpace(nextPageUri))
            {
                // The registered URIs already carry `$select`, so `$top` is joined with '&'; for
                // example ".../users?$select=...&$top=100".
                if (string.IsNullOrWhiteSpace(requestUri.Query))
                {
                    request = new Request(new Uri(string.Format("{0}?$top={1}", requestUri.AbsoluteUri, limit.ToString())));
                }
                else
                {
                    request = new Request(new Uri(string.Format("{0}&$top={1}", requestUri.AbsoluteUri, limit.ToString())));
                }
            }
            else
            {
                // A next link already carries Graph's own paging parameters, so it is sent as is.
                request = new Request(requestUri);
            }
            // This token may be replaced by HandlerGraphAPI_OnAuthorize when the request runs.
            request = request.Method(System.Net.Http.HttpMethod.Get).Authorization(this._requestConfig.AccessToken);
            request.ContentType = "application/json";
            return request;
        }

        private ODataResponse<List<GraphUser>> ParseUserResponseToGraphUsers(string contentString)
        {
            ODataResponse<List<GraphUser>> toReturn = null;
            if (!string.IsNullOrEmpty(contentString))
            {
                // Tenant-scoped calls return an OData collection, while the "me" call returns a
                // single user object.
                if (this._cn.TenantScoped)
                {
                    toReturn = Newtonsoft.Json.JsonConvert.DeserializeObject<ODataResponse<List<GraphUser>>>(contentString);
                }
                else
                {
                    GraphUser currentUser = Newtonsoft.Json.JsonConvert.DeserializeObject<GraphUser>(contentString);
                    // The single user is wrapped in a one-item collection. NextLink stays null, so
                    // paging ends after this page.
                    toReturn = new ODataResponse<List<GraphUser>>
                    {
                        Context = currentUser.Context,
                        Value = new List<GraphUser>()
                    };
                    toReturn.Value.Add(currentUser);
                }
            }
            return toReturn;
        }

        private async Task<ILocation> RequestGraphUserAsync(string userId)
        {
            // Fills the `{0}` placeholder of the "User" URI with the user id.
            Uri requestUri = new Uri(string.Format(this._requestConfig.GetUri("User").ToString(), userId));
            return await RequestObjectAsync(requestUri).ConfigureAwait(false);
        }

        private async Task<ILocation> RequestObjectAsync(Uri requestUri)
        {
            IRequest request = new Request(requestUri).Method(System.Net.Http.HttpMethod.Get).Authorization(_requestConfig.AccessToken);
            IResponse<ILocation> response = await _handlerGraphAPI.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
            response.ThrowOnError();
            // A body that deserializes to null leaves the handler's own result as the return
            // value.
            GraphUser user = Newtonsoft.Json.JsonConvert.DeserializeObject<GraphUser>(response.ContentString);
            if (user != null)
            {
                response.ResponseObject = _graphUserToLocationMapper.MapFrom(user);
            }
            return response.ResponseObject;
        }

        private async Task<ILocation> GetQuotaInfoAsync(CloudUser graphUser, string personalSiteUrl)
        {
            ILocation toReturn = null;
            if (graphUser != null)
            {
                // Asks the personal site's drive endpoint for quota, using the session access
                // token and the user-agent header. A null Graph user skips the call and returns
                // null.
                IRequest request = new Request(new Uri(string.Format("{0}/_api/v1.0/drive", personalSiteUrl.TrimEnd('/'))))
                    .Authorization(_accessToken).Method(System.Net.Http.HttpMethod.Get).Header(USER_AGENT_HEADER, _userAgentHeaderValue);
                var response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
                response.ThrowOnError();
                response = response.ParseResults(_locationMapper);
                if (response.ResponseObject != null)
                {
                    // The mapped drive result must be a CloudUser for this cast to succeed.
                    toReturn = MergeQuotaInformation(graphUser, (CloudUser)response.ResponseObject);
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Changes the Graph user in place, copying only the total, used and remaining allocation,
        /// and returns that same object.
        /// </summary>
        private CloudUser MergeQuotaInformation(CloudUser userResponse, CloudUser quotaResponse)
        {
            userResponse.TotalAllocation = quotaResponse.TotalAllocation;
            userResponse.UsedAllocation = quotaResponse.UsedAllocation;
            userResponse.RemainingAllocation = quotaResponse.RemainingAllocation;
            return userResponse;
        }

        private async Task<ILocation> GetUserDetailsAsync(string id)
        {

            CloudUser graphUserDetails = await this.RequestGraphUserAsync(id).ConfigureAwait(false) as CloudUser;
            // A user without a Login cannot be matched to a personal site, so the lookup fails
            // here.
            if (graphUserDetails == null || string.IsNullOrWhiteSpace(graphUserDetails.Login))
            {
                throw new Exception(string.Format("Unable to find user with id '{0}'.", id));
            }
            string userLogin = graphUserDetails.Login;
            PersonProperties personProperties = this.GetPersonProperties(userLogin);
            // Passing true asks for an exception when the user has no OneDrive.
            this.CheckOneDriveProvisioned(personProperties, userLogin, true);
            bool isTenantAdminOwner = false;
            User tenantAdminUser = null;
            string tenantAdminUserName = string.Empty;
            string tenantAdminOwnerUrl = string.Empty;
            string previousTargetUrl = this._targetUrl;
            // The target is switched to the user's personal site for the next scope, then restored
            // to its previous value afterwards.
            this._targetUrl = personProperties.PersonalUrl;
            using (var ctx = this.GetSiteOperationScopeByResourceUrl(userLogin))
            {
                this._retry.Execute(() =>
                {
                    // CurrentUser is the connection's account, loaded on the user's OneDrive to
                    // learn whether it is site admin there.
                    tenantAdminUser = ctx.ClientContext.Web.CurrentUser;
                    ctx.ClientContext.Load(tenantAdminUser);
                    ctx.ClientContext.ExecuteQuery();
                });
                tenantAdminUserName = tenantAdminUser.LoginName;
                isTenantAdminOwner = tenantAdminUser.IsSiteAdmin;
            }
            tenantAdminOwnerUrl = this._targetUrl;
            this._targetUrl = previousTargetUrl;
            // A non-admin account is added as admin when the connection allows it; otherwise the
            // call fails and names the site.
            if (!isTenantAdminOwner)
            {
                if (_cn.TenantScoped && _cn.Properties.ContainsKey(PlatformConstants.AddAsSiteCollectionAdmin) && _cn.Properties[PlatformConstants.AddAsSiteCollectionAdmin].ToLower() == "true")
                {
                    this.AddUserToSiteCollectionAdministrator(tenantAdminUserName, tenantAdminOwnerUrl);
                }
                else
                {
                    string message = string.Format("The Tenant admin user '{0}' must be a site collection admin on OneDrive '{1}'.Please resolve this before continuing",
                                            tenantAdminUser.Title, personProperties.PersonalUrl);
                    throw new TenantAdminIsNotSiteAdminException(message)
                    {
                        Detail = message
                    };
                }
            }
            // Quota is requested only after admin rights are settled, because the drive endpoint
            // is read as the connection's account.
            return await GetQuotaInfoAsync(graphUserDetails, personProperties.PersonalUrl).ConfigureAwait(false);
        }
        /// <summary>
        /// Ignores `resourceUrl`; every scope returned here uses the session's current
        /// `_targetUrl`.
        /// </summary>
        internal override OperationScope GetSiteOperationScopeByResourceUrl(string resourceUrl)
        {
            return new OperationScope(_retryFactory, _cn, _retry, this._targetUrl);
        }

        #endregion

    }
}
