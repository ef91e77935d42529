// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Navigation
{
    public class SPNavigation
    {
        public SPNavigation(SPWeb web) { Web = web; }
        public SPWeb Web { get; private set; }
        public bool UseShared { get; set; }
        public SPNavigationNode Home { get; set; }
        public SPNavigationNodeCollection QuickLaunch { get; } = new SPNavigationNodeCollection();
        public SPNavigationNodeCollection TopNavigationBar { get; } = new SPNavigationNodeCollection();
    }
}
