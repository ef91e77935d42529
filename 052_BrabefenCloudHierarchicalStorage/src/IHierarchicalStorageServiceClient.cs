using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.HierarchicalStorage.Client.Contracts
{
    /// <summary>
    /// Interface for Hierarchical Storage client operations.
    /// </summary>
    public interface IHierarchicalStorageServiceClient : IDisposable
    {
        /// <summary>
        /// Saves the file asynchronous.
        /// </summary>
        /// <param name="savedFile">The save file.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// Saved file metadata.
        /// </returns>
        Task<HierarchicalStorageDto> SaveFileAsync(SavedFile savedFile, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the file asynchronous.
        /// </summary>
        /// <param name="storageId">The storage identifier.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Stream containing the requested content when existent.</returns>
        Task<Stream> GetFileAsync(Guid storageId, CancellationToken cancellationToken);
    }
}
