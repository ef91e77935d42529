/*
 * Row shape for analysis jobs read from the vw_AnalysisJobs view; the nullable members take null
 * wherever the view's column is null.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.Cloud.Scm.Data.Models
{
    [SqlTable("vw_AnalysisJobs")]
    public class AnalysisJobInfo : ITenantDataEntity
    {
        public Guid JobId { get; set; }

        public string TenantJobId { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int? ExecutionTime { get; set; }

        public int? ParentFilesCount { get; set; }

        public int? ContentScanMatches { get; set; }

        public int? RegexMatchCount { get; set; }

        public string JobType { get; set; }

        /// <summary>
        /// The property is named Tenant but binds to the TenantID column, so renaming the property
        /// does not change the mapping.
        /// </summary>
        [Column("TenantID")]
        public string Tenant { get; set; }

        public DateTime? Created { get; set; }

        public DateTime? LastModified { get; set; }
    }
}
