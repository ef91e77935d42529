/*
 * State of one file in an analysis job: the job and tenant it belongs to, the raw bytes, the name
 * and type, a status enum, tenant-side IDs, a message and optional start and end times.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class FileAnalysisInfo
    {
        public Guid JobID { get; set; }
        public string TenantID { get; set; }
        public AnalysisJobType JobType { get; set; }

        /// <summary>
        /// The Key is the integer FileID, not JobID, so each file is a distinct record within a
        /// job.
        /// </summary>
        [Key]
        public int FileID { get; set; }
        public byte[] FileStream { get; set; }
        public string FileType { get; set; }
        public string FileName { get; set; }
        public FileAnalysisStatus AnalysisStatus { get; set; }
        public string TenantFileID { get; set; }
        public string TenantJobID { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// StartDate and EndDate are nullable and may remain unset.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        public string FileStatus { get; set; }
    }
}
