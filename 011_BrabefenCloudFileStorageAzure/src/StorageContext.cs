using System.Configuration;

namespace Brabefen.Cloud.FileStorage.Azure
{
    /// <summary>The storage account, tenant and blob container a provider works in, and the account's blob endpoint
    /// (appSetting AzureBlobEndpointFormat, {0} = account; by default https://{0}.blob.core.windows.net/).</summary>
    public class StorageContext
    {
        public StorageContext(string storageAccount, string tenantName, string blobContainer)
        {
            StorageAccount = storageAccount;
            TenantName = tenantName;
            BlobContainer = blobContainer;
            PrimaryBlobEndpoint = string.Format(ConfigurationManager.AppSettings["AzureBlobEndpointFormat"] ?? "https://{0}.blob.core.windows.net/", storageAccount);
        }

        public string StorageAccount { get; }
        public string TenantName { get; }
        public string BlobContainer { get; }
        public string PrimaryBlobEndpoint { get; }
    }
}
