/*
 * Per-file analysis result that can nest: SubFiles holds child FileResult entries and ParentFileId
 * points upward, so results form a tree. FileResultInfo and JobResultInfo both carry lists of
 * these.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brabefen.ContentAnalysis.Common.DataContract
{
    public class FileResult
    {
        /// <summary>
        /// The Key is the string FileID; UniqueFileId is a separate nullable integer.
        /// </summary>
        [Key]
        public string FileID { get; set; }
        public int? UniqueFileId { get; set; }
        public string FileName { get; set; }
        public string Status { get; set; }
        public List<ResultInfo> Results { get; set; }
        public List<RegexMatchInfo> RegexMatches { get; set; }
        public byte[] HashValue { get; set; }
        public List<CustomTag> CustomTags { get; set; }
        public List<FileResult> SubFiles { get; set; }
        public int? ParentFileId { get; set; }
        public int? AnalysisStatus { get; set; }
    }
}
