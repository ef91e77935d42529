// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The site collections of one web application.</summary>
    public class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly List<SPSite> m_sites = new List<SPSite>();
        private readonly SPWebApplication m_webApplication;

        internal SPSiteCollection(SPWebApplication webApplication) { m_webApplication = webApplication; }

        public int Count { get { return m_sites.Count; } }

        /// <summary>Creates a site collection with an empty root web and content database WSS_Content.</summary>
        public SPSite Add(string siteUrl)
        {
            var site = new SPSite(m_webApplication, siteUrl);
            m_sites.Add(site);
            return site;
        }

        public IEnumerator<SPSite> GetEnumerator() { return m_sites.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
