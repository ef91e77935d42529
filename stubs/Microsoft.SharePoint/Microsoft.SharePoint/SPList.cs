// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public class SPList
    {
        public SPList(string title) { Title = title; }

        public string Title { get; set; }

        /// <summary>Commits the list's changes; this in-memory list holds them at once.</summary>
        public void Update() { }
        public SPContentTypeCollection ContentTypes { get; } = new SPContentTypeCollection();

        // Added for the desktop framework's object-model adapter.
        public System.Guid ID { get; } = System.Guid.NewGuid();
        public SPBaseType BaseType { get; set; }
        public SPFieldCollection Fields { get; } = new SPFieldCollection();

        private SPListItemCollection m_items;
        public SPListItemCollection Items { get { return m_items ?? (m_items = new SPListItemCollection(this)); } }

        private SPFolder m_rootFolder;
        public SPFolder RootFolder { get { return m_rootFolder ?? (m_rootFolder = new SPFolder(this)); } }
    }
}
