/*
 * Declares the client contract for a job service: job definitions, submitted jobs and their
 * status, journal entries, schedules and activity leases, plus refreshing access tokens and
 * disabling schedules in bulk. Every member returns a Task, so each result is awaited, and the
 * interface holds no state and fixes no order of calls. Many operations appear twice, once in an
 * older form and once taking a CancellationToken, and a few of these pairs differ in return type.
 * Filtering is passed as raw OData query text, which is often optional with a null default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Client.Interfaces;
using Brabefen.Cloud.Client.JobService.Interfaces;
using Brabefen.Cloud.Client.JobService.Models;
using Brabefen.Cloud.Client.Models;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Client
{
    /// <summary>
    /// Defaults of the optional parameters below are fixed at each call made through this interface
    /// type, so callers get these values whatever defaults an implementing class declares on its
    /// own methods.
    /// </summary>
    public interface IJobServiceClient
    {
        Task<IJobDefinitionDTO> GetJobDefinitionAsync(Guid jobDefinitionId);

        /// <summary>
        /// Unlike the id-and-token overload further down, this one requires query text with no
        /// default, so callers must pass it even when they only have null.
        /// </summary>
        Task<IJobDefinitionDTO> GetJobDefinitionAsync(Guid jobDefinitionId, string odataQueryText, CancellationToken ct);

        /// <summary>
        /// A call with no arguments binds here and not to the token overload, because that
        /// overload's CancellationToken parameter has no default.
        /// </summary>
        Task<IEnumerable<IJobDefinitionDTO>> GetJobDefinitionsAsync(string odataQueryText = null);

        Task<Guid> ReplaceJobDefinitionAsync(IJobDefinitionDTO jobDefinition, CancellationToken cancellationToken);

        Task<Guid> CreateJobDefinitionAsync(IJobDefinitionDTO jobDefinition, CancellationToken cancellationToken);

        Task DeleteJobDefinitionAsync(Guid jobDefinitionId, CancellationToken cancellationToken);

        Task CascadeDeleteJobDefinitionAsync(Guid jobDefinitionId, CancellationToken cancellationToken);

        Task<JobDetailsDTO> GetJobAsync(Guid jobId, CancellationToken cancellationToken);

        /// <summary>
        /// Given only an id and a token, C# binds to the two-parameter overload above, because it
        /// prefers a candidate that omits no optional argument; this one is chosen only when query
        /// text is supplied.
        /// </summary>
        Task<JobDetailsDTO> GetJobAsync(Guid jobId, CancellationToken cancellationToken, string odataQueryText = null);

        /// <summary>
        /// Query text has no default here, so callers must pass null explicitly when they want no
        /// filter.
        /// </summary>
        Task<IEnumerable<JobDetailsDTO>> GetJobsAsync(CancellationToken ct, string odataQueryText);

        Task<JobStatusDTO> GetJobStatusAsync(Guid jobId);

        /// <summary>
        /// Returns a List, while the token overload returns an IEnumerable of the same DTO.
        /// </summary>
        Task<List<ScheduleDTO>> GetJobSchedulesAsync(Guid jobDefinitionId);

        Task<int> GetJobsCountForJobdefinitionAsync(Guid jobDefinitionId);

        Task<List<JobDetailsDTO>> GetMostRecentJobsForJobDefinitionAsync(Guid jobDefinitionId, Int32 jobCount);

        Task<Guid> SubmitJobAsync(JobSubmissionDTO jobDTO);

        Task WriteJournalEntryAsync(Guid jobId, JobJournalEntryDTO journalDTO);

        Task SuspendJobAsync(Guid jobId, string suspendType, bool isAutoSuspend);

        Task SuspendJobDefinitionAsync(Guid jobDefinitionId, CancellationToken ct);

        /// <summary>
        /// A call like SuspendJobAsync(id, TimeSpan.FromMinutes(5)) can bind only here, because
        /// every other suspend overload needs a third argument; the omitted suspendType and
        /// isAutoSuspend then take the defaults written here.
        /// </summary>
        Task SuspendJobAsync(Guid jobId, TimeSpan? resumeAfter, string suspendType = "", bool isAutoSuspend = false);

        /// <summary>
        /// Takes the same parameters as the three-argument SuspendJobAsync; it is marked Obsolete,
        /// so calls still build but are flagged with a message pointing to that method.
        /// </summary>
        [Obsolete("Please use SuspendJobAsync instead.")]
        Task SuspendJob(Guid jobId, string suspendType, bool isAutoSuspend);

        Task AbortJobAsync(Guid jobId);

        Task ResumeJobAsync(Guid jobId);

        Task<IJobActivityLeaseDTO> GetJobActivityLeaseAsync(String correlationId);

        Task<Boolean> JobActivityLeaseExistsAsync(String correlationId);

        Task<IEnumerable<IJobActivityLeaseDTO>> GetJobActivityLeasesAsync(string oDataQueryText);

        Task<IJobActivityLeaseDTO> CreateJobActivityLeaseAsync(IJobActivityLeaseDTO jobActivityLeaseDTO);

        Task<IJobActivityLeaseDTO> UpdateJobActivityLeaseAsync(IJobActivityLeaseDTO jobActivityLeaseDTO);

        /// <summary>
        /// Only this form returns an IResponse&lt;String&gt;; the token overload of
        /// DeleteJobActivityLeaseAsync returns a bare Task, so switching to it drops that response.
        /// </summary>
        Task<IResponse<String>> DeleteJobActivityLeaseAsync(String correlationId);

        Task<IEnumerable<IJobActivityLeaseDTO>> GetExpiredJobActivityLeasesAsync();

        Task SetAccessTokenAsync(Guid jobId, IAccessToken accessToken);

        Task UpdateJobAsync(Guid jobId, JobUpdateDTO jobUpdateDTO);

        Task RefreshAtRiskJobTokensAsync(TimeSpan? expiringWithin);

        Task RefreshAtRiskScheduleTokensAsync(TimeSpan? expiringWithin);

        Task DisableTenantSchedulesAsync(string tenantName);

        /// <summary>
        /// Most members from here through DisableTenantSchedulesAsync repeat an earlier one with a
        /// CancellationToken added.
        /// </summary>
        Task<IJobDefinitionDTO> GetJobDefinitionAsync(Guid jobDefinitionId,
            CancellationToken cancellationToken);

        Task<IEnumerable<IJobDefinitionDTO>> GetJobDefinitionsAsync(CancellationToken cancellationToken,
            string odataQueryText = null);

        Task<JobStatusDTO> GetJobStatusAsync(Guid jobId, CancellationToken cancellationToken);

        Task<IEnumerable<ScheduleDTO>> GetJobSchedulesAsync(Guid jobDefinitionId, CancellationToken cancellationToken);

        Task<int> GetJobsCountForJobdefinitionAsync(Guid jobDefinitionId, CancellationToken cancellationToken);

        Task<IEnumerable<JobStatusCountDTO>> GetJobsCountByStatusAsync(CancellationToken ct, string odataQueryText = null);

        Task<IEnumerable<JobDetailsDTO>> GetMostRecentJobsForJobDefinitionAsync(Guid jobDefinitionId, Int32 jobCount
            , CancellationToken cancellationToken);

        Task<Guid> SubmitJobAsync(JobSubmissionDTO jobDTO, CancellationToken cancellationToken);

        /// <summary>
        /// Takes the same JobSubmissionDTO as SubmitJobAsync and likewise returns a Guid.
        /// </summary>
        Task<Guid> ScheduleJobAsync(JobSubmissionDTO jobDTO, CancellationToken cancellationToken);

        Task WriteJournalEntryAsync(Guid jobId, JobJournalEntryDTO journalDTO,
            CancellationToken cancellationToken);

        /// <summary>
        /// Single journal entries are read and deleted by entyId, while GetJournalEntriesAsync
        /// takes an id with optional OData text and wraps its results in a QueryResult rather than
        /// a plain sequence.
        /// </summary>
        Task<JobJournalEntryDTO> GetJournalEntryAsync(Guid entyId, CancellationToken cancellationToken);

        Task DeleteJournalEntryAsync(Guid entyId, CancellationToken cancellationToken);

        Task<QueryResult<JobJournalEntryDTO>> GetJournalEntriesAsync(Guid id, CancellationToken cancellationToken
            , string oDataQueryText = null);

        Task SuspendJobAsync(Guid jobId, string suspendType, bool isAutoSuspend, CancellationToken cancellationToken);

        /// <summary>
        /// The token comes before suspendType and isAutoSuspend because C# requires optional
        /// parameters to follow all required ones.
        /// </summary>
        Task SuspendJobAsync(Guid jobId, TimeSpan? resumeAfter, CancellationToken cancellationToken
            , string suspendType = "", bool isAutoSuspend = false);

        Task AbortJobAsync(Guid jobId, CancellationToken cancellationToken);

        Task ResumeJobAsync(Guid jobId, CancellationToken cancellationToken);

        Task<IJobActivityLeaseDTO> GetJobActivityLeaseAsync(String correlationId, CancellationToken cancellationToken);

        Task<Boolean> JobActivityLeaseExistsAsync(String correlationId, CancellationToken cancellationToken);

        Task<IEnumerable<IJobActivityLeaseDTO>> GetJobActivityLeasesAsync(string oDataQueryText, CancellationToken cancellationToken);

        Task<IJobActivityLeaseDTO> CreateJobActivityLeaseAsync(IJobActivityLeaseDTO jobActivityLeaseDTO, CancellationToken cancellationToken);

        Task<IJobActivityLeaseDTO> UpdateJobActivityLeaseAsync(IJobActivityLeaseDTO jobActivityLeaseDTO, CancellationToken cancellationToken);

        Task DeleteJobActivityLeaseAsync(String correlationId, CancellationToken cancellationToken);

        Task<IEnumerable<IJobActivityLeaseDTO>> GetExpiredJobActivityLeasesAsync(CancellationToken cancellationToken);

        Task SetAccessTokenAsync(Guid jobId, IAccessToken accessToken, CancellationToken cancellationToken);

        Task UpdateJobAsync(Guid jobId, JobUpdateDTO jobUpdateDTO, CancellationToken cancellationToken);

        Task RefreshAtRiskJobTokensAsync(TimeSpan? expiringWithin, CancellationToken cancellationToken);

        Task RefreshAtRiskScheduleTokensAsync(TimeSpan? expiringWithin, CancellationToken cancellationToken);

        Task DisableTenantSchedulesAsync(string tenantName, CancellationToken cancellationToken);

        /// <summary>
        /// From here to the end, each method exists only in a token-taking form, with no older
        /// overload.
        /// </summary>
        Task DisableUserSchedulesAsync(string userName, CancellationToken cancellationToken);

        Task<Guid> CloneJobDefinitionAsync(Guid jobDefinitionId, CancellationToken ct);

        Task AbortJobDefinitionAsync(Guid jobDefinitionId, CancellationToken ct);

        Task ResumeJobDefinitionAsync(Guid jobDefinitionId, CancellationToken ct);

        Task ReplaceScheduleAsync(ScheduleDTO scheduleDTO, CancellationToken cancellationToken);

        Task UpdateScheduleAsync(ScheduleDTO scheduleDTO, CancellationToken cancellationToken);

        Task<Stream> ExportJobJournalAsync(Guid jobId, CancellationToken cancellationToken);

        Task DeleteScheduleAsync(Guid scheduleId, CancellationToken cancellationToken);

        Task<bool> UserHasActiveSchedulesAsync(string userName, CancellationToken cancellationToken);

        /// <summary>
        /// Returns a QueryResult wrapper, unlike the plain sequences returned by the job and
        /// definition queries.
        /// </summary>
        Task<QueryResult<ScheduleDTO>> GetSchedulesAsync(CancellationToken cancellationToken,
            string oDataQueryText = null);

        Task<ScheduleDTO> GetScheduleAsync(Guid scheduleId, CancellationToken cancellationToken);
        Task InvalidateJobDefinitionAsync(Guid definitionId, string reason, CancellationToken cancellationToken);
        Task LaunchScheduledJobsAsync(CancellationToken cancellationToken);
        Task ResumeAutoSuspendedJobsAsync(CancellationToken cancellationToken);
        Task<bool> ValidateJobAsync(Guid jobId, CancellationToken cancellationToken);
    }
}
