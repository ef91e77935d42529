// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebApplication : SPPersistedObject
    {
        public SPWebApplication(string name)
        {
            Name = name;
            Sites = new SPSiteCollection(this);
        }

        public SPSiteCollection Sites { get; private set; }

        // Added for the content-database restore (074).
        private SPContentDatabaseCollection m_contentDatabases;
        public SPContentDatabaseCollection ContentDatabases { get { return m_contentDatabases ?? (m_contentDatabases = new SPContentDatabaseCollection(this)); } }

        // Added for the content backup provider.
        /// <summary>The web service that holds the application (set when it is added to its WebApplications).</summary>
        public SPWebService WebService { get; internal set; }
        public bool IsAdministrationWebApplication { get { return this is SPAdministrationWebApplication; } }
        public bool ChangeLogExpirationEnabled { get; set; } = true;
        public TimeSpan ChangeLogRetentionPeriod { get; set; } = TimeSpan.FromDays(60);
        public SPPolicyCollection Policies { get; } = new SPPolicyCollection();
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings { get; } = new Dictionary<SPUrlZone, SPIisSettings>();

        /// <summary>Gives the account a policy with the role of the given type on the whole application.</summary>
        public void GrantAccessToProcessIdentity(string processAccount, SPPolicyRoleType roleType)
        {
            SPPolicy policy = Policies.Add(processAccount, processAccount);
            if (!policy.PolicyRoleBindings.Any(r => r.Type == roleType)) policy.PolicyRoleBindings.Add(new SPPolicyRole(roleType));
        }

        /// <summary>
        /// The application's alternate URLs: the farm's collection named as the application. Made on first use, with the
        /// scheme and host of the application's first site collection as its default-zone URL.
        /// </summary>
        public SPAlternateUrlCollection AlternateUrls
        {
            get
            {
                var manager = Farm.AlternateUrlCollections;
                var urls = manager.FirstOrDefault(c => c.Name == Name);
                if (urls == null)
                {
                    manager.Add(urls = new SPAlternateUrlCollection(Name));
                    SPSite site = Sites.FirstOrDefault();
                    if (site != null) urls.Add(new SPAlternateUrl(new Uri(site.Url).GetLeftPart(UriPartial.Authority), SPUrlZone.Default));
                }
                return urls;
            }
        }
    }
}
