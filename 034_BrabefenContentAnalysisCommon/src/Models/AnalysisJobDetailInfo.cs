using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.ContentAnalysis.Common.Models
{
    /// <summary>
    /// Job Results view model
    /// </summary>
    [SqlTable("vw_JobResults")]
    public class AnalysisJobDetailInfo : ITenantDataEntity
    {
        /// <summary>
        /// Tenant Job ID
        /// </summary>
        public string TenantJobId { get; set; }

        /// <summary>
        /// File ID
        /// </summary>
        public int FileId { get; set; }
        /// <summary>
        /// Tenant file id
        /// </summary>
        public string TenantFileId { get; set; }

        /// <summary>
        /// File Name
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Score Severity level
        /// </summary>
        public string ScoreLevel { get; set; }

        /// <summary>
        /// Score
        /// </summary>
        public int? Score { get; set; }

        /// <summary>
        /// Analysis Status
        /// </summary>
        public string AnalysisStatus { get; set; }

        /// <summary>
        /// Content Type
        /// </summary>
        public string ContentTypes { get; set; }

        /// <summary>
        /// userName
        /// </summary>
        public string UserName { get; set; }

        [Column("TenantID")]
        /// <summary>
        /// Tenant Id
        /// </summary>
        public string Tenant { get; set; }

        /// <summary>
        /// Created date
        /// </summary>
        public DateTime? Created { get; set; }

        /// <summary>
        /// last modified date
        /// </summary>
        public DateTime? LastModified { get; set; }
        
    }    
}
