/*
 * Exposes a file's retention settings, built from a row of the vw_Files_Retention view model. It
 * adds the FileType that the view supplies and leaves out the Created and LastModified stamps.
 */
using Brabefen.ContentAnalysis.Common.Models;
using System;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    public class FileRetentionDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int FileId { get; set; }
        public Guid StorageId { get; set; }
        /// <summary>
        /// Null retention dates pass through unchanged.
        /// </summary>
        public DateTime? FileRetention { get; set; }
        public DateTime? MatchesRetention { get; set; }
        public string Tenant { get; set; }
        public string FileType { get; set; }

        public FileRetentionDto(FileRetentionViewInfo retentionInfo)
        {
            FileId = retentionInfo.FileId;
            StorageId = retentionInfo.StorageId;
            FileRetention = retentionInfo.FileRetention;
            MatchesRetention = retentionInfo.MatchesRetention;
            Tenant = retentionInfo.Tenant;
            FileType = retentionInfo.FileType;
        }
    }
}
