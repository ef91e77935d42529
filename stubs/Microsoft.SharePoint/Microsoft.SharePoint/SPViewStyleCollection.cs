// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public class SPViewStyleCollection : System.Collections.Generic.List<SPViewStyle>
    {
        /// <summary>The style with the given id, or null.</summary>
        public SPViewStyle StyleByID(int id) { return Find(s => s.ID == id); }
    }
}
