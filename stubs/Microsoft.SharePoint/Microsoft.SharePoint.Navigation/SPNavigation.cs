// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Navigation
{
    /// <summary>A web's navigation: its home node and the quick launch and top bar, each the children of a root node.</summary>
    public class SPNavigation
    {
        public SPNavigation(SPWeb web)
        {
            Web = web;
            Home = new SPNavigationNode(web.Title, web.ServerRelativeUrl, false) { Id = 1000, Navigation = this };
            QuickLaunch = new SPNavigationNode("Quick launch", web.ServerRelativeUrl, false) { Id = 1025, Navigation = this }.Children;
            TopNavigationBar = new SPNavigationNode("SharePoint Top Navbar", web.ServerRelativeUrl, false) { Id = 1002, Navigation = this }.Children;
        }
        public SPWeb Web { get; private set; }
        public bool UseShared { get; set; }
        public SPNavigationNode Home { get; set; }
        public SPNavigationNodeCollection QuickLaunch { get; private set; }
        public SPNavigationNodeCollection TopNavigationBar { get; private set; }

        /// <summary>The ID for the next node added to this navigation.</summary>
        internal int NextNodeId() { lock (this) return ++m_lastNodeId; }
        private int m_lastNodeId = 2000;
    }
}
