// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>A change of a folder outside a list.</summary>
    public class SPChangeFolder : SPChange
    {
        public Guid UniqueId { get; internal set; }
        public Guid WebId { get { return InWebId; } }
    }
}
