// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>Changes read from the change log, oldest first.</summary>
    public class SPChangeCollection : System.Collections.Generic.List<SPChange>
    {
        public enum CollectionScope { ContentDB, Site, Web, List }

        /// <summary>The token of the last change read (the query's start token when none was read): the next query starts there.</summary>
        public SPChangeToken LastChangeToken { get; internal set; }
    }
}
