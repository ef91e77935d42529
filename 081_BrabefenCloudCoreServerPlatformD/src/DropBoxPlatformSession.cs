/*
 * Implements a storage platform session over the Dropbox HTTP API v2. Opening a connection builds
 * two request configurations from the connection's access token and the issuer's client
 * credentials: one for the JSON metadata host and one for the content host that carries file
 * bytes. Every later operation builds a request, adds the select-user header, and sends it through
 * one shared request handler under one shared retry policy, whose transient, throttled and delay
 * hooks are defined near the end. Mapper objects turn response JSON into locations, users or
 * versions. Uploads choose a single request or a chunked session by declared size, and folder
 * listings follow server cursors page by page. OpenAsync or OpenImpersonatedAsync must run before
 * any other call, because the configurations and the connection are unset until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.DropBox.Mappers;
using Brabefen.Cloud.Core.Server.Platform.DropBox.Models;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;
using Brabefen.Cloud.Metrics;
using Brabefen.Cloud.Core.Server.Constants;
using Newtonsoft.Json;
using System.Security;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Threading;
using System.Text;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox
{
    // INFO: https://www.dropbox.com/developers/documentation/http/documentation
    // INFO: http://stackoverflow.com/questions/3211429/scalable-algorithm-for-syncing-two-filesystems
    // INFO: Uploaded files have maximum size of 150 MB. http://stackoverflow.com/questions/11592810/dropbox-api-handling-file-size-limits-while-uploading
    // INFO: Dropbox can return either a HTTPRequestException or a ResponseException.
    public partial class DropBoxPlatformSession : IPlatformSession
    {

        /// <summary>
        /// ParseResponseException looks for this text in a response exception's message and returns
        /// a FileLimitExceededException when it finds it. This check runs before any status-code
        /// check.
        /// </summary>
        private const string FILE_LIMIT_EXCEEDED = "Folder contains more entries than file_limit";
        /// <summary>
        /// Header that names the team member a request acts as. CheckAndAddHeader,
        /// FetchMembersPage, RequestUserAsync and the account and quota helpers each add it under
        /// their own rules.
        /// </summary>
        private const string AS_USER_HEADER = "Dropbox-API-Select-User";
        /// <summary>
        /// Equals 150 × 1024 × 1024 bytes. UploadResourceContentAsync switches to the chunked
        /// session only when the declared size is strictly greater, so a file of exactly this size
        /// still goes through the single-request upload.
        /// </summary>
        private const long MAX_PUT_SIZE = 157286400L;
        /// <summary>
        /// Revision count that EnumerateFileVersionsAsync asks for when the caller passes -1. Other
        /// limits are sent to the server unchanged.
        /// </summary>
        private const int MAX_REVISION_HISTORY = 100;
        /// <summary>
        /// Largest page that one list_folder request asks for.
        /// EnumerateFoldersWithContinuationAsync clamps every page to this size and keeps paging
        /// until the caller's total limit is met.
        /// </summary>
        private const int MAX_FOLDER_ITEMS_LIST_LIMIT = 2000;
        /// <summary>
        /// Ceiling on the total folder limit that EnumerateResourceAsync accepts. A larger value
        /// throws, and a negative value is replaced by this one.
        /// </summary>
        private const int MAX_ROW_LIMIT = 5000;

        /// <summary>
        /// Retry policy used by every platform request and by the download copy. The constructor
        /// subscribes the Dropbox-specific transient, throttled and delay handlers to it.
        /// </summary>
        private IRetryPolicy _retry;
        /// <summary>
        /// Second policy with the same timings, used only for metric logging. No handlers are
        /// attached to it, so the Dropbox status-code rules below do not apply to metric calls.
        /// </summary>
        private IRetryPolicy _metricRetry;
        /// <summary>
        /// Built in OpenImpersonatedAsync against the metadata host. GetUri resolves the logical
        /// names from API_URIS against it.
        /// </summary>
        private IRequestConfig _requestApiConfig;
        /// <summary>
        /// Built in OpenImpersonatedAsync against the content host. It serves downloads and
        /// uploads, whose JSON arguments travel in the Dropbox-API-Arg header rather than the body.
        /// </summary>
        private IRequestConfig _requestContentConfig;
        /// <summary>
        /// May be injected through the constructors that take a handler. OpenImpersonatedAsync
        /// creates a default RequestHandler only if this is still null, so an injected handler
        /// survives opening.
        /// </summary>
        private IRequestHandler _handler = null;
        /// <summary>
        /// Member id set at open. When it is non-empty, CheckAndAddHeader sends it as the
        /// select-user header. When it is empty, tenant-scoped connections fall back to the
        /// AccountId connection property.
        /// </summary>
        private string _asUser = string.Empty;
        /// <summary>
        /// Timeout for metadata-style calls. Downloads and content uploads override it with sixty
        /// minutes.
        /// </summary>
        private readonly TimeSpan _requestTimeOut = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Maps the logical names used throughout the class to relative endpoint paths. Each entry
        /// is registered on _requestApiConfig at open, so GetUri("Search"), for example, yields the
        /// search path joined to the configured API base address.
        /// </summary>
        private Dictionary<string, string> API_URIS = new Dictionary<string, string>
        {
            {"Metadata", "2/files/list_folder"},
            {"MetadataContinue", "2/files/list_folder/continue"},
            {"MetadataSingleFile", "2/files/get_metadata"},
            {"FileDelete", "2/files/delete_v2"},
            {"PermanentlyDelete", "2/files/permanently_delete"},
            {"CreateFolder", "2/files/create_folder_v2"},
            {"FileCopy", "2/files/copy_v2"},
            {"Search", "2/files/search"},
            {"Revisions", "2/files/list_revisions"},
            {"RenameFolderOrFile", "2/files/move_v2"},
            {"Account", "2/users/get_current_account"},
            {"AccountQuota", "2/users/get_space_usage"},
            {"Members", "2/team/members/list"},
            {"MembersContinue", "2/team/members/list/continue"},
            {"MemberInfo", "2/team/members/get_info"}
        };
        /// <summary>
        /// Endpoints for the content host, registered on _requestContentConfig at open. They cover
        /// download, single upload and the three steps of a chunked upload session: start, append
        /// and finish.
        /// </summary>
        Dictionary<string, string> CONTENT_URIS = new Dictionary<string, string>
        {
            {"File", "2/files/download"},
            {"Upload", "2/files/upload"},
            {"ChunkedUpload", "2/files/upload_session/start"},
            {"ChunkedUploadAppend", "2/files/upload_session/append_v2"},
            {"CommitChunkedUpload", "2/files/upload_session/finish"}
        };
        /// <summary>
        /// Holds HTTP status codes missing from HttpStatusCode. Values are cast to HttpStatusCode
        /// when compared with a response status.
        /// </summary>
        private enum DropboxHttpStatusCode
        {
            /// <summary>
            /// Both upload paths turn a response with this status into StorageQuotaOverException,
            /// so callers see a typed quota error instead of a raw response exception.
            /// </summary>
            StorageLimit = 507
        }
        /// <summary>
        /// Set by OpenImpersonatedAsync. Its AccessToken authorises requests, and its TenantScoped
        /// flag and Properties decide which select-user header is sent.
        /// </summary>
        private ICloudConnection _cloudConnection;
        private ITraceEventProvider _logger;
        private ICloudConnectionIssuerRepository _connectionIssuerRepository;
        private ICloudConnectionRepository _connectionRepository;
        /// <summary>
        /// Turns JSON holding several entries into a list of locations. It is used for folder
        /// listings, search results and team member lists.
        /// </summary>
        private ILocationsFromDropBoxJson _locationsMapper;
        /// <summary>
        /// Turns a single-object JSON response into one location. It is used for metadata, create,
        /// rename, upload, account and quota responses.
        /// </summary>
        private ILocationFromDropBoxJson _locationMapper;
        /// <summary>
        /// Turns list_revisions JSON into CloudFileVersion objects for EnumerateFileVersionsAsync.
        /// </summary>
        private VersionsFromDropBoxJson _versionMapper;
        private IMetricServiceClient _metricClient;

        #region Implicit conversions

        /// <summary>
        /// Placeholder {1} comes first, so the connection name precedes the platform type. A
        /// connection named "Sales" formats as "Sales DropBox"; before any open it reads "(not
        /// connected) DropBox".
        /// </summary>
        public static implicit operator string(DropBoxPlatformSession session)
        {
            return string.Format("{1} {0}", session.PlatformType, session._cloudConnection != null ? session._cloudConnection.Name : "(not connected)");
        }

        public override string ToString()
        {
            // Returning this invokes the implicit string conversion above, so ToString and the
            // conversion always agree.
            return this;
        }

        #endregion

        #region Instantiation

        /// <summary>
        /// The factory's connection manager is passed both as the connection repository and as the
        /// issuer repository, so that one object serves both lookups. Trace events go to the
        /// "PlatformComponent" provider.
        /// </summary>
        public DropBoxPlatformSession(ICoreServiceFactory factory, IMetricServiceClient metricClient) : this(metricClient, factory.GetConnectionManager(), factory.GetConnectionManager(), factory.GetTraceEventProvider("PlatformComponent"), factory.GetRetryFactory())
        {
        }

        /// <summary>
        /// Chains to the factory constructor and then stores the supplied handler.
        /// OpenImpersonatedAsync keeps an existing handler, so this one is used for all requests.
        /// </summary>
        public DropBoxPlatformSession(ICoreServiceFactory factory, IMetricServiceClient metricClient, IRequestHandler requestHandler): this (factory, metricClient)
        {
            _handler = requestHandler;
        }

        /// <summary>
        /// Both retry policies get five attempts and identical timings, but only _retry receives
        /// the handlers. Each session builds its own mapper instances.
        /// </summary>
        public DropBoxPlatformSession(IMetricServiceClient metricClient, ICloudConnectionRepository connectionManager, ICloudConnectionIssuerRepository issuerManager, ITraceEventProvider logger, IRetryFactory retryFactory)
        {
            _retry = retryFactory.GetRetryPolicy("DropBoxPlatformSession", 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30));
            _metricRetry = retryFactory.GetRetryPolicy("MetricServiceSession", 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30));
            _locationsMapper = new ILocationsFromDropBoxJson();
            _locationMapper = new ILocationFromDropBoxJson();
            _versionMapper = new VersionsFromDropBoxJson();
            _metricClient = metricClient;
            _logger = logger;
            _connectionIssuerRepository = issuerManager;
            _connectionRepository = connectionManager;
            // From here on, any failure seen by _retry is classified by OnIsTransient and
            // OnIsThrottled. For throttled failures, OnOverrideDelay may replace the wait with the
            // server's Retry-After value.
            _retry.OnIsTransient += OnIsTransient;
            _retry.OnIsThrottled += OnIsThrottled;
            _retry.OnOverrideDelay += OnOverrideDelay;
        }

        /// <summary>
        /// Same as the five-argument constructor, then stores the injected handler so that opening
        /// does not replace it.
        /// </summary>
        public DropBoxPlatformSession(IMetricServiceClient metricClient, ICloudConnectionRepository connectionManager, ICloudConnectionIssuerRepository issuerManager, ITraceEventProvider logger, IRetryFactory retryFactory, IRequestHandler requestHandler) : this( metricClient, connectionManager, issuerManager, logger, retryFactory)
        {
            _handler = requestHandler;
        }

        #endregion

        #region Open/Close

        public Task<bool> OpenAsync(ICloudConnection cn)
        {
            // Passes an empty impersonation id. CheckAndAddHeader then relies on the connection's
            // AccountId property when the connection is tenant-scoped.
            return OpenImpersonatedAsync(cn, string.Empty);
        }

        public Task<bool> OpenImpersonatedAsync(ICloudConnection cn, string asUser = "")
        {
            // this is an async method because our base interface is built to accommodate platforms
            //  where session opening might involve a network operation
            Guard.ArgumentNotNull(cn, "cn");

            // Both validity checks run before any field is assigned. A rejected connection
            // therefore leaves any previously opened state on this session untouched.
            if (cn.Inactive)
            {
                throw new InvalidConnectionException("Can not open deleted connection");
            }
            if (cn.Incomplete)
            {
                throw new InvalidConnectionException("Can not open unauthorized connection. Please authorize connection before acting on it");
            }
            // The issuer found by the connection's Issuer id supplies the registered client id and
            // secret copied into both request configurations.
            CloudConnectionIssuer issuer = _connectionIssuerRepository.FindIssuerById(cn.Issuer) as CloudConnectionIssuer;
            _cloudConnection = cn;
            _asUser = asUser;
            // The base address comes from the DropboxApiUri app setting when present; otherwise
            // the default API host is used. The access token is copied from the connection at this
            // moment.
            _requestApiConfig = new RequestConfig(new Uri(System.Configuration.ConfigurationManager.AppSettings["DropboxApiUri"] ?? "https://api.dropboxapi.com/"))
            {
                AccessToken = _cloudConnection.AccessToken,
                ClientId = issuer.RegisteredClientId,
                ClientSecret = issuer.RegisteredClientSecret
            };
            // Every logical API name must be registered here before GetUri can resolve it. Any
            // request method called before opening has no configuration to use.
            foreach (var uri in API_URIS)
            {
                _requestApiConfig.AddApiUri(uri.Key, uri.Value);
            }

            // Same construction for the content host. Its base address comes from the
            // DropboxContentUri app setting or the default content host.
            _requestContentConfig = new RequestConfig(new Uri(System.Configuration.ConfigurationManager.AppSettings["DropboxContentUri"] ?? "https://content.dropboxapi.com/"))
            {
                AccessToken = _cloudConnection.AccessToken,
                ClientId = issuer.RegisteredClientId,
                ClientSecret = issuer.RegisteredClientSecret
            };
            foreach (var uri in CONTENT_URIS)
            {
                _requestContentConfig.AddApiUri(uri.Key, uri.Value);
            }
            if (_handler == null)
            {
                _handler = new RequestHandler();
            }
            // The handler raises OnAuthorize for requests it executes, and the subscriber below
            // stamps the current connection token onto each request.
            _handler.OnAuthorize += Handler_OnAuthorize;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Copies the connection's access token onto the request being authorised. It does nothing
        /// when the event carries no request.
        /// </summary>
        private void Handler_OnAuthorize(object sender, OnAuthorizeEventArgs args)
        {
            if (args.Request != null)
            {
                args.Request.Authorization = _cloudConnection.AccessToken;
            }
        }

        /// <summary>
        /// Holds no resources to release. The connection and configurations stay in place until the
        /// next open overwrites them.
        /// </summary>
        public void Close()
        {

        }

        #endregion
            
        #region Find

        /// <summary>
        /// Files and folders are both looked up through get_metadata. Users go through
        /// RequestUserAsync, where "0" means the current account. Any other resource type leaves
        /// location null, and null is returned.
        /// </summary>
        public async Task<ILocation> RequestResourceAsync(String id, PlatformResourceType resourceType)
        {
            Guard.ArgumentNotNullOrEmptyString(id, "id");

            ILocation location = null;

            try
            {
                switch (resourceType)
                {
                    case PlatformResourceType.File:
                    case PlatformResourceType.Folder:
                        location = await RequestMetadataSingleFileAsync(id).ConfigureAwait(false);
                        break;
                    case PlatformResourceType.User:
                        location = await RequestUserAsync(id).ConfigureAwait(false);
                        break;
                }
                // A location the server reports as deleted is turned into
                // ResourceNotFoundException, so callers treat trashed items as missing.
                if (location != null && location.IsDeleted)
                {
                    throw new ResourceNotFoundException(string.Format("Item '{0}' is trashed.", id));
                }
                return location;
            }
            catch (ResponseException<ILocation> ex)
            {
                _logger.TraceError(ex);
                // Only response exceptions carrying an ILocation payload are translated here, for
                // example a 404 into ResourceNotFoundException. Every other exception is logged
                // and rethrown unchanged.
                throw ParseResponseException(ex);
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
        }

        #endregion

        #region Create/Modify/Delete

        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent)
        {
            // Delegates with shouldPreserveAuthorship set to false.
            return await CreateResourceAsync(toCreate, parent, false);
        }


        /// <summary>
        /// Folders are created with create_folder_v2 at "{parent.Id}/{Name}". Files are created by
        /// UploadSmallResource with an empty body. An object that is neither type yields null. Name
        /// conflicts surface as AlreadyExistsConflictException.
        /// </summary>
        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(toCreate, "toCreate");
            Guard.ArgumentNotNull(parent, "parent");

            ILocation locationResult = null;
            try
            {
                if (toCreate is CloudFolder)
                {
                    // A Team parent whose Id is "0" stands for the root. Blanking it turns the
                    // path "0/Reports" into "/Reports". The caller's parent object is modified in
                    // place.
                    if (parent.ResourceType.Equals(PlatformResourceType.Team) && !string.IsNullOrEmpty(parent.Id) && parent.Id.ToString().Equals("0"))
                    {
                        parent.Id = "";
                    }
                    // Setting autorename to false asks the server not to choose a different name.
                    // An existing folder therefore comes back as a conflict, handled below.
                    string postContent = JsonConvert.SerializeObject(new { path = String.Format("{0}/{1}", parent.Id, toCreate.Name), autorename = false });
                    IRequest request = new Request(_requestApiConfig.GetUri("CreateFolder"))
                                        .Authorization(_cloudConnection.AccessToken)
                                        .Method(HttpMethod.Post);
                    request.Content = new StringContent(postContent, System.Text.Encoding.UTF8, "application/json");
                    CheckAndAddHeader(request);
                    request.Timeout = _requestTimeOut;
                    IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
                    // There are three outcomes. OK maps the created folder's metadata. A 409
                    // becomes AlreadyExistsConflictException carrying the attempted path. Any
                    // other status is raised by ThrowOnError.
                    if (response.Status == ResponseStatus.OK)
                    {
                        response.ResponseObject = _locationMapper.MapFrom(new JsonString(response.ContentString));
                    }
                    else if (response.StatusCode == HttpStatusCode.Conflict)
                    {
                        throw new AlreadyExistsConflictException()
                        {
                            ExistingResourceType = PlatformResourceType.Folder,
                            ExistingLocationId = String.Format("{0}/{1}", parent.Id, toCreate.Name)
                        };
                    }
                    else
                    {
                        response.ThrowOnError();
                    }
                    locationResult = response.ResponseObject;
                }
                if (toCreate is CloudFile)
                {
                    var cloudFile = toCreate as CloudFile;
                    // The stream is empty, so this creates or overwrites a zero-byte file at
                    // "{ParentId}/{Name}". The mode is "add" or "overwrite" depending on whether
                    // the file already has an Id.
                    using (var targetDataStream = new MemoryStream())
                    {
                        locationResult = await UploadSmallResource(cloudFile, targetDataStream);
                    }
                }
            }
            catch (AlreadyExistsConflictException cEx)
            {
                // Conflicts are rethrown without logging, so expected name clashes stay out of the
                // error trace while other failures are logged.
                throw;
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }

            return locationResult;
        }

        public async Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent)
        {
            // Delegates with shouldPreserveAuthorship set to false.
            return await UpdateResourceAsync(toRename, parent, false);
        }


        /// <summary>
        /// Renames within the same parent through move_v2. The source is parent.Id plus the last
        /// segment of toRename.Id. For example, Id "/docs/a.txt", parent "/docs" and Name "b.txt"
        /// move "/docs/a.txt" to "/docs/b.txt".
        /// </summary>
        public async Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(toRename, "toRename");
            Guard.ArgumentNotNull(parent, "parent");

            ILocation locationResult = null;
            try
            {
                if (toRename is CloudFolder || toRename is CloudFile)
                {
                    string oldFolderName = toRename.Id.Split('/').LastOrDefault();
                    string postContent = JsonConvert.SerializeObject(new { from_path = String.Format("{0}/{1}", parent.Id, oldFolderName), to_path = String.Format("{0}/{1}", parent.Id, toRename.Name) });

                    IRequest request = new Request(_requestApiConfig.GetUri("RenameFolderOrFile"))
                                            .Authorization(_cloudConnection.AccessToken)
                                            .Method(HttpMethod.Post);
                    request.Content = new StringContent(postContent, System.Text.Encoding.UTF8, "application/json");
                    CheckAndAddHeader(request);
                    request.Timeout = _requestTimeOut;
                    IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
                    if(response.Status == ResponseStatus.OK)
                    {
                        response.ResponseObject = _locationMapper.MapFrom(new JsonString(response.ContentString));
                    }
                    else if(response.StatusCode == HttpStatusCode.Conflict)
                    {
                        // The conflict reports File or Folder according to the kind of object
                        // being renamed, with the target path built from the parent and the new
                        // name.
                        PlatformResourceType existingResourceTpe = PlatformResourceType.Folder;
                        if (toRename is CloudFile)
                        {
                            existingResourceTpe = PlatformResourceType.File;
                        }
                        throw new AlreadyExistsConflictException()
                        {
                            ExistingResourceType = existingResourceTpe,
                            ExistingLocationId = String.Format("{0}/{1}", parent.Id, toRename.Name)
                        };
                    }
                    locationResult = response.ResponseObject;
                }
            }
            catch (AlreadyExistsConflictException cEx)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }

            return locationResult;
        }

        // SOFT - Delete the folder/ file and preserve version items (OOTB).
        public async Task<bool> DeleteResourceAsync(ILocation entry)
        {
            // The single-argument overload always performs a soft delete.
            return await DeleteResourceAsync(entry, PlatformResourceDeletionType.Soft).ConfigureAwait(false);
        }

        /// <summary>
        /// Dispatches on the deletion type. Any failure, including an unknown type, is logged once
        /// here and rethrown.
        /// </summary>
        public async Task<bool> DeleteResourceAsync(ILocation entry, PlatformResourceDeletionType deletionType)
        {
            try
            {
                switch (deletionType)
                {
                    case PlatformResourceDeletionType.Soft:
                        return await SoftDeleteResourceAsync(entry).ConfigureAwait(false);
                    case PlatformResourceDeletionType.Hard:
                        return await HardDeleteResourceAsync(entry).ConfigureAwait(false);

                    default:
                        // Enum values other than Soft and Hard reach this branch. The resulting
                        // PlatformNotSupportedException is logged by the catch below and rethrown.
                        throw new PlatformNotSupportedException(
                            "Requested resource deletion Type for delete is unknown, please request with valid deletion type");
                }
            }
            catch(Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends copy_v2 with from_path set to resource.Id and to_path set to newParent.Id exactly
        /// as given. Error statuses throw via ThrowOnError before mapping, and true is returned
        /// only for HTTP 200.
        /// </summary>
        public async Task<bool> CopyResourceAsync(ILocation resource, ILocation newParent)
        {
            Guard.ArgumentNotNull(resource, "resource");
            Guard.ArgumentNotNull(newParent, "newParent");
            bool methodExecutionResult = false;
            try
            {
                string postContent = JsonConvert.SerializeObject(new { from_path = resource.Id, to_path = newParent.Id });
                IRequest request = new Request(_requestApiConfig.GetUri("FileCopy"))
                                    .Authorization(_cloudConnection.AccessToken)
                                    .Method(HttpMethod.Post);
                request.Content = new StringContent(postContent, System.Text.Encoding.UTF8, "application/json");
                CheckAndAddHeader(request);
                request.Timeout = _requestTimeOut;
                IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
                response.ThrowOnError();
                response.ResponseObject = _locationMapper.MapFrom(new JsonString(response.ContentString));
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    methodExecutionResult = true;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }

            return methodExecutionResult;
        }

        #endregion

        #region Download/Upload

        /// <summary>
        /// Opens a download stream, then copies it into the caller's stream with progress
        /// reporting. A manual abort is raised as an exception. Every failure is logged wrapped in
        /// a "DownloadResourceContentAsync Failed" exception, then the original is rethrown.
        /// </summary>
        public async Task DownloadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext)
        {
            try
            {
                var stream = await CreateDownloadStreamAsync(fileSystemEntry).ConfigureAwait(false);
                using (Stream data = stream)
                {
                    StreamHelperResult res = null;
                    // The copy runs inside _retry.Execute, so exceptions from the copy are
                    // classified by the same transient and throttled rules as requests. The
                    // progress callback receives the file entry and the caller's context.
                    _retry.Execute(() => res = StreamHelper.CopyStreamData(this, data, targetDataStream, null, progressCallback, fileSystemEntry, progressContext));
                    if (res.ResultCode == StreamHelperResultCodes.TransferAbortedManually)
                    {
                        throw new Exception("Platform Download Error - TransferAbortedManually");
                    }
                }

            }

            catch (Exception ex)
            {
                _logger.TraceError(new Exception("DownloadResourceContentAsync Failed", ex));
                throw;
            }
        }

        /// <summary>
        /// Builds a download request whose path is the file's DownloadUrl. For a CloudFileVersion,
        /// the path is "rev:&lt;Version&gt;" instead, which selects that revision. The caller owns
        /// and must dispose the returned stream.
        /// </summary>
        public async Task<Stream> CreateDownloadStreamAsync(CloudFile fileSystemEntry)
        {
            Guard.ArgumentNotNull(fileSystemEntry, "fileSystemEntry");
            IResponse<Stream> response = null;
            try
            {
                Uri url = new Uri(_requestContentConfig.GetUri("File").ToString());
                string downloadTargetVersion = fileSystemEntry.DownloadUrl;
                if (fileSystemEntry is CloudFileVersion)
                {
                    downloadTargetVersion = string.Format("rev:{0}", ((CloudFileVersion)fileSystemEntry).Version);
                }
                var postContent = new { path = downloadTargetVersion };
                string apiArg = EncodeNonAsciiCharacters(JsonConvert.SerializeObject(postContent));

                IRequest request = new Request(url)
                    .Authorization(_cloudConnection.AccessToken)
                    .Method(HttpMethod.Get);

                request.HttpHeaders.Add("Dropbox-API-Arg", apiArg);
                CheckAndAddHeader(request);

                // Downloads get a sixty-minute timeout instead of the five-minute default because
                // large bodies may take long to stream.
                request.Timeout = TimeSpan.FromMinutes(60);
                response = await _handler.ExecuteAsync<Stream>(request, _retry).ConfigureAwait(false);
                // A 404 becomes ResourceNotFoundException. It is logged wrapped as
                // "CreateDownloadStreamAsync Failed" and then rethrown.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new ResourceNotFoundException();
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(new Exception("CreateDownloadStreamAsync Failed", ex));
                throw;
            }
            return response.ResponseObject;
        }

        public ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream sourceDataStream, FileOperationProgressChanged progressCallback, object progressContext)
        {
            // Blocks on the async upload. GetAwaiter().GetResult() rethrows the original exception
            // rather than wrapping it in an AggregateException.
            return UploadResourceContentAsync(fileSystemEntry, sourceDataStream, progressCallback, progressContext, false).GetAwaiter().GetResult();
        }

        public ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream sourceDataStream, FileOperationProgressChanged progressCallback, object progressContext, bool shouldPreserveAuthorship)
        {
            // Same blocking wrapper, passing the authorship flag through.
            return UploadResourceContentAsync(fileSystemEntry, sourceDataStream, progressCallback, progressContext, shouldPreserveAuthorship).GetAwaiter().GetResult();
        }


        public async Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext)
        {
            // Delegates with shouldPreserveAuthorship set to false.
            return await UploadResourceContentAsync(fileSystemEntry, targetDataStream, progressCallback, progressContext, false);
        }


        // SIMPLE FILE UPLOAD API
        // INFO - https://www.dropbox.com/developers/documentation/http/documentation#files-upload
        // INFO - Uploaded files have maximum size of 150 MB.
        // https://stackoverflow.com/questions/11592810/dropbox-api-handling-file-size-limits-while-uploading
        public async Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(fileSystemEntry, "fileSystemEntry");

            long fileSize = fileSystemEntry.Size;

            try
            {
                // Routing uses the entry's declared Size, not the stream length. A 200 MB file
                // exceeds 157286400 and uses the chunked session; a 100 MB file is sent in one
                // request.
                if (fileSize > MAX_PUT_SIZE)
                {
                    return await UploadLargeResource(fileSystemEntry, targetDataStream).ConfigureAwait(false);
                }
                else
                {
                    return await UploadSmallResource(fileSystemEntry, targetDataStream).ConfigureAwait(false);
                }
            }
            catch(AlreadyExistsConflictException cEx)
            {
                // Conflicts are rethrown without logging. Every other exception is logged once
                // here before rethrowing.
                throw;
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns a new, empty, growable MemoryStream whatever uploadSize is given. The caller
        /// fills it.
        /// </summary>
        public Stream CreateUploadStream(CloudFile fileSystemEntry, long uploadSize)
        {
            Guard.ArgumentNotNull(fileSystemEntry, "fileSystemEntry");

            return new MemoryStream();
        }

        #endregion

        #region Enumerate/Search

        /// <summary>
        /// A null container becomes an empty CloudFolder, which lists the root. Folders are listed
        /// with paging, CloudUser containers list team members, and CloudFileVersion containers
        /// list revisions. Any other container type returns null.
        /// </summary>
        public async Task<IList<ILocation>> EnumerateResourceAsync(ILocation container = null, Int32 limit = -1, string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            if (container == null)
            {
                container = new CloudFolder();
            }
            IList<ILocation> results = null;
            try
            {
                if (container is CloudFolder)
                {
                     // A limit of 6000 throws. A limit of -1 becomes 5000, which
                     // EnumerateFoldersWithContinuationAsync fetches as pages of 2000, 2000 and
                     // 1000.
                     if (limit > MAX_ROW_LIMIT)
                    {
                        throw new ArgumentOutOfRangeException(string.Format("Limit should be less than {0}, please use EnumerateResourceWithContinuationAsync to get all results", MAX_ROW_LIMIT));
                    }
                    if (limit < 0)
                    {
                        limit = MAX_ROW_LIMIT;
                    }
                    var result = await EnumerateFoldersWithContinuationAsync(container, limit, null).ConfigureAwait(false);
                    // Only the items are returned. The continuation token is dropped, so resuming
                    // a listing requires EnumerateResourceWithContinuationAsync.
                    results = result?.Resources;
                }
                else if (container is CloudUser)
                {
                    results = await EnumerateUsersAsync(limit).ConfigureAwait(false);
                }
                else if(container is CloudFileVersion)
                {
                    results = await EnumerateFileVersionsAsync(container, limit).ConfigureAwait(false);
                }
            }
            catch (ResponseException<List<ILocation>> ex)
            {
                _logger.TraceError(ex);
                // Listing errors are translated by ParseResponseException. An over-large folder
                // becomes FileLimitExceededException and a 404 becomes ResourceNotFoundException.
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
        /// Tenant-scoped connections get the full team member list, including removed members, and
        /// by default only active users are kept. Other connections get a one-item list holding the
        /// current account merged with its quota.
        /// </summary>
        public async Task<IList<ILocation>> EnumerateUsersAsync(int limit = -1, bool fetchActiveOnly = true)
        {
            List<ILocation> results = new List<ILocation>();
            try
            {
                if (_cloudConnection.TenantScoped)
                {
                    IResponse<List<ILocation>> response = await FetchMembers();
                    if (response != null && response.ResponseObject.Any())
                    {
                        if (fetchActiveOnly)
                        {
                            // Every member entry is treated as a CloudUser. Setting
                            // fetchActiveOnly to false keeps suspended and removed members as
                            // well.
                            response.ResponseObject = response.ResponseObject.Where(loc => (loc as CloudUser).IsActive).ToList();
                        }
                        results.AddRange(response.ResponseObject);
                    }
                }
                else
                {
                    // The id "0" makes RequestUserAsync fetch the current account and its quota
                    // rather than look up a member by email.
                    var result = await RequestUserAsync("0").ConfigureAwait(false);
                    results.Add(result);
                }
            }
            catch(Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
            return results;
        }

        // INFO - https://www.dropbox.com/developers/documentation/http/documentation#files-search
        public async Task<IList<ILocation>> SearchResourceAsync(string searchText, ILocation container = null, int limit = -1)
        {
            // A null container searches from the root. Folder containers call the server search
            // endpoint. User containers filter the member list locally. Other container types
            // return null.
            if (container == null)
            {
                container = new CloudFolder();
            }
            List<ILocation> results = null;
            try
            {
                if (container is CloudFolder)
                {
                    results = await SearchFoldersAsync(container, limit, searchText).ConfigureAwait(false);
                }
                else if(container is CloudUser)
                {
                    results = await SearchUsersAsync(searchText, limit).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
            return results;
        }

        public PlatformType PlatformType
        {
            get
            {
                // Constant identity of this session's platform, also used in the string conversion
                // and in the not-supported messages.
                return PlatformType.DropBox;
            }
        }

        // INFO: Resources can be Folder or File.
        public async Task<IContinuableList<ILocation>> EnumerateResourceWithContinuationAsync(ILocation container = null, int pageSize = -1,
            string continuationToken = "", string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            // A null container lists the root. An empty continuation token starts a new listing,
            // and a token from an earlier page resumes it. Only folders are supported; other
            // containers throw NotSupportedException.
            if (container == null)
            {
                container = new CloudFolder();
            }
            // TraceIn returns a token that TraceOut closes in the finally block, so entry and exit
            // are traced even when the call throws.
            Guid callToken = _logger.TraceIn();
            try
            {
                if (container is CloudFolder)
                {
                    return await EnumerateFoldersWithContinuationAsync(container, pageSize, continuationToken).ConfigureAwait(false);
                }
                else
                {
                    throw new NotSupportedException();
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
            finally
            {
                _logger.TraceOut(callToken);
            }
        }

        #endregion

        #region Quota

        /// <summary>
        /// Runs two calls: one for space usage and one for account details, each acting as member
        /// id. The quota fields from the first result are then copied onto the user returned by the
        /// second.
        /// </summary>
        public async Task<ILocation> RequestQuotaInfoAsync(string id)
        {
            Guard.ArgumentNotNull(id, "id");

            ILocation usr;

            try
            {
                ILocation quotaResult = await GetQuotaInformationAsync(id);
                usr = await GetUserInformation(id);
                usr = MergeQuotaInformation((CloudUser)usr, (CloudUser)quotaResult);
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }

            return usr;
        }

        #endregion

        #region Capabilities

        // INFO: Let us see what capabilities this repository is going to support.

        #region Managed Availablity

        // default capabilities that we are managing.
        public async Task<PlatformCapabilityStatus> HasCapabilityAsync(ILocation location, PlatformCapabilities capability)
        {
            // Only Container and Versioning report Supported. Every other capability falls through
            // to NotSupported. The location argument does not affect the answer.
            switch (capability)
            {
                //support capabilities :
                case PlatformCapabilities.Container:
                case PlatformCapabilities.Versioning:
                    return PlatformCapabilityStatus.Supported;

                // unsupport capabilities :   
                case PlatformCapabilities.Moderation:
                case PlatformCapabilities.Copy:
                    return PlatformCapabilityStatus.NotSupported;
                case PlatformCapabilities.SecurityPrincipals:
                case PlatformCapabilities.SecurityPrincipalWildcardSearch:
                case PlatformCapabilities.SecurityDescriptor:
                case PlatformCapabilities.SecurityDescriptorPrincipalSearch:
                    return PlatformCapabilityStatus.NotSupported;
                default:
                    return PlatformCapabilityStatus.NotSupported;
            }
        }

        #endregion

        #endregion

        #region Security

        /// <summary>
        /// All four security-descriptor operations throw NotImplementedException naming the
        /// platform, so callers should first check HasCapabilityAsync.
        /// </summary>
        public Task<IPlatformSecurityDescriptor> RequestSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType)
        {
            // NOTE: We do not have permission management API.
            throw new NotImplementedException(String.Format("RequestSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        public Task AddPrincipalToSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal,
            bool keepExistingPermission)
        {
            // NOTE: We do not have permission management API.
            throw new NotImplementedException(String.Format("AddPrincipalToSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        public Task UpdatePrincipalInSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal)
        {
            // NOTE: We do not have permission management API.
            throw new NotImplementedException(String.Format("UpdatePrincipalInSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        public Task RemovePrincipalFromSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, string principalName, bool isGroup)
        {
            // NOTE: We do not have permission management API.
            throw new NotImplementedException(String.Format("RemovePrincipalFromSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        #endregion

        #region        Roles

        /// <summary>
        /// Both role-mapping methods throw NotImplementedException with the platform name.
        /// </summary>
        public IPlatformRole MapToPlatformRole(CloudRoleType cloudRole)
        {
            // Use this method to  map cloud role to platform role.

            throw new NotImplementedException(String.Format("MapToPlatformRole is not supported in '{0}' platform", PlatformType));
        }

        public CloudRoleType MapToCloudRole(IPlatformRole platformRole)
        {
            // Use this method to  map platform role to cloud role.

            throw new NotImplementedException(String.Format("MapToCloudRole is not supported in '{0}' platform", PlatformType));
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Holds no unmanaged state, so disposal does nothing.
        /// </summary>
        public void Dispose()
        {

        }

        #endregion

        #region Events

        public event ContentRejectionHandler OnContentRejected;

        #endregion

        #region Private Methods

        #region Event Handling
        /// <summary>
        /// Unauthorized, 429 and ServiceUnavailable responses count as transient, so _retry retries
        /// them. A 401 is retried too, not surfaced immediately.
        /// </summary>
        private void OnIsTransient(object sender, OnIsTransientEventArgs e)
        {
            var transientHttpCodes = new HttpStatusCode[] { HttpStatusCode.Unauthorized, (HttpStatusCode)429, HttpStatusCode.ServiceUnavailable };
            e.Result = IsTransientException(e.Exception, transientHttpCodes);
        }

        /// <summary>
        /// The throttled set is 429 and ServiceUnavailable. For these, the retry policy asks
        /// OnOverrideDelay whether the server's Retry-After value should replace the computed
        /// backoff.
        /// </summary>
        private void OnIsThrottled(object sender, OnIsThrottledEventArgs e)
        {
            var throttledHttpCodes = new HttpStatusCode[] { (HttpStatusCode)429, HttpStatusCode.ServiceUnavailable };
            e.Result = IsTransientException(e.Exception, throttledHttpCodes);
        }

        /// <summary>
        /// Reads Retry-After as whole seconds, so "30" becomes 30 seconds. Only the first value is
        /// used. A missing header returns zero, meaning no override. A value that is not an integer
        /// makes Convert.ToInt32 throw FormatException.
        /// </summary>
        private TimeSpan FetchRetryHeaderValue<T>(ResponseException<T> responseException) where T : class
        {
            IEnumerable<string> headerValues;
            if (responseException.Response.Headers.TryGetValues("Retry-After", out headerValues))
            {
                var retryAfterHeader = headerValues.First();
                return new TimeSpan(0, 0, Convert.ToInt32(retryAfterHeader));
            }
            else
            {
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// ResponseException&lt;T&gt; types with different T are unrelated, so each payload type
        /// used by this class is matched exactly to reach its Response headers. Other exception
        /// types keep the policy's own delay.
        /// </summary>
        private void OnOverrideDelay(object sender, OnOverrideDelayEventArgs e)
        {
            //horrible code, but this feels like the sanest way to inspect the exception for an HTTP header
            if (e.IsThrottled)
            {
                var exType = e.Exception.GetType();
                TimeSpan retryAfter = TimeSpan.Zero;
                if (exType.Equals(typeof(ResponseException<ILocation>)))
                {
                    var exAsResponse = (ResponseException<ILocation>)e.Exception;
                    retryAfter = this.FetchRetryHeaderValue(exAsResponse);
                }
                else if (exType.Equals(typeof(ResponseException<Stream>)))
                {
                    var exAsResponse = (ResponseException<Stream>)e.Exception;
                    retryAfter = this.FetchRetryHeaderValue(exAsResponse);
                }
                else if (exType.Equals(typeof(ResponseException<Chunk>)))
                {
                    var exAsResponse = (ResponseException<Chunk>)e.Exception;
                    retryAfter = this.FetchRetryHeaderValue(exAsResponse);
                }
                else if (exType.Equals(typeof(ResponseException<List<ILocation>>)))
                {
                    var exAsResponse = (ResponseException<List<ILocation>>)e.Exception;
                    retryAfter = this.FetchRetryHeaderValue(exAsResponse);
                }
                else if (exType.Equals(typeof(ResponseException<List<CloudFileVersion>>)))
                {
                    var exAsResponse = (ResponseException<List<CloudFileVersion>>)e.Exception;
                    retryAfter = this.FetchRetryHeaderValue(exAsResponse);
                }
                // Zero means no Retry-After header was found, so the policy's computed delay
                // stands.
                if (retryAfter != TimeSpan.Zero)
                {
                    e.ComputedDelay = retryAfter;
                }
            }
        }

        /// <summary>
        /// Matches the exact ResponseException&lt;T&gt; types this class requests and tests whether
        /// the status is in the given list. An HttpRequestException is transient only when its
        /// inner exception reports a connection or name-resolution failure. Anything else is not
        /// transient.
        /// </summary>
        private bool IsTransientException(Exception exception, HttpStatusCode[] errorCodes)
        {
            bool returnVal = false;

            var exType = exception.GetType();

            if (exType.Equals(typeof(ResponseException<ILocation>)))
            {
                var resp = ((ResponseException<ILocation>)exception).Response;
                returnVal = errorCodes.Contains(resp.StatusCode);
            }
            else if (exType.Equals(typeof(ResponseException<Stream>)))
            {
                var resp = ((ResponseException<Stream>)exception).Response;
                returnVal = errorCodes.Contains(resp.StatusCode);
            }
            else if (exType.Equals(typeof(ResponseException<Chunk>)))
            {
                var resp = ((ResponseException<Chunk>)exception).Response;
                returnVal = errorCodes.Contains(resp.StatusCode);
            }
            else if (exType.Equals(typeof(ResponseException<List<ILocation>>)))
            {
                var resp = ((ResponseException<List<ILocation>>)exception).Response;
                returnVal = errorCodes.Contains(resp.StatusCode);
            }
            else if (exType.Equals(typeof(ResponseException<List<CloudFileVersion>>)))
            {
                var resp = ((ResponseException<List<CloudFileVersion>>)exception).Response;
                returnVal = errorCodes.Contains(resp.StatusCode);
            }
            else if(exception is HttpRequestException)
            {
                // An unhandled exception of type 'System.Net.Http.HttpRequestException' occurred in System.Net.Http.dll
                // Additional information: An error occurred while sending the request.

                // WebException : "nested exception: System.Net.WebException: The request was aborted: Could not create SSL/TLS secure channel."
                //                Occurs intermittently when we're our opening connection.  The googles suggest that there was a client/server encryption
                //                handshaking problem
                // "{"nested exception: System.Net.WebException: The underlying connection was closed: An unexpected error occurred on a receive."}"
                //                Occurred intermittently on very long running calls to get AD users list.

                if (exception.InnerException != null)
                {
                    // Comparison is done in lower case, so the phrases match regardless of
                    // capitalisation.
                    var innerExceptionMessage = exception.InnerException.Message?.ToLower();
                    if (innerExceptionMessage.Contains("unable to connect to the remote server")
                        || innerExceptionMessage.Contains("the remote name could not be resolved")
                        || innerExceptionMessage.Contains("the underlying connection was closed"))
                    {
                        returnVal = true;
                    }
                }
            }

            return returnVal;
        }

        #endregion

        #region Enumerate Folders

        // INFO: https://www.dropbox.com/developers/documentation/http/documentation#files-list_folder
        private IRequest ConstructEnumerateFoldersRequest(string folderId, int limit, string continuationToken)
        {
            // Without a cursor, list_folder is sent the path and the page limit. With a cursor,
            // only list_folder/continue and the cursor are sent, so the limit has no effect there.
            // A null or whitespace folder id becomes an empty path.
            Uri uri;
            object postContent;
            string folderPath = "";
            if (!string.IsNullOrWhiteSpace(folderId))
            {
                folderPath = folderId;
            }
            if (string.IsNullOrEmpty(continuationToken))
            {
                postContent = new { path = folderPath, limit = limit };
                uri = _requestApiConfig.GetUri("Metadata");
            }
            else
            {
                postContent = new { cursor = continuationToken };
                uri = _requestApiConfig.GetUri("MetadataContinue");
            }
            string content = JsonConvert.SerializeObject(postContent);
            IRequest request = new Request(uri)
                                .Authorization(_cloudConnection.AccessToken)
                                .Method(HttpMethod.Post);
            request.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json");
            // The content type is set on the request as well as on the StringContent, so the
            // handler sends JSON whether or not it reads the content's own header.
            request.ContentType = "application/json";
            CheckAndAddHeader(request);
            return request;
        }

        /// <summary>
        /// Collects pages until the caller's limit is reached or the server stops returning a
        /// cursor. With limit -1, the condition items.Count &lt; -1 is false, so exactly one page
        /// of up to 2000 entries comes back with its cursor.
        /// </summary>
        private async Task<IContinuableList<ILocation>> EnumerateFoldersWithContinuationAsync(ILocation folder, int limit, string continuationToken)
        {
            List<ILocation> items = new List<ILocation>();
            string nextContinuation = continuationToken;
            int rowLimit = limit <= 0 || limit > MAX_FOLDER_ITEMS_LIST_LIMIT ? MAX_FOLDER_ITEMS_LIST_LIMIT : limit;
            do
            {
                // This clamps the last page. With limit 5000, the first two requests ask for 2000
                // each; then 5000 − 4000 = 1000 is below 2000, so the third asks for 1000.
                if (limit - items.Count > 0 && limit - items.Count < MAX_FOLDER_ITEMS_LIST_LIMIT)
                {
                    rowLimit = limit - items.Count;
                }
                var request = ConstructEnumerateFoldersRequest(folder.Id, rowLimit, nextContinuation);
                var result = await ExecuteEnumerateFoldersRequestAsync(request).ConfigureAwait(false);
                if (result != null)
                {
                    if (result.Resources != null)
                    {
                        items.AddRange(result.Resources);
                    }
                    // The cursor is set only when the server reported has_more. A null token ends
                    // the loop and tells callers the listing is complete.
                    nextContinuation = result.ContinuationToken;
                }
                // INFO: comparing against current items count with the limit since sometimes we get 2000 results but they are not needed ones
            } while (items.Count < limit && !string.IsNullOrWhiteSpace(nextContinuation));

            return new CloudResources<ILocation>()
            {
                Resources = items,
                ContinuationToken = nextContinuation
            };
        }

        /// <summary>
        /// After ThrowOnError, the same JSON is read twice: once by the mapper for entries and once
        /// as a dictionary for has_more and cursor. Json.NET stores JSON booleans as boxed bool,
        /// which the cast relies on.
        /// </summary>
        private async Task<IContinuableList<ILocation>> ExecuteEnumerateFoldersRequestAsync(IRequest request)
        {
            IContinuableList<ILocation> results = new CloudResources<ILocation>();
            IResponse<List<ILocation>> response = await _handler.ExecuteAsync<List<ILocation>>(request, _retry).ConfigureAwait(false);
            response.ThrowOnError();
            results.Resources = _locationsMapper.MapFrom(new JsonString(response.ContentString));
            Dictionary<string, object> items = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.ContentString);
            if ((bool)items["has_more"])
            {
                results.ContinuationToken = items["cursor"].ToString();
            }
            return results;
        }

        // INFO: https://www.dropbox.com/developers/documentation/http/documentation#making-requests-select-user
        private void CheckAndAddHeader(IRequest request)
        {
            // INFO - http://stackoverflow.com/questions/30453768/dropbox-connection-using-access-token-and-account-id-gives-bad-input-status-code
            //  -- "most likely reason is that the access token does not belong to the correct namespace. We recently introduced Business professional accounts"
            //  One and only one of these two select-user headers is submitted to the platform
            if (!string.IsNullOrEmpty(_asUser))
            {
                // asUser has been passed in from PlatformBrowser.
                request.HttpHeaders.Add(AS_USER_HEADER, _asUser);
            }
            else
            {
                // user not passed then fetch accoundId from cloudConnection if the connection is tenantScoped.
                if (_cloudConnection.TenantScoped && _cloudConnection.Properties.ContainsKey("AccountId"))
                {
                    // No caller-supplied member is set, so tenant-scoped connections act as the
                    // AccountId stored on the connection. Non-tenant connections send no
                    // select-user header.
                    request.HttpHeaders.Add(AS_USER_HEADER, _cloudConnection.Properties["AccountId"]);
                }
            }
        }

        #endregion

        #region Search

        /// <summary>
        /// Sends the folder path (empty for the root) and the query text. An OK response is mapped
        /// to locations, and anything else is raised by ThrowOnError.
        /// </summary>
        private async Task<List<ILocation>> SearchFoldersAsync(ILocation folder, int limit, string searchText)
        {
            List<ILocation> results = new List<ILocation>();
            Uri uri = _requestApiConfig.GetUri("Search");
            string folderPath = "";
            if (!string.IsNullOrWhiteSpace(folder.Id))
            {
                folderPath = folder.Id;
            }
            string content = JsonConvert.SerializeObject(new { path = folderPath, query = searchText });
            IRequest request = new Request(uri)
                                .Authorization(_cloudConnection.AccessToken)
                                .Method(HttpMethod.Post);
            request.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json");

            CheckAndAddHeader(request);

            request.Timeout = _requestTimeOut;
            IResponse<List<ILocation>> response = await _handler.ExecuteAsync<List<ILocation>>(request, _retry).ConfigureAwait(false);
            if (response.Status == ResponseStatus.OK)
            {
                response.ResponseObject = _locationsMapper.MapFrom(new JsonString(response.ContentString));
            }
            else
            {
                response.ThrowOnError();
            }
            results.AddRange(response.ResponseObject);
            return results;
        }

        /// <summary>
        /// Filters the whole member list in memory. It keeps active users whose Name contains
        /// searchText, ignoring case, so "ann" matches "Joanne". The limit argument is not applied.
        /// </summary>
        private async Task<List<ILocation>> SearchUsersAsync(string searchText, int limit)
        {
            List<ILocation> results = new List<ILocation>();

            IResponse<List<ILocation>> response = await FetchMembers();
            if (response != null && response.ResponseObject.Any())
            {
                response.ResponseObject = response.ResponseObject.Where(loc => (loc as CloudUser).IsActive && loc.Name.ToLower().Contains(searchText.ToLower())).ToList();
                results.AddRange(response.ResponseObject);
            }

            return results;
        }

        #endregion

        #region File Version

        /// <summary>
        /// The path sent to list_revisions is the version object's ParentId, so that field must
        /// identify the file whose history is wanted. A limit of -1 becomes 100.
        /// </summary>
        private async Task<List<ILocation>> EnumerateFileVersionsAsync(ILocation file, int limit)
        {
            List<ILocation> results = new List<ILocation>();
            CloudFileVersion fileVersion = file as CloudFileVersion;

            if (limit == -1)
            {
                limit = MAX_REVISION_HISTORY;
            }

            string content = JsonConvert.SerializeObject(new { path = fileVersion.ParentId, limit = limit });
            IRequest request = new Request(new Uri(_requestApiConfig.GetUri("Revisions").ToString()))
                                .Authorization(_cloudConnection.AccessToken)
                                .Method(HttpMethod.Post);
            request.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json");
            CheckAndAddHeader(request);

            request.Timeout = _requestTimeOut;
            IResponse<List<CloudFileVersion>> response = await _handler.ExecuteAsync<List<CloudFileVersion>>(request, _retry).ConfigureAwait(false);
            response.ThrowOnError();
            response.ResponseObject = _versionMapper.MapFrom(new JsonString(response.ContentString));
            results.AddRange(response.ResponseObject);
            return results;
        }

        #endregion

        #region Single File Request

        /// <summary>
        /// Fetches one item's metadata by path or id. A whitespace id becomes an empty path. Error
        /// statuses throw via ThrowOnError, which RequestResourceAsync then translates.
        /// </summary>
        private async Task<ILocation> RequestMetadataSingleFileAsync(string id)
        {
            Uri uri = _requestApiConfig.GetUri("MetadataSingleFile");
            string folderPath = "";
            if (!string.IsNullOrWhiteSpace(id))
            {
                folderPath = id;
            }
            string content = JsonConvert.SerializeObject(new { path = folderPath });
            IRequest request = new Request(uri)
                                .Authorization(_cloudConnection.AccessToken)
                                .Method(HttpMethod.Post);
            request.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json");
            CheckAndAddHeader(request);

            request.Timeout = _requestTimeOut;
            IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
            response.ThrowOnError();
            response.ResponseObject = _locationMapper.MapFrom(new JsonString(response.ContentString));
            return response.ResponseObject;
        }

        #endregion

        #region Single User Request

        /// <summary>
        /// The id "0" returns the current account merged with its quota. Any other id is treated as
        /// a member's email address and looked up through team members/get_info, with quota then
        /// fetched for that member's id.
        /// </summary>
        private async Task<ILocation> RequestUserAsync(string id)
        {
            ILocation user = null;
            if (id.Equals("0")) // fetch current logged in user and quota information.
            {
                // INFO: https://www.dropbox.com/developers/documentation/http/documentation#users-get_current_account
                IRequest request = new Request(_requestApiConfig.GetUri("Account"))
                                        .Authorization(_cloudConnection.AccessToken)
                                        .Method(HttpMethod.Post);
                CheckAndAddHeader(request);

                request.AutoDetectContentType = false;
                request.Timeout = _requestTimeOut;
                IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
                response.ThrowOnError();
                response.ResponseObject = _locationMapper.MapFrom(new JsonString(response.ContentString));
                user = response.ResponseObject;

                // When connection is TenantScoped the fetch account id by calling API /users/get_current_account.
                // For connection having tenant scope has already access level of member.
                // So extracting current logged in user id from response for fetching quota for the same user. 
                string accountId = string.Empty;
                // Only a tenant-scoped connection passes the fetched account id on. Otherwise
                // accountId stays empty and is passed on unchanged.
                if (_cloudConnection.TenantScoped)
                {
                    accountId = user.Id;
                }

                ILocation quotaInfo = await GetQuotaInformationAsync(accountId);
                if (quotaInfo != null)
                {
                    user = MergeQuotaInformation((CloudUser)user, (CloudUser)quotaInfo);
                }
            }
            else // fetch identified user along with his or her quota.
            {
                // INFO: https://www.dropbox.com/developers/documentation/http/documentation#team-members-get_info
                Uri uri = _requestApiConfig.GetUri("MemberInfo");
                // The JSON body is built by string concatenation, with id placed as the email
                // selector of a single-member lookup.
                string content = "{ \"members\": [{ \".tag\": \"email\", \"email\": \"" + id.ToString() + "\" }] }";
                IRequest request = new Request(uri)
                                .Authorization(_cloudConnection.AccessToken)
                                .Method(HttpMethod.Post);
                request.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json");
                request.Timeout = _requestTimeOut;
                // Only an explicit impersonation id is added here. The AccountId fallback of
                // CheckAndAddHeader is not used for member lookups.
                if (!string.IsNullOrEmpty(_asUser))
                {
                    request.HttpHeaders.Add(AS_USER_HEADER, _asUser);
                }
                IResponse<List<ILocation>> response = await _handler.ExecuteAsync<List<ILocation>>(request, _retry).ConfigureAwait(false);
                response.ResponseObject = _locationsMapper.MapFrom(new JsonString(response.ContentString));
                // When no member matches, user stays null and null is returned. Otherwise the
                // first entry is taken and its quota merged in.
                if (response.ResponseObject != null && response.ResponseObject.Count > 0)
                {
                    user = response.ResponseObject[0];
                    ILocation quotaInfo = await GetQuotaInformationAsync(user.Id);
                    if (quotaInfo != null)
                    {
                        user = MergeQuotaInformation((CloudUser)user, (CloudUser)quotaInfo);
                    }
                }
            }
            return user;
        }

        #endregion

        #region Members

        /// <summary>
        /// The first page asks for up to 1000 members, removed ones included. While has_more is
        /// true, each continuation page is fetched with the previous cursor, checked with
        /// ThrowOnError, and appended to the first response's list. A non-OK first page is returned
        /// as received.
        /// </summary>
        private async Task<IResponse<List<ILocation>>> FetchMembers()
        {
            IResponse<List<ILocation>> response = await FetchMembersPage("Members", new { limit = 1000, include_removed = true }).ConfigureAwait(false);
            if (response.Status == ResponseStatus.OK && response.ResponseObject != null)
            {
                Dictionary<string, object> page = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.ContentString);
                while (page != null && page.ContainsKey("has_more") && (bool)page["has_more"])
                {
                    IResponse<List<ILocation>> continueResponse = await FetchMembersPage("MembersContinue", new { cursor = page["cursor"].ToString() }).ConfigureAwait(false);
                    continueResponse.ThrowOnError();
                    response.ResponseObject.AddRange(continueResponse.ResponseObject);
                    page = JsonConvert.DeserializeObject<Dictionary<string, object>>(continueResponse.ContentString);
                }
            }
            return response;
        }

        /// <summary>
        /// Posts the given body to a named members endpoint. It authorises with the token copied
        /// into the API configuration at open and adds the select-user header only for an explicit
        /// impersonation id. The response is mapped whatever its status.
        /// </summary>
        private async Task<IResponse<List<ILocation>>> FetchMembersPage(string uriName, object body)
        {
            string content = JsonConvert.SerializeObject(body);
            IRequest request = new Request(new Uri(_requestApiConfig.GetUri(uriName).ToString()))
                                .Method(HttpMethod.Post)
                                .Authorization(_requestApiConfig.AccessToken);
            request.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json");

            request.ContentType = "application/json";
            request.Timeout = _requestTimeOut;
            if (!string.IsNullOrEmpty(_asUser))
            {
                request.HttpHeaders.Add(AS_USER_HEADER, _asUser);
            }
            IResponse<List<ILocation>> response = await _handler.ExecuteAsync<List<ILocation>>(request, _retry).ConfigureAwait(false);
            response.ResponseObject = _locationsMapper.MapFrom(new JsonString(response.ContentString));
            return response;
        }

        #endregion

        #region Quota

        /// <summary>
        /// Copies the total, used and remaining allocation from the quota object onto the user
        /// object, then returns that same user instance.
        /// </summary>
        private CloudUser MergeQuotaInformation(CloudUser userResponse, CloudUser quotaResponse)
        {
            userResponse.TotalAllocation = quotaResponse.TotalAllocation;
            userResponse.UsedAllocation = quotaResponse.UsedAllocation;
            userResponse.RemainingAllocation = quotaResponse.RemainingAllocation;
            return userResponse;
        }

        /// <summary>
        /// Asks get_space_usage on behalf of the given member id. The header is added even when id
        /// is empty. Error statuses throw, and the mapper reads the allocation values into a
        /// CloudUser-shaped location.
        /// </summary>
        private async Task<ILocation> GetQuotaInformationAsync(string id)
        {
            // INFO: https://www.dropbox.com/developers/documentation/http/documentation#users-get_space_usage
            IRequest requestQuota = new Request(_requestApiConfig.GetUri("AccountQuota"))
                                        .Authorization(_cloudConnection.AccessToken)
                                        .Method(HttpMethod.Post);
            requestQuota.HttpHeaders.Add(AS_USER_HEADER, id);
            requestQuota.AutoDetectContentType = false;
            requestQuota.Timeout = _requestTimeOut;
            IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(requestQuota, _retry).ConfigureAwait(false);
            response.ThrowOnError();
            response.ResponseObject = _locationMapper.MapFrom(new JsonString(response.ContentString));
            return response.ResponseObject;
        }

        // INFO: https://www.dropbox.com/developers/documentation/http/documentation#users-get_current_account
        private async Task<ILocation> GetUserInformation(string id)
        {
            // Requests get_current_account while acting as the given member id, and maps the
            // response into a user location.
            IRequest request = new Request(_requestApiConfig.GetUri("Account"))
                                    .Authorization(_cloudConnection.AccessToken)
                                    .Method(HttpMethod.Post);
            request.HttpHeaders.Add(AS_USER_HEADER, id);
            request.AutoDetectContentType = false;
            request.Timeout = _requestTimeOut;
            IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
            response.ResponseObject = _locationMapper.MapFrom(new JsonString(response.ContentString));
            return response.ResponseObject;
        }

        #endregion
        #region Large upload


        // CHUNCKED UPLOAD FOR FILESIZE > 150MB
        // INFO - https://www.dropbox.com/developers/documentation/http/documentation#files-upload_session-start
        //        Uploads a single large file, and does so in a series of 4MB chunks without gaps or overlaps between chunks.
        //        It is the server's responsibility to reassemble your byte segments into a complete file.
        //        This allows for up to 150GB files. The first call to this endpoint in a session creates an upload session for your app.
        //        Sessions are independent between endpoints, so a file must be uploaded completely in the session in which it is created.
        //        A session only exists for 48 hours. When finish creating a file, you'll need its path to use it as a user or team.
        // INFO - https://stackoverflow.com/questions/11592810/dropbox-api-handling-file-size-limits-while-uploading
        private async Task<ILocation> UploadLargeResource(CloudFile fileSystemEntry, Stream targetDataStream)
        {
            // Uploads in three stages. Start sends the first 4 MiB chunk and returns a session id.
            // Append sends each further chunk at the offset already sent. Finish commits the
            // stream's total length. A 10 MiB stream goes 4 MiB at 0, 4 MiB at 4194304, 2 MiB at
            // 8388608, then finish at 10485760.
            ILocation result = null;
            var buffer = new byte[4 * 1024 * 1024];
            long chunkOffset = 0;
            // Same size as the buffer, 4 × 1024 × 1024, so each read fills at most one buffer.
            int uploadStreamSize = 4194304;  // 4MB i.e. 4194304
            int bytesRead = 0;
            Guard.ArgumentNotNull(targetDataStream, "targetDataStream");
            try
            {
                // Stream has to be sent in chunck data size.

                // INITIAL API CALL
                // We will initiate the process of uploading huge data sizes in 4MB chunks.
                bytesRead = targetDataStream.Read(buffer, 0, uploadStreamSize);

                string sessionId = null;
                // The MemoryStream wraps only the first bytesRead bytes of the shared buffer. It
                // is disposed before the next read overwrites the buffer.
                using (MemoryStream memStream = new MemoryStream(buffer, 0, bytesRead))
                {
                    Uri url = new Uri(string.Format(_requestContentConfig.GetUri("ChunkedUpload").ToString()));
                    // Setting close to false keeps the session open so that append calls can
                    // follow.
                    var postContent = new { close = false };
                    string apiArg = JsonConvert.SerializeObject(postContent);
                    var content = new StreamContent(memStream);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    IRequest request = new Request(url)
                        .Authorization(_cloudConnection.AccessToken)
                        .Method(HttpMethod.Post);
                    request.Content = content;

                    request.ContentType = "application/octet-stream";
                    request.HttpHeaders.Add("Dropbox-API-Arg", apiArg);
                    CheckAndAddHeader(request);

                    request.Timeout = TimeSpan.FromMinutes(60);

                    IResponse<Chunk> chunkResponse = await _handler.ExecuteAsync<Chunk>(request, _retry).ConfigureAwait(false);
                    chunkResponse.ThrowOnError();

                    // NOTE: Upload session fails with 429.  Developers are encouraged to rate-limit themselves when retrying
                    //       https://www.dropbox.com/developers/reference/getting-started
                    var json = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(chunkResponse.ContentString);
                    object startSessionId = json["session_id"];

                    // Metrics are logged once, right after the session starts, using the entry's
                    // declared size rather than the bytes actually sent.
                    await PlatformHelper.LogMetricsDetailsAsync(_metricRetry, _metricClient, WellKnownMetricIds.BytesWritten, "BytesWritten", fileSystemEntry.Size).ConfigureAwait(false);
                    await PlatformHelper.LogMetricsDetailsAsync(_metricRetry, _metricClient, WellKnownMetricIds.FilesWritten, "FilesWritten", 1).ConfigureAwait(false);
                    
                    sessionId = startSessionId.ToString();
                    // The next append must declare exactly the number of bytes the session already
                    // holds.
                    chunkOffset = bytesRead;
                }

                // COMMAND APPEND API CALL
                // https://www.dropbox.com/developers/documentation/http/documentation#files-upload_session-append_v2
                while (chunkOffset < targetDataStream.Length)
                {
                    // A read may return fewer bytes than requested. The offset advances by the
                    // actual count, so successive chunks stay contiguous. The loop bound reads
                    // targetDataStream.Length, which requires a stream that reports its length.
                    bytesRead = targetDataStream.Read(buffer, 0, uploadStreamSize);
                    // Zero bytes means end of stream, which ends the loop even if Length suggested
                    // more.
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    using (MemoryStream memStream = new MemoryStream(buffer, 0, bytesRead))
                    {
                        Uri url = new Uri(string.Format( _requestContentConfig.GetUri("ChunkedUploadAppend").ToString()));
                        // The cursor's offset is the byte count already uploaded, and close stays
                        // false until finish. The argument is ASCII-escaped because it travels in
                        // a header.
                        var postContent = new { cursor = new { session_id = sessionId, offset = chunkOffset }, close = false };
                        string apiArg = EncodeNonAsciiCharacters(JsonConvert.SerializeObject(postContent));

                        IRequest request = new Request(url)
                            .Authorization(_cloudConnection.AccessToken)
                            .Method(HttpMethod.Post);
                        request.Content = new StreamContent(memStream);

                        request.HttpHeaders.Add("Dropbox-API-Arg", apiArg);
                        request.ContentType = "application/octet-stream";
                        CheckAndAddHeader(request);

                        request.Timeout = TimeSpan.FromMinutes(60);

                        IResponse<Chunk> chunkUploadResp = await _handler.ExecuteAsync<Chunk>(request, _retry).ConfigureAwait(false);
                        chunkUploadResp.ThrowOnError();

                        chunkOffset = chunkOffset + bytesRead;
                    }
                }

                // FINAL API CALL /FILE/COMMIT UPLOAD SESSION
                // https://www.dropbox.com/developers/documentation/http/documentation#files-upload_session-finish
                result = await CommitLargeUpload(fileSystemEntry, sessionId, targetDataStream.Length).ConfigureAwait(false);
            }
            catch (ResponseException<ILocation> cEx)
            {
                // Only response exceptions with an ILocation payload reach this catch, and they
                // come from the commit call. Failures of the start and append steps carry a Chunk
                // payload and are rethrown unchanged by the general catch.
                IResponse<ILocation> resp = cEx.Response;
                if (resp.StatusCode == HttpStatusCode.Conflict)
                {
                    // The id of the existing item is read from the "id" field of the exception
                    // message JSON.
                    throw new AlreadyExistsConflictException()
                    {
                        ExistingResourceType = PlatformResourceType.File,
                        ExistingLocationId = Brabefen.Cloud.Core.Server.Utilities.Cloud.JsonPeek("id", cEx.Message)
                    };
                }
                else if (resp.StatusCode == (HttpStatusCode)DropboxHttpStatusCode.StorageLimit)
                {
                    // NOTE: https://www.dropbox.com/developers/documentation/http/documentation#files-upload_session-start
                    throw new StorageQuotaOverException();
                }
                else if (resp.CurrentRetryNumber > 0)
                {
                    // After at least one retry, the failure is replaced by a plain Exception whose
                    // message ends with the count, for example "… Retried 3 time(s)".
                    throw new Exception(string.Format("{0}. Retried {1} time(s)", cEx.Message, resp.CurrentRetryNumber));
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return result;
        }

        #endregion Large upload

        #region Small upload

        // NORMAL FILE UPLOAD API WORKS LESS THAN 150 MB SIZE
        // INFO - https://www.dropbox.com/developers/documentation/http/documentation#files-upload
        //        Create a new file  with the contents provided in the request. 
        //        Do not use this to upload a file larger than 150 MB. 
        //        Instead, create an upload session with upload_session/start.
        private async Task<ILocation> UploadSmallResource(CloudFile fileSystemEntry, Stream targetDataStream)
        {
            // Sends the whole stream in one request to "{ParentId}/{Name}", with autorename and
            // mute off. On success, the metrics are logged and the returned metadata is mapped.
            // Conflicts, a full quota and retried failures are mapped below.
            Guard.ArgumentNotNull(targetDataStream, "targetDataStream");

            string filePath = string.Format("{0}/{1}", fileSystemEntry.ParentId, fileSystemEntry.Name);
            ILocation result;
            try
            {
                string url = string.Format(_requestContentConfig.GetUri("Upload").ToString());
                // An entry with no Id is a new file and uses "add". An entry with an Id uses
                // "overwrite", which replaces the existing content at that path.
                string mode = string.IsNullOrEmpty(fileSystemEntry.Id) ? "add" : "overwrite";
                bool autorename = false;
                bool mute = false;
                var postContent = new { path = filePath, mode = mode, autorename = autorename, mute = mute };

                string apiArg = EncodeNonAsciiCharacters(JsonConvert.SerializeObject(postContent));

                StreamContent streamContent = new StreamContent(targetDataStream);

                IRequest request = new Request(new Uri(url))
                    .Authorization(_cloudConnection.AccessToken)
                    .Method(HttpMethod.Post);
                request.Content = streamContent;

                request.HttpHeaders.Add("Dropbox-API-Arg", apiArg);
                request.ContentType = "application/octet-stream";
                CheckAndAddHeader(request);

                request.Timeout = TimeSpan.FromMinutes(60);

                IResponse<ILocation> uploadResponse = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);

                uploadResponse.ThrowOnError();
                await PlatformHelper.LogMetricsDetailsAsync(_metricRetry, _metricClient, WellKnownMetricIds.BytesWritten, "BytesWritten", fileSystemEntry.Size).ConfigureAwait(false);
                await PlatformHelper.LogMetricsDetailsAsync(_metricRetry, _metricClient, WellKnownMetricIds.FilesWritten, "FilesWritten", 1).ConfigureAwait(false);
                uploadResponse.ResponseObject = _locationMapper.MapFrom(new JsonString(uploadResponse.ContentString));
                result = uploadResponse.ResponseObject;
            }
            catch (ResponseException<ILocation> cEx)
            {
                IResponse<ILocation> resp = cEx.Response;
                // Here the conflict reports the path this upload targeted, unlike the chunked
                // path, which reads the id from the error message.
                if (resp.StatusCode == HttpStatusCode.Conflict)
                {
                    throw new AlreadyExistsConflictException()
                    {
                        ExistingResourceType = PlatformResourceType.File,
                        ExistingLocationId = filePath
                    };
                }
                else if (resp.StatusCode == (HttpStatusCode)DropboxHttpStatusCode.StorageLimit)
                {
                    // NOTE: https://www.dropbox.com/developers/documentation/http/documentation#files-upload_session-start
                    throw new StorageQuotaOverException();
                }
                else if (resp.CurrentRetryNumber > 0)
                {
                    throw new Exception(string.Format("{0}. Retried {1} time(s)", cEx.Message, resp.CurrentRetryNumber));
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return result;
        }

        #endregion

        #region Commit large uplod

        // INFO: https://www.dropbox.com/developers/documentation/http/documentation#files-upload_session-finish
        private async Task<ILocation> CommitLargeUpload(CloudFile fileSystemEntry, string sessionId, long offset)
        {
            // Finishes the session by committing all appended bytes, with offset equal to the
            // total length uploaded, to "{ParentId}/{Name}". The add or overwrite rule matches the
            // single upload. The body is empty because all data went in the earlier chunks.
            Uri uri = new Uri(string.Format(_requestContentConfig.GetUri("CommitChunkedUpload").ToString()));
            string mode = string.IsNullOrEmpty(fileSystemEntry.Id) ? "add" : "overwrite";
            var postContent = new { cursor = new { session_id = sessionId, offset = offset }, commit = new { path = String.Format("{0}/{1}", fileSystemEntry.ParentId, fileSystemEntry.Name), mode = mode, autorename = false, mute = false } };
            string contentHeader = EncodeNonAsciiCharacters(JsonConvert.SerializeObject(postContent));

            IRequest request = new Request(uri)
                                .Authorization(_cloudConnection.AccessToken)
                                .Method(HttpMethod.Post);
            request.Content = new StringContent("");
            request.ContentType = "application/octet-stream";
            request.HttpHeaders.Add("Dropbox-API-Arg", contentHeader);
            CheckAndAddHeader(request);

            request.Timeout = _requestTimeOut;
            IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
            response.ThrowOnError();
            response.ResponseObject = _locationMapper.MapFrom(new JsonString(response.ContentString));
            return response.ResponseObject;
        }

        #endregion

        #region SoftDeleteResourceAsync

        // INFO: https://www.dropbox.com/developers/documentation/http/documentation#files-delete
        // WARN: Permanent delete tyoe api not exits. We can simply call soft delete.
        private async Task<bool> SoftDeleteResourceAsync(ILocation entry)
        {
            // Deletes the path or id held in entry.Id with delete_v2. Error statuses throw via
            // ThrowOnError, so false is returned only for a non-error status other than 200.
            Guard.ArgumentNotNull(entry, "entry");
            bool methodExecutionResult = false;
            string content = JsonConvert.SerializeObject(new { path = entry.Id });
            IRequest request = new Request(_requestApiConfig.GetUri("FileDelete"))
                                .Authorization(_cloudConnection.AccessToken)
                                .Method(HttpMethod.Post);
            request.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json");
            CheckAndAddHeader(request);

            request.Timeout = _requestTimeOut;
            IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
            response.ThrowOnError();
            response.ResponseObject = _locationMapper.MapFrom(new JsonString(response.ContentString));
            if (response.StatusCode == HttpStatusCode.OK)
            {
                methodExecutionResult = true;
            }
            return methodExecutionResult;
        }

        #endregion

        #region Exception

        /// <summary>
        /// The message check comes first, so an over-large folder maps to
        /// FileLimitExceededException whatever its status. A 404 becomes ResourceNotFoundException
        /// with the original exception as its inner exception. Otherwise the same object is
        /// returned, and throwing it again restarts its stack trace.
        /// </summary>
        private Exception ParseResponseException<T>(ResponseException<T> ex) where T : class
        {
            if (ex.Message.Contains(FILE_LIMIT_EXCEEDED))
            {
                return new FileLimitExceededException();
            }
            if (ex.Response != null)
            {
                HttpStatusCode statusCode = ex.Response.StatusCode;
                switch (statusCode)
                {
                    case HttpStatusCode.NotFound:
                        return new ResourceNotFoundException(ex.Message, ex);
                    default:
                        break;
                }
            }
            return ex;
        }
        #endregion

        #region JSON HELPERS

        private string EncodeNonAsciiCharacters( string input)
        {
            var sb = new StringBuilder();
            foreach (char c in input)
            {
                if (c > 127)
                {
                    // This character is too big for ASCII
                    string encodedValue = "\\u" + ((int)c).ToString("x4");
                    sb.Append(encodedValue);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        #endregion

        #endregion
    }
}
