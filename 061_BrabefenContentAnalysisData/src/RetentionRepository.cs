/*
 * Generic repository over an async entity store. It looks up one entity by file ID and forwards
 * create and partial-update calls to the store unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.EntityStorage;
using System;
using System.Linq;
using Brabefen.ContentAnalysis.Common;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.ContentAnalysis.Data
{
    public class RetentionRepository<T> : IRetentionRepository<T>
    {
        private readonly IAsyncEntityStorageProvider<T> _entityStorage;

        /// <summary>
        /// The store is checked with Guard.ArgumentNotNull before being kept, and every method
        /// delegates to it.
        /// </summary>
        public RetentionRepository(IAsyncEntityStorageProvider<T> entityStorage)
        {
            Guard.ArgumentNotNull(entityStorage, nameof(entityStorage));

            _entityStorage = entityStorage;
        }

        public async Task<T> GetAsync(int fileId, Cloud.Core.Server.Interfaces.IQueryOptions queryOptions,
            CancellationToken ct)
        {
            var fileIdFilter = FilterBuilder.IsEqual("FileId", fileId);
            // Always filters on FileId. A caller's Where clause is ANDed with that filter, and the
            // caller's Select is kept. For example, with queryOptions null the only condition is
            // FileId = fileId.
            var queryOptionForGetRetentionById = FilterBuilder.QueryOptions(queryOptions?.Select, queryOptions?.Where == null ? fileIdFilter : FilterBuilder.And(fileIdFilter, queryOptions.Where), null, 1, 0);

            // FirstOrDefault returns default(T) when nothing matches. ConfigureAwait(false) lets
            // the continuation run without the captured synchronization context.
            return (await _entityStorage.ExecuteQueryAsync(queryOptionForGetRetentionById, ct).ConfigureAwait(false)).FirstOrDefault();
        }

        public async Task<T> CreateAsync(T retentionInfo, CancellationToken ct)
        {
            return await _entityStorage.CreateAsync(retentionInfo, ct).ConfigureAwait(false);
        }

        public async Task<T> UpdatePropertiesAsync(T retentionInfo, System.Collections.Generic.IEnumerable<string> properties, CancellationToken ct)
        {
            return await _entityStorage.UpdatePropertiesAsync(retentionInfo, properties, ct).ConfigureAwait(false);
        }
    }
}
