/*
 * Represents a virtual folder from a blob listing, carrying only its name, container and account
 * endpoint.
 */
namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    class BlobPrefix : IBlob
    {
        ///<inheritdoc/>
        public string Name { get; set; }

        ///<inheritdoc/>
        public string ContainerName { get; set; }

        ///<inheritdoc/>
        public string StorageAccountEndpoint { get; set; }
    }
}
