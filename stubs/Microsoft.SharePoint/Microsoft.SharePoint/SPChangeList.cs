// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>A change of a list.</summary>
    public class SPChangeList : SPChange
    {
        public Guid Id { get; internal set; }
        public Guid WebId { get { return InWebId; } }
    }
}
