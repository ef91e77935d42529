/*
 * Tenant file queries in two shapes: TenantFilesInfo rows with their count, and per-file analysis
 * results as AnalysisJobDetailInfo with their own count, all driven by query options.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Common.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Common
{
    public interface ITenantFilesRepository
    {
        Task<IEnumerable<TenantFilesInfo>> GetsAsync(IQueryOptions queryOptions, CancellationToken ct);

        Task<int> CountAsync(IQueryOptions queryOptions, CancellationToken ct);

        /// <summary>
        /// Pairs with FilesResultCountAsync, which takes the same kind of query options.
        /// </summary>
        Task<IEnumerable<AnalysisJobDetailInfo>> GetFilesResultAsync(IQueryOptions queryOptions, CancellationToken ct);

        Task<int> FilesResultCountAsync(IQueryOptions queryOptions, CancellationToken ct);
    }
}
