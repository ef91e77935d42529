// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>A change of a site group or of its members.</summary>
    public class SPChangeGroup : SPChange
    {
        public int Id { get; internal set; }
        public int UserId { get; internal set; }
    }
}
