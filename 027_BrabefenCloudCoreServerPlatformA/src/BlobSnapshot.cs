using System;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    class BlobSnapshot : Blob
    {
        /// <summary>
        /// Gets or sets teh DateTime value that uniquely identifies the snapshot. 
        /// The value of this header indicates the snapshot version, and may be used in subsequent requests to access the snapshot.
        /// </summary>
        public string SnapshotId { get; set; }

        /// <summary>
        /// Gets or sets the date of creation for this snapshot.
        /// </summary>
        public DateTime Created { get; set; }
    }
}
