/*
 * Plain data holder pairing a file type name with its extension string.
 */
namespace Brabefen.Cloud.Scm.Common.Entities
{
    public class FileTypeInfo
    {
        public string FileType { get; set; }

        public string Extension { get; set; }
    }
}
