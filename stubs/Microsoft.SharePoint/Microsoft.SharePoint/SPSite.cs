// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>A site collection. The public constructor opens one that the local farm holds.</summary>
    public class SPSite : IDisposable
    {
        private SPWeb m_rootWeb;

        internal SPSite(SPWebApplication webApplication, string url)
        {
            Url = url.TrimEnd('/');
            WebApplication = webApplication;
            ContentDatabase = new SPContentDatabase("WSS_Content");
            m_rootWeb = new SPWeb(this, Url);
        }

        /// <summary>Opens the farm's site collection that holds the URL.</summary>
        /// <exception cref="FileNotFoundException">No farm, or no site collection holds the URL.</exception>
        public SPSite(string requestUrl)
        {
            if (string.IsNullOrEmpty(requestUrl)) throw new ArgumentNullException("requestUrl");
            var site = SPFarm.Local == null ? null : SPFarm.Local.FindSite(requestUrl);
            if (site == null)
            {
                throw new FileNotFoundException(string.Format("The Web application at {0} could not be found.", requestUrl));
            }
            Url = site.Url;
            WebApplication = site.WebApplication;
            ContentDatabase = site.ContentDatabase;
            m_rootWeb = site.m_rootWeb;
        }

        public string Url { get; private set; }
        public SPWebApplication WebApplication { get; private set; }
        public SPContentDatabase ContentDatabase { get; set; }

        /// <summary>The root web that holds the site's data.</summary>
        public SPWeb RootWeb { get { return m_rootWeb; } }

        /// <summary>A new SPWeb object over the root web's data.</summary>
        public SPWeb OpenWeb() { return new SPWeb(m_rootWeb); }

        /// <summary>A new SPWeb object over the web at this URL; this stand-in's site collections hold their root web only.</summary>
        public SPWeb OpenWeb(string strUrl)
        {
            if (!string.Equals(strUrl.TrimEnd('/'), Url, StringComparison.OrdinalIgnoreCase) && strUrl.Trim('/').Length > 0)
                throw new FileNotFoundException(string.Format("There is no web at {0}.", strUrl));
            return new SPWeb(m_rootWeb);
        }

        /// <summary>The site collection's features, kept with its root web's data.</summary>
        public SPFeatureCollection Features { get { return SiteFeatures.GetValue(m_rootWeb, w => new SPFeatureCollection()); } }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SPWeb, SPFeatureCollection> SiteFeatures =
            new System.Runtime.CompilerServices.ConditionalWeakTable<SPWeb, SPFeatureCollection>();

        /// <summary>The farm's major version (14, 15): every site collection here runs in the farm's own mode.</summary>
        public int CompatibilityLevel { get { return SPFarm.Local.BuildVersion.Major; } }

        public void Close() { }

        public void Dispose() { }

        // Added for the content-database restore (074).
        /// <summary>The site's path on its web application.</summary>
        public string ServerRelativeUrl { get { Uri uri; return Uri.TryCreate(Url, UriKind.Absolute, out uri) ? uri.AbsolutePath : Url; } }
    
        // Added for the content backup provider.
        public SPUser Owner { get; set; }
        public SPUser SecondaryContact { get; set; }
            public Guid ID { get; } = Guid.NewGuid();
        public SPQuota Quota { get; set; } = new SPQuota();
        public SPUser SystemAccount { get; set; } = new SPUser(1073741823, "SHAREPOINT\\system", "System Account");
        public bool HostHeaderIsSiteName { get; set; }
        public string PortalName { get; set; }
        public string PortalUrl { get; set; }
        public bool SyndicationEnabled { get; set; }
        public Microsoft.SharePoint.Administration.SPUrlZone Zone { get; set; }
    }
}
