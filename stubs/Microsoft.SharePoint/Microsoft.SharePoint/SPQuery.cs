// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>A CAML query over a list; SPList.GetItems reads Query (Where/Eq), ViewAttributes (Scope), RowLimit and
    /// ListItemCollectionPosition.</summary>
    public class SPQuery
    {
        public string Query { get; set; }
        public string ViewFields { get; set; }
        public string ViewAttributes { get; set; }
        public uint RowLimit { get; set; }
        public SPFolder Folder { get; set; }
        public SPListItemCollectionPosition ListItemCollectionPosition { get; set; }
    }
}
