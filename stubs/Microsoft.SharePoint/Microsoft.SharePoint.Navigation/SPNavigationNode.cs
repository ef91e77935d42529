// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Navigation
{
    public class SPNavigationNode
    {
        public SPNavigationNode(string title, string url, bool isExternal) { Title = title; Url = url; IsExternal = isExternal; IsVisible = true; }
        public int Id { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool IsExternal { get; private set; }
        public bool IsVisible { get; set; }
        public SPNavigation Navigation { get; set; }
        public SPNavigationNodeCollection Children { get; } = new SPNavigationNodeCollection();
    }
}
