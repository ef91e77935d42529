/*
 * Sends job journal entries to the job service in the background when the application runs in
 * cloud mode, and does nothing otherwise. The method returns at once, and the entry is built and
 * written on a thread-pool task. A continuation reports a failed write to the supplied logger, so
 * the caller never sees the error.
 */
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Client.JobService.Models;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.CloudHelper
{
    public class JournalService : Common.IJournalService
    {
        private readonly IJobServiceClient _jobServiceClient;

        public JournalService(IJobServiceClient jobServiceClient)
        {
            // Rejects a null client at construction, so later writes use it without checks.
            Guard.ArgumentNotNull(jobServiceClient, "jobServiceClient");
            _jobServiceClient = jobServiceClient;
        }

        /// <summary>
        /// coreJobId selects the job the entry is written to. The entry's own Id and JobId fields
        /// are sent as empty Guids, and EventTime is taken in UTC when the task runs.
        /// </summary>
        public void WriteJournalEntryAsync(ITraceEventProvider logger, Guid coreJobId, string milestone, string activityName, string message, EntryType messageType)
        {
            if (SettingHelper.IsCloudMode())
            {
            Task.Run((Func<Task>)(async () => {
                JobJournalEntryDTO journalEntryEntityDTO = new JobJournalEntryDTO()
                {
                    Id = Guid.Empty,
                    JobId = Guid.Empty,
                    HostName = Environment.MachineName,
                    Name = "JournalEntry",
                    Milestone = milestone,
                    ActivityName = activityName,
                    EntryType = messageType,
                    Message = message,
                    EventTime = DateTime.UtcNow,
                    Properties = new ODataPropertyBag<string>()
                };
                await _jobServiceClient.WriteJournalEntryAsync(coreJobId, journalEntryEntityDTO).ConfigureAwait(false);
            }), CancellationToken.None).ContinueWith((Action<Task>)(t =>
            {
                // Completed and cancelled tasks stop here. Only a faulted write is logged, with
                // the task's aggregate exception as the inner exception.
                if (!t.IsFaulted)
                    return;
                logger.TraceError(new Exception($"Error while journal entry for CoreJob: {coreJobId}", t.Exception));
            }), CancellationToken.None);
        }
        }
    }
}
