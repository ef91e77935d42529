namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Threading.Tasks;

  internal interface IAzureStorageServiceClient : IDisposable
  {
    /// <summary>
    /// Creates a snapshot of the blob
    /// </summary>
    /// <param name="blobUri">The uri representation of the full path to the object</param>
    /// <param name="accessToken">The azure storage auth token</param>
    /// <param name="metadata">Name-value pairs associated with this snapshot as Key Value Pairs</param>
    /// <returns>A timestamp which is used to identify this snapshot</returns>
    Task<DateTime> CreateSnapshotAsync(Uri blobUri, string accessToken, IDictionary<string, string> metadata = null);

    /// <summary>
    /// Deletes a blob
    /// </summary>
    /// <param name="blobUri">The uri representation of the full path to the blob</param>
    /// <param name="accessToken">The azure storage auth token</param>
    Task DeleteBlobAsync(Uri blobUri, string accessToken);

    /// <summary>
    /// Downloads a blob
    /// </summary>
    /// <param name="blobUri">The uri representation of the full path to the blob</param>
    /// <param name="accessToken">The azure storage auth token</param>
    Task<Stream> DownloadBlobAsync(Uri blobUri, string accessToken);
    
    /// <summary>
    /// Deletes a blob snapshot
    /// </summary>
    /// <param name="snapshotUri">The uri representation of the full path to the blob snapshot</param>
    /// <param name="accessToken">The azure storage auth token</param>
    Task DeleteSnapshotAsync(Uri snapshotUri, string accessToken);

    /// <summary>
    /// Deletes a blob container
    /// </summary>
    /// <param name="containerUri">The uri representation of the full path to the container</param>
    /// <param name="accessToken">The azure storage auth token</param>
    Task DeleteContainerAsync(Uri containerUri, string accessToken);

    /// <summary>
    /// Creates a blob container
    /// </summary>
    /// <param name="containerUri">The uri representation of the full path to the container that will be created</param>
    /// <param name="accessToken">The azure storage auth token</param>
    Task CreateContainerAsync(Uri containerUri, string accessToken);

    /// <summary>
    /// Enumerates containers in a storage account
    /// </summary>
    /// <param name="storageAccountUri">The uri of the storage account endpoint to enumerate containers 
    /// e.g.https://mytest.blob.core.windows.net/</param>
    /// <param name="accessToken">The azure storage auth token</param>
    /// <param name="pageSize">The number of containers to query per request</param>
    /// <param name="continuationToken">The token for the next batch of containers</param>
    /// <param name="prefix">A prefix to filter containers beginning with. optional</param>
    /// <returns>A collection of continuable containers.</returns>
    Task<ContinuableCollection<Container>> EnumerateContainersAsync(Uri storageAccountUri, string accessToken, int pageSize = -1, string continuationToken = "", string prefix = "");

    /// <summary>
    /// Enumerates the snapshots of a blob
    /// </summary>
    /// <param name="blobUri">The uri of the blob to enumerate snapshots from
    /// e.g.https://mytest.blob.core.windows.net/containername/blobname</param>
    /// <param name="accessToken">The azure storage auth token</param>
    /// <param name="pageSize">The number of snapshots to query per request</param>
    /// <param name="continuationToken">The token for the next batch of snapshots</param>
    /// <returns>A collection of continuable snapshots.</returns>
    Task<ContinuableCollection<BlobSnapshot>> EnumerateSnapshotsAsync(Uri blobUri, string accessToken, int pageSize = -1, string continuationToken = "");

    /// <summary>
    /// Gets the blobs that are direct children of a prefixed uri. ie: ../account.blob.core.windows.net/mycontainer/blobprefix
    /// </summary>
    /// <param name="prefixUri">The uri of the blob or container prefix
    /// e.g.https://mytest.blob.core.windows.net/containername/blobnameprefix</param>
    /// <param name="accessToken">The azure storage auth token</param>
    /// <param name="pageSize"> The maximum number of objects returned</param>
    /// <param name="continuationToken">If there were more objects than specified by page size to return, this will continue the previous result set</param>
    /// <returns>A collection of continuable blobs found in the container</returns>
    Task<ContinuableCollection<IBlob>> EnumerateBlobsAsync(Uri prefixUri, string accessToken, int pageSize = -1, string continuationToken = "");

    Task UploadBlobAsync(Uri blobUri, string accessToken, Stream targetDataStream, bool overwriteExisting);
    
  }
}
