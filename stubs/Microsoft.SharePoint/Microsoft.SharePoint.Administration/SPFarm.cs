// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The farm: null until code or a test creates one and sets <see cref="Local"/>.</summary>
    public class SPFarm
    {
        public static SPFarm Local { get; set; }

        public SPFarm(Version buildVersion)
        {
            BuildVersion = buildVersion;
            Services = new SPServiceCollection(this);
            AlternateUrlCollections = new SPAlternateUrlCollectionManager();
        }

        public Version BuildVersion { get; private set; }
        public SPServiceCollection Services { get; private set; }
        public SPAlternateUrlCollectionManager AlternateUrlCollections { get; private set; }
        public System.Collections.Hashtable Properties { get; } = new System.Collections.Hashtable();
        public SPSolutionCollection Solutions { get; } = new SPSolutionCollection();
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
        public Guid Id { get; } = Guid.NewGuid();
    }
}
