/*
 * Header of a staged import: source name, creation time, upload type code and total file count;
 * TmpImportFileInfo rows refer to its ImportID.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class TmpImportInfo
    {
        public int ImportID { get; set; }
        public string SourceName { get; set; }
        public DateTime CreatedDate { get; set; }
        public int UploadType { get; set; }
        public int TotalFileCount { get; set; }
    }
}
