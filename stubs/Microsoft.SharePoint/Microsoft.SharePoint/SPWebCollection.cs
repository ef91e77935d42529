// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.SharePoint
{
    /// <summary>Webs of a site collection: the subwebs of one web (which <see cref="Add(string, string, string, uint, string, bool, bool)"/>
    /// creates) or a view of all its webs.</summary>
    public class SPWebCollection : List<SPWeb>
    {
        private readonly SPWeb m_parent;

        internal SPWebCollection(SPWeb parent, IEnumerable<SPWeb> webs) : base(webs) { m_parent = parent; }

        /// <summary>The web with this ID.</summary>
        /// <exception cref="ArgumentException">No web of the collection has the ID.</exception>
        public SPWeb this[Guid id]
        {
            get
            {
                SPWeb web = Find(w => w.ID == id);
                if (web == null) throw new ArgumentException(string.Format("There is no web with the id {0}.", id));
                return web;
            }
        }

        /// <summary>The web with this name (the last segment of its URL).</summary>
        /// <exception cref="ArgumentException">No web of the collection has the name.</exception>
        public SPWeb this[string name]
        {
            get
            {
                SPWeb web = Find(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
                if (web == null) throw new ArgumentException(string.Format("There is no web named {0}.", name));
                return web;
            }
        }

        /// <summary>Creates a subweb of the collection's web; the template name may carry its configuration ("STS#1").
        /// Returns a new object opened on it.</summary>
        /// <exception cref="SPException">A web with the URL exists already.</exception>
        public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, string strWebTemplate, bool useUniquePermissions, bool bConvertIfThere)
        {
            if (m_parent == null) throw new InvalidOperationException("Webs are added to the subwebs of a web.");
            if (string.IsNullOrEmpty(strWebUrl)) throw new ArgumentNullException("strWebUrl");
            string url = m_parent.Url.TrimEnd('/') + "/" + strWebUrl.Trim('/');
            lock (this)
            {
                if (m_parent.Site.FindWeb(SPSite.ServerRelativePath(url)) != null)
                    throw new SPException(string.Format("The Web site address \"{0}\" is already in use.", SPSite.ServerRelativePath(url)));
                string[] template = (strWebTemplate ?? "STS").Split('#');
                var web = new SPWeb(m_parent.Site, url)
                {
                    Title = strTitle,
                    Description = strDescription,
                    Locale = CultureInfo.GetCultureInfo((int)nLCID),
                    Language = nLCID,
                    WebTemplate = template[0],
                    Configuration = template.Length > 1 ? short.Parse(template[1], CultureInfo.InvariantCulture) : (short)0,
                    ParentWebId = m_parent.ID,
                    SiteUsers = m_parent.SiteUsers,
                    SiteGroups = m_parent.SiteGroups,
                };
                if (useUniquePermissions) web.BreakRoleInheritance(false);
                Add(web);
                return new SPWeb(web);
            }
        }
    }
}
