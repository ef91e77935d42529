namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
  internal enum BlobType
  {
    BlockBlob,
    PageBlob,
    AppendBlob,
    Unknown
  }

  /// <summary>
  /// A base interface for blob types
  /// </summary>
  internal interface IBlob
  {
    /// <summary>
    /// The name of the blob
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// The storage account endpoint the blob was retrieved from
    /// </summary>
    string StorageAccountEndpoint { get; set; }

    /// <summary>
    /// The name of the container the blob resides in
    /// </summary>
    string ContainerName { get; set; }
  }
}
