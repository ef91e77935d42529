/*
 * Job-level summary: the core Guid and tenant job ID, submit and completion times, execution time,
 * counts of submitted, matched, in-process, regex and error files, status text, user, and first
 * and last upload, start and completion timestamps.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class FileAnalysisJobInfo
    {
        #region Public Properties

        public Guid JobID { get; set; }
        public string TenantJobID { get; set; }
        public DateTime Submitted { get; set; }
        /// <summary>
        /// Completed is nullable while Submitted is not, so a job with no completion time holds
        /// null here.
        /// </summary>
        public DateTime? Completed { get; set; }
        public int ExecutionTime { get; set; }
        public int FileSubmitted { get; set; }
        public int ScoreMatchesCount { get; set; }
        public int InProcessFileCount { get; set; }
        public int RegexMatchesCount { get; set; }
        public string JobStatus { get; set; }
        /// <summary>
        /// FilesAnalyzed and ErrorCount are nullable; the other counters default to 0 when unset.
        /// </summary>
        public int? FilesAnalyzed { get; set; }
        public string UserName { get; set; }
        public DateTime? FirstFileUploaded { get; set; }
        public DateTime? LastFileUploaded { get; set; }
        public DateTime? FirstFileStarted { get; set; }
        public DateTime? LastFileCompleted { get; set; }
        public int? ErrorCount { get; set; }

        #endregion Public Properties
    }
}
