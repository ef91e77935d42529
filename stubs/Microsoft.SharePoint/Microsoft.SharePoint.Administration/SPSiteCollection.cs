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

        // Added for the content-database restore (074): the view of one content database's site collections.
        private readonly SPContentDatabase m_contentDatabase;

        internal SPSiteCollection(SPWebApplication webApplication, SPContentDatabase contentDatabase) : this(webApplication) { m_contentDatabase = contentDatabase; }

        /// <summary>Creates a site collection in the web application (in this view's content database) with the given owner.</summary>
        public SPSite Add(string siteUrl, string ownerLogin, string ownerEmail)
        {
            var site = m_webApplication.Sites.Add(siteUrl);
            if (m_contentDatabase != null)
                site.ContentDatabase = m_contentDatabase;
            if (!string.IsNullOrEmpty(ownerLogin))
            {
                site.Owner = new SPUser(site.RootWeb.SiteUsers.Count + 1, ownerLogin, ownerLogin) { Email = ownerEmail, IsSiteAdmin = true };
                site.RootWeb.SiteUsers.Add(site.Owner);
            }
            return site;
        }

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
