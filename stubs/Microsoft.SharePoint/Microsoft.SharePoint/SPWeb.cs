// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>A web. Objects opened on the same web share its lists, fields, users and permissions;
    /// each keeps its own request object, created on first access to <see cref="Url"/>.</summary>
    public class SPWeb : IDisposable
    {
        private object m_Request;
        private readonly string m_url;

        internal SPWeb(SPSite site, string url)
        {
            Site = site;
            m_url = url;
            Title = url;
            Lists = new SPListCollection();
            Fields = new SPFieldCollection();
            Permissions = new SPPermissionCollection();
            SiteUsers = new SPUserCollection();
        }

        internal SPWeb(SPWeb web)
        {
            Site = web.Site;
            m_url = web.m_url;
            Title = web.Title;
            Lists = web.Lists;
            Fields = web.Fields;
            Permissions = web.Permissions;
            SiteUsers = web.SiteUsers;
        }

        public SPSite Site { get; private set; }
        public string Title { get; set; }
        public SPListCollection Lists { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPPermissionCollection Permissions { get; private set; }
        public SPUserCollection SiteUsers { get; private set; }

        public string Url
        {
            get
            {
                if (m_Request == null) InitializeSPRequest();
                return m_url;
            }
        }

        private void InitializeSPRequest() { m_Request = new Uri(m_url); }

        public void Close() { Dispose(); }

        /// <summary>Releases the request object.</summary>
        public void Dispose() { m_Request = null; }
    }
}
