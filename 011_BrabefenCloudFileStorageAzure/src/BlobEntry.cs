using System;

namespace Brabefen.Cloud.FileStorage.Azure
{
    /// <summary>A blob or folder prefix of a container listing, with its address (without a SAS).</summary>
    public class BlobEntry
    {
        public string Name { get; set; }
        public EntryType Type { get; set; }
        public Uri Uri { get; set; }
        public long Size { get; set; }
        public DateTime LastModifiedUtc { get; set; }
        public string ContentType { get; set; }
    }
}
