// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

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

        /// <summary>
        /// Creates a site collection at the URL (a server-relative one under the application's default-zone URL), with
        /// the owner and secondary contact as site users, and a root web of the title, description, language and
        /// template ("STS#0": template STS, configuration 0). The compatibility level is the farm's.
        /// </summary>
        /// <exception cref="SPException">A site collection already exists at the URL.</exception>
        public SPSite Add(string siteUrl, string title, string description, uint nLCID, int compatibilityLevel, string webTemplate, string ownerLogin,
                          string ownerName, string ownerEmail, string secondaryContactLogin, string secondaryContactName, string secondaryContactEmail,
                          bool useHostHeaderAsSiteName)
        {
            string url = siteUrl;
            if (!Uri.IsWellFormedUriString(siteUrl, UriKind.Absolute))
            {
                SPAlternateUrl zoneUrl = m_webApplication.AlternateUrls.FirstOrDefault(u => u.UrlZone == SPUrlZone.Default);
                if (zoneUrl == null) throw new ArgumentException("The web application " + m_webApplication.Name + " has no default zone URL.");
                url = new Uri(zoneUrl.Uri, siteUrl).ToString();
            }
            if (m_webApplication.Sites[url] != null) throw new SPException("Another site already exists at " + url + ".");

            SPSite site = Add(url, null, null);
            site.HostHeaderIsSiteName = useHostHeaderAsSiteName;
            SPWeb web = site.RootWeb;
            web.Title = title;
            web.Description = description;
            if (nLCID != 0) web.Language = nLCID;
            if (!string.IsNullOrEmpty(webTemplate))
            {
                string[] parts = webTemplate.Split('#');
                web.WebTemplate = parts[0];
                web.Configuration = parts.Length > 1 ? short.Parse(parts[1]) : (short)0;
            }
            if (!string.IsNullOrEmpty(ownerLogin))
            {
                site.Owner = new SPUser(web.SiteUsers.Count + 1, ownerLogin, ownerName ?? ownerLogin) { Email = ownerEmail, IsSiteAdmin = true };
                web.SiteUsers.Add(site.Owner);
                web.Author = site.Owner;
            }
            if (!string.IsNullOrEmpty(secondaryContactLogin))
            {
                site.SecondaryContact = new SPUser(web.SiteUsers.Count + 1, secondaryContactLogin, secondaryContactName ?? secondaryContactLogin) { Email = secondaryContactEmail, IsSiteAdmin = true };
                web.SiteUsers.Add(site.SecondaryContact);
            }
            return site;
        }

        public SPSite Add(string siteUrl, string title, string description, uint nLCID, int compatibilityLevel, string webTemplate, string ownerLogin,
                          string ownerName, string ownerEmail, string secondaryContactLogin, string secondaryContactName, string secondaryContactEmail)
        {
            return Add(siteUrl, title, description, nLCID, compatibilityLevel, webTemplate, ownerLogin, ownerName, ownerEmail,
                       secondaryContactLogin, secondaryContactName, secondaryContactEmail, false);
        }

        public int Count { get { return Stored().Count(); } }

        /// <summary>The site collection at this position.</summary>
        public SPSite this[int index] { get { return Stored().ElementAt(index); } }

        /// <summary>The site collection with this absolute or server-relative URL, or null.</summary>
        public SPSite this[string url]
        {
            get
            {
                string trimmed = url.TrimEnd('/');
                return Stored().FirstOrDefault(s => string.Equals(s.Url.TrimEnd('/'), trimmed, StringComparison.OrdinalIgnoreCase)
                                                    || string.Equals(s.ServerRelativeUrl.TrimEnd('/'), trimmed, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>The site collection with this id, or null.</summary>
        public SPSite this[Guid id] { get { return Stored().FirstOrDefault(s => s.ID == id); } }

        /// <summary>The stored site collections: the web application's, or those in this view's content database.</summary>
        private IEnumerable<SPSite> Stored()
        {
            if (m_contentDatabase == null) return m_sites;
            var database = m_contentDatabase.SitesSource ?? m_contentDatabase;
            return SPFarm.Local == null ? Enumerable.Empty<SPSite>() : SPFarm.Local.AllSites.Where(s => s.ContentDatabase == database);
        }

        /// <summary>Creates a site collection with an empty root web and content database WSS_Content.</summary>
        public SPSite Add(string siteUrl)
        {
            var site = new SPSite(m_webApplication, siteUrl);
            m_sites.Add(site);
            return site;
        }

        public IEnumerator<SPSite> GetEnumerator() { return Stored().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
