/*
 * Implements a platform session over Azure Blob storage. The account's containers act as top-level
 * folders, blob name prefixes act as nested folders, blobs are files and snapshots are file
 * versions. OpenAsync must run before any resource call, because it stores the connection whose
 * ResourceUri and AccessToken every request uses and builds the blob and table service clients.
 * Every resource id is a path relative to the account root, such as container/folder/file, and
 * CreateResourceUri turns it into the request URL. Container creation and uploads send
 * invalid-name failures through the OnContentRejected event, whose default handler sanitizes the
 * name and asks for one more attempt.
 */
using System;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Metrics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    public partial class AzureStoragePlatformSession : IPlatformSession
    {
        #region private members

        /// <summary>
        /// Retry policy handed to PlatformHelper when upload metrics are logged; built once in the
        /// constructor and reused for every upload.
        /// </summary>
        private IRetryPolicy _metricRetry;
        /// <summary>
        /// Request handler shared by the blob and table clients; when the constructor got none,
        /// OpenAsync creates a RequestHandler once and keeps it for later opens.
        /// </summary>
        private IRequestHandler _handler;
        /// <summary>
        /// Set by OpenAsync and null until then, so every resource method depends on OpenAsync
        /// having run; its ResourceUri is the base of every URL and its AccessToken is sent with
        /// every service call.
        /// </summary>
        private ICloudConnection _cloudConnection;
        private IMetricServiceClient _metricClient;
        /// <summary>
        /// Blob client created by each OpenAsync call and disposed by Close.
        /// </summary>
        private IAzureStorageServiceClient _azureStorageServiceClient;
        /// <summary>
        /// Table client, read only by RequestQuotaInfoAsync for the capacity metric.
        /// </summary>
        private ITableStorageServiceClient _tableStorageServiceClient;
        /// <summary>
        /// Kept so OpenAsync can give it to the blob client it builds.
        /// </summary>
        private readonly IRetryFactory _retryFactory;

        #endregion

        #region constants

        /// <summary>
        /// Reported by RequestQuotaInfoAsync as the total allocation; the used capacity is
        /// subtracted from it to give the remaining allocation.
        /// </summary>
        private const long AZURE_STORAGE_LIMIT = 500000000000000;
        #endregion

        #region BRABEFEN INTERNAL (IPlatformSessionExt) and IPlatformSession members

        #region not implemented

        public Task<bool> CopyResourceAsync(ILocation resource, ILocation newParent)
        {
            throw new NotImplementedException();
        }

        public Task<List<ILocation>> DeleteResourceAsync(List<ILocation> entries)
        {
            throw new NotImplementedException();
        }

        public Task<IContinuableList<ILocation>> EnumerateTrashedItemsAsync(System.Threading.CancellationToken cancellationToken, ILocation container = null, int pageSize = -1,
            string continuationToken = "")
        {
            throw new NotImplementedException();
        }

        public Task<IList<ILocation>> EnumerateUsersAsync(int limit = -1, bool fetchActiveOnly = true)
        {
            throw new NotImplementedException();
        }

        public Task<bool> OpenImpersonatedAsync(ICloudConnection cn, string asUser)
        {
            throw new NotImplementedException();
        }

        public Task<IList<ILocation>> SearchResourceAsync(IQueryOptions query, ILocation container = null,
            int limit = -1)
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

        public ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream targetDataStream,
            FileOperationProgressChanged progressCallback, object progressContext)
        {
            throw new NotImplementedException();
        }

        public ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream sourceDataStream,
            FileOperationProgressChanged progressCallback, object progressContext,
            bool shouldPreserveAuthorship)
        {
            throw new NotImplementedException();
        }

        public Task<IPlatformSecurityDescriptor> RequestSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType)
        {
            throw new NotImplementedException($"{nameof(RequestSecurityDescriptorAsync)} is not supported in '{PlatformType}' platform");
        }
        public Task AddPrincipalToSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType,
            IPlatformSecurityPrincipal principal, bool keepExistingPermission)
        {
            throw new NotImplementedException($"{nameof(AddPrincipalToSecurityDescriptorAsync)} is not supported in '{PlatformType}' platform");
        }
        public Task UpdatePrincipalInSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType,
            IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException($"{nameof(UpdatePrincipalInSecurityDescriptorAsync)} is not supported in '{PlatformType}' platform");
        }
        public Task RemovePrincipalFromSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, string principalName, bool isGroup)
        {
            throw new NotImplementedException($"{nameof(RemovePrincipalFromSecurityDescriptorAsync)} is not supported in '{PlatformType}' platform");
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
            throw new NotImplementedException($"{nameof(MapToPlatformRole)} is not supported in '{PlatformType}' platform");
        }

        public CloudRoleType MapToCloudRole(IPlatformRole platformRole)
        {
            throw new NotImplementedException($"{nameof(MapToCloudRole)} is not supported in '{PlatformType}' platform");
        }

        #endregion

        #endregion

        #region IPlatformSession members

        public PlatformType PlatformType { get { return PlatformType.AzureStorage; } }

        #endregion

        #region events

        /// <summary>
        /// Raised through RaiseContentRejectedEvent when the service rejects a name; handlers set
        /// the event args' Result to choose Skip, Retry or a rethrow.
        /// </summary>
        public event ContentRejectionHandler OnContentRejected;

        #endregion

        #region constructor and member declaration

        /// <summary>
        /// The metric client and retry factory are required; handler may be null, and OpenAsync
        /// then supplies a new RequestHandler.
        /// </summary>
        public AzureStoragePlatformSession(IMetricServiceClient metricClient, IRetryFactory retryFactory, IRequestHandler handler = null)
        {
            Guard.ArgumentNotNull(metricClient, nameof(metricClient));
            Guard.ArgumentNotNull(retryFactory, nameof(retryFactory));

            // Policy for metric logging: up to 5 retries, with exponential backoff starting
            // between 1 and 2 seconds and growing by at most 10 seconds.
            _metricRetry = retryFactory.GetRetryPolicy("MetricServiceSession",
                maxRetries: 5,
                initialExponentialRetryLowerBoundInSeconds: TimeSpan.FromSeconds(1),
                initialExponentialRetryUpperBoundInSeconds: TimeSpan.FromSeconds(2),
                maximumUpwardBackoffInSeconds: TimeSpan.FromSeconds(10),
                retriesDeltaBackOffTimespan: TimeSpan.FromMinutes(5),
                defaultRetryTimeSpan: TimeSpan.FromSeconds(30));
            // With this default subscription, rejected names are sanitized and retried unless a
            // later handler overwrites the Result, since handlers run in subscription order and
            // the last value set is the one read.
            OnContentRejected += DefaultContentRejectedHandler;
            _metricClient = metricClient;
            _handler = handler;
            _retryFactory = retryFactory;
        }

        #endregion

        #region IPlatformSession members

        #region session

        /// <summary>
        /// Disposes only the blob client; the connection and table client stay assigned until the
        /// next OpenAsync replaces them.
        /// </summary>
        public void Close()
        {
            // The null-conditional call lets Close run before OpenAsync without throwing.
            _azureStorageServiceClient?.Dispose();
        }
        #endregion

        #region Resources (Create, Enumerate, Request, Upload, Download, Delete)

        /// <summary>
        /// Delegates with shouldPreserveAuthorship set to false.
        /// </summary>
        public Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent)
        {
            return CreateResourceAsync(toCreate, parent, false);
        }

        /// <summary>
        /// Creates a container at the account root and returns it as it is then listed; a null or
        /// empty name, or a parent that is not the root, is refused before any request is made.
        /// </summary>
        public async Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(toCreate, nameof(toCreate));
            Guard.ArgumentNotNull(parent, nameof(parent));

            if (string.IsNullOrEmpty(toCreate.Name))
            {
                throw new ArgumentException($"{nameof(toCreate.Name)} can't be null or empty string");
            }

            // The root is recognized by an empty or null Id; any parent that carries an Id would
            // mean nesting a container, which the storage model has no place for.
            if (!string.IsNullOrEmpty(parent.Id))
            {
                throw new NotSupportedException("It's not possible to nest one container beneath another");
            }

            try
            {
                return await CreateContainerAsync(toCreate).ConfigureAwait(false);
            }
            catch (AlreadyExistsConflictException ex)
            {
                // The conflict reports the lowercased name, because that is the name
                // CreateContainerAsync sent, e.g. "Reports" is reported as "reports".
                ex.ExistingLocationId = toCreate.Name.ToLowerInvariant();
                ex.ExistingResourceType = PlatformResourceType.Folder;
                throw;
            }
            catch (InvalidResourceNameException ex)
            {
                // Handlers pick the outcome: Skip returns null, Retry creates again with the name
                // a handler may have changed, and anything else rethrows; the second attempt is
                // outside the try, so a second failure propagates as is.
                var contentRejectionEventArgs = new ContentRejectionEventArgs(toCreate, ContentRejectedReason.InvalidName, ex.Message);
                var result = RaiseContentRejectedEvent(contentRejectionEventArgs);
                if (result == RejectedContentDisposition.Skip)
                {
                    return null;
                }
                else if (result == RejectedContentDisposition.Retry)
                {
                    // create once again
                    return await CreateContainerAsync(toCreate).ConfigureAwait(false);
                }
                throw;
            }
        }

        /// <summary>
        /// Lowercases the name before building the URL, then finds the new container by listing, so
        /// the result comes from CloudModelFactory rather than from toCreate.
        /// </summary>
        private async Task<ILocation> CreateContainerAsync(ILocation toCreate)
        {
            var containerName = toCreate.Name.ToLowerInvariant();
            var containerUri = CreateResourceUri(containerName);
            await _azureStorageServiceClient.CreateContainerAsync(containerUri, _cloudConnection.AccessToken).ConfigureAwait(false);
            return await GetContainerAsync(containerName).ConfigureAwait(false);
        }

        /// <summary>
        /// Dispatches on ResourceType and returns true whenever no exception was thrown; a type
        /// outside the listed cases throws NotSupportedException.
        /// </summary>
        public async Task<bool> DeleteResourceAsync(ILocation entry)
        {
            Guard.ArgumentNotNull(entry, nameof(entry));

            // An empty Id is refused because CreateResourceUri would then address the account root
            // itself.
            if (string.IsNullOrEmpty(entry.Id))
            {
                throw new ArgumentException($"{nameof(entry.Id)} can't be null or empty string");
            }

            switch (entry.ResourceType)
            {
                case PlatformResourceType.Folder:
                case PlatformResourceType.Container:
                    await DeleteContainerAsync(entry).ConfigureAwait(false);
                    break;
                case PlatformResourceType.FolderPrefix:
                case PlatformResourceType.VirtualFolder:
                    // Prefixes have no object of their own, so deleting one means deleting every
                    // blob found under it.
                    await DeleteFolderContentsAsync(entry).ConfigureAwait(false);
                    break;
                // the types CloudModelFactory gives containers, prefixes and blobs
                case PlatformResourceType.BlockBlob:
                case PlatformResourceType.PageBlob:
                case PlatformResourceType.AppendBlob:
                case PlatformResourceType.SimpleFile:
                case PlatformResourceType.FolderChildFile:
                case PlatformResourceType.ContainerChildFile:
                    await DeleteBlobAsync(entry).ConfigureAwait(false);
                    break;
                case PlatformResourceType.FileVersion:
                    await DeleteSnapshotAsync(entry).ConfigureAwait(false);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported resource type {entry.ResourceType}");
            }
            return true;
        }

        public Task<bool> DeleteResourceAsync(ILocation entry, PlatformResourceDeletionType deletionType)
        {
            // Only hard deletion exists here; the hard path is the single-argument overload.
            if (deletionType == PlatformResourceDeletionType.Soft)
            {
                throw new NotSupportedException("Soft delete is not supported by AzureStorage platform");
            }
            return DeleteResourceAsync(entry);
        }

        /// <summary>
        /// Deletes a prefix page by page: each listed sub-prefix is emptied by a recursive call and
        /// each blob is deleted directly, until the listing returns no continuation token.
        /// </summary>
        private async Task DeleteFolderContentsAsync(ILocation entry)
        {
            string continuationToken = string.Empty;
            do
            {
                var children = await EnumerateResourceWithContinuationAsync(entry, continuationToken: continuationToken).ConfigureAwait(false);
                // An empty page is checked against GetBlobPrefixAsync, so deleting an unknown
                // prefix raises ResourceNotFoundException instead of succeeding silently.
                if (!children.Resources.Any())
                {
                    var blob = await GetBlobPrefixAsync(entry.Id).ConfigureAwait(false);
                    if (blob == null)
                    {
                        throw new ResourceNotFoundException($"Prefix {entry.Id} does not exist");
                    }
                }

                // The token is read before this page's items are deleted, so the next request
                // continues from where this listing ended.
                continuationToken = children.ContinuationToken;
                foreach (var child in children.Resources)
                {
                    if (child.ResourceType == PlatformResourceType.FolderPrefix || child.ResourceType == PlatformResourceType.VirtualFolder)
                    {
                        await DeleteFolderContentsAsync(child).ConfigureAwait(false);
                    }
                    else
                    {
                        await DeleteBlobAsync(child).ConfigureAwait(false);
                    }
                }
            } while (!string.IsNullOrEmpty(continuationToken));
        }

        private async Task DeleteBlobAsync(ILocation entry)
        {
            // CreateResourceUri keeps any query part of the Id, so an Id that carries one is sent
            // to the service unchanged.
            var blobUri = CreateResourceUri(entry.Id);
            await _azureStorageServiceClient.DeleteBlobAsync(blobUri, _cloudConnection.AccessToken).ConfigureAwait(false);
        }

        private async Task DeleteSnapshotAsync(ILocation entry)
        {
            var blobUri = CreateResourceUri(entry.Id);
            await _azureStorageServiceClient.DeleteSnapshotAsync(blobUri, _cloudConnection.AccessToken).ConfigureAwait(false);
        }

        private async Task DeleteContainerAsync(ILocation entry)
        {
            var containerUri = CreateResourceUri(entry.Id);
            await _azureStorageServiceClient.DeleteContainerAsync(containerUri, _cloudConnection.AccessToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Streams the blob into targetDataStream through StreamHelper.CopyStreamData, which
        /// reports progress through the callback; the downloaded stream is disposed by the using
        /// block, and the target is left open for the caller.
        /// </summary>
        public async Task DownloadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext)
        {
            Guard.ArgumentNotNull(fileSystemEntry, nameof(fileSystemEntry));
            Guard.ArgumentNotNull(targetDataStream, nameof(targetDataStream));

            if (string.IsNullOrEmpty(fileSystemEntry.Id))
            {
                throw new ArgumentException($"{nameof(fileSystemEntry.Id)} can't be null or empty string");
            }

            var blobUri = CreateResourceUri(fileSystemEntry.Id);
            using (var stream = await _azureStorageServiceClient.DownloadBlobAsync(blobUri, _cloudConnection.AccessToken).ConfigureAwait(false))
            {
                var state = StreamHelper.CopyStreamData(this, stream, targetDataStream, null, progressCallback, fileSystemEntry, progressContext);
                // A copy that StreamHelper reports as aborted becomes an ApplicationException, so
                // the caller can tell an aborted transfer from a completed one.
                if (state.ResultCode == StreamHelperResultCodes.OperationAborted)
                {
                    throw new ApplicationException("Platform Download Error - TransferAbortedManually");
                }
            }
        }

        /// <summary>
        /// Gathers pages until there is no continuation token or the limit is reached. Each request
        /// asks only for what is still missing: with limit 10 and a first page of 6, the second
        /// request asks for 4 and the loop stops at 10. A limit of zero or less is passed through
        /// unchanged and reads every page.
        /// </summary>
        public async Task<IList<ILocation>> EnumerateResourceAsync(ILocation container = null, int limit = -1, string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            var result = new List<ILocation>();
            string continuationToken = string.Empty;
            do
            {
                var resources = await EnumerateResourceWithContinuationAsync(container, limit > 0 ? limit - result.Count : limit, continuationToken).ConfigureAwait(false);
                result.AddRange(resources.Resources);
                continuationToken = resources.ContinuationToken;
            } while (!string.IsNullOrEmpty(continuationToken) && (limit <= 0 || result.Count < limit));
            return result;
        }

        /// <summary>
        /// Picks the listing by container type: null lists the account's containers, a CloudFolder
        /// lists the blobs and prefixes under its Id, and a CloudFileVersion lists the snapshots of
        /// the blob named by its ParentId.
        /// </summary>
        public async Task<IContinuableList<ILocation>> EnumerateResourceWithContinuationAsync(ILocation container = null, int pageSize = -1, string continuationToken = "", string relation = Brabefen.Cloud.Platform.WellKnownRelations.CHILDREN)
        {
            IContinuableList<ILocation> result = null;
            if (container == null)
            {
                result = await EnumerateContainersAsync(pageSize, continuationToken).ConfigureAwait(false);
            }
            else if (container is CloudFolder)
            {
                result = await EnumerateFolderAsync((CloudFolder)container, pageSize, continuationToken).ConfigureAwait(false);
            }
            else if (container is CloudFileVersion)
            {
                result = await EnumerateVersionsAsync((CloudFileVersion)container, pageSize, continuationToken).ConfigureAwait(false);
            }
            if (result != null)
            {
                return result;
            }
            // Any other container type ends here with InvalidOperationException.
            throw new InvalidOperationException($"Unsupported container type {container.GetType().FullName}");
        }

        private async Task<IContinuableList<ILocation>> EnumerateContainersAsync(int pageSize = -1, string continuationToken = "")
        {
            // Containers are listed at the account root, so the URL is the connection's
            // ResourceUri as it stands.
            var resourceUri = new Uri(_cloudConnection.ResourceUri);
            var containers = await _azureStorageServiceClient.EnumerateContainersAsync(resourceUri, _cloudConnection.AccessToken, pageSize, continuationToken).ConfigureAwait(false);
            return new CloudResources<ILocation>
            {
                ContinuationToken = containers.ContinuationToken,
                Resources = containers.Objects.Select(o => CloudModelFactory.CloudFolderFromContainer(o)).Cast<ILocation>().ToList()
            };
        }

        /// <summary>
        /// Lists one level under the folder: blobs become CloudFile items and prefixes become
        /// CloudFolder items, with the blobs placed first in each page.
        /// </summary>
        private async Task<IContinuableList<ILocation>> EnumerateFolderAsync(CloudFolder folder, int pageSize = -1, string continuationToken = "")
        {
            var resourceUri = CreateResourceUri(folder.Id);
            var collection = await _azureStorageServiceClient.EnumerateBlobsAsync(resourceUri, _cloudConnection.AccessToken, pageSize, continuationToken).ConfigureAwait(false);
            var locations = new List<ILocation>();
            locations.AddRange(collection.Objects.OfType<Blob>().Select(o => CloudModelFactory.CloudFileFromBlob(o)).Cast<ILocation>());
            locations.AddRange(collection.Objects.OfType<BlobPrefix>().Select(o => CloudModelFactory.CloudFolderFromPrefix(o)).Cast<ILocation>());
            // An empty listing could mean an empty folder or a missing one, so GetBlobPrefixAsync
            // is asked for a prefix matching the folder's Id, and ResourceNotFoundException is
            // thrown when none is found.
            if (!collection.Objects.Any())
            {
                var blob = await GetBlobPrefixAsync(folder.Id).ConfigureAwait(false);
                if (blob == null)
                {
                    throw new ResourceNotFoundException($"Prefix {folder.Id} does not exist");
                }
            }

            return new CloudResources<ILocation>
            {
                ContinuationToken = collection.ContinuationToken,
                Resources = locations
            };
        }

        private async Task<IContinuableList<ILocation>> EnumerateVersionsAsync(CloudFileVersion container, int pageSize = -1, string continuationToken = "")
        {
            // A version's ParentId names the blob, and the snapshots are listed at that blob's
            // URL.
            var resourceUri = CreateResourceUri(container.ParentId);
            var collection = await _azureStorageServiceClient.EnumerateSnapshotsAsync(resourceUri, _cloudConnection.AccessToken, pageSize, continuationToken).ConfigureAwait(false);
            return new CloudResources<ILocation>
            {
                ContinuationToken = collection.ContinuationToken,
                Resources = collection.Objects.Select(o => CloudModelFactory.FileVersionFromSnapshot(o)).Cast<ILocation>().ToList()
            };
        }

        /// <summary>
        /// Refuses connections still marked Incomplete, then builds fresh service clients on every
        /// call; the work is synchronous and the returned task is already complete with true.
        /// </summary>
        public Task<bool> OpenAsync(ICloudConnection cloudConnection)
        {
            Guard.ArgumentNotNull(cloudConnection, "cloudConnection");
            if (cloudConnection.Incomplete)
            {
                throw new InvalidConnectionException("Can not open unauthorized connection. Please authorize connection before acting on it");
            }
            _cloudConnection = cloudConnection;

            // A handler created here is kept in _handler, so later OpenAsync calls reuse it.
            if (_handler == null)
            {
                _handler = new RequestHandler();
            }
            _azureStorageServiceClient = new AzureStorageServiceClient(_retryFactory, _handler);
            _tableStorageServiceClient = new TableStorageServiceClient(_handler);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Reads today's capacity entity from the account's table endpoint and reports it against
        /// the fixed limit. A capacity of 1000 gives UsedAllocation 1000 and RemainingAllocation
        /// equal to the limit minus 1000.
        /// </summary>
        public async Task<ILocation> RequestQuotaInfoAsync(string id)
        {
            var time = DateTime.UtcNow;
            // The key is the current UTC date as year, two-digit month and two-digit day, followed
            // by "T0000".
            var timestamp = $"{time.Year}{time.Month.ToString("d2")}{time.Day.ToString("d2")}T0000";
            // The table endpoint is derived by replacing ".blob." in the host; if ResourceUri
            // lacks that text, the URL stays unchanged.
            var resourceUri = new Uri(_cloudConnection.ResourceUri.Replace(".blob.", ".table."));
            var metrics = await _tableStorageServiceClient.GetEntityAsync<CapacityMetric>(resourceUri, timestamp, "data", _cloudConnection.AccessToken).ConfigureAwait(false);
            return new CloudUser
            {
                UsedAllocation = (long)metrics.Capacity,
                TotalAllocation = AZURE_STORAGE_LIMIT,
                RemainingAllocation = AZURE_STORAGE_LIMIT - metrics.Capacity
            };
        }

        /// <summary>
        /// Looks up one resource by Id and type. Only FolderPrefix, the three file types,
        /// FileVersion and Folder are handled; any other type, like a lookup that finds nothing,
        /// ends in ResourceNotFoundException.
        /// </summary>
        public async Task<ILocation> RequestResourceAsync(string id, PlatformResourceType pResourceType)
        {
            ILocation resource = null;
            Guard.ArgumentNotNullOrEmptyString(id, nameof(id));

            // The Id "0" returns null at once, without a lookup and without throwing.
            if (id.Equals("0"))
            {
                return null;
            }
            switch (pResourceType)
            {
                case PlatformResourceType.FolderPrefix:
                    resource = await GetBlobPrefixAsync(id).ConfigureAwait(false);
                    break;
                case PlatformResourceType.ContainerChildFile:
                case PlatformResourceType.FolderChildFile:
                case PlatformResourceType.SimpleFile:
                    resource = await GetBlobAsync(id).ConfigureAwait(false);
                    break;
                case PlatformResourceType.FileVersion:
                    resource = await GetBlobSnapshotAsync(id).ConfigureAwait(false);
                    break;
                case PlatformResourceType.Folder:
                    resource = await GetContainerAsync(id).ConfigureAwait(false);
                    break;
            }
            if (resource == null)
            {
                throw new ResourceNotFoundException($"Unable to find resource {id}");
            }
            return resource;
        }

        /// <summary>
        /// Pages through every container until one whose Id equals id exactly is found, so the cost
        /// grows with the number of containers; returns null when none matches.
        /// </summary>
        private async Task<ILocation> GetContainerAsync(string id)
        {
            var resourceUri = new Uri(_cloudConnection.ResourceUri);
            string continuationToken = string.Empty;
            do
            {
                var collection = await _azureStorageServiceClient.EnumerateContainersAsync(resourceUri, _cloudConnection.AccessToken, -1, continuationToken).ConfigureAwait(false);
                var match = collection.Objects.OfType<Container>().Select(o => CloudModelFactory.CloudFolderFromContainer(o)).FirstOrDefault(f => f.Id == id);
                if (match != null)
                {
                    return match;
                }
                continuationToken = collection.ContinuationToken;
            } while (!string.IsNullOrEmpty(continuationToken));
            return null;
        }

        /// <summary>
        /// Lists the snapshots at the Id's URL and returns the one whose Id equals id, or null.
        /// </summary>
        private async Task<ILocation> GetBlobSnapshotAsync(string id)
        {
            var blobUri = CreateResourceUri(id);
            var collection = await _azureStorageServiceClient.EnumerateSnapshotsAsync(blobUri, _cloudConnection.AccessToken).ConfigureAwait(false);
            return collection.Objects.OfType<BlobSnapshot>().Select(o => CloudModelFactory.FileVersionFromSnapshot(o)).FirstOrDefault(f => f.Id == id);
        }

        /// <summary>
        /// The listing can hold entries besides the wanted blob, so only one whose Id equals id
        /// exactly is returned, and null otherwise.
        /// </summary>
        private async Task<ILocation> GetBlobAsync(string id)
        {
            var resourceUri = CreateResourceUri(id);
            var collection = await _azureStorageServiceClient.EnumerateBlobsAsync(resourceUri, _cloudConnection.AccessToken).ConfigureAwait(false);
            var blobs = collection.Objects.OfType<Blob>().Select(o => CloudModelFactory.CloudFileFromBlob(o));
            return blobs.FirstOrDefault(f => f.Id == id);
        }

        /// <summary>
        /// Compares with trailing slashes removed on both sides, so "c/docs/" and "c/docs" name the
        /// same prefix.
        /// </summary>
        private async Task<ILocation> GetBlobPrefixAsync(string id)
        {
            var trimmedId = id.TrimEnd('/');
            var resourceUri = CreateResourceUri(trimmedId);
            var collection = await _azureStorageServiceClient.EnumerateBlobsAsync(resourceUri, _cloudConnection.AccessToken).ConfigureAwait(false);
            var blobs = collection.Objects.OfType<BlobPrefix>().Select(o => CloudModelFactory.CloudFolderFromPrefix(o));
            return blobs.FirstOrDefault(f => f.Id.TrimEnd('/') == trimmedId);
        }

        /// <summary>
        /// Lists the containers under container, or the root, then lists each folder's direct
        /// children with up to 8 folders at a time. It keeps the names that start with searchText,
        /// ignoring case under the current culture; nested prefixes are matched by name but not
        /// searched inside.
        /// </summary>
        public async Task<IList<ILocation>> SearchResourceAsync(string searchText, ILocation container = null, int limit = -1)
        {
            Guard.ArgumentNotNullOrEmptyString(searchText, nameof(searchText));
            var lstResults = new System.Collections.Concurrent.ConcurrentDictionary<string, IList<ILocation>>();
            var allBlobContainer = (await EnumerateResourceAsync(container).ConfigureAwait(false)).Where(l => l is CloudFolder).ToList();
            await allBlobContainer.ForEachAsync(new ParallelOptions() { MaxDegreeOfParallelism = 8 }, async blobContainer =>
            {
                var blobs = await EnumerateResourceAsync(blobContainer).ConfigureAwait(false);
                var lstMatchingBlobs = blobs.Where(l => l.Name.StartsWith(searchText, System.StringComparison.CurrentCultureIgnoreCase)).ToList();
                // Results are keyed by folder name, so if two folders share a name only the first
                // list added is kept.
                lstResults.TryAdd(blobContainer.Name, lstMatchingBlobs);
            }).ConfigureAwait(false);

            // Results come out in dictionary order, not in listing order.
            return lstResults.Values.SelectMany(s => s).ToList();
        }

        /// <summary>
        /// Delegates with shouldPreserveAuthorship set to false.
        /// </summary>
        public Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext)
        {
            return UploadResourceContentAsync(fileSystemEntry, targetDataStream, progressCallback, progressContext, false);
        }

        /// <summary>
        /// An entry that already has an Id is taken as a new version: the current blob is
        /// snapshotted first and then overwritten. An entry without an Id is uploaded with
        /// overwrite off, so an existing blob raises a conflict.
        /// </summary>
        public async Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback,
            object progressContext, bool shouldPreserveAuthorship)
        {
            Guard.ArgumentNotNull(targetDataStream, nameof(targetDataStream));
            Guard.ArgumentNotNull(fileSystemEntry, nameof(fileSystemEntry));

            var isNewVersionUpload = !string.IsNullOrEmpty(fileSystemEntry.Id);
            if (isNewVersionUpload)
            {
                await CreateSnapshotAsync(fileSystemEntry).ConfigureAwait(false);
            }

            try
            {
                return await UploadBlobAsync(fileSystemEntry, targetDataStream, isNewVersionUpload).ConfigureAwait(false);
            }
            catch (AlreadyExistsConflictException ex)
            {
                // Builds the conflicting Id the same way UploadBlobAsync does, e.g. ParentId
                // "c/docs/" and Name "a.txt" give "c/docs/a.txt".
                ex.ExistingLocationId = fileSystemEntry.ParentId.TrimEnd('/') + "/" + fileSystemEntry.Name;
                ex.ExistingResourceType = fileSystemEntry.ResourceType;
                throw;
            }
            catch (InvalidResourceNameException ex)
            {
                // Same dispositions as in CreateResourceAsync; on Retry the entry is uploaded
                // again with the name a handler may have set.
                var contentRejectionEventArgs = new ContentRejectionEventArgs(fileSystemEntry, ContentRejectedReason.InvalidName, ex.Message);
                var result = RaiseContentRejectedEvent(contentRejectionEventArgs);
                if (result == RejectedContentDisposition.Skip)
                {
                    return null;
                }
                else if (result == RejectedContentDisposition.Retry)
                {
                    // create once again
                    return await UploadBlobAsync(fileSystemEntry, targetDataStream, isNewVersionUpload).ConfigureAwait(false);
                }
                throw;
            }
            finally
            {
                // The source stream is closed once the try block is entered, whatever the outcome,
                // including Skip and a failed retry.
                targetDataStream.Close();
            }
        }

        /// <summary>
        /// Uploads the stream, reads the stored blob back as a SimpleFile, and only then logs the
        /// metrics, so a failed upload or lookup logs nothing.
        /// </summary>
        private async Task<ILocation> UploadBlobAsync(CloudFile fileSystemEntry, Stream targetDataStream, bool overwriteExisting)
        {
            var id = fileSystemEntry.ParentId.TrimEnd('/') + "/" + fileSystemEntry.Name;
            var blobUri = CreateResourceUri(id);
            await _azureStorageServiceClient.UploadBlobAsync(blobUri, _cloudConnection.AccessToken, targetDataStream, overwriteExisting).ConfigureAwait(false);
            var result = await RequestResourceAsync(id, PlatformResourceType.SimpleFile).ConfigureAwait(false);
            // Bytes written are taken from the entry's Size property, not from a count of the
            // bytes sent.
            await PlatformHelper.LogMetricsDetailsAsync(_metricRetry, _metricClient, WellKnownMetricIds.BytesWritten, "BytesWritten", fileSystemEntry.Size).ConfigureAwait(false);
            await PlatformHelper.LogMetricsDetailsAsync(_metricRetry, _metricClient, WellKnownMetricIds.FilesWritten, "FilesWritten", 1).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Snapshots the current blob at ParentId/Name before it is overwritten, then reads the
        /// blob back through RequestResourceAsync.
        /// </summary>
        private async Task<ILocation> CreateSnapshotAsync(CloudFile fileSystemEntry)
        {
            var id = fileSystemEntry.ParentId.TrimEnd('/') + "/" + fileSystemEntry.Name;
            var blobUri = CreateResourceUri(id);
            var takenAt = await _azureStorageServiceClient.CreateSnapshotAsync(blobUri, _cloudConnection.AccessToken).ConfigureAwait(false);
            return await RequestResourceAsync(id, PlatformResourceType.SimpleFile).ConfigureAwait(false);
        }

        /// <summary>
        /// Joins the connection's base URL and the Id, encoding each path segment on its own so the
        /// slashes stay as separators. For base "B/" and Id "/c/a b+c.txt", UrlEncode gives
        /// "a+b%2Bc.txt", the "+" becomes a space again, and Uri escapes it, which yields
        /// "B/c/a%20b%2Bc.txt".
        /// </summary>
        private Uri CreateResourceUri(string id)
        {
            StringBuilder resourceUrl = new StringBuilder(_cloudConnection.ResourceUri.TrimEnd('/'));
            resourceUrl.Append("/");

            id = id.TrimStart('/');
            var queryString = string.Empty;

            // Everything from the first "?" onward is split off and appended afterwards without
            // encoding.
            if (id.Contains("?"))
            {
                queryString = id.Substring(id.IndexOf('?'));
                id = id.Substring(0, id.IndexOf('?'));
            }

            var parts = id.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = System.Net.WebUtility.UrlEncode(parts[i]).Replace("+", " ");
            }
            resourceUrl.Append(string.Join("/", parts));

            if (queryString != string.Empty)
            {
                resourceUrl.Append(queryString);
            }

            return new Uri(resourceUrl.ToString());
        }

        #endregion

        #region capabilities

        /// <summary>
        /// Reports the two statistics capabilities as Implicit and every other capability as
        /// NotSupported, whatever the location.
        /// </summary>
        public Task<PlatformCapabilityStatus> HasCapabilityAsync(ILocation location, PlatformCapabilities capability)
        {
            if (capability == PlatformCapabilities.AssetsDocMappingStatistics ||
                capability == PlatformCapabilities.DocMappingMigrationStatistics)
            {
                return Task.FromResult(PlatformCapabilityStatus.Implicit);
            }
            else
            {
                return Task.FromResult(PlatformCapabilityStatus.NotSupported);
            }
        }

        #endregion

        #endregion

        #region IDisposable

        /// <summary>
        /// Disposes the metric client only when it implements IDisposable, then closes the blob
        /// client.
        /// </summary>
        public void Dispose()
        {
            (_metricClient as IDisposable)?.Dispose();
            Close();
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Stamps the platform on the rejected item, runs every handler and returns the Result they
        /// left. With no handlers it returns Handled, which both callers answer with a rethrow.
        /// </summary>
        private RejectedContentDisposition RaiseContentRejectedEvent(ContentRejectionEventArgs eventArgs)
        {
            if (OnContentRejected != null)
            {
                eventArgs.RejectedContent.Platform = this.PlatformType;
                OnContentRejected(this, eventArgs);
                return eventArgs.Result;
            }
            return RejectedContentDisposition.Handled;
        }

        private void DefaultContentRejectedHandler(object sender, ContentRejectionEventArgs args)
        {
            // A container name is lowercased and sanitized; under 3 characters it is marked
            // Handled with InvalidNameLength so the caller rethrows, and otherwise the item is
            // renamed and retried.
            if (args.RejectedContent.IsContainer)
            {
                var container = (CloudFolder)args.RejectedContent;
                if (container == null)
                {
                    args.Result = RejectedContentDisposition.Handled;
                    return;
                }

                var containerName = Sanitizer.SafeGetContainerName(container.Name.ToLowerInvariant());
                if (containerName.Length < 3)
                {
                    args.Result = RejectedContentDisposition.Handled;
                    args.Reason = ContentRejectedReason.InvalidNameLength;
                    return;
                }
                args.RejectedContent.Name = containerName;
                args.Result = RejectedContentDisposition.Retry;
                return;
            }

            // A file keeps no length check: its sanitized name replaces the old one and a retry is
            // requested.
            var fileName = Sanitizer.SafeGetFileName(args.RejectedContent as CloudFile);
            args.RejectedContent.Name = fileName;
            args.Result = RejectedContentDisposition.Retry;
        }
        #endregion
    }
}
