// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>Base of list items (SPListItem): an item's ordinal id and its columns.</summary>
    public abstract class SPItem
    {
        public abstract int ID { get; }
        public abstract SPFieldCollection Fields { get; }
    }
}
