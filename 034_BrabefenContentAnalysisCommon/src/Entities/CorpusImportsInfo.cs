/*
 * Record of one corpus import: files uploaded, imported or skipped, paragraph counts, the source,
 * upload time, tenant and user.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class CorpusImportsInfo
    {
        public int ImportId { get; set; }
        public int UploadType { get; set; }
        /// <summary>
        /// The counts are independent fields, and nothing here enforces that imported plus skipped
        /// equals uploaded.
        /// </summary>
        public int FilesUploaded { get; set; }
        public int FilesImported { get; set; }
        public int FilesSkipped { get; set; }
        public int ParagraphsImported { get; set; }
        public int ParagraphsSkipped { get; set; }
        public string ImportSourceName { get; set; }
        public int SourceId { get; set; }
        public DateTime UploadedDate { get; set; }
        public string Tenant { get; set; }
        public string UserName { get; set; }
    }
}
