/*
 * Fills a PipelineQueue with PipelineDescriptors, each pairing a SharePoint PowerShell command
 * pipeline that this class builds but never invokes with a name for it. BuildPipelineDescriptors
 * first runs three inventory queries at once: web applications, service applications and service
 * application proxies. It uses their results to add one pipeline per matching Id, and the rest of
 * the pipelines are fixed cmdlet names or piped chains. Optional cmdlet groups are enqueued only
 * when IsPSCommandInstalled finds their probe cmdlet through Get-Command. Every PowerShell
 * instance, including the throwaway inventory and probe instances, comes from the helper using the
 * one RunspacePool given to the constructor, and descriptors are enqueued in the order the method
 * builds them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Melretro.Dorvetro.Service.Backup.VSS.Helpers;

namespace Melretro.Dorvetro.Service.Backup.VSS.Backup.PowerShell
{
    /// <summary>
    /// Keeps no state beyond the queue it writes to and the pool it draws PowerShell instances
    /// from. Both are stored as given and used by every method, so they must be ready before
    /// BuildPipelineDescriptors is called.
    /// </summary>
    internal sealed class PipelineProducer
    {
        private readonly PipelineQueue pipelineQueue;

        private readonly RunspacePool runspacePool;

        internal PipelineProducer(PipelineQueue pipelineQueue, RunspacePool runspacePool)
        {
            this.pipelineQueue = pipelineQueue;
            this.runspacePool = runspacePool;
        }

        /// <summary>
        /// Builds and enqueues every descriptor in one synchronous pass. How many are enqueued
        /// depends on the farm: one per web application, one per service application or proxy whose
        /// TypeName matches, plus the fixed entries, minus any gated group whose probe cmdlet is
        /// absent. Each probe is an extra Get-Command invocation made while building, not while the
        /// queued pipelines run.
        /// </summary>
        internal void BuildPipelineDescriptors()
        {
            // One instance runs the three inventory commands in turn and is then disposed. Its
            // results are kept in local collections for the per-Id loops further down, which reuse
            // them instead of querying again.
            var pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);

            ICollection<PSObject> webApps = pwsh.AddCommand("Get-SPWebApplication").Invoke();
            // Clearing the command list before the next AddCommand stops the following Invoke from
            // piping the previous cmdlet into the new one. Without it, the second call would run
            // Get-SPWebApplication | Get-SPServiceApplication.
            pwsh.Commands.Clear();
            ICollection<PSObject> serviceApplications = pwsh.AddCommand("Get-SPServiceApplication").Invoke();
            pwsh.Commands.Clear();
            ICollection<PSObject> serviceAppProxies = pwsh.AddCommand("Get-SPServiceApplicationProxy").Invoke();
            // Invoke has already returned fully built collections, so the three result sets stay
            // usable after this instance is disposed.
            pwsh.Dispose();

            //foreach web app
            if (webApps != null)
            {
                // Each web application gets its own descriptor that fetches it again by Id. The Id
                // is put into the name so the names differ, so an application whose Id prints as X
                // becomes "Get-SPWebApplication-X".
                foreach (PSObject webApp in webApps)
                {
                    // A fresh instance is needed on every iteration because the descriptor keeps
                    // the PowerShell object. Reusing one would stack the commands for every web
                    // application into a single pipeline.
                    pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                    // If a returned object has no Id property, the indexer yields null and reading
                    // .Value throws. A null Value throws at the ToString call below.
                    var id = webApp.Properties["Id"].Value;
                    pwsh.AddCommand("Get-SPWebApplication").AddParameter("-Id", id.ToString());

                    // The third constructor argument is null for every descriptor this class
                    // creates.
                    var descriptor = new PipelineDescriptor(pwsh, $"Get-SPWebApplication-{id}", null);
                    this.pipelineQueue.Enqueue(descriptor);
                }
            }

            //get-spcustomlayoutspage
            pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
            // Piping Get-SPWebApplication into the second cmdlet makes one descriptor cover every
            // web application in a single pipeline, unlike the per-Id loop above, which makes one
            // descriptor per application.
            this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPWebApplication").AddCommand("Get-SPCustomLayoutsPage"), "Get-SPCustomLayoutsPage", null));

            //get-spdesignersettings
            pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
            this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPWebApplication").AddCommand("Get-SPDesignerSettings"), "Get-SPDesignerSettings", null));

            //get sp singles
            this.BuildSimplePipelineDescriptor("Get-SPAlternateURL");
            // Each single-cmdlet entry goes through the helper, which creates its own instance and
            // names the descriptor after the cmdlet.
            this.BuildSimplePipelineDescriptor("Get-SPContentDatabase");
            this.BuildSimplePipelineDescriptor("Get-SPDatabase");
            this.BuildSimplePipelineDescriptor("Get-SPProduct");
            this.BuildSimplePipelineDescriptor("Get-SPFarm");
            this.BuildSimplePipelineDescriptor("Get-SPFarmConfig");
            this.BuildSimplePipelineDescriptor("Get-SPServer");
            this.BuildSimplePipelineDescriptor("Get-SPFeature");
            this.BuildSimplePipelineDescriptor("Get-SPWebTemplate");

            //solutions
            this.BuildSimplePipelineDescriptor("Get-SPSolution");

            //get-spusersolution
            pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
            // Get-SPSite output feeds Get-SPUserSolution, so this one descriptor covers every site
            // that the first cmdlet returns.
            this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPSite").AddCommand("Get-SPUserSolution"), "Get-SPUserSolution", null));

            //authentications
            this.BuildSimplePipelineDescriptor("Get-SPTrustedIdentityTokenIssuer");
            this.BuildSimplePipelineDescriptor("Get-SPTrustedServiceTokenIssuer");
            this.BuildSimplePipelineDescriptor("Get-SPTrustedRootAuthority");

            //misc
            this.BuildSimplePipelineDescriptor("Get-SPHelpCollection");
            this.BuildSimplePipelineDescriptor("Get-SPLogLevel");
            this.BuildSimplePipelineDescriptor("Get-SPSite");
            this.BuildSimplePipelineDescriptor("Get-SPSiteAdministration");
            this.BuildSimplePipelineDescriptor("Get-SPSiteSubscription");
            this.BuildSimplePipelineDescriptor("Get-SPDiagnosticConfig");
            this.BuildSimplePipelineDescriptor("Get-SPDiagnosticsPerformanceCounter");
            this.BuildSimplePipelineDescriptor("Get-SPDiagnosticsProvider");
            this.BuildSimplePipelineDescriptor("Get-SPManagedAccount");
            this.BuildSimplePipelineDescriptor("Get-SPProcessAccount");
            this.BuildSimplePipelineDescriptor("Get-SPShellAdmin");
            this.BuildSimplePipelineDescriptor("Get-SPCertificateAuthority");

            //claims
            this.BuildSimplePipelineDescriptor("Get-SPClaimProvider");
            this.BuildSimplePipelineDescriptor("Get-SPClaimProviderManager");

            //content deployment jobs
            if (IsPSCommandInstalled("Get-SPContentDeploymentJob"))
            {
                // Both content deployment cmdlets depend on the probe of the first one only.
                // Get-SPContentDeploymentPath is not checked on its own.
                this.BuildSimplePipelineDescriptor("Get-SPContentDeploymentJob");
                this.BuildSimplePipelineDescriptor("Get-SPContentDeploymentPath");
            }

            //mobile messaging
            pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
            // Like the other web-application chains, this runs the second cmdlet against each web
            // application inside one pipeline.
            this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPWebApplication").AddCommand("Get-SPMobileMessagingAccount"), "Get-SPMobileMessagingAccount", null));

            //service applications
            this.BuildSimplePipelineDescriptor("Get-SPServiceApplication");
            this.BuildSimplePipelineDescriptor("Get-SPServiceApplicationPool");
            this.BuildSimplePipelineDescriptor("Get-SPServiceApplicationProxy");
            this.BuildSimplePipelineDescriptor("Get-SPServiceApplicationProxyGroup");
            pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
            // Service application output is piped in, so endpoints are collected for every service
            // application in one descriptor.
            this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPServiceApplication").AddCommand("Get-SPServiceApplicationEndpoint"), "Get-SPServiceApplicationEndpoint", null));
            this.BuildSimplePipelineDescriptor("Get-SPServiceInstance");

            //infopath tasks
            if (IsPSCommandInstalled("Get-SPInfoPathFormsService"))
            {
                // All four InfoPath entries, including the piped web service proxy chain, rest on
                // the probe for Get-SPInfoPathFormsService.
                this.BuildSimplePipelineDescriptor("Get-SPInfoPathFormsService");
                this.BuildSimplePipelineDescriptor("Get-SPInfoPathFormTemplate");
                this.BuildSimplePipelineDescriptor("Get-SPInfoPathUserAgent");
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPWebApplication").AddCommand("Get-SPInfoPathWebServiceProxy"), "Get-SPInfoPathWebServiceProxy", null));
            }

            //service host tasks
            this.BuildSimplePipelineDescriptor("Get-SPServiceHostConfig");

            //topology tasks
            this.BuildSimplePipelineDescriptor("Get-SPTopologyServiceApplication");
            this.BuildSimplePipelineDescriptor("Get-SPTopologyServiceApplicationProxy");

            //data connection file tasks
            if (IsPSCommandInstalled("Get-SPDataConnectionFile"))
            {
                this.BuildSimplePipelineDescriptor("Get-SPDataConnectionFile");
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                // The dependents chain takes the data connection files returned by the first
                // cmdlet as its input, so it is enqueued only inside the same probe.
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPDataConnectionFile").AddCommand("Get-SPDataConnectionFileDependent"), "Get-SPDataConnectionFileDependent", null));
            }

            //managed path tasks
            pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
            this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPWebApplication").AddCommand("Get-SPManagedPath"), "Get-SPManagedPath", null));

            //taxonomy tasks
            if (IsPSCommandInstalled("Get-SPTaxonomySession"))
            {
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                // Unlike most gated groups, only the piped descriptor is enqueued here.
                // Get-SPTaxonomySession receives Get-SPSite output rather than running alone.
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPSite").AddCommand("Get-SPTaxonomySession"), "Get-SPTaxonomySession", null));
            }

            //performance point tasks
            if (IsPSCommandInstalled("Get-SPPerformancePointServiceApplication"))
            {
                this.BuildSimplePipelineDescriptor("Get-SPPerformancePointServiceApplication");
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                // The secure data values chain receives PerformancePoint service applications as
                // input, after the standalone listing above.
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPPerformancePointServiceApplication").AddCommand("Get-SPPerformancePointSecureDataValues"), "Get-SPPerformancePointSecureDataValues", null));
            }

            //security token service tasks
            this.BuildSimplePipelineDescriptor("Get-SPSecurityTokenServiceConfig");

            //state service tasks
            if (IsPSCommandInstalled("Get-SPSessionStateService"))
            {
                // The four state service cmdlets are gated on the session state cmdlet alone.
                this.BuildSimplePipelineDescriptor("Get-SPSessionStateService");
                this.BuildSimplePipelineDescriptor("Get-SPStateServiceApplication");
                this.BuildSimplePipelineDescriptor("Get-SPStateServiceApplicationProxy");
                this.BuildSimplePipelineDescriptor("Get-SPStateServiceDatabase");
            }

            //usage service tasks
            this.BuildSimplePipelineDescriptor("Get-SPUsageApplication");
            this.BuildSimplePipelineDescriptor("Get-SPUsageDefinition");
            this.BuildSimplePipelineDescriptor("Get-SPUsageService");

            // Unlike the metadata loops further down, the web analytics loops do not probe for
            // their cmdlets. If no inventory object has a matching TypeName, nothing is enqueued.
            // A missing TypeName property throws when .Value is read, and a non-string value
            // throws at the cast.
            if (serviceApplications != null)
            {
                //web analytics service/web analytic service proxy tasks
                foreach (PSObject member in serviceApplications.Where(sa => ((string)sa.Properties["TypeName"].Value) == "Web Analytics Service Application"))
                {
                    pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                    var id = member.Properties["Id"].Value;
                    pwsh.AddCommand("Get-SPWebAnalyticsServiceApplication").AddParameter("-Id", id.ToString());
                    var descriptor = new PipelineDescriptor(pwsh, $"Get-SPWebAnalyticsServiceApplication-{id}", null);
                    this.pipelineQueue.Enqueue(descriptor);
                }
            }

            // Same pattern as the service application loop, applied to the proxy inventory with
            // the proxy TypeName.
            if (serviceAppProxies != null)
            {
                //web analytics service proxy tasks
                foreach (PSObject member in serviceAppProxies.Where(sa => ((string)sa.Properties["TypeName"].Value) == "Web Analytics Service Application Proxy"))
                {
                    // A new instance per proxy keeps each descriptor's pipeline to a single
                    // command with its own Id.
                    pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                    var id = member.Properties["Id"].Value;
                    pwsh.AddCommand("Get-SPWebAnalyticsServiceApplicationProxy").AddParameter("-Id", id.ToString());
                    var descriptor = new PipelineDescriptor(pwsh, $"Get-SPWebAnalyticsServiceApplicationProxy-{id}", null);
                    this.pipelineQueue.Enqueue(descriptor);
                }
            }

            //SLS tasks
            pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
            // HTTP throttling monitors are read per web application through the piped chain.
            this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPWebApplication").AddCommand("Get-SPWebApplicationHttpThrottlingMonitor"), "Get-SPWebApplicationHttpThrottlingMonitor", null));

            //WSP Tasks
            this.BuildSimplePipelineDescriptor("Get-SPWebPartPack");

            //Search application tasks
            this.BuildSimplePipelineDescriptor("Get-SPSearchService");
            this.BuildSimplePipelineDescriptor("Get-SPSearchServiceInstance");

            //access application tasks
            if (IsPSCommandInstalled("Get-SPAccessServiceApplication"))
            {
                // Only the standalone listing is queued for this group, with no piped follow-ups.
                this.BuildSimplePipelineDescriptor("Get-SPAccessServiceApplication");
            }

            //excel application tasks
            if (IsPSCommandInstalled("Get-SPExcelServiceApplication"))
            {
                this.BuildSimplePipelineDescriptor("Get-SPExcelServiceApplication");
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                // Each of the five Excel follow-up chains gets its own instance. Reusing pwsh
                // without a new one would keep appending commands to the previous descriptor's
                // pipeline.
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPExcelServiceApplication").AddCommand("Get-SPExcelBlockedFileType"), "Get-SPExcelBlockedFileType", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPExcelServiceApplication").AddCommand("Get-SPExcelDataConnectionLibrary"), "Get-SPExcelDataConnectionLibrary", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPExcelServiceApplication").AddCommand("Get-SPExcelDataProvider"), "Get-SPExcelDataProvider", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPExcelServiceApplication").AddCommand("Get-SPExcelFileLocation"), "Get-SPExcelFileLocation", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPExcelServiceApplication").AddCommand("Get-SPExcelUserDefinedFunction"), "Get-SPExcelUserDefinedFunction", null));
            }

            //visio application tasks
            if (IsPSCommandInstalled("Get-SPVisioServiceApplication"))
            {
                // The Visio group adds two standalone listings and three chains fed by
                // Get-SPVisioServiceApplication.
                this.BuildSimplePipelineDescriptor("Get-SPVisioServiceApplication");
                this.BuildSimplePipelineDescriptor("Get-SPVisioServiceApplicationProxy");
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPVisioServiceApplication").AddCommand("Get-SPVisioExternalData"), "Get-SPVisioExternalData", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPVisioServiceApplication").AddCommand("Get-SPVisioPerformance"), "Get-SPVisioPerformance", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPVisioServiceApplication").AddCommand("Get-SPVisioSafeDataProvider"), "Get-SPVisioSafeDataProvider", null));
            }

            //metadata service/metadata service proxy tasks
            if (IsPSCommandInstalled("Get-SPMetadataServiceApplication"))
            {
                // Both metadata loops run only when the metadata cmdlet exists. The application
                // loop matches on "Managed Metadata Service" and the proxy loop on "Managed
                // Metadata Service Connection".
                if (serviceApplications != null)
                {
                    foreach (PSObject member in serviceApplications.Where(sa => ((string)sa.Properties["TypeName"].Value) == "Managed Metadata Service"))
                    {
                        // One descriptor per matching application, named with its Id in the same
                        // way as the web application loop.
                        pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                        var id = member.Properties["Id"].Value;
                        pwsh.AddCommand("Get-SPMetadataServiceApplication").AddParameter("-Id", id.ToString());
                        var descriptor = new PipelineDescriptor(pwsh, $"Get-SPMetadataServiceApplication-{id}", null);
                        this.pipelineQueue.Enqueue(descriptor);
                    }
                }

                if (serviceAppProxies != null)
                {
                    foreach (PSObject member in serviceAppProxies.Where(sa => ((string)sa.Properties["TypeName"].Value) == "Managed Metadata Service Connection"))
                    {
                        // One descriptor per matching proxy. The name prefix differs from the
                        // application loop, so the same Id printed in both would still give
                        // distinct names.
                        pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                        var id = member.Properties["Id"].Value;
                        pwsh.AddCommand("Get-SPMetadataServiceApplicationProxy").AddParameter("-Id", id.ToString());
                        var descriptor = new PipelineDescriptor(pwsh, $"Get-SPMetadataServiceApplicationProxy-{id}", null);
                        this.pipelineQueue.Enqueue(descriptor);
                    }
                }
            }

            //new search service tasks
            if (IsPSCommandInstalled("Get-SPEnterpriseSearchServiceApplication"))
            {
                // Everything below depends on the enterprise search service application cmdlet.
                // The piped entries all start from its output.
                this.BuildSimplePipelineDescriptor("Get-SPEnterpriseSearchServiceApplication");
                this.BuildSimplePipelineDescriptor("Get-SPEnterpriseSearchServiceApplicationProxy");
                this.BuildSimplePipelineDescriptor("Get-SPEnterpriseSearchSiteHitRule");
                this.BuildSimplePipelineDescriptor("Get-SPEnterpriseSearchQueryAndSiteSettingsService");
                this.BuildSimplePipelineDescriptor("Get-SPEnterpriseSearchQueryAndSiteSettingsServiceInstance");
                this.BuildSimplePipelineDescriptor("Get-SPEnterpriseSearchQueryAndSiteSettingsServiceProxy");
                this.BuildSimplePipelineDescriptor("Get-SPEnterpriseSearchService");
                this.BuildSimplePipelineDescriptor("Get-SPEnterpriseSearchServiceInstance");
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchAdministrationComponent"), "Get-SPEnterpriseSearchAdministrationComponent", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchCrawlContentSource"), "Get-SPEnterpriseSearchCrawlContentSource", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchCrawlCustomConnector"), "Get-SPEnterpriseSearchCrawlCustomConnector", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchCrawlDatabase"), "Get-SPEnterpriseSearchCrawlDatabase", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchCrawlExtension"), "Get-SPEnterpriseSearchCrawlExtension", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchCrawlMapping"), "Get-SPEnterpriseSearchCrawlMapping", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchCrawlRule"), "Get-SPEnterpriseSearchCrawlRule", null));
                // These three extended cmdlets are also probed one by one, so each is queued only
                // when both it and the enclosing search cmdlet are found.
                if (IsPSCommandInstalled("Get-SPEnterpriseSearchExtendedClickThroughExtractorJobDefinition"))
                {
                    pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                    this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchExtendedClickThroughExtractorJobDefinition"), "Get-SPEnterpriseSearchExtendedClickThroughExtractorJobDefinition", null));
                }

                if (IsPSCommandInstalled("Get-SPEnterpriseSearchExtendedConnectorProperty"))
                {
                    pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                    this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchExtendedConnectorProperty"), "Get-SPEnterpriseSearchExtendedConnectorProperty", null));
                }

                if (IsPSCommandInstalled("Get-SPEnterpriseSearchExtendedQueryProperty"))
                {
                    pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                    this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchExtendedQueryProperty"), "Get-SPEnterpriseSearchExtendedQueryProperty", null));
                }
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchMetadataCategory"), "Get-SPEnterpriseSearchMetadataCategory", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchMetadataCrawledProperty"), "Get-SPEnterpriseSearchMetadataCrawledProperty", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchMetadataManagedProperty"), "Get-SPEnterpriseSearchMetadataManagedProperty", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchMetadataMapping"), "Get-SPEnterpriseSearchMetadataMapping", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchPropertyDatabase"), "Get-SPEnterpriseSearchPropertyDatabase", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchQueryAuthority"), "Get-SPEnterpriseSearchQueryAuthority", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchQueryDemoted"), "Get-SPEnterpriseSearchQueryDemoted", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchQueryScope"), "Get-SPEnterpriseSearchQueryScope", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                // A three-stage pipeline: search applications feed query scopes, which in turn
                // feed scope rules.
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchQueryScope").AddCommand("Get-SPEnterpriseSearchQueryScopeRule"), "Get-SPEnterpriseSearchQueryScopeRule", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchQuerySuggestionCandidates"), "Get-SPEnterpriseSearchQuerySuggestionCandidates", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchQueryTopology"), "Get-SPEnterpriseSearchQueryTopology", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchCrawlTopology"), "Get-SPEnterpriseSearchCrawlTopology", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchRankingModel"), "Get-SPEnterpriseSearchRankingModel", null));
                pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
                this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand("Get-SPEnterpriseSearchServiceApplication").AddCommand("Get-SPEnterpriseSearchSecurityTrimmer"), "Get-SPEnterpriseSearchSecurityTrimmer", null));
            }
        }

        /// <summary>
        /// Creates a separate instance on each call and uses the cmdlet name as the descriptor
        /// name. Calling it twice with the same name, as happens for Get-SPSite and the two service
        /// application cmdlets, gives equal names for different inventory entries versus queued
        /// entries only where the names match exactly.
        /// </summary>
        private void BuildSimplePipelineDescriptor(string commandName)
        {
            var pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool);
            this.pipelineQueue.Enqueue(new PipelineDescriptor(pwsh.AddCommand(commandName), commandName, null));
        }

        /// <summary>
        /// Runs Get-Command with the name as a positional argument and treats any returned object
        /// as installed. A name that is not found produces no output objects, so the result is
        /// false. The using block disposes the instance on both paths, including the early return
        /// inside it.
        /// </summary>
        private bool IsPSCommandInstalled(string commandName)
        {
            using (var pwsh = PowerShellHelper.CreateNewSharePointPowerShell(runspacePool))
            {
                pwsh.AddCommand("Get-Command")
                    .AddArgument(commandName);
                if (pwsh.Invoke().Count > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
