// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A web. Objects opened on the same web share its lists, fields, users and permissions;
    /// each keeps its own request object, created on first access to <see cref="Url"/>.</summary>
    public partial class SPWeb : IDisposable, ISecurableObject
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
            Lists.Web = this;
            Fields.Web = this;
            ContentTypes = new SPContentTypeCollection(this);
            m_webs = new SPWebCollection(this, new SPWeb[0]);
            m_roleDefinitions = new SPRoleDefinitionCollection(this);
        }

        /// <summary>A new object opened on the stored web: it shares the web's collections and copies its settings,
        /// which <see cref="Update"/> stores back.</summary>
        internal SPWeb(SPWeb web)
        {
            CopyFields(web, this);
            m_Request = null;
            m_stored = web;
        }

        private SPWeb m_stored;

        private static void CopyFields(SPWeb from, SPWeb to)
        {
            foreach (var field in typeof(SPWeb).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (field.Name != "m_Request" && field.Name != "m_stored" && (field.Name != "m_navigation" || to.m_navigation == null))
                    field.SetValue(to, field.GetValue(from));
        }

        /// <summary>Stores this object's settings in the web.</summary>
        /// <exception cref="System.IO.FileNotFoundException">The web does not exist.</exception>
        public void Update()
        {
            if (!Exists) throw new System.IO.FileNotFoundException(string.Format("There is no web at {0}.", m_url));
            if (m_stored != null) CopyFields(this, m_stored);
        }

        public SPSite Site { get; private set; }
        public string Title { get; set; }
        public SPListCollection Lists { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPPermissionCollection Permissions { get; private set; }
        public SPUserCollection SiteUsers { get; internal set; }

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
        /// <summary>Whether the web has its own role assignments; a root web always has.</summary>
        public bool HasUniqueRoleAssignments { get { return m_uniqueRoleAssignments || IsRootWeb; } set { m_uniqueRoleAssignments = value; } }
        private bool m_uniqueRoleAssignments;
        /// <summary>The web's role assignments; a subweb shares its parent's until it breaks inheritance.</summary>
        public SPRoleAssignmentCollection RoleAssignments { get { return HasUniqueRoleAssignments || ParentWeb == null ? m_roleAssignments : ParentWeb.RoleAssignments; } }
        private readonly SPRoleAssignmentCollection m_roleAssignments = new SPRoleAssignmentCollection();

        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (HasUniqueRoleAssignments) return;
            m_roleAssignments.Clear();
            if (copyRoleAssignments && ParentWeb != null) SPList.CopyRoleAssignments(ParentWeb.RoleAssignments, m_roleAssignments);
            HasUniqueRoleAssignments = true;
            if (m_stored != null) m_stored.HasUniqueRoleAssignments = true;
        }

        public void ResetRoleInheritance()
        {
            m_roleAssignments.Clear();
            HasUniqueRoleAssignments = false;
            if (m_stored != null) m_stored.HasUniqueRoleAssignments = false;
        }

        /// <summary>Gives the web its own permission levels, copies of the inherited ones or none.</summary>
        internal void BreakRoleDefinitionInheritance(bool copyRoleDefinitions)
        {
            SPRoleDefinitionCollection inherited = RoleDefinitions;
            m_roleDefinitions.Clear();
            if (copyRoleDefinitions) m_roleDefinitions.AddRange(inherited);
            foreach (SPWeb web in new[] { this, m_stored })
                if (web != null) web.HasUniqueRoleDefinitions = true;
        }

        /// <summary>The site user with this login name, added to the site collection's users if missing.</summary>
        public SPUser EnsureUser(string logonName)
        {
            if (string.IsNullOrEmpty(logonName)) throw new ArgumentNullException("logonName");
            lock (SiteUsers)
            {
                SPUser user = SiteUsers.Find(u => string.Equals(u.LoginName, logonName, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    user = new SPUser(SiteUsers.Count == 0 ? 1 : SiteUsers.Max(u => u.ID) + 1, logonName, logonName.Substring(logonName.LastIndexOfAny(new[] { '\\', '|' }) + 1));
                    SiteUsers.Add(user);
                }
                return user;
            }
        }
        /// <summary>The site collection administrators: the site users marked as such (the owner and secondary contact among them).</summary>
        public SPUserCollection SiteAdministrators { get { var admins = new SPUserCollection(); admins.AddRange(SiteUsers.Where(u => u.IsSiteAdmin)); return admins; } }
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
        /// <summary>The subwebs directly below this web.</summary>
        public SPWebCollection Webs { get { return m_webs; } }
        private SPWebCollection m_webs;

        /// <summary>Whether the site collection holds a web at this URL.</summary>
        public bool Exists { get { return Site != null && Site.FindWeb(SPSite.ServerRelativePath(m_url)) != null; } }

        /// <summary>The web above this one; null for the root web.</summary>
        public SPWeb ParentWeb { get { return IsRootWeb || ParentWebId == Guid.Empty ? null : Site.OpenWeb(ParentWebId); } }

        // Settings, stored by Update.
        public string AlternateCssUrl { get; set; }
        public string AlternateHeader { get; set; }
        public bool AllowAutomaticASPXPageIndexing { get; set; }
        public WebAnonymousState AnonymousState { get; set; }
        public WebASPXPageIndexMode ASPXPageIndexMode { get; set; }
        public bool CacheAllSchema { get; set; }
        public int CurrencyLocaleID { get; set; } = 1033;
        public string CustomMasterUrl { get; set; }
        public bool IncludeSupportingFolders { get; set; }
        public uint Language { get; set; } = 1033;
        public string MasterUrl { get; set; }
        public bool NoCrawl { get; set; }
        public bool ParserEnabled { get; set; } = true;
        public bool PresenceEnabled { get; set; }
        public bool QuickLaunchEnabled { get; set; } = true;
        public string RequestAccessEmail { get; set; }
        public string SiteLogoDescription { get; set; }
        public string SiteLogoUrl { get; set; }
        public bool SyndicationEnabled { get; set; } = true;
        public bool TreeViewEnabled { get; set; }
        /// <summary>Whether the web has its own permission levels; a root web always has.</summary>
        public bool HasUniqueRoleDefinitions { get { return m_uniqueRoleDefinitions || IsRootWeb; } set { m_uniqueRoleDefinitions = value; } }
        private bool m_uniqueRoleDefinitions;
        public SPUser Author { get; set; }
        public SPGroup AssociatedMemberGroup { get; set; }
        public SPGroup AssociatedOwnerGroup { get; set; }
        public SPGroup AssociatedVisitorGroup { get; set; }

        /// <summary>The theme applied with <see cref="ApplyTheme"/>; empty for none.</summary>
        public string Theme { get; private set; } = string.Empty;
        public void ApplyTheme(string strNewTheme) { Theme = strNewTheme ?? string.Empty; }

        // The web's own collections, shared by every object opened on it.
        public SPContentTypeCollection ContentTypes { get; private set; }
        public SPViewStyleCollection ViewStyles { get; } = new SPViewStyleCollection();
        public SPListTemplateCollection ListTemplates { get { return Lists.Templates; } }

        /// <summary>The web's root folder: its non-list folders and its lists' root folders.</summary>
        public SPFolder RootFolder { get { return Lists.GetWebRootFolder(this); } }
        /// <summary>The folder at this absolute, server- or web-relative URL; one whose Exists is false if there is none.</summary>
        public SPFolder GetFolder(string strUrl) { return Lists.GetFolder(this, strUrl); }
        /// <summary>The file at this absolute, server- or web-relative URL; one whose Exists is false if there is none.</summary>
        public SPFile GetFile(string strUrl) { return Lists.GetFile(this, strUrl); }
        /// <summary>The content of the file at this URL, read as UTF-8 text.</summary>
        /// <exception cref="System.IO.FileNotFoundException">There is no file at the URL.</exception>
        public string GetFileAsString(string strUrl)
        {
            SPFile file = GetFile(strUrl);
            if (!file.Exists) throw new System.IO.FileNotFoundException(string.Format("There is no file at {0}.", strUrl));
            return System.Text.Encoding.UTF8.GetString(file.OpenBinary());
        }
        /// <summary>The web's changes; like its lists, this in-memory web keeps no change log of its own.</summary>
        public SPChangeCollection GetChanges(SPChangeQuery query) { return new SPChangeCollection(); }

        /// <summary>The list whose root folder is at (or holds) this URL.</summary>
        /// <exception cref="System.IO.FileNotFoundException">No list is there.</exception>
        public SPList GetList(string strUrl) { return Lists.GetList(this, strUrl); }

        /// <summary>No-code workflow configuration files and the markup associated with each.</summary>
        internal System.Collections.Generic.Dictionary<string, string> WorkflowMarkups { get; } = new System.Collections.Generic.Dictionary<string, string>();
        public System.Collections.Hashtable AllProperties { get; } = new System.Collections.Hashtable();
        public SPAlertCollection Alerts { get; } = new SPAlertCollection();
        public System.Collections.Generic.IList<SPGroup> AssociatedGroups { get; } = new System.Collections.Generic.List<SPGroup>();
        public SPEventReceiverDefinitionCollection EventReceivers { get; } = new SPEventReceiverDefinitionCollection();
        public SPFeatureCollection Features { get; } = new SPFeatureCollection();
        public Microsoft.SharePoint.Navigation.SPNavigation Navigation { get { SPWeb web = m_stored ?? this; return web.m_navigation ?? (m_navigation = web.m_navigation = new Microsoft.SharePoint.Navigation.SPNavigation(web)); } }
        private Microsoft.SharePoint.Navigation.SPNavigation m_navigation;
        public SPRegionalSettings RegionalSettings { get; } = new SPRegionalSettings();
        public Microsoft.SharePoint.Workflow.SPWorkflowTemplateCollection WorkflowTemplates { get; } = new Microsoft.SharePoint.Workflow.SPWorkflowTemplateCollection();
        /// <summary>The users given rights on this web.</summary>
        public SPUserCollection Users { get; } = new SPUserCollection();
        /// <summary>The site collection's groups (the root web's, shared by its subwebs).</summary>
        public SPGroupCollection SiteGroups { get; internal set; } = new SPGroupCollection();
        /// <summary>The permission levels: the parent web's until the web has unique ones.</summary>
        public SPRoleDefinitionCollection RoleDefinitions
        {
            get
            {
                if (HasUniqueRoleDefinitions || ParentWeb == null) return m_roleDefinitions;
                var inherited = new SPRoleDefinitionCollection(this);
                inherited.AddRange(ParentWeb.RoleDefinitions);
                return inherited;
            }
        }
        private SPRoleDefinitionCollection m_roleDefinitions;
    }
}
