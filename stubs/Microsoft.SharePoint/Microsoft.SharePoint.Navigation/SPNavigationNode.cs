// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Navigation
{
    public class SPNavigationNode
    {
        public SPNavigationNode(string title, string url, bool isExternal) { Title = title; Url = url; IsExternal = isExternal; IsVisible = true; Children = new SPNavigationNodeCollection(this); }
        public int Id { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool IsExternal { get; private set; }
        public bool IsVisible { get; set; }
        public SPNavigation Navigation { get; set; }
        public SPNavigationNodeCollection Children { get; private set; }
        /// <summary>The node whose children hold this node; null until the node is added.</summary>
        public SPNavigationNode Parent { get; internal set; }

        /// <summary>Commits the node's changes; this in-memory node holds them at once.</summary>
        public void Update() { }
    }
}
