/*
 * Tenant-scoped file row that SqlTable maps to vw_Tenant_Files; it implements ITenantDataEntity
 * and carries the job, file identity, status, user and timestamps.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.ContentAnalysis.Common.Models
{
    [SqlTable("vw_Tenant_Files")]
    public class TenantFilesInfo : ITenantDataEntity
    {
        public int FileId { get; set; }
        public Guid JobId { get; set; }
        public string FileType { get; set; }
        public string FileName { get; set; }
        public string TenantFileId { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// AnalysisStatus is a short code here, unlike the FileAnalysisStatus enum used in
        /// FileAnalysisInfo.
        /// </summary>
        public short AnalysisStatus { get; set; }
        public DateTime CreatedDate { get; set; }
        public string UserName { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// ParentFileId is nullable and links a file to its parent file when set.
        /// </summary>
        public int? ParentFileId { get; set; }
        public string Tenant { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? LastModified { get; set; }
    }
}
