/*
 * Plain data holder for one analysis job, with its Guid and tenant ids, submitter, status text,
 * timestamps and file and match counts.
 */
using Brabefen.Cloud.Scm.Common.Enumerations;
using System;

namespace Brabefen.Cloud.Scm.Common.Entities
{
    public class FileAnalysisJobInfo
    {
        public Guid JobId { get; set; }

        public string TenantJobId { get; set; }

        public DateTime Submitted { get; set; }

        /// <summary>
        /// Completed is nullable, so a job can be held before it has a completion time.
        /// </summary>
        public DateTime? Completed { get; set; }

        public int ExecutionTime { get; set; }

        public int FileSubmitted { get; set; }

        public int ScoreMatchesCount { get; set; }

        public int InProcessFileCount { get; set; }

        public int RegexMatchesCount { get; set; }

        public string JobStatus { get; set; }

        /// <summary>
        /// FilesAnalyzed and ErrorCount are nullable, unlike the other counts, so they can be
        /// absent rather than zero.
        /// </summary>
        public int? FilesAnalyzed { get; set; }

        public string UserName { get; set; }

        public DateTime? FirstFileUploaded { get; set; }

        public DateTime? LastFileUploaded { get; set; }

        public DateTime? FirstFileStarted { get; set; }

        public DateTime? LastFileCompleted { get; set; }

        public int? ErrorCount { get; set; }
    }
}
