using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Platform;
using Brabefen.Cloud.Platform.Schema;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>
    /// Specifies a facility for performing platform-specific files operations and resource-query-and-retrieval.
    /// </summary>
    public interface IPlatformSession
    {
        /// <summary>
        /// Opens a session to a cloud platform for the given cloud connection context parameter.
        /// </summary>
        /// <param name="cn">The <see cref="CloudConnection" /> instance specifying platform credentials.</param>
        /// <returns>True if the operation succeeded, false otherwise.</returns>
        /// <exception cref="PlatformConnectionException">Thrown when a connection cannot be made to the platform with the supplied credentials.</exception>
        Task<bool> OpenAsync(ICloudConnection cn);

        /// <summary>
        /// Opens an impersonated session to a cloud platform for the given cloud connection context parameter.
        /// </summary>
        /// <param name="cn">The <see cref="CloudConnection" /> instance specifying platform credentials.</param>
        /// <param name="asUser">The user id to be impersonated in the service client session.</param>
        /// <returns>True if the operation succeeded, false otherwise.</returns>
        /// <exception cref="PlatformConnectionException">Thrown when a connection cannot be made to the platform with the supplied credentials.</exception>
        Task<bool> OpenImpersonatedAsync(ICloudConnection cn, string asUser);

        /// <summary>
        /// Closes the currently opened session.  The default behavior for this routine was to do nothing and ignore that the session was already closed.
        /// However it has been observed within SM that a Session.close() expectation always exists in every scenario test. Since Service or any entity
        /// that uses this interface probably  want to know if the session is already closed, especially in any subsequent operation that requires an open session,
        /// this method now raises  a PlatformSessionException in case the session is already closed. The exception can then be trapped by caller to take necessary action. 
        /// </summary>
        /// <exception cref="PlatformSessionException">Raises this exception if this session is already closed.</exception>
        void Close();

        /// <summary>
        /// Requests a resource from the platform.
        /// </summary>
        /// <param name="id">The id of the resource that should be retrieved from the platform.</param>
        /// <param name="resourceType">A <see cref="PlatformResourceType" /> that specifies the desired data to be returned for the given resource.</param>
        /// <returns>A <see cref="ILocation" /> instance.</returns>
        Task<ILocation> RequestResourceAsync(string id, PlatformResourceType resourceType);

        /// <summary>
        /// Fetches the top-level folder from the cloud platform.
        /// </summary>
        /// <returns>An <see cref="IResource" /> implemented instance.</returns>
        Task<IResource> FetchRootAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Creates the specified resource in the cloud platform within the specified parent location.
        /// </summary>
        /// <param name="toCreate">The cloud object to create within the specified parent.</param>
        /// <param name="parent">The cloud resource location in which to create the specified resource.</param>
        /// <returns>The generated <see cref="ILocation" /> instance for the created resource.</returns>
        Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent);

        /// <summary>
        /// Creates the specified resource in the cloud platform within the specified parent location.
        /// </summary>
        /// <param name="toCreate">The cloud object to create within the specified parent.</param>
        /// <param name="parent">The cloud resource location in which to create the specified resource.</param>
        /// <param name="shouldPreserveAuthorship">A flag specifying whether or not authorship data should be preserved upon creation of the resource</param>
        /// <returns>The generated <see cref="ILocation" /> instance for the created resource.</returns>
        Task<ILocation> CreateResourceAsync(ILocation toCreate, ILocation parent, bool shouldPreserveAuthorship);

        /// <summary>
        /// Hard-deletes the specified resource in the cloud platform.
        /// </summary>
        /// <param name="entry">A <see cref="ILocation" /> implementation specifying the remote platform resource to delete.</param>
        /// <returns>True if the resource was deleted, otherwise false.</returns>
        Task<bool> DeleteResourceAsync(ILocation entry);

        /// <summary>
        /// Hard-deletes the specified collections of resources in the cloud platform.
        /// </summary>
        /// <param name="entries">A list of <see cref="ILocation" /> implementation specifying the remote platform resources to delete.</param>
        /// <returns>List of Locations that fail to delete.</returns>
        Task<List<ILocation>> DeleteResourceAsync(List<ILocation> entries);

        /// <summary>
        /// Deletes the specified resource in the cloud platform given a <see cref="PlatformResourceDeletionType" /> parameter.
        /// </summary>
        /// <param name="entry">A <see cref="ILocation" /> implementation specifying the remote platform resource to delete.</param>
        /// <param name="deletionType">The <see cref="PlatformResourceDeletionType" /> enumeration that describes whether or not the resource should be hard or soft-deleted.</param>
        /// <returns>True if the resource was deleted, otherwise false.</returns>
        Task<bool> DeleteResourceAsync(ILocation entry, PlatformResourceDeletionType deletionType);

        /// <summary>
        /// Updates the specified resource in the cloud platform within the specified parent location.
        /// </summary>
        /// <param name="toRename">The cloud object to update within the specified parent.</param>
        /// <param name="parent">The cloud resource location in which to create the specified resource.</param>
        /// <returns>A <see cref="ILocation" /> instance that represents the updated location.</returns>
        Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent);

        /// <summary>
        /// Updates the specified resource in the cloud platform within the specified parent location.
        /// </summary>
        /// <param name="toRename">The cloud object to update within the specified parent.</param>
        /// <param name="parent">The cloud resource location in which to create the specified resource.</param>
        /// <param name="shouldPreserveAuthorship">A flag specifying whether or not authorship data should be preserved upon update of the resource</param>
        /// <returns>A <see cref="ILocation" /> instance that represents the updated location.</returns>
        Task<ILocation> UpdateResourceAsync(ILocation toRename, ILocation parent, bool shouldPreserveAuthorship);

        /// <summary>
        /// Copies a remote cloud platform to another remote cloud platform location.
        /// </summary>
        /// <param name="resource">The cloud resource to be copied from one remote cloud platform location to another remote cloud platform location.</param>
        /// <param name="newParent">The target cloud resource parent location into which the previously specified resource should be copied.</param>
        /// <returns>True if the resource was copied to the new location successfully, otherwise false.</returns>
        Task<bool> CopyResourceAsync(ILocation resource, ILocation newParent);

        /// <summary>
        /// Downloads a file from the cloud given a <see cref="CloudFile" />.
        /// </summary>
        /// <param name="fileSystemEntry">The <see cref="CloudFile" /> entity that represents the file to be downloaded from the cloud.</param>
        /// <param name="targetDataStream">The target <see cref="Stream" /> that should describe the location on the underlying file system in which the cloud object is to be downloaded.</param>
        /// <param name="progressCallback">A <see cref="FileOperationProgressChanged" /> delegate that specifies the delegate function that is to be notified during the progress of the file download.</param>
        /// <param name="progressContext">User-context that will be passed back with the progress callback routine.  This argument may be supplied as null if it is not desired that additional context be supplied to the progress routine.</param>
        /// <returns>The current asynchronous operation.</returns>
        Task DownloadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext);

        /// <summary>
        /// Uploads a file to the cloud.
        /// </summary>
        /// <param name="fileSystemEntry">The <see cref="CloudFile" /> entity that represents the file to be uploaded to the cloud.</param>
        /// <param name="targetDataStream">The target <see cref="Stream" /> that should contain the content that is to be uploaded to the cloud.</param>
        /// <param name="progressCallback">A <see cref="FileOperationProgressChanged" /> delegate that specifies the delegate function that is to be notified during the progress of the file upload.</param>
        /// <param name="progressContext">User-context that will be passed back with the progress callback routine.  This argument may be supplied as null if it is not desired that additional context be supplied to the progress routine.</param>
        /// <returns>Returns an <see cref="ILocation" /> instance given the characteristics of the uploaded resource.</returns>
        [Obsolete("This call will block.  Therefore it is not a good idea to call from routine that is already async.  Try UploadResourceContentAsync instead.")]
        ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext);

        /// <summary>
        /// Uploads a file to the cloud.
        /// </summary>
        /// <param name="fileSystemEntry">The <see cref="CloudFile" /> entity that represents the file to be uploaded to the cloud.</param>
        /// <param name="targetDataStream">The target <see cref="Stream" /> that should contain the content that is to be uploaded to the cloud.</param>
        /// <param name="progressCallback">A <see cref="FileOperationProgressChanged" /> delegate that specifies the delegate function that is to be notified during the progress of the file upload.</param>
        /// <param name="progressContext">User-context that will be passed back with the progress callback routine.  This argument may be supplied as null if it is not desired that additional context be supplied to the progress routine.</param>
        /// <param name="shouldPreserveAuthorship">Specifies whether or not the upload operation should preserve authorship.</param>
        /// <returns>Returns an <see cref="ILocation" /> instance given the characteristics of the uploaded resource.</returns>
        ILocation UploadResourceContent(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext, bool shouldPreserveAuthorship);

        /// <summary>
        /// Uploads a file to the cloud.
        /// </summary>
        /// <param name="fileSystemEntry">The <see cref="CloudFile" /> entity that represents the file to be uploaded to the cloud.</param>
        /// <param name="targetDataStream">The target <see cref="Stream" /> that should contain the content that is to be uploaded to the cloud.</param>
        /// <param name="progressCallback">A <see cref="FileOperationProgressChanged" /> delegate that specifies the delegate function that is to be notified during the progress of the file upload.</param>
        /// <param name="progressContext">User-context that will be passed back with the progress callback routine.  This argument may be supplied as null if it is not desired that additional context be supplied to the progress routine.</param>
        /// <returns>Returns an <see cref="ILocation" /> task instance given the characteristics of the uploaded resource.</returns>
        Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext);

        /// <summary>
        /// Uploads a file to the cloud.
        /// </summary>
        /// <param name="fileSystemEntry">The <see cref="CloudFile" /> entity that represents the file to be uploaded to the cloud.</param>
        /// <param name="targetDataStream">The target <see cref="Stream" /> that should contain the content that is to be uploaded to the cloud.</param>
        /// <param name="progressCallback">A <see cref="FileOperationProgressChanged" /> delegate that specifies the delegate function that is to be notified during the progress of the file upload.</param>
        /// <param name="progressContext">User-context that will be passed back with the progress callback routine.  This argument may be supplied as null if it is not desired that additional context be supplied to the progress routine.</param>
        /// <param name="shouldPreserveAuthorship">Specifies whether or not the upload operation should preserve authorship.</param>
        /// <returns>Returns an <see cref="ILocation" /> task instance given the characteristics of the uploaded resource.</returns>
        Task<ILocation> UploadResourceContentAsync(CloudFile fileSystemEntry, Stream targetDataStream, FileOperationProgressChanged progressCallback, object progressContext, bool shouldPreserveAuthorship);

        /// <summary>
        /// Searches for resources in the remote cloud platform given a user-specified set of query options.
        /// </summary>
        /// <param name="container">
        /// The cloud platform folder reference for which the enumeration should be performed.
        /// </param>
        /// <param name="limit">
        /// The optional maximum set of cloud resources to be returned.
        /// </param>
        /// <param name="relation">
        /// The optional named cloud platform relationship that is to be used in enumeration.
        /// </param>
        /// <returns>
        /// A <see cref="IList{ILocation}" /> promise containing the qualified set of <see cref="CloudFile" /> or <see cref="CloudFolder" />
        /// instances that are contained within the enumerated container and match the supplied query options parameter.
        /// </returns>
        Task<IList<ILocation>> EnumerateResourceAsync(ILocation container = null, int limit = -1, string relation = WellKnownRelations.CHILDREN);
        /// <summary>
        /// Enumerates the users.
        /// </summary>
        /// <param name="limit">The maximum number of users to return.</param>
        /// <param name="fetchActiveOnly">if set to <c>true</c> [fetch active only].</param>
        /// <returns></returns>
        Task<IList<ILocation>> EnumerateUsersAsync(int limit = -1, bool fetchActiveOnly = true);


        /// <summary>
        /// Enumerates the resource asynchronous with continuation.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <param name="continuationToken">The continuation token.</param>
        /// <param name="relation">The relation.</param>
        /// <returns></returns>
        Task<IContinuableList<ILocation>> EnumerateResourceWithContinuationAsync(ILocation container = null, int pageSize = -1, string continuationToken = "", string relation = WellKnownRelations.CHILDREN);
        /// <summary>
        /// Enumerates the trashed items.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="limit">The limit.</param>
        /// <returns></returns>
        Task<IContinuableList<ILocation>> EnumerateTrashedItemsAsync(CancellationToken cancellationToken, ILocation container = null, int limit = -1, string continuationToken = "");

        /// <summary>
        /// Searches for resources in the remote cloud platform given a user-specified set of query options.
        /// </summary>
        /// <param name="searchText">The original search text that should be retrieve the search results</param>
        /// <param name="container">
        /// The cloud platform folder reference for which the search operation should be performed.
        /// </param>
        /// <param name="limit">
        /// The optional maximum set of cloud resources to be returned.
        /// </param>
        /// <returns>
        /// A <see cref="List{ILocation}" /> promise containing the qualified set of <see cref="ILocation" />
        /// instances that match the supplied query options parameter.
        /// </returns>
        Task<IList<ILocation>> SearchResourceAsync(string searchText, ILocation container = null, int limit = -1);

        /// <summary>
        /// Searches for resources in the remote cloud platform given a user-specified search text and query options.
        /// </summary>
        /// <param name="query">The QueryOptions that determines values to search for and creates the query that will be sent to the remote cloud platform</param>
        /// <param name="container">
        /// The cloud platform folder reference for which the search operation should be performed.
        /// </param>
        /// <param name="limit">
        /// The optional maximum set of cloud resources to be returned.
        /// </param>
        /// <returns>
        /// A <see cref="List{ILocation}" /> promise containing the qualified set of <see cref="ILocation" />
        /// instances that match the supplied query options parameter.
        /// </returns>
        Task<IList<ILocation>> SearchResourceAsync(IQueryOptions query, ILocation container = null, int limit = -1);

        PlatformType PlatformType { get; }
        /// <summary>
        /// Gets the quota storage data.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        Task<ILocation> RequestQuotaInfoAsync(string id);

        event ContentRejectionHandler OnContentRejected;

        /// <summary>
        /// Determines if the connector supports a particular cloud platform capability.
        /// </summary>
        /// <returns>A platform capability status value indicating whether or not the platform supports the given capability for the specified location.</returns>
        Task<PlatformCapabilityStatus> HasCapabilityAsync(ILocation location, PlatformCapabilities capability);

        Task<IPlatformSecurityDescriptor> RequestSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType);

        Task AddPrincipalToSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal, bool keepExistingPermission);

        Task UpdatePrincipalInSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, IPlatformSecurityPrincipal principal);

        Task RemovePrincipalFromSecurityDescriptorAsync(string securableLocationId, PlatformResourceType resourceType, string principalName, bool isGroup);
        Task<List<IPlatformSecurityPrincipal>> RequestGroupMembersAsync(string groupName);

        Task AddPrincipalToGroupAsync(string groupName, IPlatformSecurityPrincipal principal);

        Task RemovePrincipalFromGroupAsync(string groupName, IPlatformSecurityPrincipal principal);

        /// <summary>
        /// Return type definition associated with location object.
        /// This api will search for all types that are applicable for the given location.
        /// The list return based on type priority defined by connector list of types where first type suppose to be the one that respresent
        /// underlying location object.
        /// </summary>
        /// <param name="location"></param>
        /// <returns>Return type derived from given location object otherwise return null if nothing found.</returns>
        Task<IEnumerable<IResourceTypeDefinition>> GetTypesAsync(ILocation location, CancellationToken cancellationToken);

        IPlatformRole MapToPlatformRole(CloudRoleType cloudRole);

        CloudRoleType MapToCloudRole(IPlatformRole platformRole);
    }
}
