using System.Collections.Generic;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    internal class ContinuableCollection<T>
    {
        /// <summary>
        /// Initializes an instance of <see cref="ContinuableCollection{T}"/>
        /// </summary>
        /// <param name="objects"></param>
        /// <param name="continuationToken"></param>
        public ContinuableCollection(IEnumerable<T> objects, string continuationToken = null)
        {
            Guard.ArgumentNotNull(objects, "objects");
            Objects = objects;
            ContinuationToken = continuationToken;
        }

        /// <summary>
        /// Gets the objects of this collection
        /// </summary>
        public IEnumerable<T> Objects { get; private set; }

        /// <summary>
        /// Gets the continuation token of the collection. A <see cref="ContinuationToken"/> is null if all items
        /// have been returned for a particular query.
        /// </summary>
        public string ContinuationToken { get; private set; }
    }
}
