/*
 * Writes a journal entry for a core job, with milestone, activity, message and entry type, through
 * the logger passed in.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using System;

namespace Brabefen.ContentAnalysis.Common
{
    public interface IJournalService
    {
        void WriteJournalEntryAsync(ITraceEventProvider logger, Guid coreJobId, string milestone, string activityName, string message, EntryType messageType);
    }
}
