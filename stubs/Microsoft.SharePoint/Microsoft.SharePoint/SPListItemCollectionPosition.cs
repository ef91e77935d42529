// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>Paging position of a query: "Paged=TRUE&amp;p_ID=&lt;last id&gt;".</summary>
    public class SPListItemCollectionPosition
    {
        public SPListItemCollectionPosition(string pagingInfo) { PagingInfo = pagingInfo; }

        public string PagingInfo { get; private set; }
    }
}
