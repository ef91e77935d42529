/*
 * Saves a job and file pair to storage and submits it for analysis, with the submit reporting a
 * bool result. It also says whether a tenant job id, file name and tenant mark a system test job.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Common
{
    public interface IFileSubmitService
    {
        Task SaveFileToStorageAsync(JobQueueInfo jobInfo, FileQueueInfo fileInfo, CancellationToken ct);

        Task<bool> SubmitFileForAnalysisAsync(JobQueueInfo jobInfo, FileQueueInfo fileInfo);

        bool IsSystemTestJob(string tenantJobId, string fileName, string tenant);
    }
}
