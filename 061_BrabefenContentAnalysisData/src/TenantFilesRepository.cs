/*
 * Queries two async entity stores, one for tenant files and one for analysis job details, with a
 * fetch method and a count method for each. The caller's query options are passed through
 * unchanged, so all filtering and selection come from the caller.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.EntityStorage;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Models;

namespace Brabefen.ContentAnalysis.Data
{
    public class TenantFilesRepository : ITenantFilesRepository
    {
        private readonly IAsyncEntityStorageProvider<TenantFilesInfo> _entityStorage;
        private readonly IAsyncEntityStorageProvider<AnalysisJobDetailInfo> _fileEntityStorage;

        /// <summary>
        /// Both stores are checked with Guard.ArgumentNotNull before being kept.
        /// </summary>
        public TenantFilesRepository(IAsyncEntityStorageProvider<TenantFilesInfo> entityStorage, IAsyncEntityStorageProvider<AnalysisJobDetailInfo> fileEntityStorage)
        {
            Guard.ArgumentNotNull(entityStorage, nameof(entityStorage));
            Guard.ArgumentNotNull(fileEntityStorage, nameof(fileEntityStorage));
            _entityStorage = entityStorage;
            _fileEntityStorage = fileEntityStorage;
        }

        /// <summary>
        /// GetsAsync and CountAsync use the tenant files store, while the two file-result methods
        /// below use the job detail store.
        /// </summary>
        public async Task<IEnumerable<TenantFilesInfo>> GetsAsync(IQueryOptions queryOptions, CancellationToken ct)
        {
            return await _entityStorage.ExecuteQueryAsync(queryOptions, ct).ConfigureAwait(false);
        }

        public async Task<int> CountAsync(IQueryOptions queryOptions, CancellationToken ct)
        {
            return await _entityStorage.CountAsync(queryOptions, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Results come from the job detail store rather than the tenant files store, even though
        /// the options type is the same.
        /// </summary>
        public async Task<IEnumerable<AnalysisJobDetailInfo>> GetFilesResultAsync(IQueryOptions queryOptions, CancellationToken ct)
        {
            return await _fileEntityStorage.ExecuteQueryAsync(queryOptions, ct).ConfigureAwait(false);
        }

        public async Task<int> FilesResultCountAsync(IQueryOptions queryOptions, CancellationToken ct)
        {
            return await _fileEntityStorage.CountAsync(queryOptions, ct).ConfigureAwait(false);
        }
    }
}
