/*
 * Plain data holder for one file, with its raw bytes, name and type, analysis status and dates,
 * and links to jobs, a parent file, a profile and a score.
 */
using Brabefen.Cloud.Scm.Common.Enumerations;
using System;

namespace Brabefen.Cloud.Scm.Common.Entities
{

    public class FileInfo
    {
        public int FileId { get; set; }

        /// <summary>
        /// JobId and ControllingJobId are separate nullable Guids, so a file can carry both, one or
        /// neither.
        /// </summary>
        public Guid? JobId { get; set; }

        public byte[] FileStream { get; set; }

        public string FileType { get; set; }

        public string FileName { get; set; }

        public string TenantFileId { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// FileAnalysisStatus has aliases sharing values, so Created and UploadInProgress are the
        /// same status here.
        /// </summary>
        public FileAnalysisStatus? AnalysisStatus { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public DateTime? CreatedDate { get; set; }

        public string UserName { get; set; }
        public int? ParentFileId { get; set; }

        public Guid? ControllingJobId { get; set; }

        public byte[] HashValue { get; set; }

        public Guid? ConnectionId { get; set; }

        public string ImpersonateUserId { get; set; }

        public int? ProfileId { get; set; }

        public int? Score { get; set; }
    }
}
