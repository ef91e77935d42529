using System;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    /// <summary>
    /// Breaks the URI used for azure storage endpoint as well as resources on that endpoint.
    /// e.g, https://{account}.blob.core.windows.net/{container}/{folder}
    /// </summary>
    internal class EnumerateRequestParts
    {
        public EnumerateRequestParts(Uri requestUri)
        {
            //split the Uri into two parts, the storage account endpoint and a prefix for the resource.
            var absoluteUri = requestUri.AbsolutePath;
            //ignore any preceding forward slashes
            absoluteUri = absoluteUri.TrimStart('/');
            var accountPath = StorageAccount.IsPathStyle(requestUri) ? StorageAccount.Name(requestUri) + "/" : string.Empty;
            absoluteUri = absoluteUri.Substring(accountPath.Length);

            //1. container is the first part in the uri
            if (absoluteUri.IndexOf("/") != -1)
            {
                ContainerName = absoluteUri.Substring(0, absoluteUri.IndexOf("/"));
            }
            else
            {
                ContainerName = absoluteUri;
            }

            //2. prefix is remainder of the uri after the container
            if (absoluteUri.Length > ContainerName.Length)
            {
                Prefix = Uri.UnescapeDataString(absoluteUri.Substring(ContainerName.Length)).TrimStart('/');
            }
            else
            {
                Prefix = string.Empty;
            }

            //3. the account endpoint is the left part of the address
            StrorageAccountEndpoint = new Uri(string.Format("{0}/{1}", requestUri.GetLeftPart(UriPartial.Authority), accountPath));
        }

        /// <summary>
        /// Gets the container
        /// </summary>
        public string ContainerName { get; private set; }

        /// <summary>
        /// Gets the prefix
        /// </summary>
        public string Prefix { get; private set; }

        /// <summary>
        /// Gets the storage account endpoint
        /// </summary>
        public Uri StrorageAccountEndpoint { get; private set; }
    }
}
