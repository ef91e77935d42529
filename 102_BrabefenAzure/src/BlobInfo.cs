/*
 * Plain data record for one blob, the element type of ListResponse.Blobs.
 */
using System;

namespace Brabefen.Azure
{
    public class BlobInfo
    {
        public string BlobName { get; set; }
        public string ContentType { get; set; }
        public string BlobType { get; set; }
        public Int64 Filesize { get; set; }
    }
}
