/*
 * Connects the platform-session interface to the Yammer REST API, treating Yammer messages as
 * CloudComment resources that can be fetched, posted, deleted and listed. OpenAsync has to run
 * first. It stores the connection, builds the RequestConfig with the access token, the client
 * credentials and the named API paths, and creates the request handler that later calls go
 * through. Each operation builds a Request from a named path, usually with the .json suffix, and
 * sends it through that handler under the shared retry policy. Where a reply carries messages, the
 * single or list mapper turns the JSON into CloudComment objects. The retry policy consults
 * OnIsThrottled, so an HTTP 429 reply on a message-list request counts as throttling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.Yammer.Mappers;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;
using System.Net.Http;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Metrics;

namespace Brabefen.Cloud.Core.Server.Platform.Yammer
{
    /// <summary>
    /// Holds one Yammer connection at a time. _cn, _requestConfig and _handler stay null until
    /// OpenAsync assigns them, so the resource methods depend on OpenAsync having completed.
    /// </summary>
    public class YammerPlatformSession : DependencyInjectedObject, IPlatformSession
    {
        /// <summary>
        /// The opened connection. Its AccessToken is read again for every request and inside
        /// Handler_OnAuthorize, so whatever token this object holds at request time is the one
        /// sent.
        /// </summary>
        private ICloudConnection _cn;
        /// <summary>
        /// Carries the base address, the credentials and the named API paths; GetUri resolves the
        /// keys of API_URIS against it.
        /// </summary>
        private RequestConfig _requestConfig;
        private IRequestHandler _handler;
        /// <summary>
        /// Maps one Yammer JSON message to a CloudComment; used when a single message is fetched by
        /// id.
        /// </summary>
        private CommentFromYammerJson _commentMapper;
        /// <summary>
        /// Maps a JSON reply holding several messages to a list of CloudComment; used by posting
        /// and by enumeration.
        /// </summary>
        private CommentsFromYammerJson _commentsMapper;
        /// <summary>
        /// Shared by every request in this session; it is built once in the constructor and wired
        /// to OnIsThrottled there.
        /// </summary>
        private IRetryPolicy _retry;
        private IMetricServiceClient _metricClient;

        #region "Static/class-scoped declarations"

        /// <summary>
        /// Keys are the names passed to _requestConfig.GetUri and values are paths relative to the
        /// API base. MessageInfo holds a {0} slot that DeleteResourceAsync fills with a message id.
        /// </summary>
        private Dictionary<string, string> API_URIS = new Dictionary<string, string>
            {
                {"AllMessages", "api/v1/messages"},
                {"MessageInfo", "api/v1/messages/{0}"},
                {"MyFeedMessages", "api/v1/my_feed"},
                {"TopMessages", "api/v1/algo"},
                {"FollowedMessages", "api/v1/following"},
                {"SentMessages", "api/v1/sent"},
                {"PrivateMessages", "api/v1/private"},
                {"ReceivedMessages", "api/v1/received"},
                {"GroupMemberships", "api/v1/group_memberships"},
                {"Groups", "api/v1/groups"},
                {"CurrentUser", "api/v1/users/current.json"}
            };

        /// <summary>
        /// Suffix appended after a message path, so api/v1/messages becomes api/v1/messages.json
        /// when posting or listing.
        /// </summary>
        private string JSON_EXTENSION = ".json";

        /// <summary>
        /// Yammer-specific status values, cast to HttpStatusCode for comparison with a response's
        /// status.
        /// </summary>
        enum YammerHttpStatusCode
        {
            /// <summary>
            /// 429 is the HTTP Too Many Requests status, which OnIsThrottled treats as throttling.
            /// </summary>
            Throttle = 429
        }
        #endregion
        /// <summary>
        /// The mappers and the retry policy are built here, before any connection exists, so they
        /// survive repeated OpenAsync calls on the same object.
        /// </summary>
        public YammerPlatformSession(ICoreServiceFactory factory, IMetricServiceClient metricClient)
            : base(factory, "PlatformComponent")
        {
            _commentMapper = new Mappers.CommentFromYammerJson(factory);
            _commentsMapper = new Mappers.CommentsFromYammerJson(factory);
            _retry = factory.GetRetryPolicy("YammerPlatform", 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30));
            // Subscribing here means every request run under _retry asks OnIsThrottled whether a
            // failure is throttling.
            _retry.OnIsThrottled += OnIsThrottled;
            _retry.OnOverrideDelay += OnOverrideDelay;
            _metricClient = metricClient;
        }

        /// <summary>
        /// Sets e.Result to true only when the exception is a ResponseException over a CloudComment
        /// list and its response status is 429. Any other status on that type gives false, and for
        /// every other exception type e.Result is left as the policy set it. For example, a list
        /// request answered with 429 yields true.
        /// </summary>
        private void OnIsThrottled(object sender, OnIsThrottledEventArgs e)
        {
            //this isn't pluggeable via the retry config because the calling library can't know about this YammerPlatformSession property
            if (e.Exception is ResponseException<List<CloudComment>>)
            {
                if (((ResponseException<List<CloudComment>>)e.Exception).Response.StatusCode == (HttpStatusCode)YammerHttpStatusCode.Throttle)
                    e.Result = true;
                else
                    e.Result = false;
            }
        }

        private void OnOverrideDelay(object sender, OnOverrideDelayEventArgs e)
        {
        }

        #region IPlatformSession implementation

        public event ContentRejectionHandler OnContentRejected;

        public PlatformType PlatformType { get { return PlatformType.Yammer; } }

        /// <summary>
        /// Rejects null, inactive and incomplete connections before any field is assigned, so a
        /// failed open leaves the previous connection and handler in place. No network call is made
        /// here; the returned task is already completed with true.
        /// </summary>
        public Task<bool> OpenAsync(ICloudConnection cn)
        {
            Guard.ArgumentNotNull(cn, "cn");
            if (cn.Inactive) { throw new InvalidConnectionException("Can not open deleted connection"); }
            if (cn.Incomplete) { throw new InvalidConnectionException("Can not open unauthorized connection. Please authorize connection before acting on it"); }

            // The issuer is looked up by the platform name and supplies the registered client id
            // and secret.
            CloudConnectionIssuer iss = _factory.GetConnectionManager().FindIssuerByName(PlatformType.Yammer.ToString()) as CloudConnectionIssuer;

            _cn = cn;
            // When the YammerApiUri setting is present it replaces the built-in base address; a
            // null setting falls back to the default.
            _requestConfig = new RequestConfig(new Uri(_config.GetSetting("YammerApiUri") ?? "https://www.yammer.com"))
            {
                AccessToken = _cn.AccessToken,
                ClientId = iss.RegisteredClientId,
                ClientSecret = iss.RegisteredClientSecret
            };
            // Registering the path table is what lets the later GetUri("AllMessages") and
            // GetUri("MessageInfo") calls resolve.
            _requestConfig.AddApiUris(API_URIS);

            // Each OpenAsync builds a fresh handler that every later request uses. OnAuthorize is
            // hooked so the handler can stamp the token onto outgoing requests.
            _handler = new ThrottledRequestHandler<RequestHandler>(new RequestHandler(), 2, 3);
            _handler.OnAuthorize += Handler_OnAuthorize;

            return Task.FromResult(true);
        }



        /// <summary>
        /// Copies the connection's current access token onto the request when the handler raises
        /// OnAuthorize; if the Request is null, the event is ignored.
        /// </summary>
        private void Handler_OnAuthorize(object sender, OnAuthorizeEventArgs args)
        {
            //just set the authorization property if applicable
            if (args.Request != null)
                args.Request.Authorization = _cn.AccessToken;
        }

        public Task<bool> OpenImpersonatedAsync(ICloudConnection cn, string asUser)
        {
            throw new NotImplementedException();
        }

        public void Close()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only ListItem is handled. For any other resource type the switch matches nothing, no
        /// request is sent and null is returned.
        /// </summary>
        public async Task<ILocation> RequestResourceAsync(string id, PlatformResourceType resourceType)
        {
            ILocation rv = null;

            try
            {
                switch (resourceType)
                {
                    case PlatformResourceType.ListItem:
                        {
                                // Builds <AllMessages>/<id>.json. For example, id 42 against a
                                // path ending in api/v1/messages gives
                                // .../api/v1/messages/42.json.
                                var request = new Request(new Uri(string.Format("{0}/{1}{2}", _requestConfig.GetUri("AllMessages"), id, JSON_EXTENSION)))
                                .Authorization(_cn.AccessToken)
                                .Method(HttpMethod.Get);

                                // The retry policy is handed to the handler, which performs the
                                // retries. ThrowOnError then turns a failed final reply into an
                                // exception that the catch blocks below receive.
                                var rsp = await _handler.ExecuteAsync<CloudComment>(request, _retry).ConfigureAwait(false);
                                rsp.ThrowOnError();

                                // Parsing replaces rsp with a response whose ResponseObject is the
                                // mapped CloudComment, returned as the ILocation.
                                rsp = rsp.ParseResults(_commentMapper); 

                                rv = rsp.ResponseObject;
                        }
                        break;                
                }
            }
            catch (ResponseException<CloudComment> ex)
            {
                //this exception needs to be parsed, since we know the type of object 
                _logger.TraceError(ex);
                // Logs the error and converts it, so a 404 reaches the caller as
                // ResourceNotFoundException while any other status rethrows the original exception
                // object.
                throw ParseResponseException(ex);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and rethrown with a bare throw, which keeps its
                // original stack trace.
                _logger.TraceError(ex);

                throw;
            }

            return rv;
        }

        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent)
        {
            return await CreateResourceAsync(toCreate, parent, false);
        }

        /// <summary>
        /// Only a CloudComment whose Platform is Yammer is posted; anything else returns null
        /// without sending a request.
        /// </summary>
        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent, bool shouldPreserveAuthorship)
        {
            ILocation rv = null;

            if (toCreate is CloudComment && toCreate.Platform == PlatformType.Yammer)
            {
                var comment = toCreate as CloudComment;
                // Posts go to <AllMessages>.json, with the message text carried in form content
                // parameters.
                var uri = new Uri(string.Format("{0}{1}", _requestConfig.GetUri("AllMessages"), JSON_EXTENSION));
                var request = new Request(uri).Authorization(_cn.AccessToken).Method(HttpMethod.Post);

                // A comment parent makes the post a reply: replied_to_id carries the parent's id
                // and body carries the text.
                if (parent is CloudComment)
                {
                    // Replying
                    request.ContentParameters.Add("replied_to_id", parent.Id);
                    request.ContentParameters.Add("body", comment.Message);
                }
                else if (parent is CloudFile)
                {
                    // Posting to group with File attachment
                    var cloudFile = parent as CloudFile;
                    // With a file parent, the body is the file's download URL, a space, then the
                    // message; a URL u and message "hi" give "u hi". For any other parent,
                    // including null, no content parameters are added before posting.
                    request.ContentParameters.Add("body", string.Format("{0} {1}", cloudFile.DownloadUrl, comment.Message));
                }

                IResponse<List<CloudComment>> rsp = null;
                // Here the retry policy wraps the whole call rather than being passed to the
                // handler. ThrowOnError sits inside the delegate, so an error reply raises within
                // the retried operation and the policy can retry it. List<CloudComment> is the
                // response type that OnIsThrottled tests for.
                await _retry.ExecuteAsync(async () => { rsp = await _handler.ExecuteAsync<List<CloudComment>>(request).ConfigureAwait(false); rsp.ThrowOnError(); }).ConfigureAwait(false);

                // The reply is parsed as a list of messages rather than as a single one.
                rsp = rsp.ParseResults(_commentsMapper);

                // The first mapped message is taken as the created comment. An empty list yields
                // null rather than an exception.
                if (rsp.ResponseObject.Count > 0)
                {
                    rv = rsp.ResponseObject[0];
                }
                else
                {
                    rv = null;
                }
            }

            return rv;
        }

        /// <summary>
        /// Only non-null CloudComment entries are sent; anything else returns false with no
        /// request.
        /// </summary>
        public async Task<bool> DeleteResourceAsync(ILocation entry)
        {
            bool rv = false;

            if (entry != null && entry is CloudComment)
            {
                // Fills MessageInfo's {0} with the id, so id 42 gives .../api/v1/messages/42,
                // without the .json suffix.
                var uri = new Uri(string.Format(_requestConfig.GetUri("MessageInfo").ToString(), entry.Id));
                var request = new Request(uri).Authorization(_cn.AccessToken).Method(HttpMethod.Delete);

                // The outcome is read from the response status instead of through ThrowOnError, so
                // a failed delete reported in the response comes back as false.
                var response = await _handler.ExecuteAsync<string>(request, _retry).ConfigureAwait(false);

                rv = response.Status == ResponseStatus.SUCCESS;
            }
            return rv;
        }

        /// <summary>
        /// The deletion type is not read; every call takes the same path as the single-entry
        /// overload.
        /// </summary>
        public Task<bool> DeleteResourceAsync(ILocation entry, PlatformResourceDeletionType deletionType)
        {
            return DeleteResourceAsync(entry);
        }

        /// <summary>
        /// Deletes entries one at a time in list order, awaiting each before the next, and returns
        /// only those reported deleted. A null list gives an empty list. For example, three entries
        /// where the second fails give a list of the first and third.
        /// </summary>
        public async Task<List<ILocation>> DeleteResourceAsync(List<ILocation> entries)
        {
            var deleted = new List<ILocation>();

            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    if (await DeleteResourceAsync(entry).ConfigureAwait(false))
                        deleted.Add(entry);
                }
            }

            return deleted;
        }

        public Task<bool> CopyResourceAsync(ILocation resource, ILocation newParent)
        {
            throw new NotImplementedException();
        }

        public Task DownloadResourceContentAsync(Models.CloudFile fileSystemEntry, Stream targetDataStream, Interfaces.FileOperationProgressChanged progressCallback, object progressContext)
        {
            throw new NotImplementedException();
        }

        public ILocation UploadResourceContent(Models.CloudFile fileSystemEntry, Stream targetDataStream, Interfaces.FileOperationProgressChanged progressCallback, object progressContext)
        {
            throw new NotImplementedException();
        }

        public ILocation UploadResourceContent(Models.CloudFile fileSystemEntry, Stream targetDataStream, Interfaces.FileOperationProgressChanged progressCallback, object progressContext, bool shouldPreserveAuthorship)
        {
            throw new NotImplementedException();
        }

        public Task<ILocation> UploadResourceContentAsync(Models.CloudFile fileSystemEntry, Stream targetDataStream, Interfaces.FileOperationProgressChanged progressCallback, object progressContext)
        {
            return UploadResourceContentAsync(fileSystemEntry, targetDataStream, progressCallback, progressContext, false);
        }

        public Task<ILocation> UploadResourceContentAsync(Models.CloudFile fileSystemEntry, Stream targetDataStream, Interfaces.FileOperationProgressChanged progressCallback, object progressContext, bool shouldPreserveAuthorship)
        {
            throw new NotImplementedException();
        }

        public Stream CreateUploadStream(Models.CloudFile fileSystemEntry, long uploadSize)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A null container or a comment container reads the message list, and any other container
        /// returns an empty list. limit and relation are not read, so the result is whatever the
        /// single request returns.
        /// </summary>
        public async Task<IList<ILocation>> EnumerateResourceAsync(ILocation container = null, int limit = -1, string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            var results = new List<ILocation>();

            if (container == null || container is CloudComment)
            {
                // Requests <AllMessages>.json with threaded=true sent as a query parameter.
                var request = new Request(new Uri(string.Format("{0}{1}", _requestConfig.GetUri("AllMessages"), JSON_EXTENSION)))
                            .Authorization(_cn.AccessToken)
                            .Param("threaded", "true")
                            .Method(HttpMethod.Get);

                // After the handler's retries, errors surface as exceptions from ThrowOnError.
                // Nothing here catches them, so they reach the caller without the 404 conversion
                // used in RequestResourceAsync.
                var rsp = await _handler.ExecuteAsync<List<CloudComment>>(request, _retry).ConfigureAwait(false);
                rsp.ThrowOnError();
                rsp = rsp.ParseResults(_commentsMapper);

                results.AddRange(rsp.ResponseObject);
            }            

            return results;
        }

        public Task<IList<ILocation>> EnumerateUsersAsync(int limit = -1, bool fetchActiveOnly = true)
        {
            throw new NotImplementedException();
        }

        public Task<IContinuableList<ILocation>> EnumerateResourceWithContinuationAsync(ILocation container = null, int pageSize = -1, string continuationToken = "", string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            throw new NotImplementedException();
        }

        public Task<IContinuableList<ILocation>> EnumerateTrashedItemsAsync(System.Threading.CancellationToken cancellationToken, ILocation container = null, int pageSize = -1, string continuationToken = "")
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Searches Yammer documents 
        /// </summary>
        public async Task<IList<ILocation>> SearchResourceAsync(string searchText, ILocation container = null, int limit = -1)
        {
            // Wraps the plain search text in a fresh query-options object from the factory, then
            // delegates to the IQueryOptions overload with the same container and limit.
            var queryOptions = _factory.CreateQueryOptions();
            queryOptions.SearchExpression = searchText;
            return await SearchResourceAsync(queryOptions, container, limit);
        }

        public Task<IList<ILocation>> SearchResourceAsync(IQueryOptions query, ILocation container = null, int limit = -1)
        {
            throw new NotImplementedException();
        }

        public Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent)
        {
            return UpdateResourceAsync(toRename, parent, false);
        }

        public Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent, bool shouldPreserveAuthorship)
        {
            throw new NotImplementedException();
        }

        public Task<ILocation> RequestQuotaInfoAsync(string id)
        {
            throw new NotImplementedException();
        }

        public Task<IResource> FetchRootAsync(System.Threading.CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        public Task<IEnumerable<Brabefen.Cloud.Platform.Schema.IResourceTypeDefinition>> GetTypesAsync(ILocation location, System.Threading.CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// Reports CanCrawl and IsCloudNative as supported and every other capability as not
        /// supported; location is not read.
        /// </summary>
        public async Task<PlatformCapabilityStatus> HasCapabilityAsync(ILocation location, PlatformCapabilities capability)
        {
            switch (capability)
            {
                case PlatformCapabilities.CanCrawl:
                case PlatformCapabilities.IsCloudNative:
                    return PlatformCapabilityStatus.Supported;
                default:
                    return PlatformCapabilityStatus.NotSupported;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Parses a ResponseException<T> into an appropriate Exception
        /// </summary>
        /// <typeparam name="T">the entity type for the ResponseException</typeparam>
        /// <param name="ex">the ResponseException</param>
        /// <returns>the (potentially converted) Exception</returns>
        private Exception ParseResponseException<T>(ResponseException<T> ex) where T : class
        {
            // When Response is null, the status check is skipped and ex is returned unchanged.
            if (ex.Response != null)
            {
                var code = ex.Response.StatusCode;

                //404-> Resource not found
                if (code == HttpStatusCode.NotFound)
                {
                    // The original exception is kept as the inner exception, so its status and
                    // message stay available to the caller.
                    return new ResourceNotFoundException(ex.Message, ex);
                }
            }

            return ex;
        }

        #endregion

        #region IPlatformSessionPermissions implementation

        /// <summary>
        /// Not supported
        /// </summary>
        public Task<IPlatformSecurityDescriptor> RequestSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType)
        {
            // The message names the method and includes PlatformType, which is always Yammer for
            // this class.
            throw new NotImplementedException(String.Format("RequestSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        /// <summary>
        /// Not supported
        /// </summary>
        public Task AddPrincipalToSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal, bool keepExistingPermission)
        {
            throw new NotImplementedException(String.Format("AddPrincipalToSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        /// <summary>
        /// Not supported
        /// </summary>
        public Task UpdatePrincipalInSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException(String.Format("UpdatePrincipalInSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        /// <summary>
        /// Not supported
        /// </summary>
        public Task RemovePrincipalFromSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, string principalName, bool isGroup)
        {
            throw new NotImplementedException(String.Format("RemovePrincipalFromSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        /// <summary>
        /// Not supported
        /// </summary>
        public Task<List<IPlatformSecurityPrincipal>> RequestGroupMembersAsync(string groupName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not supported
        /// </summary>
        public Task AddPrincipalToGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not supported
        /// </summary>
        public Task RemovePrincipalFromGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Maps platform role from the CloudRoleType enum
        /// </summary>
        public IPlatformRole MapToPlatformRole(CloudRoleType cloudRole)
        {
            throw new NotImplementedException(String.Format("MapToPlatformRole is not supported in '{0}' platform", PlatformType));
        }

        /// <summary>
        /// Maps platform <see cref="CloudRoleType"/> from the <see cref="IPlatformRole"/>
        /// </summary>
        public CloudRoleType MapToCloudRole(IPlatformRole platformRole)
        {
            throw new NotImplementedException(String.Format("MapToCloudRole is not supported in '{0}' platform", PlatformType));
        }
        #endregion
    }
}
