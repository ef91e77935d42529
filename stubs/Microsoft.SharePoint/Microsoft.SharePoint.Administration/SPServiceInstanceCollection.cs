// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The service instances of one server; adding one places it on the server.</summary>
    public class SPServiceInstanceCollection : Collection<SPServiceInstance>
    {
        private readonly SPServer m_server;

        internal SPServiceInstanceCollection(SPServer server) { m_server = server; }

        protected override void InsertItem(int index, SPServiceInstance item)
        {
            item.Server = m_server;
            base.InsertItem(index, item);
        }
    }
}
