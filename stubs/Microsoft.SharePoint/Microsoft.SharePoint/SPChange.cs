// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>An entry of the change log (see <see cref="SPChangeLog"/>): what changed, how and when.</summary>
    public abstract class SPChange
    {
        public SPChangeType ChangeType { get; internal set; }
        public SPChangeToken ChangeToken { get; internal set; }
        public Guid SiteId { get; internal set; }
        public DateTime Time { get { return ChangeToken.ChangeTime; } }

        /// <summary>The web and the list the change happened in (empty when none), for web- and list-scoped queries.</summary>
        internal Guid InWebId { get; set; }
        internal Guid InListId { get; set; }
    }
}
