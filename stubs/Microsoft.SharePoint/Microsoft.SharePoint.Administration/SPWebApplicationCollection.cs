// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The web applications of a web service, also found by name or id; adding one places it in the service.</summary>
    public class SPWebApplicationCollection : Collection<SPWebApplication>
    {
        private readonly SPWebService m_webService;

        internal SPWebApplicationCollection(SPWebService webService) { m_webService = webService; }

        protected override void InsertItem(int index, SPWebApplication item)
        {
            item.WebService = m_webService;
            base.InsertItem(index, item);
        }

        /// <summary>The web application with this name, or null.</summary>
        public SPWebApplication this[string name]
        {
            get { return this.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>The web application with this id, or null.</summary>
        public SPWebApplication this[Guid id] { get { return this.FirstOrDefault(a => a.Id == id); } }
    }
}
