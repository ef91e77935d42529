using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    class Blob : IBlob
    {
        /// <summary>
        /// Creates an instance of <see cref="Blob"/>
        /// </summary>
        public Blob()
        {
            Metadata = new Dictionary<string, string>();
        }

        /// <summary>
        /// Get or sets the fully qualified name of the blog within its container
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type of the blob
        /// </summary>
        public BlobType BlobType { get; set; }

        /// <summary>
        /// Gets or sets the Content-Type HTTP header for the blob
        /// </summary>
        public string ContentType { get; set; }
        
        /// <summary>
        /// Gets or sets the size in bytes the blob occupies
        /// </summary>
        public long ContentLength { get; set; }

        /// <summary>
        /// Gets or sets the date and time the blob was last modified
        /// </summary>
        public DateTime LastModified { get; set; }
        
        /// <summary>
        /// Gets or sets the gets or sets the URI endpoint for the blob within the storage account.
        /// </summary>
        public string StorageAccountEndpoint { get; set; }
        
        /// <summary>
        /// Gets or sets the container that this blob resides on
        /// </summary>
        public string ContainerName { get; set; }
        
        /// <summary>
        /// Gets the User-defined metadata of the blob
        /// </summary>
        public IDictionary<string, string> Metadata { get; private set; }
    }
}
