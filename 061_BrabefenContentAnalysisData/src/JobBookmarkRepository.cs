/*
 * Reads, creates and updates job bookmarks by forwarding to an injected async entity storage
 * provider. Unlike the other repositories, it checks each argument with Guard.ArgumentNotNull
 * before the storage call.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.EntityStorage;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Data
{
    public class JobBookmarkRepository : IJobBookmarkRepository
    {
        private readonly IAsyncEntityStorageProvider<JobBookmarkInfo> _entityStorage;

        public JobBookmarkRepository(IAsyncEntityStorageProvider<JobBookmarkInfo> entityStorage)
        {
            Guard.ArgumentNotNull(entityStorage, nameof(entityStorage));

            _entityStorage = entityStorage;
        }

        public async Task<IEnumerable<JobBookmarkInfo>> GetsAsync(IQueryOptions queryOptions, CancellationToken ct)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            return await _entityStorage.ExecuteQueryAsync(queryOptions, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the entity the storage provider gives back, not the argument, so callers should
        /// use the result.
        /// </summary>
        public async Task<JobBookmarkInfo> CreateAsync(JobBookmarkInfo bookmark, CancellationToken ct)
        {
            Guard.ArgumentNotNull(bookmark, nameof(bookmark));

            return await _entityStorage.CreateAsync(bookmark, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// As with CreateAsync, the provider's returned entity is the one to keep.
        /// </summary>
        public async Task<JobBookmarkInfo> UpdateAsync(JobBookmarkInfo bookmark, CancellationToken ct)
        {
            Guard.ArgumentNotNull(bookmark, nameof(bookmark));

            return await _entityStorage.UpdateAsync(bookmark, ct).ConfigureAwait(false);
        }
    }
}
