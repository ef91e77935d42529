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
    
        // Added for the content backup provider.
        public enum WebAnonymousState { Disabled = 0, Enabled = 1, On = 2 }
        public bool HasUniqueRoleAssignments { get; set; }
        public SPRoleAssignmentCollection RoleAssignments { get; } = new SPRoleAssignmentCollection();
        public SPUserCollection SiteAdministrators { get; } = new SPUserCollection();
            public string ServerRelativeUrl { get { return new Uri(m_url).AbsolutePath; } }
        public SPGroupCollection Groups { get; } = new SPGroupCollection();
            /// <summary>The same for every object opened on this web (they share its lists).</summary>
        public Guid ID { get { return WebIds.GetValue(Lists, l => new object[] { Guid.NewGuid() })[0] is Guid id ? id : Guid.Empty; } }
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SPListCollection, object[]> WebIds = new System.Runtime.CompilerServices.ConditionalWeakTable<SPListCollection, object[]>();
        public short Configuration { get; set; }
        public string Description { get; set; }
        public System.Globalization.CultureInfo Locale { get; set; } = System.Globalization.CultureInfo.GetCultureInfo(1033);
        public string WebTemplate { get; set; } = "STS";
        public bool IsRootWeb { get { return Site == null || Site.RootWeb == null || Site.RootWeb.m_url == m_url; } }
        public string Name { get { return ServerRelativeUrl.TrimEnd('/').Substring(ServerRelativeUrl.TrimEnd('/').LastIndexOf('/') + 1); } }
        public Guid ParentWebId { get; set; }
        public System.Collections.Generic.List<SPWeb> Webs { get; } = new System.Collections.Generic.List<SPWeb>();
    }
}
