/*
 * Bookmark operations for a job: fetch by job id, create, update or upsert. Upsert inserts or
 * updates, so callers need not first check whether a bookmark exists.
 */
using Brabefen.ContentAnalysis.Common.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Common
{
    public interface IJobBookmarkService
    {
        Task<JobBookmarkInfo> GetAsync(Guid jobId, CancellationToken ct);

        Task<JobBookmarkInfo> CreateAsync(JobBookmarkInfo bookmark, CancellationToken ct);

        Task<JobBookmarkInfo> UpdateAsync(JobBookmarkInfo bookmark, CancellationToken ct);

        Task<JobBookmarkInfo> UpsertAsync(JobBookmarkInfo bookmark, CancellationToken ct);
    }
}
