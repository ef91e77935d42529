/*
 * A generic read-only repository that hands queries and counts straight to an injected async
 * entity storage provider. It adds nothing beyond the null check on that provider in the
 * constructor.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.EntityStorage;
using Brabefen.ContentAnalysis.Common;

namespace Brabefen.ContentAnalysis.Data
{
    public class CrudRepository<T> : ICrudRepository<T>
    {
        private readonly IAsyncEntityStorageProvider<T> _entityStorage;

        public CrudRepository(IAsyncEntityStorageProvider<T> entityStorage)
        {
            Guard.ArgumentNotNull(entityStorage, nameof(entityStorage));

            _entityStorage = entityStorage;
        }

        /// <summary>
        /// Query options are passed through unchecked, so any handling of a null value is left to
        /// the storage provider.
        /// </summary>
        public async Task<IEnumerable<T>> GetsAsync(IQueryOptions queryOptions, CancellationToken ct)
        {
            // ConfigureAwait(false) keeps the continuation off any captured synchronization
            // context.
            return await _entityStorage.ExecuteQueryAsync(queryOptions, ct).ConfigureAwait(false);
        }

        public async Task<int> CountAsync(IQueryOptions queryOptions, CancellationToken ct)
        {
            return await _entityStorage.CountAsync(queryOptions, ct).ConfigureAwait(false);
        }
    }
}
