// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>Administers a site collection's lock state; the settings are the site's own.</summary>
    public class SPSiteAdministration : IDisposable
    {
        private readonly SPSite m_site;

        public SPSiteAdministration(Guid id) { m_site = new SPSite(id); }
        public SPSiteAdministration(string strUrl) { m_site = new SPSite(strUrl); }

        public bool WriteLocked { get { return m_site.WriteLocked; } set { m_site.WriteLocked = value; } }
        public bool ReadOnly { get { return m_site.ReadOnly; } set { m_site.ReadOnly = value; } }
        public string LockIssue { get { return m_site.LockIssue; } set { m_site.LockIssue = value; } }

        public void Dispose() { m_site.Dispose(); }
    }
}
