/*
 * Result of listing a container; Blobs starts as an empty list, so it is non-null before any
 * entries are added.
 */
using System.Collections.Generic;

namespace Brabefen.Azure
{
    public class ListResponse : Response
    {
        public ListResponse()
        {
            Blobs = new List<BlobInfo>();
        }

        public List<BlobInfo> Blobs { get; set; }
    }
}
