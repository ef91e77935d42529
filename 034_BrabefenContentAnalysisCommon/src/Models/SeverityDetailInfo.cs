using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.ContentAnalysis.Common.Models
{
    /// <summary>
    /// Severity level view model
    /// </summary>
    [SqlTable("vw_SeverityLevel")]
    public class SeverityDetailInfo : ITenantDataEntity
    {
        /// <summary>
        /// File ID
        /// </summary>
        public int FileId { get; set; }

        /// <summary>
        /// FileName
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
        /// User Name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Tenant File Id
        /// </summary>
        public string TenantFileId { get; set; }

        /// <summary>
        /// Tenant Job ID
        /// </summary>
        public string TenantJobId { get; set; }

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

        /// <summary>
        /// End Date
        /// </summary>
        public DateTime? EndDate { get; set; }
        
    }
}
