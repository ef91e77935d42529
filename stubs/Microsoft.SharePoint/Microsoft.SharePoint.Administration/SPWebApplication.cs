// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    public class SPWebApplication
    {
        public SPWebApplication(string name)
        {
            Name = name;
            Sites = new SPSiteCollection(this);
        }

        public string Name { get; set; }
        public SPSiteCollection Sites { get; private set; }

        // Added for the content-database restore (074).
        private SPContentDatabaseCollection m_contentDatabases;
        public SPContentDatabaseCollection ContentDatabases { get { return m_contentDatabases ?? (m_contentDatabases = new SPContentDatabaseCollection(this)); } }
    }
}
