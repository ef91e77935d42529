/*
 * Persistence for job bookmarks: query them by options, create one or update one. Create and
 * update return the bookmark, and each call accepts a cancellation token.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Common.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Common
{
    public interface IJobBookmarkRepository
    {
        Task<IEnumerable<JobBookmarkInfo>> GetsAsync(IQueryOptions queryOptions, CancellationToken ct);

        Task<JobBookmarkInfo> CreateAsync(JobBookmarkInfo bookmark, CancellationToken ct);

        Task<JobBookmarkInfo> UpdateAsync(JobBookmarkInfo bookmark, CancellationToken ct);
    }
}
