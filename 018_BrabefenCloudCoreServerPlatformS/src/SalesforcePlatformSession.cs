/*
 * Implements a Salesforce storage session that talks to the REST data API for two kinds of
 * content: ContentDocument records (files) and Document records in document folders. OpenAsync
 * must run first, because it stores the connection and builds the request configuration and
 * handler that every later call uses. After that, RenewAccessTokenIfNeededAsync checks the token
 * and refreshes it if needed. Lookups, enumeration and search send SOQL text through the query
 * endpoint and turn the JSON into ILocation objects with the two mappers. Create, upload and
 * delete calls post or delete sObject records, and API error bodies are turned into typed
 * exceptions. A fixed 403 code is turned into DailyLimitExceedException, and the retry policy's
 * transient check stops retries on daily and storage limit codes.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Platform.Contracts;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Platform.Salesforce.Mappers;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Web.Extensions;
using Brabefen.Cloud.Core.Web;
using System.Net.Http.Headers;
using System.Net;
using Brabefen.Cloud.Core.Server.Constants;
using System.IO;
using Brabefen.Cloud.Platform.Kernel;
using System.Linq;
using System.Threading;
using Brabefen.Cloud.Metrics;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System;

namespace Brabefen.Cloud.Core.Server.Platform.Salesforce
{
    /// <summary>
    /// Holds one session's connection, request configuration and handler as mutable instance state,
    /// so one instance serves one connection at a time; opening again replaces all three.
    /// </summary>
    public class SalesforcePlatformSession : DependencyInjectedObject, IPlatformSession
    {
        #region Properties

        #region Fields

        /// <summary>
        /// Retry policy for the platform requests; its OnIsTransient event is wired to IsTransient
        /// in the constructor, so limit errors are not retried.
        /// </summary>
        private IRetryPolicy _retry;
        /// <summary>
        /// Separate retry policy passed only to the metric logging calls after an upload;
        /// IsTransient is not attached to it.
        /// </summary>
        private IRetryPolicy _metricRetry;
        /// <summary>
        /// Built in OpenAsync from the connection's resource URI and the issuer credentials; it
        /// stays null until then, so any request method called before OpenAsync fails when it
        /// dereferences it.
        /// </summary>
        private IRequestConfig _requestApiConfig;
        /// <summary>
        /// Created in OpenAsync and shared by every request; its OnAuthorize event is hooked to
        /// Handler_OnAuthorize.
        /// </summary>
        private IRequestHandler _handler;
        /// <summary>
        /// Replaced by RenewAccessTokenIfNeededAsync with the stored or refreshed connection, so
        /// its AccessToken may change during the session's life.
        /// </summary>
        private ICloudConnection _connection;
        /// <summary>
        /// Maps a query response holding many records to a list; used by enumeration and the three
        /// searches.
        /// </summary>
        private IMapper<JsonString, List<ILocation>> _locationsMapper;
        /// <summary>
        /// Maps a single-record response; used by the id lookups, the limits request and upload
        /// results.
        /// </summary>
        private IMapper<JsonString, ILocation> _locationMapper;
        /// <summary>
        /// Obtained from the platform factory with an `as` cast, so it is null if the factory
        /// returns another type; it is used only to refresh an expired access token.
        /// </summary>
        private SalesforcePlatform _platform;
        private IMetricServiceClient _metricClient;
        /// <summary>
        /// Ids of the two virtual root folders that EnumerateResourceAsync returns for a null
        /// container; EnumerateFoldersAsync matches them to choose the folder-list or file-list
        /// query.
        /// </summary>
        internal const string ROOT_FOLDER_ID = "root_document";
        internal const string ROOT_FILE_ID = "root_files";
        internal const string ROOT_FOLDER_NAME = "Documents";
        internal const string ROOT_FILE_NAME = "Files";
        private const String API_VERSION = "v34.0";
        private const String API_PREFIX = "/services/data/v34.0";
        private const String FILE_FIELDS = "ContentModifiedDate,ContentSize,CreatedById,CreatedBy.Username,CreatedDate,Description,FileExtension,FileType,Id,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,OwnerId,Title,LatestPublishedVersionId";
        private const String DOCUMENT_FIELDS = "BodyLength,ContentType,CreatedById,CreatedBy.Username,CreatedDate,Description,DeveloperName,FolderId,Id,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,Name,Type,Url";
        private const String DOCUMENT_FOLDER_FIELDS = "CreatedById,CreatedBy.Username,CreatedDate,DeveloperName,Id,IsReadonly,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,Name";
        /// <summary>
        /// Error code searched for in 403 response bodies; when found, the call throws
        /// DailyLimitExceedException instead of parsing the body.
        /// </summary>
        private const String REQUEST_LIMIT_EXCEEDED = "REQUEST_LIMIT_EXCEEDED";
        /// <summary>
        /// Both this code and the next one are checked in IsTransient, so a failure naming either
        /// is not retried.
        /// </summary>
        private const String DAILY_LIMIT_EXCEEDED = "DAILY_LIMIT_EXCEEDED";
        private const String STORAGE_LIMIT_EXCEEDED = "STORAGE_LIMIT_EXCEEDED";
        #endregion

        #region Interface properties

        /// <inheritdoc />
        public event ContentRejectionHandler OnContentRejected;

        #endregion

        #region Interface implementations
        /// <inheritdoc />
        public PlatformType PlatformType { get { return PlatformType.Salesforce; } }
        #endregion


        #endregion

        #region Public methods

        /// <summary>
        /// Gets the implicit operator.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns>The result of the operator.</returns>
        public static implicit operator string(SalesforcePlatformSession session)
        {
            // Puts the connection name before the platform type, for example "(not connected)
            // Salesforce" before OpenAsync runs.
            return string.Format("{1} {0}", session.PlatformType, session._connection == null ? "(not connected)" : session._connection.Name);
        }

        /// <summary>
        /// Converts this instance to a string.
        /// </summary>
        /// <returns>
        /// A string that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Defers to the implicit string conversion above, so ToString and string assignment
            // give the same text.
            return (string)this;
        }
        #endregion

        /// <summary>
        /// Relative endpoint paths, keyed by name. OpenAsync registers each one in the request
        /// configuration, and later code reads it back by key through GetUri. The "{0}" in the
        /// download paths is filled with string.Format before the URI is built.
        /// </summary>
        Dictionary<string, string> API_URIS = new Dictionary<string, string>()
            {
                {"SFQuery","/services/data/v34.0/query"},
                {"Support", "/services/data/v34.0/support"},
                {"File","/services/data/v34.0/sobjects/contentdocument"},
                {"Document","/services/data/v34.0/sobjects/Document"},
                {"DocumentFolder","/services/data/v34.0/sobjects/Folder"},
                {"DownloadDocument","/services/data/v34.0/sobjects/Document/{0}/body"},
                {"DownloadFile","/services/data/v34.0/sobjects/ContentVersion/{0}/VersionData"},
                {"FileUpload","/services/data/v34.0/sobjects/ContentVersion"},
                {"UserLimit","/services/data/v34.0/limits"},
                {"Batch","/services/data/v34.0/composite/batch"}
            };

        /// <summary>
        /// SOQL templates keyed by purpose. Every "{0}" is filled with a value passed through
        /// EscapeSoql, so a quote in an id or search term cannot end the literal. The Search
        /// templates wrap the term in % so the match is a contains-match; for example "plan" yields
        /// Name LIKE '%plan%'.
        /// </summary>
        Dictionary<string, string> API_QUERY = new Dictionary<string, string>()
            {
                {"DocumentFolders", "SELECT CreatedById,CreatedBy.Username,CreatedDate,DeveloperName,Id,IsReadonly,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,Name FROM Folder WHERE Type = 'Document'"},
                {"Files","SELECT ContentModifiedDate,ContentSize,CreatedById,CreatedBy.Username,CreatedDate,Description,FileExtension,FileType,Id,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,OwnerId,Title,LatestPublishedVersionId FROM ContentDocument"},
                {"Documents","SELECT BodyLength,ContentType,CreatedById,CreatedBy.Username,CreatedDate,Description,DeveloperName,FolderId,Id,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,Name,Type,Url FROM Document WHERE FolderId = '{0}'"},
                {"File","SELECT ContentModifiedDate,ContentSize,CreatedById,CreatedBy.Username,CreatedDate,Description,FileExtension,FileType,Id,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,OwnerId,Title,LatestPublishedVersionId FROM ContentDocument WHERE Id = '{0}'"},
                {"Document","SELECT BodyLength,ContentType,CreatedById,CreatedBy.Username,CreatedDate,Description,DeveloperName,FolderId,Id,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,Name,Type,Url FROM Document WHERE Id = '{0}'"},
                {"DocumentFolder", "SELECT CreatedById,CreatedBy.Username,CreatedDate,DeveloperName,Id,IsReadonly,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,Name FROM Folder WHERE Id = '{0}'"},
                {"SearchFolder","SELECT CreatedById,CreatedBy.Username,CreatedDate,DeveloperName,Id,IsReadonly,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,Name FROM Folder WHERE Type = 'Document' AND Name LIKE '%{0}%'"},
                {"SearchFile","SELECT ContentModifiedDate,ContentSize,CreatedById,CreatedBy.Username,CreatedDate,Description,FileExtension,FileType,Id,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,OwnerId,Title,LatestPublishedVersionId FROM ContentDocument WHERE IsDeleted = false AND Title LIKE '%{0}%'"},
                {"SearchDocument","SELECT BodyLength,ContentType,CreatedById,CreatedBy.Username,CreatedDate,Description,DeveloperName,FolderId,Id,LastModifiedById,LastModifiedBy.Username,LastModifiedDate,Name,Type,Url FROM Document WHERE IsDeleted = false AND Name LIKE '%{0}%'"}
            };

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SalesforcePlatformSession"/> class.
        /// </summary>
        /// <param name="factory">The factory.</param>
        public SalesforcePlatformSession(ICoreServiceFactory factory, IMetricServiceClient metricClient, IPlatformFactory platformFactory)
            : base(factory, "PlatformComponent")
        {
            // Caches the platform object here because token refresh in
            // RenewAccessTokenIfNeededAsync goes through it.
            _platform = platformFactory.GetPlatform(PlatformType.Salesforce) as SalesforcePlatform;
            _retry = factory.GetRetryPolicy("SalesforcePlatformSession");
_metricRetry = factory.GetRetryPolicy("MetricServiceSession");
// Subscribing here means every ExecuteAsync call given _retry consults IsTransient before
// retrying.
_retry.OnIsTransient += IsTransient;
            _locationsMapper = new ILocationsFromSalesforceJson(factory);
            _locationMapper = new ILocationFromSalesforceJson(factory);
            _metricClient = metricClient;
        }

        /// <summary>
        /// Decides retry eligibility from the exception message alone. For example, a message
        /// containing "STORAGE_LIMIT_EXCEEDED" sets Result to false and the policy stops.
        /// REQUEST_LIMIT_EXCEEDED is not in the list, so a message carrying only that code is still
        /// treated as transient.
        /// </summary>
        void IsTransient(object sender, OnIsTransientEventArgs e)
        {
            String[] keepTrying = { DAILY_LIMIT_EXCEEDED, STORAGE_LIMIT_EXCEEDED };
            //Only retry if exception is not daily limit exceed, or salesforce's storage limit exceed.
            e.Result = !keepTrying.Any(e.Exception.Message.Contains);
                
        }
        #endregion

        #region IPlatformSession implementations

        /// <inheritdoc />
        public async Task<Boolean> OpenAsync(ICloudConnection cn)
        {
            // Rejects inactive and incomplete connections before any state is changed, so a failed
            // open leaves the previous connection and configuration in place.
            Guard.ArgumentNotNull(cn, "cn");
            if (cn.Inactive)
            {
                throw new InvalidConnectionException("Can not open deleted connection");
            }
            if (cn.Incomplete)
            {
                throw new InvalidConnectionException("Can not open unauthorized connection. Please authorize connection before acting on it");
            }
            _connection = cn;
            // The client id and secret come from the Salesforce issuer registered with the
            // connection manager; if no issuer of that type is found, the cast yields null and
            // reading its properties throws.
            var issuer = _factory.GetConnectionManager().FindIssuerByName("Salesforce", false) as CloudConnectionIssuer;
            _requestApiConfig = new Brabefen.Cloud.Core.Web.RequestConfig(new Uri(_connection.ResourceUri))
            {
                AccessToken = _connection.AccessToken,
                ClientId = issuer.RegisteredClientId,
                ClientSecret = issuer.RegisteredClientSecret
            };

            // Registers every named path so later GetUri calls can resolve them against the
            // connection's resource URI.
            foreach (KeyValuePair<string, string> api in API_URIS)
            {
                _requestApiConfig.AddApiUri(api.Key, api.Value);
            }
            _handler = new RequestHandler();
            // The handler is created and hooked before the token check below, because
            // RenewAccessTokenIfNeededAsync sends its probe request through _handler.
            _handler.OnAuthorize += Handler_OnAuthorize;

            // The returned flag is always true; a failed refresh shows up only as an exception
            // from the awaited call.
            await RenewAccessTokenIfNeededAsync().ConfigureAwait(false);
            return true;
        }
        /// <summary>
        /// Reads _connection at call time, so once RenewAccessTokenIfNeededAsync swaps in a
        /// refreshed connection, any request authorized through this event afterwards carries the
        /// new token.
        /// </summary>
        private void Handler_OnAuthorize(object sender, OnAuthorizeEventArgs args)
        {
            if (args.Request != null)
            {
                args.Request.Authorization = _connection.AccessToken;
            }
        }

        /// <inheritdoc />
        public Task<Boolean> OpenImpersonatedAsync(ICloudConnection cn, String asUser)
        {
            throw new NotImplementedException();
        } 
        
        /// <inheritdoc />
        public void Close()
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public async Task<ILocation> RequestResourceAsync(String id, PlatformResourceType resourceType)
        {
            // An empty or null id fails here, before any request is made.
            Guard.ArgumentNotNullOrEmptyString(id, "id");
            ILocation location = null;

            try
            {
                // Resource types not listed leave location null, so they end in the not-found
                // exception below rather than a separate unsupported error.
                switch (resourceType)
                {
                    case PlatformResourceType.Folder:
                        location = await RequestFolderResourceAsync(id).ConfigureAwait(false);
                        break;
                    case PlatformResourceType.File:
                        location = await RequestFileResourceAsync(id).ConfigureAwait(false);
                        break;
                    case PlatformResourceType.Document:
                        location = await RequestDocumentResourceAsync(id).ConfigureAwait(false);
                        break;
                    case PlatformResourceType.User:
                        // The user branch returns a value only for the id "0"; any other id gives
                        // null and so the not-found exception.
                        location = await RequestUserAsync(id).ConfigureAwait(false);
                        break;
                }

                // A query that matches no record maps to null, which is turned into
                // ResourceNotFoundException; that exception is also logged by the catch below
                // before it is rethrown.
                if (location == null)
                {
                    throw new ResourceNotFoundException(string.Format("Item '{0}' could not be found on platform.", id));
                }
            }
            catch (System.Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
            return location;
        }

        /// <inheritdoc />
        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent)
        {
            // Passes false for authorship preservation; the three-argument overload below does not
            // read that flag.
            return await CreateResourceAsync(toCreate, parent, false);
        }
        /// <inheritdoc />
        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(toCreate, "toCreate");

            ILocation result = null;

            try
            {
                // Only folders are created here; any other ILocation falls through and the method
                // returns null without contacting the platform.
                if (toCreate is CloudFolder)
                {
                    result = await CreateFolderAsync(toCreate as CloudFolder, parent).ConfigureAwait(false);
                }
            }
            catch (AlreadyExistsConflictException)
            {
                throw;
            }
            catch (System.Exception eException)
            {
                _logger.TraceError(eException);
                throw;
            }

            return result;
        }

        /// <inheritdoc />
        public async Task<Boolean> DeleteResourceAsync(ILocation entry)
        {
            // The single-entry overload always uses soft deletion.
            return await SoftDeleteResourceAsync(entry).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<Boolean> DeleteResourceAsync(ILocation entry, PlatformResourceDeletionType deletionType)
        {
            switch (deletionType)
            {
                case PlatformResourceDeletionType.Soft:
                                        // Soft deletion sends an HTTP DELETE for the record; see
                                        // SoftDeleteResourceAsync for how the result is judged.
                                        return await SoftDeleteResourceAsync(entry).ConfigureAwait(false);

                case PlatformResourceDeletionType.Hard:
                    return await HardDeleteResourceAsync(entry).ConfigureAwait(false);

                default:
                    // Any value other than Soft or Hard is rejected rather than defaulting to one
                    // of them.
                    throw new PlatformNotSupportedException("Requested resource deletion Type for delete is unknown, please request with valid deletion type");
            }
        }

        /// <inheritdoc />
        public async Task<List<ILocation>> DeleteResourceAsync(List<ILocation> entries)
        {
            Guard.ArgumentNotNull(entries, "entries");

            // Builds one DELETE sub-request per entry, in the same order as entries; the per-index
            // status mapping below relies on that order.
            var requestList = entries.Select(x => new { method = HttpMethod.Delete.Method, url = GetBatchRequestUrlFromEntity(x) });

            // Serializes to {"batchRequests":[{"method":"DELETE","url":...},...]} and posts it to
            // the composite batch endpoint.
            String batchRequestString = _factory.GetJsonSerializer().ToJson(new { batchRequests = requestList });
            IRequest request = new Web.Request(_requestApiConfig.GetUri("Batch")).Authorization(_connection.AccessToken).Method(HttpMethod.Post);
            request.Content = new StringContent(batchRequestString, UnicodeEncoding.UTF8, "application/json");

            IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
            // The batch call itself must succeed with 200; the outcome of each deletion is then
            // read from the response body.
            if (response.Status == ResponseStatus.Success && response.StatusCode == HttpStatusCode.OK)
            {
                BatchResponse batchResponse = _factory.GetJsonSerializer().FromJson<BatchResponse>(response.ContentString);

                // When any sub-request failed, each entry is marked from its own status code. For
                // example, results [204, 404, 204] mark entries 0 and 2 deleted and entry 1 not
                // deleted.
                if (batchResponse.HasErrors)
                {
                    for (int i = 0; i < batchResponse.Results.Count; i++)
                    {
                        if (batchResponse.Results[i].StatusCode >= (int)HttpStatusCode.OK && batchResponse.Results[i].StatusCode <= 299)
                        {
                            entries[i].IsDeleted = true;
                        }
                        else
                        {
                            entries[i].IsDeleted = false;
                        }
                    }
                }
                else
                {
                    // No errors reported, so every entry counts as deleted.
                    entries.ForEach(x => x.IsDeleted = true);
                }
            }
            else if (response.Status == ResponseStatus.Error)
            {
                // An error response marks all entries not deleted; LogErrorDetails can then throw
                // a typed exception for a known error code.
                entries.ForEach(x => x.IsDeleted = false);
                LogErrorDetails(response.ContentString);
            }
            // Returns the same list that was passed in, with IsDeleted set on its items. A
            // response that is neither Success-with-200 nor Error leaves those flags unchanged.
            return entries;
        }
        /// <inheritdoc />
        public Task<bool> CopyResourceAsync(ILocation resource, ILocation newParent)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public async Task DownloadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, Object progressContext)
        {
            // The download stream is disposed when the copy ends or fails.
            using (Stream sourceDataStream = await CreateDownloadStreamAsync(fileSystemEntry).ConfigureAwait(false))
            {
                StreamHelperResult copyResult = null;
                // The whole copy runs under the retry policy. Progress data goes to the helper
                // through user_data as a three-item array (callback, entry, context), not through
                // call_back.
                _retry.Execute(() => copyResult = StreamHelper.CopyStreamData(this, sourceDataStream, targetDataStream,
                                                                              call_back: null,
                                                                              user_data: new Object[] { progressCallback, fileSystemEntry, progressContext }));
                // A copy the helper reports as aborted manually is surfaced as a plain exception
                // with a fixed message.
                if (copyResult.ResultCode == StreamHelperResultCodes.AbortedManually)
                {
                    throw new System.Exception("Salesform Platform Download Error - TransferAbortedManually");
                }
            }

        }

        /// <inheritdoc />
        public ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, Object progressContext)
        {
            // Blocks on the asynchronous upload; GetAwaiter().GetResult() rethrows the original
            // exception rather than wrapping it in an AggregateException.
            return UploadResourceContentAsync(fileSystemEntry, targetDataStream, progressCallback, progressContext).GetAwaiter().GetResult();
        }

        /// <inheritdoc />
        public ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, Object progressContext, bool shouldPreserveAuthorship)
        {
            return UploadResourceContentAsync(fileSystemEntry, targetDataStream, progressCallback, progressContext, shouldPreserveAuthorship).GetAwaiter().GetResult();
        }

        /// <inheritdoc />
        public async Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, Object progressContext) 
        {
            return await UploadResourceContentAsync(fileSystemEntry, targetDataStream, progressCallback, progressContext, false);
        }

        /// <inheritdoc />
        public async Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, Object progressContext, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(fileSystemEntry, "fileSystemEntry");

            // The progress callback, context and authorship flag are not passed on; UploadResource
            // receives only the entry and the stream.
            return await UploadResource(fileSystemEntry, targetDataStream).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<IList<ILocation>> EnumerateResourceAsync(ILocation container = null, Int32 limit = -1, string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            IList<ILocation> results = null;

            try
            {
                // With no container, returns the two virtual roots, Files and Documents, without
                // contacting the platform.
                if (container == null)
                {
                    return new List<ILocation>()
                    {
                        new CloudFolder { Id = ROOT_FILE_ID, Name = ROOT_FILE_NAME, Filename = ROOT_FILE_NAME, Platform = PlatformType.Salesforce, ResourceType = PlatformResourceType.VirtualFolder },
                        new CloudFolder { Id = ROOT_FOLDER_ID, Name = ROOT_FOLDER_NAME, Filename = ROOT_FOLDER_NAME, Platform = PlatformType.Salesforce, ResourceType = PlatformResourceType.VirtualFolder }
                    };
                }

                // A container that is not a CloudFolder returns null rather than an empty list.
                if (container is CloudFolder)
                {
                    results = await EnumerateFoldersAsync(container, limit).ConfigureAwait(false);
                }
            }
            catch (System.Exception eException)
            {
                _logger.TraceError(eException);
                throw;
            }

            return results;
        }


        /// <inheritdoc />
        public Task<IList<ILocation>> EnumerateUsersAsync(Int32 limit = -1, bool fetchActiveOnly = true)
        {
            throw new NotImplementedException();
        }


        /// <inheritdoc />
        public async Task<IList<ILocation>> SearchResourceAsync(String searchText, ILocation container = null, Int32 limit = -1)
        {
             // Runs the three searches one after another. Folders come first in the result, then
             // files, then documents, and a search whose response is not Success adds nothing.
             List<ILocation> results = await SearchFolderResourceAsync(searchText).ConfigureAwait(false);

            List<ILocation> fileResults = await SearchFileAsync(searchText).ConfigureAwait(false);
            if (fileResults.Count > 0)
            {
                results.AddRange(fileResults);
            }

            List<ILocation> docResults = await SearchDocumentAsync(searchText).ConfigureAwait(false);
            if (docResults.Count > 0)
            {
                results.AddRange(docResults);
            }

            return results;
        }

        /// <inheritdoc />
        public Task<IList<ILocation>> SearchResourceAsync(IQueryOptions query, ILocation container = null, Int32 limit = -1)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public Task<IContinuableList<ILocation>> EnumerateResourceWithContinuationAsync(ILocation container = null, Int32 pageSize = -1, String continuationToken = "", string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public Task<IContinuableList<ILocation>> EnumerateTrashedItemsAsync(CancellationToken cancellationToken, ILocation container = null, Int32 pageSize = -1, String continuationToken = "")
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent)
        {
            return UpdateResourceAsync(toRename, parent, false);
        }

        /// <inheritdoc />
        public Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent, bool shouldPreserveAuthorship)
        {
            throw new NotImplementedException();
        }
        /// <inheritdoc />
        public Task<ILocation> RequestQuotaInfoAsync(String id)
        {
            throw new NotImplementedException();
        }

        public Task<IResource> FetchRootAsync(CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        public Task<IEnumerable<Brabefen.Cloud.Platform.Schema.IResourceTypeDefinition>> GetTypesAsync(ILocation location, CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        /// <inheritdoc />
        public async Task<PlatformCapabilityStatus> HasCapabilityAsync(ILocation location, PlatformCapabilities capability)
        {
            // Capability answers do not depend on the location; only folder and file creation are
            // reported as supported.
            switch (capability)
            {
                case PlatformCapabilities.CreateFolder:
                case PlatformCapabilities.CreateFile:
                    return PlatformCapabilityStatus.Supported;
                default:
                    return PlatformCapabilityStatus.NotSupported;
            }
        }

        public Task<IPlatformSecurityDescriptor> RequestSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType)
        {
            throw new NotImplementedException(String.Format("RequestSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        public Task AddPrincipalToSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal, bool keepExistingPermission)
        {
            throw new NotImplementedException(String.Format("AddPrincipalToSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        public Task UpdatePrincipalInSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException(String.Format("UpdatePrincipalInSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        public Task RemovePrincipalFromSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, string principalName, bool isGroup)
        {
            throw new NotImplementedException(String.Format("RemovePrincipalFromSecurityDescriptorAsync is not supported in '{0}' platform", PlatformType));
        }

        public Task<List<IPlatformSecurityPrincipal>> RequestGroupMembersAsync(string groupName)
        {
            throw new NotImplementedException();
        }

        public Task AddPrincipalToGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException();
        }

        public Task RemovePrincipalFromGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException();
        }

        public IPlatformRole MapToPlatformRole(CloudRoleType cloudRole)
        {
            throw new NotImplementedException(String.Format("MapToPlatformRole is not supported in '{0}' platform", PlatformType));
        }

        public CloudRoleType MapToCloudRole(IPlatformRole platformRole)
        {
            throw new NotImplementedException(String.Format("MapToCloudRole is not supported in '{0}' platform", PlatformType));
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// Renews the access token if needed.
        /// </summary>
        /// <returns>Successful response or not.</returns>
        protected async Task<Boolean> RenewAccessTokenIfNeededAsync()
        {
            // Requires an open session; reloading the connection by id picks up a token that
            // another session may already have refreshed and saved.
            Guard.ArgumentNotNull(_connection, "_connection");
            ICloudConnectionManager mgr = _factory.GetConnectionManager();
            _connection = mgr.FindConnectionById(_connection.Id);
            _requestApiConfig.AccessToken = _connection.AccessToken;
            IRequest request = null;


            // Sends a light GET to the support endpoint only to test the token. It uses no retry
            // policy, so a 401 comes back at once instead of being retried.
            request = new Request(new Uri(_requestApiConfig.GetUri("Support").ToString())).Method(HttpMethod.Get).Authorization(_requestApiConfig.AccessToken);

            IResponse<List<ILocation>> result = await _handler.ExecuteAsync<List<ILocation>>(request).ConfigureAwait(false);
            // Only a 401 triggers a refresh. Any other status, including server errors, is
            // ignored, and the method still returns true.
            if (result.StatusCode == HttpStatusCode.Unauthorized)
            {
                ICloudConnection refreshedConnection = await _platform.RefreshAccessTokenAsync(_connection).ConfigureAwait(false);
                _connection = refreshedConnection;
                // Saves the refreshed connection through the manager, so later sessions that
                // reload it by id get the new token.
                mgr.UpdateConnection(_connection);
            }

            return true;
        }

        private async Task<IList<ILocation>> EnumerateFoldersAsync(ILocation parent, Int32 limit)
        {
            List<ILocation> results = new List<ILocation>();
            Uri requestUri = null;
            IRequest request = null;


            // All enumeration goes through the SOQL query endpoint, with the statement passed as
            // the q parameter.
            requestUri = new Uri(_requestApiConfig.GetUri("SFQuery").ToString());

            switch (parent.Id)
            {
                // The Documents virtual root lists document folders, and the Files virtual root
                // lists every ContentDocument. Any other id is treated as a real folder whose
                // documents are listed by FolderId.
                case ROOT_FOLDER_ID:

                    request = new Request(requestUri).Method(HttpMethod.Get).Param("q", API_QUERY["DocumentFolders"]).Authorization(_requestApiConfig.AccessToken);
                    break;
                case ROOT_FILE_ID:
                    request = new Request(requestUri).Method(HttpMethod.Get).Param("q", API_QUERY["Files"]).Authorization(_requestApiConfig.AccessToken);
                    break;
                default:
                    if (parent.ResourceType == PlatformResourceType.Folder)
                    {
                        request = new Request(requestUri).Method(HttpMethod.Get).Param("q", String.Format(API_QUERY["Documents"], EscapeSoql(parent.Id))).Authorization(_requestApiConfig.AccessToken);
                    }
                    break;
            }
            IResponse<List<ILocation>> result = await _handler.ExecuteAsync<List<ILocation>>(request, _retry).ConfigureAwait(false);

            // A 403 carrying the request-limit code becomes DailyLimitExceedException; any other
            // response goes straight to the mapper.
            if (result.StatusCode == HttpStatusCode.Forbidden && result.ContentString.Contains(REQUEST_LIMIT_EXCEEDED))
            {
                throw new DailyLimitExceedException();
            }

            // The mapped list is copied into a new list, so the caller gets a List it can change.
            result = result.ParseResults(_locationsMapper);
            results.AddRange(result.ResponseObject);

            return results;
        }

        private async Task<ILocation> CreateFolderAsync(CloudFolder cloudFolder, ILocation parent)
        {
            ILocation result = null;
            // The name is trimmed before it is used both as the folder's Name and as the seed for
            // its DeveloperName.
            string name = cloudFolder.Name.Trim();
            string developerName = GetDeveloperName(name);

            // Creates a public folder of type Document, so the new folder holds Document records
            // and appears under the Documents root.
            string content = new JavaScriptSerializer().Serialize(new { Name = name, DeveloperName = developerName, AccessType = "Public", Type = "Document" });

            IRequest request = new Web.Request(_requestApiConfig.GetUri("DocumentFolder")).Authorization(_connection.AccessToken).Method(HttpMethod.Post);
            request.Content = new StringContent(content, UnicodeEncoding.UTF8, "application/json");

            IResponse<ILocation> createResult = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);

            if (createResult.Status == ResponseStatus.Success)
            {
                // The create response carries only the new record's id, so the full folder is
                // fetched again with RequestResourceAsync to return a mapped location. Success
                // with an empty body returns null.
                if (!String.IsNullOrEmpty(createResult.ContentString))
                {
                    JavaScriptSerializer json = new JavaScriptSerializer();
                    Dictionary<string, object> serializedString = json.Deserialize<Dictionary<string, object>>(createResult.ContentString.ToString());
                    result = await RequestResourceAsync(serializedString["id"].ToString(), PlatformResourceType.Folder).ConfigureAwait(false);
                }
            }
            else if (createResult.Status == ResponseStatus.Error)
            {
                // LogErrorDetails throws first for known codes: too long, duplicate developer name
                // or request limit. Other errors fall through to ThrowOnError.
                LogErrorDetails(createResult.ContentString);
            }
            createResult.ThrowOnError();
            return result;
        }

        /// <summary>
        /// Looks up one ContentDocument by id with the SOQL File template; the other single-record
        /// lookups below follow the same pattern with their own templates.
        /// </summary>
        private async Task<ILocation> RequestFileResourceAsync(String id)
        {
            IRequest request = new Request(new Uri(_requestApiConfig.GetUri("SFQuery").ToString())).Method(HttpMethod.Get)
                .Param("q", string.Format(API_QUERY["File"], EscapeSoql(id))).Authorization(_requestApiConfig.AccessToken);
            IResponse<ILocation> result = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
            // The same 403 request-limit check as in the other query methods, made before the
            // response is mapped.
            if (result.StatusCode == HttpStatusCode.Forbidden && result.ContentString.Contains(REQUEST_LIMIT_EXCEEDED))
            {
                throw new DailyLimitExceedException();
            }
            result = result.ParseResults(_locationMapper);
            // Adds a resource URL once mapping succeeds; a null mapped object is left null for
            // RequestResourceAsync to report.
            SetResourceUrl(result);

            return result.ResponseObject;
        }

        private void SetResourceUrl(IResponse<ILocation> response)
        {
            if (response.ResponseObject != null)
            {
                // Builds the URL as the connection's ResourceUri, a slash and the record id.
                response.ResponseObject.ResourceUrl = $"{_connection.ResourceUri}/{response.ResponseObject.Id}";
            }
        }

        /// <summary>
        /// Looks up one Document record by id, with the same limit check, mapping and resource URL
        /// as the file lookup.
        /// </summary>
        private async Task<ILocation> RequestDocumentResourceAsync(String id)
        {
            IRequest request = new Request(new Uri(_requestApiConfig.GetUri("SFQuery").ToString())).Method(HttpMethod.Get)
                .Param("q", String.Format(API_QUERY["Document"], EscapeSoql(id))).Authorization(_requestApiConfig.AccessToken);
            IResponse<ILocation> result = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
            if (result.StatusCode == HttpStatusCode.Forbidden && result.ContentString.Contains(REQUEST_LIMIT_EXCEEDED))
            {
                throw new DailyLimitExceedException();
            }
            result = result.ParseResults(_locationMapper);
            SetResourceUrl(result);

            return result.ResponseObject;
        }

        /// <summary>
        /// Looks up one Folder record by id. CreateFolderAsync also uses this to return the folder
        /// it has just created.
        /// </summary>
        private async Task<ILocation> RequestFolderResourceAsync(String id)
        {
            IRequest request = new Request(new Uri(_requestApiConfig.GetUri("SFQuery").ToString())).Method(HttpMethod.Get)
                .Param("q", String.Format(API_QUERY["DocumentFolder"], EscapeSoql(id))).Authorization(_requestApiConfig.AccessToken);
            IResponse<ILocation> result = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
            if (result.StatusCode == HttpStatusCode.Forbidden && result.ContentString.Contains(REQUEST_LIMIT_EXCEEDED))
            {
                throw new DailyLimitExceedException();
            }
            result = result.ParseResults(_locationMapper);
            SetResourceUrl(result);

            return result.ResponseObject;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SOQL string literal.
        /// </summary>
        private static string EscapeSoql(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again. For example, O'Brien becomes O\'Brien; null is returned
            // unchanged.
            return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        //Attempt to generate DeveloperName for Salesforce.
        private string GetDeveloperName(string input)
        {
            //Remove all Invalid Characters
            input = Regex.Replace(input, @"[^a-zA-Z0-9_\s]", "", RegexOptions.Compiled).Trim();

            //If the first letter is a digit, prepend "X"
            if (char.IsDigit(input.FirstOrDefault()))
            {
                // A leading digit gets an X prefix, for example "3 plans" becomes "X3 plans". An
                // empty string has FirstOrDefault of '\0', which is not a digit, so nothing is
                // prepended.
                input = "X" + input;
            }

            //Replace extra whitespace with one underscore
            input = Regex.Replace(input, @"\s+", "_");
            // Only trailing underscores are removed; leading ones are kept. For example, "My
            // Folder! 2" reaches here as "My_Folder_2" and is unchanged.
            if (input.EndsWith("_"))
            {
                //Remove trailing underscores
                input = input.TrimEnd(new Char[] { '_' });
            }
            //Append the current UTC ticks to ensure uniqueness
            input = input + "_" + DateTime.UtcNow.Ticks.ToString();
            // The result ends in an underscore and the current UTC tick count, for example
            // "X3_plans_" plus the ticks. Input with no valid characters becomes just "_" plus the
            // ticks.
            return input;

        }

        /// <summary>
        /// Log error details received on api response
        /// </summary>
        /// <param name="inputJsonString">In ErrorDescription of connector</param>
        private void LogErrorDetails(string inputJsonString)
        {
            // Holds the exception for the last entry with a recognised code; later entries
            // overwrite earlier ones, and all entries are logged before anything is thrown.
            Exception ex = null;
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // Expects a JSON array of objects; each may carry errorCode and message, and a missing
            // key is read as null.
            List<Dictionary<string, object>> list = ser.Deserialize<List<Dictionary<string, object>>>(inputJsonString);
            if (list != null)
            {
                object errorCode;
                object errorMessage;
                foreach (Dictionary<string, object> entryDictionary in list)
                {
                    entryDictionary.TryGetValue("errorCode", out errorCode);
                    entryDictionary.TryGetValue("message", out errorMessage);
                    // Convert.ToString turns a missing (null) value into an empty string, so the
                    // comparisons below never see null.
                    string code = Convert.ToString(errorCode);
                    string message = Convert.ToString(errorMessage);
                    if (code.Equals("STRING_TOO_LONG", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ex = new NameTooLongConflict();
                    }
                    else if (code.Equals("DUPLICATE_DEVELOPER_NAME", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ex = new AlreadyExistsConflictException();
                    }
                    else if (code.Equals(REQUEST_LIMIT_EXCEEDED, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ex = new DailyLimitExceedException();
                    }
                    _logger.TraceError(code + " : " + message);
                }

            }
            // Throws only when a known code was found; otherwise the caller goes on to its own
            // error handling.
            if (ex != null)
            {
                throw ex;
            }
        }
        #endregion

        #region Private methods
        private async Task<Stream> CreateDownloadStreamAsync(CloudFile fileSystemEntry)
        {
            Guard.ArgumentNotNull(fileSystemEntry, "fileSystemEntry");

            Uri requestUri = null;

            // Files are downloaded through the ContentVersion path using DownloadUrl as the id,
            // and Documents through the Document body path using Id.
            switch (fileSystemEntry.ResourceType)
            {
                case PlatformResourceType.File:
                    requestUri = new Uri(string.Format(_requestApiConfig.GetUri("DownloadFile").ToString(), fileSystemEntry.DownloadUrl));
                    break;
                case PlatformResourceType.Document:
                    requestUri = new Uri(string.Format(_requestApiConfig.GetUri("DownloadDocument").ToString(), fileSystemEntry.Id));
                    break;
                case PlatformResourceType.UnknownFile:
                    throw new NotSupportedException("Requested resource type for download is unknown, please request with valid resource type");
            }

            IRequest request = new Web.Request(requestUri).Method(HttpMethod.Get).Authorization(_requestApiConfig.AccessToken);
            //TEMP FIX to keep downloads alive.  Changed the timeout to 60 minutes.
            request.Timeout = TimeSpan.FromMinutes(60);
            IResponse<Stream> result = null;

            result = await _handler.ExecuteAsync<Stream>(request, _retry).ConfigureAwait(false);

            // The limit check runs before the stream is returned, so a limit error never reaches
            // the copy step.
            if (result.StatusCode == HttpStatusCode.Forbidden && result.ContentString.Contains(REQUEST_LIMIT_EXCEEDED))
            {
                throw new DailyLimitExceedException();
            }

            return result.ResponseObject;
        }

        private async Task<ILocation> UploadResource(CloudFile fileSystemEntry, Stream targetDataStream)
        {
            Guard.ArgumentNotNull(targetDataStream, "targetDataStream");

            ILocation result;
            try
            {
                string postRequestUri = string.Empty;
                string requestBodyJSON = string.Empty;
                string extension = string.Empty;
                // The boundary is built from the local tick count in hex with a "----" prefix; the
                // same value goes to the multipart content and the Content-Type header below, so
                // the two match.
                string boundary = "----" + DateTime.Now.Ticks.ToString("x");

                //File name without extension
                string fileName = Path.GetFileNameWithoutExtension(fileSystemEntry.Name);
                // An explicit Extension wins over the one taken from the name; in both cases the
                // leading dot is removed, so ".pdf" and "pdf" both become "pdf".
                if (string.IsNullOrEmpty(fileSystemEntry.Extension))
                {
                    extension = Path.GetExtension(fileSystemEntry.Name).TrimStart(new Char[] { '.' });
                }
                else
                {
                    extension = fileSystemEntry.Extension.TrimStart(new Char[] { '.' });
                }

                // MultipartFormDataContent Item not fully converting to HttpContent with this POST request.
                var formData = new MultipartFormDataContent(boundary);

                StreamContent fileContent = new StreamContent(targetDataStream);
                // Reading Length requires a seekable stream; a stream that cannot report its
                // length throws NotSupportedException here.
                long fileSize = targetDataStream.Length;

                // Without a ParentId, the upload creates a ContentVersion (a file) from a JSON
                // part named entity_content and a VersionData part. With a ParentId, it creates a
                // Document in that folder from an entity_document part and a Body part, with the
                // extension as Type.
                if (string.IsNullOrEmpty(fileSystemEntry.ParentId))
                {
                    //Post Request URI is against the Files Endpoint if fileSystemEntry.ParentId is null
                    postRequestUri = string.Format(_requestApiConfig.GetUri("FileUpload").ToString());
                    requestBodyJSON = new JavaScriptSerializer().Serialize(new { Title = fileName, PathOnClient = fileSystemEntry.Name });
                    formData.Add(new StringContent(requestBodyJSON, Encoding.UTF8, "application/json"), "entity_content");
                    formData.Add(fileContent, "VersionData", fileSystemEntry.Name);
                }
                else
                {
                    //Post Request URI is against the Documents Endpoint if fileSystemEntry.ParentId is not null
                    postRequestUri = string.Format(_requestApiConfig.GetUri("Document").ToString());
                    requestBodyJSON = new JavaScriptSerializer().Serialize(new { Name = fileName, FolderId = fileSystemEntry.ParentId, Type = extension });
                    formData.Add(new StringContent(requestBodyJSON, Encoding.UTF8, "application/json"), "entity_document");
                    formData.Add(fileContent, "Body", fileSystemEntry.Name);
                }
                // Marks the binary part as generic octet data, whatever the file type.
                fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");
                IRequest request = new Web.Request(new Uri(postRequestUri)).Authorization(_requestApiConfig.AccessToken).Method(HttpMethod.Post);
                request.Content = formData;

                //TEMP FIX to keep uploads alive.  Changed the timeout to 60 minutes.
                request.Timeout = TimeSpan.FromMinutes(60);
                //File upload requires a boundary, which cannot be attached automatically.  
                //We set the boundary here so we can know it and terminate it later.
                request.ContentType = "multipart/form-data; boundary=" + boundary;

                IResponse<ILocation> postResponse = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
                // Errors are thrown before mapping, so the ResponseException catch below sees the
                // raw response.
                postResponse.ThrowOnError();
                postResponse = postResponse.ParseResults(_locationMapper);
            
                result = postResponse.ResponseObject;

                //Need to Log Metrics Write for Content Uploads
                await PlatformHelper.LogMetricsDetailsAsync(_metricRetry, _metricClient, WellKnownMetricIds.BytesWritten, "BytesWritten", fileSystemEntry.Size).ConfigureAwait(false);
                await PlatformHelper.LogMetricsDetailsAsync(_metricRetry, _metricClient, WellKnownMetricIds.FilesWritten, "FilesWritten", 1).ConfigureAwait(false);
                ((CloudFile)result).Size = fileSize;

            }
            catch (ServiceFailedException eException)
            {
                _logger.TraceError(eException);
                throw;
            }
            catch (ResponseException<ILocation> eException)
            {
                // A 403 with the request-limit code is reported as DailyLimitExceedException,
                // whatever the retry count.
                if (eException.Response.StatusCode == HttpStatusCode.Forbidden && eException.Response.ContentString.Contains(REQUEST_LIMIT_EXCEEDED))
                {
                    throw new DailyLimitExceedException();
                }
                _logger.TraceError(eException.Message);
                //Will provide a notification that source retried.
                var retryCount = eException.Response.CurrentRetryNumber;
                // After retries the original exception is replaced by a plain Exception whose
                // message ends with the count, for example "… Retried 2 time(s)". With no retries
                // it is rethrown unchanged.
                if (retryCount > 0)
                {
                    throw new Exception(eException.Message + ". Retried " + retryCount + " time(s)");
                }
                else
                {
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Searches ContentDocument titles, excluding deleted records; a response that is not
        /// Success gives an empty list instead of an error.
        /// </summary>
        private async Task<List<ILocation>> SearchFileAsync(string searchText)
        {
            List<ILocation> results = new List<ILocation>();
            IRequest request = new Web.Request(new Uri(_requestApiConfig.GetUri("SFQuery").ToString())).Method(HttpMethod.Get)
                .Param("q", String.Format(API_QUERY["SearchFile"], EscapeSoql(searchText))).Authorization(_requestApiConfig.AccessToken);
            IResponse<List<ILocation>> searchResult = await _handler.ExecuteAsync<List<ILocation>>(request, _retry).ConfigureAwait(false);
            if (searchResult.Status == ResponseStatus.Success)
            {
                searchResult = searchResult.ParseResults(_locationsMapper);
                results.AddRange(searchResult.ResponseObject);
            }
            return results;
        }

        /// <summary>
        /// Searches non-deleted Document names, with the same empty-list-on-failure rule as the
        /// file search.
        /// </summary>
        private async Task<List<ILocation>> SearchDocumentAsync(string searchText)
        {
            List<ILocation> results = new List<ILocation>();
            IRequest request = new Web.Request(new Uri(_requestApiConfig.GetUri("SFQuery").ToString())).Method(HttpMethod.Get)
                .Param("q", String.Format(API_QUERY["SearchDocument"], EscapeSoql(searchText))).Authorization(_requestApiConfig.AccessToken);
            IResponse<List<ILocation>> searchResult = await _handler.ExecuteAsync<List<ILocation>>(request, _retry).ConfigureAwait(false);
            if (searchResult.Status == ResponseStatus.Success)
            {
                searchResult = searchResult.ParseResults(_locationsMapper);
                results.AddRange(searchResult.ResponseObject);
            }
            return results;
        }

        /// <summary>
        /// Searches document folders by name with the SearchFolder template, again giving an empty
        /// list when the response is not Success.
        /// </summary>
        private async Task<List<ILocation>> SearchFolderResourceAsync(string searchText)
        {
            List<ILocation> results = new List<ILocation>();
            IRequest request = new Web.Request(new Uri(_requestApiConfig.GetUri("SFQuery").ToString())).Method(HttpMethod.Get)
                .Param("q", String.Format(API_QUERY["SearchFolder"], EscapeSoql(searchText))).Authorization(_requestApiConfig.AccessToken);
            IResponse<List<ILocation>> searchResult = await _handler.ExecuteAsync<List<ILocation>>(request, _retry).ConfigureAwait(false);
            if (searchResult.Status == ResponseStatus.Success)
            {
                searchResult = searchResult.ParseResults(_locationsMapper);
                results.AddRange(searchResult.ResponseObject);
            }
            return results;
        }

        private async Task<ILocation> RequestUserAsync(string id)
        {
            ILocation user = null;
            // Only the id "0" is understood; it requests the org limits endpoint and maps that
            // response into a location.
            if (id == "0")
            {
                IRequest request = new Web.Request(new Uri(_requestApiConfig.GetUri("UserLimit").ToString())).Authorization(_requestApiConfig.AccessToken).Method(HttpMethod.Get);
                IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.Forbidden && response.ContentString.Contains(REQUEST_LIMIT_EXCEEDED))
                {
                    throw new DailyLimitExceedException();
                }
                response = response.ParseResults(_locationMapper);
                user = response.ResponseObject;
            }
            return user;
        }

        private async Task<Boolean> SoftDeleteResourceAsync(ILocation entry)
        {
            Guard.ArgumentNotNull(entry, "entry");

            Boolean result = false;
            Uri requestUri = null;

            // Each resource type maps to its sObject path followed by the record id, for example
            // the Document path plus "/" plus entry.Id.
            switch (entry.ResourceType)
            {
                case PlatformResourceType.File:
                    requestUri = new Uri(string.Format("{0}/{1}", _requestApiConfig.GetUri("File").ToString(), entry.Id));
                    break;
                case PlatformResourceType.Document:
                    requestUri = new Uri(string.Format("{0}/{1}", _requestApiConfig.GetUri("Document").ToString(), entry.Id));
                    break;
                case  PlatformResourceType.Folder:
                    requestUri = new Uri(string.Format("{0}/{1}", _requestApiConfig.GetUri("DocumentFolder").ToString(), entry.Id));
                    break;
                case PlatformResourceType.UnknownFile:
                    throw new NotSupportedException("Requested resource type for delete is unknown, please request with valid resource type");
            }

            IRequest request = new Web.Request(requestUri).Authorization(_connection.AccessToken).Method(HttpMethod.Delete);

            IResponse<ILocation> response = await _handler.ExecuteAsync<ILocation>(request, _retry).ConfigureAwait(false);

            // Only Success with 204 No Content counts as deleted; a success with any other status
            // returns false.
            if (response.Status == ResponseStatus.Success && response.StatusCode == HttpStatusCode.NoContent)
            {
                result = true;
            }
            else if (response.Status == ResponseStatus.Error)
            {
                // Known error codes become typed exceptions here; otherwise ThrowOnError below
                // raises the generic failure.
                LogErrorDetails(response.ContentString);
            }
            response.ThrowOnError();


            return result;
        }

        private async Task<Boolean> HardDeleteResourceAsync(ILocation entry)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds the relative URL for each batch sub-request from API_VERSION, the lower-case
        /// sObject name and the id, for example "v34.0/sobjects/document/" followed by the id.
        /// </summary>
        private string GetBatchRequestUrlFromEntity(ILocation entry)
        {
            switch (entry.ResourceType)
            {
                case PlatformResourceType.File:
                    return string.Format("{0}/sobjects/contentdocument/{1}", API_VERSION, entry.Id); 
                case PlatformResourceType.Document:
                    return string.Format("{0}/sobjects/document/{1}", API_VERSION, entry.Id); 
                case PlatformResourceType.Folder:
                    return string.Format("{0}/sobjects/folder/{1}", API_VERSION, entry.Id); 
                default:
                    // An unsupported type throws while the batch list is being serialized, before
                    // any request is sent.
                    throw new NotSupportedException("Requested resource type for delete is unknown, please request with valid resource type");
            }
        }
        #endregion
    }
}
