// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>A site collection. The public constructor opens one that the local farm holds.</summary>
    public partial class SPSite : IDisposable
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
            OpenFrom(site, requestUrl);
        }

        /// <summary>Opens the farm's site collection with this ID.</summary>
        /// <exception cref="FileNotFoundException">No farm, or no site collection has the ID.</exception>
        public SPSite(Guid id)
        {
            var site = SPFarm.Local == null ? null : SPFarm.Local.Services.OfType<SPWebService>().SelectMany(s => s.WebApplications)
                .SelectMany(a => a.Sites).FirstOrDefault(s => s.ID == id);
            if (site == null) throw new FileNotFoundException(string.Format("The site with the id {0} could not be found.", id));
            OpenFrom(site, site.Url);
        }

        /// <summary>This object shares the stored site's webs and settings: every field is copied from it.</summary>
        private void OpenFrom(SPSite site, string requestUrl)
        {
            foreach (var field in typeof(SPSite).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(this, field.GetValue(site));
            m_requestUrl = requestUrl;
        }

        private string m_requestUrl;

        public string Url { get; private set; }
        public SPWebApplication WebApplication { get; private set; }
        public SPContentDatabase ContentDatabase { get; set; }

        /// <summary>The root web that holds the site's data.</summary>
        public SPWeb RootWeb { get { return m_rootWeb; } }

        /// <summary>A new SPWeb object over the deepest web that holds the URL the site was opened with.</summary>
        public SPWeb OpenWeb()
        {
            string path = ServerRelativePath(m_requestUrl ?? Url);
            return new SPWeb(StoredWebs().Where(w => IsUnder(path, ServerRelativePath(w.Url)))
                .OrderByDescending(w => ServerRelativePath(w.Url).Length).FirstOrDefault() ?? m_rootWeb);
        }

        /// <summary>A new SPWeb object over the web at this absolute, server-relative or site-relative URL;
        /// where no web is, one whose <see cref="SPWeb.Exists"/> is false.</summary>
        public SPWeb OpenWeb(string strUrl)
        {
            string path = ServerRelativePath(strUrl);
            if (!(strUrl ?? string.Empty).StartsWith("/") && !Uri.IsWellFormedUriString(strUrl, UriKind.Absolute))
                path = (ServerRelativePath(Url) + "/" + path).Trim('/');
            SPWeb web = FindWeb(path);
            return web != null ? new SPWeb(web) : new SPWeb(this, new Uri(new Uri(Url), "/" + path).ToString().TrimEnd('/'));
        }

        /// <summary>A new SPWeb object over the web with this ID.</summary>
        /// <exception cref="FileNotFoundException">The site collection holds no web with the ID.</exception>
        public SPWeb OpenWeb(Guid gWebId)
        {
            SPWeb web = StoredWebs().FirstOrDefault(w => w.ID == gWebId);
            if (web == null) throw new FileNotFoundException(string.Format("There is no web with the id {0}.", gWebId));
            return new SPWeb(web);
        }

        /// <summary>All the webs of the site collection: the root web and its subwebs at any depth.</summary>
        public SPWebCollection AllWebs { get { return new SPWebCollection(null, StoredWebs()); } }

        /// <summary>The stored web at this server-relative path, or null.</summary>
        internal SPWeb FindWeb(string serverRelativePath)
        {
            return StoredWebs().FirstOrDefault(w => string.Equals(ServerRelativePath(w.Url), serverRelativePath.Trim('/'), StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<SPWeb> StoredWebs()
        {
            var webs = new List<SPWeb> { m_rootWeb };
            for (int i = 0; i < webs.Count; i++) webs.AddRange(webs[i].Webs);
            return webs;
        }

        /// <summary>The unescaped path of an absolute or server-relative URL, without leading or trailing slashes.</summary>
        internal static string ServerRelativePath(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http")) url = uri.AbsolutePath;
            return Uri.UnescapeDataString(url ?? string.Empty).Trim('/');
        }

        private static bool IsUnder(string path, string webPath)
        {
            return webPath.Length == 0 || string.Equals(path, webPath, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(webPath + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The site collection's features, kept with its root web's data.</summary>
        public SPFeatureCollection Features { get { return SiteFeatures.GetValue(m_rootWeb, w => new SPFeatureCollection(this)); } }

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
        public SPQuota Quota { get { if (Get<SPQuota>() == null) Set(new SPQuota()); return Get<SPQuota>(); } set { Set(value); } }
        public SPUser SystemAccount { get; set; } = new SPUser(1073741823, "SHAREPOINT\\system", "System Account");
        public bool HostHeaderIsSiteName { get; set; }
        public string PortalName { get { return Get<string>(); } set { Set(value); } }
        public string PortalUrl { get { return Get<string>(); } set { Set(value); } }
        public bool SyndicationEnabled { get { return Get<bool>(); } set { Set(value); } }
        public Microsoft.SharePoint.Administration.SPUrlZone Zone { get; set; }

        // The site collection's settings: SharePoint stores a setting at once, so every object opened on the site shares them.
        private readonly Dictionary<string, object> m_settings = new Dictionary<string, object>();
        private T Get<T>([CallerMemberName] string name = null) { object value; lock (m_settings) return m_settings.TryGetValue(name, out value) ? (T)value : default(T); }
        private void Set(object value, [CallerMemberName] string name = null) { lock (m_settings) m_settings[name] = value; }

        public SPAdministrationSiteType AdministrationSiteType { get { return Get<SPAdministrationSiteType>(); } set { Set(value); } }
        public bool AllowDesigner { get { return Get<bool>(); } set { Set(value); } }
        public ScriptSafeExternalEmbedding AllowExternalEmbedding { get { return Get<ScriptSafeExternalEmbedding>(); } set { Set(value); } }
        public bool AllowMasterPageEditing { get { return Get<bool>(); } set { Set(value); } }
        public bool AllowRevertFromTemplate { get { return Get<bool>(); } set { Set(value); } }
        public bool AllowSelfServiceUpgrade { get { return Get<bool>(); } set { Set(value); } }
        public bool AllowSelfServiceUpgradeEvaluation { get { return Get<bool>(); } set { Set(value); } }
        public bool Archived { get { return Get<bool>(); } set { Set(value); } }
        public string AuditLogTrimmingCallout { get { return Get<string>(); } set { Set(value); } }
        public int AuditLogTrimmingRetention { get { return Get<int>(); } set { Set(value); } }
        public string FileNotFoundUrl { get { return Get<string>(); } set { Set(value); } }
        public bool HideSystemStatusBar { get { return Get<bool>(); } set { Set(value); } }
        public bool InheritAllowSelfServiceUpgradeSetting { get { return Get<bool>(); } set { Set(value); } }
        public bool InheritAllowSelfServiceUpgradeEvaluationSetting { get { return Get<bool>(); } set { Set(value); } }
        public bool NeedsUpgrade { get { return Get<bool>(); } set { Set(value); } }
        public string OutgoingEmailAddress { get { return Get<string>(); } set { Set(value); } }
        public bool ReadOnly { get { return Get<bool>(); } set { Set(value); } }
        public bool ShareByEmailEnabled { get { return Get<bool>(); } set { Set(value); } }
        public bool ShareByLinkEnabled { get { return Get<bool>(); } set { Set(value); } }
        public bool ShowURLStructure { get { return Get<bool>(); } set { Set(value); } }
        public bool TrimAuditLog { get { return Get<bool>(); } set { Set(value); } }
        public bool UserDefinedWorkflowsEnabled { get { return Get<bool>(); } set { Set(value); } }
        public bool WriteLocked { get { return Get<bool>(); } set { Set(value); } }
        /// <summary>Why the site is locked (set through <see cref="SPSiteAdministration"/>).</summary>
        internal string LockIssue { get { return Get<string>(); } set { Set(value); } }

        public Microsoft.SharePoint.Workflow.SPWorkflowManager WorkflowManager { get; } = new Microsoft.SharePoint.Workflow.SPWorkflowManager();

        /// <summary>The sandboxed solutions activated in the site collection.</summary>
        public SPUserSolutionCollection Solutions { get { if (Get<SPUserSolutionCollection>() == null) Set(new SPUserSolutionCollection(this)); return Get<SPUserSolutionCollection>(); } }

        /// <summary>The site collection's changes; like its webs and lists, this in-memory site keeps no change log of its own.</summary>
        public SPChangeCollection GetChanges(SPChangeQuery query) { return new SPChangeCollection(); }

        /// <summary>The root web's gallery of this type (under _catalogs), created on first use if the site has none.</summary>
        public SPList GetCatalog(SPListTemplateType typeCatalog)
        {
            lock (m_settings)
            {
                SPList catalog = m_rootWeb.Lists.Find(l => l.BaseTemplate == typeCatalog);
                if (catalog != null) return catalog;
                string folder = typeCatalog == SPListTemplateType.SolutionCatalog ? "solutions" : typeCatalog == SPListTemplateType.MasterPageCatalog ? "masterpage" : typeCatalog.ToString().ToLowerInvariant();
                catalog = m_rootWeb.Lists[m_rootWeb.Lists.Add(typeCatalog + " Gallery", null, "_catalogs/" + folder, null, (int)typeCatalog, "100")];
                catalog.Hidden = true;
                return catalog;
            }
        }
    }
}
