/*
 * Summary of one job: file counters, execution time, match totals and the per-file FileResult
 * list, keyed by JobID.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brabefen.ContentAnalysis.Common.DataContract
{
    public class JobResultInfo
    {
        [Key]
        public string JobID { get; set; }
        public int FilesUploaded { get; set; }
        public int FilesProcessed { get; set; }
        /// <summary>
        /// These counters are nullable and may be absent, unlike FilesUploaded, FilesProcessed and
        /// FilesQueued, which default to 0.
        /// </summary>
        public int? SubFilesProcessed { get; set; }
        public int? FilesInProcess { get; set; }
        public int FilesQueued { get; set; }
        public int ExecutionTime { get; set; }
        public List<FileResult> FileResults { get; set; }
        public int? ScoreMatches { get; set; }
        public int? RegexMatchCount { get; set; }
    }
}
