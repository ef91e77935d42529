// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The farm: null until code or a test creates one and sets <see cref="Local"/>, or a host's farm description file gives one.</summary>
    public partial class SPFarm
    {
        private static SPFarm s_local;
        private static bool s_localSet;
        private static readonly object s_localLock = new object();

        /// <summary>The farm set by code; while none was set, the one SharePointFarm.xml beside the process describes (see SPFarmDescription), or null.</summary>
        public static SPFarm Local
        {
            get
            {
                lock (s_localLock)
                {
                    if (s_local == null && !s_localSet)
                    {
                        s_localSet = true; // while the file is read, the farm being built is not yet the local one
                        try { s_local = SPFarmDescription.Load(); } finally { s_localSet = s_local != null; }
                    }
                    return s_local;
                }
            }
            set { lock (s_localLock) { s_local = value; s_localSet = true; } }
        }

        public SPFarm(Version buildVersion)
        {
            BuildVersion = buildVersion;
            Services = new SPServiceCollection(this);
            AlternateUrlCollections = new SPAlternateUrlCollectionManager();
            Solutions = new SPSolutionCollection(this);
        }

        public Version BuildVersion { get; private set; }
        public SPServiceCollection Services { get; private set; }
        public SPAlternateUrlCollectionManager AlternateUrlCollections { get; private set; }
        public System.Collections.Hashtable Properties { get; } = new System.Collections.Hashtable();
        public SPSolutionCollection Solutions { get; private set; }
        public SPFeatureDefinitionCollection FeatureDefinitions { get; } = new SPFeatureDefinitionCollection();
        public SPTimerService TimerService { get; } = new SPTimerService();

        /// <summary>Commits the farm's changes; this in-memory farm holds them at once.</summary>
        public void Update() { }

        /// <summary>The site collection whose URL is the longest prefix of the given URL, or null.</summary>
        internal SPSite FindSite(string url)
        {
            return Services.OfType<SPWebService>().SelectMany(s => s.WebApplications).SelectMany(a => a.Sites)
                .Where(s => url.StartsWith(s.Url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                            && (url.Length == s.Url.TrimEnd('/').Length || url[s.Url.TrimEnd('/').Length] == '/'))
                .OrderByDescending(s => s.Url.Length).FirstOrDefault();
        }
    
        // Added for the content backup provider.
        public Guid Id { get; internal set; } = Guid.NewGuid();

        internal System.Collections.Generic.List<SPServer> ServerList { get; } = new System.Collections.Generic.List<SPServer>();
        public SPServerCollection Servers { get { return new SPServerCollection(this); } }

        /// <summary>The logins (DOMAIN\user) of the farm administrators; the account that set up the farm is one.</summary>
        public System.Collections.Generic.List<string> Administrators { get; } = new System.Collections.Generic.List<string> { CurrentLogin };

        /// <summary>Whether the account this process runs as is one of the farm administrators.</summary>
        public bool CurrentUserIsAdministrator() { return Administrators.Contains(CurrentLogin, StringComparer.OrdinalIgnoreCase); }

        /// <summary>The site collections of all web applications of the farm's web services.</summary>
        internal System.Collections.Generic.IEnumerable<SPSite> AllSites
        {
            get { return Services.OfType<SPWebService>().SelectMany(s => s.WebApplications).SelectMany(a => a.Sites); }
        }

        /// <summary>The farm's change log, oldest first (see SPChangeLog).</summary>
        internal System.Collections.Generic.List<SPChange> ChangeLog { get; } = new System.Collections.Generic.List<SPChange>();

        private static string CurrentLogin { get { return Environment.UserDomainName + "\\" + Environment.UserName; } }
    }
}
