// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>A change of a site user.</summary>
    public class SPChangeUser : SPChange
    {
        public int Id { get; internal set; }
        public bool Activate { get; internal set; }
    }
}
