/*
 * Maps a file type to its extension and carries a Redaction flag.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class FileTypeInfo
    {
        public string FileType { get; set; }
        public string Extension { get; set; }
        public bool Redaction { get; set; }
    }
}
