/*
 * Sorts exported farm configuration files into display entries, each carrying the file name, a
 * category and either a fixed description or a subcategory. The constructor turns every name in
 * the input list into one entry, in input order and keeping duplicates, by calling
 * GetOrganizerEntry. That method runs a fixed chain of tests and returns at the first match. Most
 * tests compare the name with directory and extension removed, exactly and case-sensitively, while
 * a few near the end check the start of the raw string for names that carry a dash and a suffix.
 * Names that match nothing get their bare file name as the description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Melretro.Dorvetro.Shared.VSS
{
    public class VssFarmConfigurationOrganizer
    {
        #region Category Types
        /// <summary>
        /// Every entry built below gets one of these three category texts. The first one is also
        /// the category of the fallback entry.
        /// </summary>
        private const string CategoryCommonConfig = "Common Configuration Settings";
        private const string CategoryCommonSvcInfrastructure = "Common Service Infrastructure Settings";
        private const string CategoryCommonSvcAppSettings = "Common Service Application Settings";
        #endregion

        #region SubCategory Types
        /// <summary>
        /// Entries that get one of these subcategory texts are built with a null description.
        /// </summary>
        private const string SubCategoryFarmInformation = "Farm Information";
        private const string SubCategoryClaimsAuthentication = "Claims Authentication";
        private const string SubCategorySitesInFarm = "Sites in the Farm";
        private const string SubCategoryUlsLogging = "ULS Logging";
        private const string SubCategoryConfigDbAccounts = "Configuration Database Accounts";
        private const string SubCategoryCertificateAuthority = "Certificate Authority";
        private const string SubCategoryContentDeploymentJobs = "Content Deployment Jobs";
        private const string SubCategoryServiceApps = "Service Applications";
        private const string SubCategoryInfoPathServices = "InfoPath Form Services";
        private const string SubCategoryAppDiscovery = "Application Discovery and Load Balancer";
        private const string SubCategoryBdc = "Business Data Connectivity";
        private const string SubCategoryExcel = "Excel";
        private const string SubCategoryManagedMetadata = "Managed Metadata";
        private const string SubCategoryPerformancePoint = "PerformancePoint";
        private const string SubCategorySearch = "Search";
        private const string SubCategoryStateService = "State Service";
        private const string SubCategoryUsageAndHealth = "Usage and Health Data Collection";
        private const string SubCategoryVisio = "Visio";
        private const string SubCategoryWebAnalytics = "Web Analytics";
        #endregion

        #region Properties
        /// <summary>
        /// Holds one entry per name given to the constructor, in the same order. The setter lets
        /// callers replace the whole list.
        /// </summary>
        public IList<VssFarmConfigurationOrganizerEntry> Entries { get; set; }
        #endregion

        public VssFarmConfigurationOrganizer(IList<string> fileList)
        {
            // The capacity is preset to the input count because exactly one entry is added per
            // name. A null list throws on Count.
            this.Entries = new List<VssFarmConfigurationOrganizerEntry>(fileList.Count);
            foreach (var file in fileList)
            {
                this.Entries.Add(GetOrganizerEntry(file));
            }
        }

        /// <summary>
        /// Returns the entry for one file name by testing rules from top to bottom and stopping at
        /// the first hit, so order decides between overlapping rules. The exact tests use
        /// Path.GetFileNameWithoutExtension, which drops the directory and only the last extension,
        /// and compare with ==, which is ordinal and case-sensitive. For example,
        /// C:\exports\Get-SPServer.xml reduces to Get-SPServer and yields the description Servers
        /// under Common Configuration Settings. By contrast, get-spserver.xml reduces to
        /// get-spserver and reaches the fallback.
        /// </summary>
        public static VssFarmConfigurationOrganizerEntry GetOrganizerEntry(string filename)
        {
            // Each check recomputes the stripped name from the same input, so the tests are
            // independent and only their order matters. The rules before the farm group each map
            // one exact name to a fixed description in Common Configuration Settings.
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPCustomLayoutsPage")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Custom layout information", CategoryCommonConfig);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPDesignerSettings")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "SharePoint Designer access settings", CategoryCommonConfig);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPAlternateURL")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Alternate access mappings", CategoryCommonConfig);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPContentDatabase")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Content databases", CategoryCommonConfig);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPDatabase")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Database properties", CategoryCommonConfig);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPProduct")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Installed SharePoint products", CategoryCommonConfig);
            }
            // Both farm exports share the Farm Information subcategory and get no description.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPFarm") || (Path.GetFileNameWithoutExtension(filename) == "Get-SPFarmConfig"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonConfig, SubCategoryFarmInformation);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPServer")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Servers", CategoryCommonConfig);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPFeature")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Installed features", CategoryCommonConfig);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPWebTemplate")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Site templates", CategoryCommonConfig);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPSolution")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Deployed solutions", CategoryCommonConfig);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPUserSolution")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Sandboxed solutions", CategoryCommonConfig);
            }
            // Token issuer and trusted root authority exports are grouped under Claims
            // Authentication.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPTrustedIdentityTokenIssuer") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPTrustedServiceTokenIssuer") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPTrustedRootAuthority"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonConfig, SubCategoryClaimsAuthentication);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPHelpCollection")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Installed help", CategoryCommonConfig);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPLogLevel")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Logging levels", CategoryCommonConfig);
            }
            // Site, site administration and site subscription exports go under Sites in the Farm.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPSite") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPSiteAdministration") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPSiteSubscription"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonConfig, SubCategorySitesInFarm);
            }
            // Diagnostic exports go under the ULS Logging subcategory.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPDiagnosticConfig") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPDiagnosticsPerformanceCounter") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPDiagnosticsProvider"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonConfig, SubCategoryUlsLogging);
            }
            // Managed account, process account and shell admin exports go under Configuration
            // Database Accounts.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPManagedAccount") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPProcessAccount") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPShellAdmin"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonConfig, SubCategoryConfigDbAccounts);
            }
            // Claim provider exports are listed here, so they land under Certificate Authority
            // rather than Claims Authentication.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPCertificateAuthority") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPClaimProvider") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPClaimProviderManager"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonConfig, SubCategoryCertificateAuthority);
            }
            // Deployment job and deployment path exports share the Content Deployment Jobs
            // subcategory.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPContentDeploymentJob") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPContentDeploymentPath"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonConfig, SubCategoryContentDeploymentJobs);
            }
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPMobileMessagingAccount")
            {
                // Uses the cmdlet name as the description. That matches what the fallback at the
                // end would produce for this file, in the same category.
                return new VssFarmConfigurationOrganizerEntry(filename, "Get-SPMobileMessagingAccount", CategoryCommonConfig);
            }
            // Rules from here through the service host check use the Common Service Infrastructure
            // Settings category. The five service application exports share one subcategory.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPServiceApplication") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPServiceApplicationPool") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPServiceApplicationProxy") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPServiceApplicationProxyGroup") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPServiceApplicationEndpoint"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcInfrastructure, SubCategoryServiceApps);
            }
            // The service instance export gets a fixed description in the infrastructure category.
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPServiceInstance")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Services running", CategoryCommonSvcInfrastructure);
            }
            // InfoPath forms service, form template and user agent exports go under InfoPath Form
            // Services.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPInfoPathFormsService") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPInfoPathFormTemplate") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPInfoPathUserAgent"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcInfrastructure, SubCategoryInfoPathServices);
            }
            // Service host configuration is the last rule in the infrastructure category.
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPServiceHostConfig")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Common web service settings", CategoryCommonSvcInfrastructure);
            }
            // Every rule from here on uses the Common Service Application Settings category,
            // except the web application prefix and the fallback.
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPAccessServiceApplication")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Access Services service application", CategoryCommonSvcAppSettings);
            }
            // Topology service application and proxy exports go under Application Discovery and
            // Load Balancer.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPTopologyServiceApplication") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPTopologyServiceApplicationProxy"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategoryAppDiscovery);
            }
            // Data connection file exports are filed under Business Data Connectivity.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPDataConnectionFile") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPDataConnectionFileDependent"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategoryBdc);
            }
            // This group also holds the InfoPath web service proxy and managed path exports, so
            // those two land under Excel as well.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPExcelBlockedFileType") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPExcelDataConnectionLibrary") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPExcelDataProvider") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPExcelFileLocation") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPExcelServiceApplication") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPExcelUserDefinedFunction") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPInfoPathWebServiceProxy") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPManagedPath"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategoryExcel);
            }
            // The taxonomy session export is the only one mapped here by exact name. Suffixed
            // metadata exports reach this subcategory later, by prefix.
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPTaxonomySession")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategoryManagedMetadata);
            }
            // PerformancePoint secure data, service application and trusted location exports share
            // one subcategory.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPPerformancePointSecureDataValues") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPPerformancePointServiceApplication") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPPerformancePointServiceApplicationTrustedLocation"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategoryPerformancePoint);
            }
            // These exact names cover search exports without a suffix. Keyword exports that carry
            // a dash and a suffix are caught by the prefix test further down.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchAdministrationComponent") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchCrawlContentSource") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchCrawlCustomConnector") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchCrawlDatabase") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchCrawlExtension") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchCrawlMapping") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchCrawlRule") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchCrawlTopology") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchExtendedClickThroughExtractorJobDefinition") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchExtendedConnectorProperty") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchExtendedQueryProperty") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchLanguageResourcePhrase") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchMetadataCategory") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchMetadataCrawledProperty") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchMetadataManagedProperty") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchMetadataMapping") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchPropertyDatabase") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchQueryAuthority") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchQueryDemoted") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchQueryAndSiteSettingsService") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchQueryAndSiteSettingsServiceInstance") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchQueryAndSiteSettingsServiceProxy") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchService") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchServiceInstance") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPSearchService") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPSearchServiceInstance") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchQueryScope") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchQueryScopeRule") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchQuerySuggestionCandidates") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchQueryTopology") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchRankingModel") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchSecurityTrimmer") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchServiceApplication") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchServiceApplicationProxy") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPEnterpriseSearchSiteHitRule"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategorySearch);
            }
            // Security token service configuration gets a fixed description and no subcategory.
            if (Path.GetFileNameWithoutExtension(filename) == "Get-SPSecurityTokenServiceConfig")
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Security Token", CategoryCommonSvcAppSettings);
            }
            // Session state and state service exports share the State Service subcategory.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPSessionStateService") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPStateServiceApplication") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPStateServiceApplicationProxy") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPStateServiceDatabase"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategoryStateService);
            }
            // Usage application, usage definition and usage service exports go under Usage and
            // Health Data Collection.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPUsageApplication") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPUsageDefinition") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPUsageService"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategoryUsageAndHealth);
            }
            // All five Visio exports share the Visio subcategory.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPVisioExternalData") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPVisioPerformance") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPVisioSafeDataProvider") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPVisioServiceApplication") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPVisioServiceApplicationProxy"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategoryVisio);
            }
            // Mixes two exact tests with two prefix tests. The prefix tests use the raw filename,
            // so they are case-sensitive and match only when no directory precedes the name.
            // Get-SPWebAnalyticsServiceApplication-1.xml matches, but
            // C:\exports\Get-SPWebAnalyticsServiceApplication-1.xml falls through to the fallback.
            // The proxy prefix needs its own test because the first prefix requires a dash right
            // after Application. A null filename passes every exact test above and throws here on
            // StartsWith.
            if ((Path.GetFileNameWithoutExtension(filename) == "Get-SPWebApplicationHttpThrottlingMonitor") ||
                (Path.GetFileNameWithoutExtension(filename) == "Get-SPWebPartPack") ||
                filename.StartsWith("Get-SPWebAnalyticsServiceApplication-") ||
                filename.StartsWith("Get-SPWebAnalyticsServiceApplicationProxy-"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategoryWebAnalytics);
            }
            // Keyword exports with a suffix join Search. A bare
            // Get-SPEnterpriseSearchQueryKeyword.xml has no dash after Keyword, so it misses this
            // test and every exact test, and ends at the fallback.
            if (filename.StartsWith("Get-SPEnterpriseSearchQueryKeyword-"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategorySearch);
            }
            // Metadata application and proxy exports with a suffix go under Managed Metadata, the
            // same subcategory the exact taxonomy session test feeds above.
            if (filename.StartsWith("Get-SPMetadataServiceApplication-") || filename.StartsWith("Get-SPMetadataServiceApplicationProxy-"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, null, CategoryCommonSvcAppSettings, SubCategoryManagedMetadata);
            }
            // Web application exports with a suffix, such as Get-SPWebApplication-80.xml, get a
            // fixed description under Common Configuration Settings. The throttling monitor export
            // was already matched above, and it has no dash after Get-SPWebApplication anyway.
            if (filename.StartsWith("Get-SPWebApplication-"))
            {
                return new VssFarmConfigurationOrganizerEntry(filename, "Web application information", CategoryCommonConfig);
            }
            // This is the fallback for unmatched names. The stripped name becomes the description
            // under Common Configuration Settings: for example, Get-SPFoo.xml gives the
            // description Get-SPFoo.
            return new VssFarmConfigurationOrganizerEntry(filename, Path.GetFileNameWithoutExtension(filename), CategoryCommonConfig);
        }
    }
}
