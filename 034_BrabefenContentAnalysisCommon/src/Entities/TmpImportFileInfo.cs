/*
 * A file staged during an import: its bytes, name and creation time, and the ImportID of its
 * TmpImportInfo.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class TmpImportFileInfo
    {
        public int FileID { get; set; }
        public int ImportID { get; set; }
        public string FileName { get; set; }
        public byte[] Stream { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
