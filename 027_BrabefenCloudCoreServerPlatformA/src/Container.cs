using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    internal class Container
    {
        /// <summary>
        /// Creates an instance of <see cref="Container"/>
        /// </summary>
        public Container()
        {
            Metadata = new Dictionary<string, string>();
        }

        /// <summary>
        /// Gets or sets the name of the container
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the gets or sets the URI endpoint for the blob within the storage account.
        /// </summary>
        public string StorageAccountEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the date and time the container was last modified
        /// </summary>
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Gets the User-defined metadata of the container
        /// </summary>
        public IDictionary<string, string> Metadata { get; private set; }
    }
}
