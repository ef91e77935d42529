// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The content databases of one web application; adding one attaches it to the application.</summary>
    public class SPContentDatabaseCollection : Collection<SPContentDatabase>
    {
        private readonly SPWebApplication m_webApplication;

        internal SPContentDatabaseCollection(SPWebApplication webApplication) { m_webApplication = webApplication; }

        protected override void InsertItem(int index, SPContentDatabase item)
        {
            item.WebApplication = m_webApplication;
            base.InsertItem(index, item);
        }
    }
}
