/*
 * Describes an uploaded corpus source: description, paragraph counts, upload and import status
 * codes, upload date, file extension, tenant and user.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class CorpusItemSourceInfo
    {
        public int SourceId { get; set; }
        public string SourceDesc { get; set; }
        public int ParagraphsImported { get; set; }
        public int ParagraphsSkipped { get; set; }
        /// <summary>
        /// Both status fields are plain integers whose meanings are defined outside this class.
        /// </summary>
        public int FileUploadStatus { get; set; }
        public DateTime UploadedDate { get; set; }
        public int ImportStatusId { get; set; }
        public string FileExtension { get; set; }

        public string Tenant { get; set; }

        public string UserName { get; set; }
    }
}
