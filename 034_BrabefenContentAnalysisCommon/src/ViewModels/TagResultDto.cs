/*
 * Gives the outcome of one tag for one document: file id and name, user, score level and status,
 * all copied from a TagResultInfo.
 */
using Brabefen.ContentAnalysis.Common.Models;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Get single tag result of a document
    /// </summary>
    public class TagResultDto
    {
        /// <summary>
        /// Only TagId is marked as the key, even though each result also carries a FileId.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public int TagId { get; set; }
        public int FileId { get; set; }
        public string FileName { get; set; }
        public string UserName { get; set; }
        public string ScoreLevel { get; set; }
        public string Status { get; set; }

        public TagResultDto(TagResultInfo tagResultInfo)
        {
            TagId = tagResultInfo.TagId;
            FileId = tagResultInfo.FileId;
            FileName = tagResultInfo.FileName;
            UserName = tagResultInfo.UserName;
            ScoreLevel = tagResultInfo.ScoreLevel;
            Status = tagResultInfo.Status;
        }
    }
}
