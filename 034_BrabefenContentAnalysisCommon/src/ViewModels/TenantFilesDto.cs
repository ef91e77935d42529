/*
 * Describes one document of a tenant job: its type, name, tenant file id, message, analysis
 * status, user, timing and optional parent file. Everything is copied from a TenantFilesInfo in
 * the constructor.
 */
using Brabefen.ContentAnalysis.Common.Models;
using System;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Get document details
    /// </summary>
    public class TenantFilesDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int FileId { get; set; }
        public string JobId { get; set; }
        public string FileType { get; set; }
        public string FileName { get; set; }
        public string TenantFileId { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// AnalysisStatus is a 16-bit integer, kept as a number rather than text.
        /// </summary>
        public Int16 AnalysisStatus { get; set; }
        public DateTime CreatedDate { get; set; }
        public string UserName { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// ParentFileId is null when the entity gives none.
        /// </summary>
        public int? ParentFileId { get; set; }

        public TenantFilesDto(TenantFilesInfo fileInfo)
        {
            FileId = fileInfo.FileId;
            // Convert.ToString turns the entity's job id into text for this dto.
            JobId = Convert.ToString(fileInfo.JobId);
            FileType = fileInfo.FileType;
            FileName = fileInfo.FileName;
            TenantFileId = fileInfo.TenantFileId;
            Message = fileInfo.Message;
            AnalysisStatus = fileInfo.AnalysisStatus;
            CreatedDate = fileInfo.CreatedDate;
            UserName = fileInfo.UserName;
            StartDate = fileInfo.StartDate;
            EndDate = fileInfo.EndDate;
            ParentFileId = fileInfo.ParentFileId;
        }
    }
}
