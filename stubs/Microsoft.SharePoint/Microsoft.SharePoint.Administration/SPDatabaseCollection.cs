// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The databases of one database service instance; adding one places it there.</summary>
    public class SPDatabaseCollection : Collection<SPDatabase>
    {
        private readonly SPDatabaseServiceInstance m_serviceInstance;

        internal SPDatabaseCollection(SPDatabaseServiceInstance serviceInstance) { m_serviceInstance = serviceInstance; }

        protected override void InsertItem(int index, SPDatabase item)
        {
            item.ServiceInstance = m_serviceInstance;
            base.InsertItem(index, item);
        }
    }
}
