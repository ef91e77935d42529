using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.ContentAnalysis.Common.Models
{
    /// <summary>
    /// Tag result of a document
    /// </summary>
    [SqlTable("vw_TagResult")]
    public class TagResultInfo : ITenantDataEntity
    {
        public int TagId { get; set; }
        public int FileId { get; set; }
        public string FileName { get; set; }
        public string UserName { get; set; }
        public string ScoreLevel { get; set; }
        public string Status { get; set; }
        [Column("TenantID")]
        public string Tenant { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? LastModified { get; set; }
    }
}
