/*
 * A disposable job that holds its identity, state, code, dates and server context. It runs through
 * ExecuteJob and can save progress as a bookmark, and it has a bookmark service attached.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Models;
using System;

namespace Brabefen.ContentAnalysis.Common.Interfaces
{
    public interface IJob : IDisposable
    {
        Guid JobID { get; set; }

        /// <summary>
        /// JobState aliases make Suspend equal to Suspending and Resume equal to Queued, so setting
        /// either stores the aliased state.
        /// </summary>
        JobState State { get; set; }

        JobCode JobCode { get; set; }

        DateTime CreatedDate { get; set; }

        string CustomFieldsValue { get; set; }

        string TenantJob { get; set; }

        Guid? CoreJobId { get; set; }

        /// <summary>
        /// Nullable, so a job may have no lease expiry at all.
        /// </summary>
        DateTime? LeaseExpiryDate { get; set; }

        Exception FailedException { get; set; }

        DateTime StartDate { get; set; }

        DateTime EndDate { get; set; }

        IServer Server { get; set; }

        IServerActivity ServerActivity { get; set; }

        bool IsDeleted { get; set; }

        IJobBookmarkService BookmarkManager { get; set; }

        void ExecuteJob();

        JobBookmarkInfo SaveBookmarkState(JobBookmarkInfo bookmarkInfo);
    }
}
