// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>A change of a list item (file or folder items included).</summary>
    public class SPChangeItem : SPChange
    {
        public int Id { get; internal set; }
        public Guid UniqueId { get; internal set; }
        public Guid ListId { get { return InListId; } }
        public Guid WebId { get { return InWebId; } }
    }
}
