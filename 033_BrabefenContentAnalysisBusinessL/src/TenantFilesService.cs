/*
 * Exposes tenant file queries through an injected ITenantFilesRepository: each method checks
 * queryOptions with Guard, then awaits the matching repository call and returns its result. The
 * methods come in pairs, one returning the rows and one the count for the same options.
 */
namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Brabefen.ContentAnalysis.Common;
    using Brabefen.ContentAnalysis.Common.Models;

    public class TenantFilesService : ITenantFilesService
    {
        readonly ITenantFilesRepository _tenantFilesRepository;

        public TenantFilesService(
            ITenantFilesRepository tenantFilesRepository)
        {
            // The repository is stored as given and shared by all calls on this instance.
            this._tenantFilesRepository = tenantFilesRepository;
        }

        public async Task<IEnumerable<TenantFilesInfo>> GetsAsync(
            IQueryOptions queryOptions,
            CancellationToken ct)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context; ct is forwarded unchecked.
            return await _tenantFilesRepository.GetsAsync(queryOptions, ct)
                .ConfigureAwait(false);
        }

        public async Task<int> CountAsync(
            IQueryOptions queryOptions,
            CancellationToken ct)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            return await _tenantFilesRepository.CountAsync(queryOptions, ct)
                .ConfigureAwait(false);
        }

        public async Task<IEnumerable<AnalysisJobDetailInfo>> GetFilesResultAsync(
    IQueryOptions queryOptions,
    CancellationToken ct)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            // Same pattern, but yields AnalysisJobDetailInfo rows; FilesResultCountAsync is its
            // count counterpart.
            return await _tenantFilesRepository.GetFilesResultAsync(queryOptions, ct)
                .ConfigureAwait(false);
        }

        public async Task<int> FilesResultCountAsync(
            IQueryOptions queryOptions,
            CancellationToken ct)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            return await _tenantFilesRepository.FilesResultCountAsync(queryOptions, ct)
                .ConfigureAwait(false);
        }

    }
}
