namespace Brabefen.ContentAnalysis.SupportService.BusinessLogic
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Brabefen.Cloud.Core.Server.Storage;
    using Brabefen.ContentAnalysis.Common;
    using Brabefen.ContentAnalysis.Common.Models;

    /// <summary>
    /// Keeps the bookmark of a job (its saved progress) in the job bookmark repository.
    /// </summary>
    public class JobBookmarkService : IJobBookmarkService
    {
        private readonly IJobBookmarkRepository _repository;

        public JobBookmarkService(IJobBookmarkRepository repository)
        {
            _repository = repository;
        }

        public async Task<JobBookmarkInfo> GetAsync(Guid jobId, CancellationToken ct)
        {
            var query = FilterBuilder.QueryOptions(null, FilterBuilder.IsEqual(nameof(JobBookmarkInfo.JobId), jobId), null, 1);
            return (await _repository.GetsAsync(query, ct).ConfigureAwait(false)).FirstOrDefault();
        }

        public Task<JobBookmarkInfo> CreateAsync(JobBookmarkInfo bookmark, CancellationToken ct)
        {
            return _repository.CreateAsync(bookmark, ct);
        }

        public Task<JobBookmarkInfo> UpdateAsync(JobBookmarkInfo bookmark, CancellationToken ct)
        {
            return _repository.UpdateAsync(bookmark, ct);
        }

        public async Task<JobBookmarkInfo> UpsertAsync(JobBookmarkInfo bookmark, CancellationToken ct)
        {
            return await GetAsync(bookmark.JobId, ct).ConfigureAwait(false) == null
                ? await CreateAsync(bookmark, ct).ConfigureAwait(false)
                : await UpdateAsync(bookmark, ct).ConfigureAwait(false);
        }
    }
}
