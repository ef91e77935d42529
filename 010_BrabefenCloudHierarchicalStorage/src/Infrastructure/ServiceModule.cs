/*
 * Wires the hierarchical storage service's dependencies into a Unity container when the extension
 * is added. Initialize registers serializers, retry policies, tenant and user providers, tracing
 * and a service catalog cache, then branches on cloud mode. In cloud mode it builds a
 * configuration manager that merges local and remote settings, logs in with the system identity,
 * and picks a file storage backend from a setting; otherwise it registers local providers. Order
 * matters: the catalog, retry factory and configuration manager must be registered before the
 * cloud branch resolves them, and every AutoMapper profile must be registered before the mapper is
 * built. Defining CODE_ANALYSIS keeps the conditional SuppressMessage attributes in the build.
 */
#define CODE_ANALYSIS

using System;
using System.Linq;
using System.Web;
using AutoMapper;
using Brabefen.Cloud.AppInsights;
using Brabefen.Cloud.Audit.Client;
using Brabefen.Cloud.Authorization.Client;
using Brabefen.Cloud.Core.Identity;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Configuration;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.FileStorage.Azure;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;
using Brabefen.Cloud.Interception.Unity;
using Brabefen.Cloud.Retry.EnterpriseLibrary;
using Brabefen.Cloud.Valet;
using Brabefen.Cloud.Valet.Contracts;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.EnvironmentSettings;
using Microsoft.Practices.Unity;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Client.Helper;

namespace Brabefen.Cloud.HierarchicalStorage.Service.Infrastructure
{
    /// <summary>
    /// Unity extension whose Initialize does all registration; the remaining static helpers build
    /// clients and are called only from here.
    /// </summary>
    public class ServiceModule : UnityContainerExtension
    {
        /// <summary>
        /// Initializes the extension.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        protected override void Initialize()
        {
            // Registered under a name because Unity's ResolveAll, used when the mapper is built,
            // returns only named registrations.
            this.Container.RegisterInstance<Profile>("ServiceAutoMapperProfile", new ServiceAutoMapperProfile());

            // Open generic mappings, so any closed IToJson<T> or IFromJson<T> resolves to the
            // matching closed implementation.
            this.Container.RegisterType(typeof(IToJson<>), typeof(ToJson<>));
            this.Container.RegisterType(typeof(IFromJson<>), typeof(FromJson<>));

            this.Container.RegisterType<IJsonSerializer, Core.Server.Utilities.JsonSerializer>();
            this.Container.RegisterInstance((IAppInsightsClient)new AppInsightsClient());

            // The factory runs on each resolve, after Initialize has finished, so it sees the
            // ITraceEventProvider registered further down. It resolves from the extension's
            // container, not the container passed in as c.
            this.Container.RegisterType<IRetryPolicy, EnterpriseRetry>(
                new InjectionFactory(
                    (c, t, s) =>
                            new EnterpriseRetry(
                                this.Container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "ResiliencyComponent")),
                                "defaultRetry",
                                5,
                                TimeSpan.FromSeconds(1),
                                TimeSpan.FromSeconds(2),
                                TimeSpan.FromSeconds(5),
                                TimeSpan.FromMinutes(5),
                                TimeSpan.FromMinutes(2))));

            this.Container.RegisterType<IRetryFactory, EnterpriseRetryFactory>(
                new InjectionFactory(
                    (c, t, s) =>
                            new EnterpriseRetryFactory(
                                this.Container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "ResiliencyComponent")))));

            // set up core server factory
            var coreServiceFactory = new CoreServiceFactory(this.Container);
            // Cloud-mode defaults. The non-cloud branch registers these interfaces again, and
            // those later registrations replace these.
            this.Container.RegisterInstance<ITenantProvider>(new ClaimsTenantProvider(), new HierarchicalLifetimeManager());
            this.Container.RegisterInstance<IUserContextProvider>(new ClaimsUserContextProvider(), new HierarchicalLifetimeManager());
            this.Container.RegisterInstance<ICoreServiceFactory>(coreServiceFactory, new HierarchicalLifetimeManager());
            this.Container.RegisterInstance<ITraceManager>(new TraceManager(coreServiceFactory));
            // The non-cloud branch overrides this mapping with ComponentTraceEventProvider.
            this.Container.RegisterType<ITraceEventProvider, AppInsightTraceEventProvider>(new InjectionProperty("AppName", "Hierarchical Storage Service"));

            // The catalog is configured from local settings only, because the remote configuration
            // manager itself needs the catalog to find its service.
            var serviceCatalogOptions = GetServiceCatalogOptions(new LocalConfigurationManager());
            this.Container.RegisterInstance(typeof(IServiceCatalogProvider), new ServiceCatalogCache(serviceCatalogOptions));

            if (AppSettings.IsCloudMode())
            {
                // Authenticates synchronously at startup. Any failure here propagates out of
                // Initialize and aborts container setup.
                var compositeConfigManager = GetCompositeConfigurationManager(
                    new LocalConfigurationManager(),
                    this.Container.Resolve<IServiceCatalogProvider>(),
                    this.Container.Resolve<IRetryFactory>(),
                    this.Container.Resolve<ITraceManager>());

                // The variable is typed IConfigurationManager, so this registers the composite
                // under that interface. Every later Resolve<IConfigurationManager> in this branch
                // gets it.
                this.Container.RegisterInstance(compositeConfigManager);

                // Blocks on the async login and Valet lookup. The client must be registered before
                // ConfigureFileStorage, whose Azure path resolves IValetClient.
                this.Container.RegisterInstance(
                    ConfigureValetClientWithAppIdentityAsync(
                        this.Container.Resolve<IServiceCatalogProvider>(),
                        this.Container.Resolve<IConfigurationManager>(),
                        this.Container.Resolve<IRetryFactory>()).ConfigureAwait(false).GetAwaiter().GetResult());

                ConfigureFileStorage(this.Container, this.Container.Resolve<IConfigurationManager>());
            }
            else
            {
                // Every request gets the same fixed tenant name instead of one read from claims.
                this.Container.RegisterInstance<ITenantProvider>(new FauxTenantProvider("Brabefen"));
                this.Container.RegisterInstance<IUserContextProvider>(new WinUserContextProvider());
                this.Container.RegisterType<ITraceEventProvider, ComponentTraceEventProvider>(new InjectionProperty("AppName", "Hierarchical Storage Service"));

                // Outside cloud mode, settings come only from the application configuration, with
                // no remote service.
                this.Container.RegisterInstance(
                    typeof(IConfigurationManager),
                    new ApplicationConfigurationManager(coreServiceFactory));

                this.Container.RegisterInstance(
                    typeof(IFileStorageFactory),
                    new FileStorageFactory(
                        this.Container.Resolve<IConfigurationManager>(),
                        this.Container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "FileStorageComponent"))));
            }

            // Registration of AutoMapper's IMapper with the loaded Profiles for the dependancy injection container.
            var mapperConfig = new MapperConfiguration(cfg =>
            {
                // MapperConfiguration runs this delegate during construction, so only profiles
                // registered by this point are included.
                foreach (var prof in this.Container.ResolveAll<Profile>().ToList())
                {
                    cfg.AddProfile(prof);
                }
            });

            // CreateMapper returns IMapper, so the mapper is registered as a single shared IMapper
            // instance.
            this.Container.RegisterInstance(mapperConfig.CreateMapper());

            // The factory runs on each resolve, so the audit client picks up the caller's user
            // context at that moment. Outside cloud mode GetAuditServiceClient returns null.
            this.Container.RegisterType<IAuditServiceClient, AuditServiceClient>(
                new InjectionFactory(c => GetAuditServiceClient(this.Container.Resolve<IServiceCatalogProvider>(), this.Container.Resolve<IUserContextProvider>())));
        }

        /// <summary>
        /// Public so other code can build catalog options from any configuration manager. On-prem
        /// mode passes true to RequestHandler; other modes use the parameterless constructor.
        /// </summary>
        public static ServiceCatalogCacheOptions GetServiceCatalogOptions(IConfigurationManager cfg)
        {
            return new ServiceCatalogCacheOptions
            {
                ConfigMgr = cfg,
                InnerHandler = AppSettings.IsOnPremMode() ? new RequestHandler(true) : new RequestHandler()
            };
        }

        /// <summary>
        /// Logs in with the system identity and points a Valet client at the catalog's "Valet" URL.
        /// Any failure, including a malformed URL, is rethrown as a general Exception, with the
        /// cause kept as InnerException.
        /// </summary>
        private static async Task<IValetClient> ConfigureValetClientWithAppIdentityAsync(
            IServiceCatalogProvider serviceCatalogProvider,
            IConfigurationManager configurationManager,
            IRetryFactory retryFactory)
        {
            try
            {
                var authClient = await GetSystemAuthenticationServiceClientAsync(
                                     configurationManager, serviceCatalogProvider, retryFactory).ConfigureAwait(false);
                var valetServiceRoot = new Uri(serviceCatalogProvider.GetService("Valet").Url);

                return new ClientBuilder().CreateValetClient(valetServiceRoot, authClient);
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while creating Valet Client with app identity.", ex);
            }
        }

        /// <summary>
        /// Performs its own system login, separate from the one made for the Valet client, and
        /// builds a resolver that shares the catalog and retry factory. Failures are wrapped in the
        /// same way.
        /// </summary>
        private static async Task<ITenancyStorageResolver> ConfigureTenancyStorageResolverAsync(
            IServiceCatalogProvider serviceCatalogProvider,
            IConfigurationManager configurationManager,
            IRetryFactory retryFactory)
        {
            try
            {
                var authClient = await GetSystemAuthenticationServiceClientAsync(
                                     configurationManager, serviceCatalogProvider, retryFactory).ConfigureAwait(false);

                return new TenancyStorageResolver(serviceCatalogProvider, authClient, retryFactory);
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while creating TenancyStorageResolver with app identity.", ex);
            }
        }

        /// <summary>
        /// Builds the remote environment-settings manager and combines it with the local one. The
        /// builder is given ErrorStrategy.ReportImmediately and ReturnValueOption.NonNull.
        /// </summary>
        private static IConfigurationManager GetCompositeConfigurationManager(
            IConfigurationManager localConfigurationManager,
            IServiceCatalogProvider serviceCatalogProvider,
            IRetryFactory retryFactory,
            ITraceManager traceManager)
        {
            var environmentSettingsServiceBase = serviceCatalogProvider.GetService(EnvironmentSettingsServiceClient.ServiceName).Url;

            var environmentSettingsConfig = new RequestConfig(new Uri(environmentSettingsServiceBase));
            // The system credentials must come from the local configuration here, because the
            // composite manager does not exist yet. The call blocks until login completes.
            var authClient = GetSystemAuthenticationServiceClientAsync(localConfigurationManager, serviceCatalogProvider, retryFactory)
                .GetAwaiter().GetResult();
            // Requests to the environment settings service carry the system client's token.
            var environmentSettingsHandler = new TokenAwareRequestHandler(authClient);
            var environmentTraceEventProvider = traceManager.ConfigurationComponent;

            var environmentSettingsServiceClient =
                new EnvironmentSettingsServiceClient(environmentSettingsConfig, null, environmentSettingsHandler, environmentTraceEventProvider);
            var remoteConfigurationManager = new EnvSettingsServiceConfigurationManager(environmentSettingsServiceClient);

            var compositeBuilder = new CompositeBuilder<IConfigurationManager>();

            return compositeBuilder
                .For(localConfigurationManager, remoteConfigurationManager)
                .WithErrorStrategy(ErrorStrategy.ReportImmediately)
                .HandleReturnValues(ReturnValueOption.NonNull)
                .Build();
        }

        /// <summary>
        /// Reads login, secret and client id from configuration, one after another. The client is
        /// authenticated before it is returned, so callers get a ready-to-use client; a failed
        /// login throws to the caller.
        /// </summary>
        private static async Task<IAuthenticationServiceClient> GetSystemAuthenticationServiceClientAsync(
            IConfigurationManager configurationManager, IServiceCatalogProvider serviceCatalogProvider, IRetryFactory retryFactory)
        {
            var authRoot = serviceCatalogProvider.GetService("IdentityService").Url;
            
            var user = await configurationManager.GetSettingAsync("SystemLogin").ConfigureAwait(false);
            var pwd = await configurationManager.GetSettingAsync("SystemSecret").ConfigureAwait(false);
            string clientId = await configurationManager.GetSettingAsync("SystemClientId").ConfigureAwait(false);

            var authClient =
                new AuthenticationServiceClient(
                    new AuthenticationClientOptions(new Uri(authRoot), clientId)
                    {
                        RetryPolicy = GetAuthRetryPolicy(retryFactory),
                    });

            // Uses the retry policy set in the options, so transient login failures are retried
            // according to the "AuthLogin" policy.
            await authClient.AuthenticateAsync(user, pwd).ConfigureAwait(false);

            return authClient;
        }

        /// <summary>
        /// Named policy built with fixed arguments, used only for system logins.
        /// </summary>
        private static IRetryPolicy GetAuthRetryPolicy(IRetryFactory retryFactory)
        {
            return retryFactory.GetRetryPolicy("AuthLogin", 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Reads the provider setting synchronously. Only an exact, case-sensitive match of
        /// "AzureFileStorageProvider" selects Azure; a null or any other value falls through to
        /// FileStorageFactory.
        /// </summary>
        private static void ConfigureFileStorage(IUnityContainer container, IConfigurationManager configurationManager)
        {
            string fileStorageProvider = configurationManager.GetSettingAsync("FileStorageProvider").GetAwaiter().GetResult();

            if (fileStorageProvider == "AzureFileStorageProvider")
            {
                // Requires IValetClient to be registered already; Initialize registers it just
                // before calling this method.
                container.RegisterInstance<IAzureStorageTokenProvider>(
                    new AzureStorageTokenProvider(container.Resolve<IValetClient>()));

                // Blocks on a second system login made for the tenancy resolver.
                container.RegisterInstance<ITenancyStorageResolver>(
                    ConfigureTenancyStorageResolverAsync(
                        container.Resolve<IServiceCatalogProvider>(),
                        container.Resolve<IConfigurationManager>(),
                        container.Resolve<IRetryFactory>()).ConfigureAwait(false).GetAwaiter().GetResult());

                // Resolves the two instances registered just above, together with the shared retry
                // factory.
                container.RegisterInstance(
                    typeof(IFileStorageFactory),
                    new AzureFileStorageFactory(
                        container.Resolve<IAzureStorageTokenProvider>(),
                        container.Resolve<ITenancyStorageResolver>(),
                        container.Resolve<IRetryFactory>()));
            }
            else
            {
                // Same factory as the non-cloud branch of Initialize, but given the composite
                // configuration manager.
                container.RegisterInstance(
                    typeof(IFileStorageFactory),
                        new FileStorageFactory(
                            configurationManager,
                            container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "FileStorageComponent"))));
            }
        }

        /// <summary>
        /// Looks up both service URLs on every call and builds an authorization client from the
        /// current user's client id and token. Returns null when not in cloud mode.
        /// </summary>
        private static IAuditServiceClient GetAuditServiceClient(IServiceCatalogProvider catalog, IUserContextProvider userContextProvider)
        {
            if (AppSettings.IsCloudMode())
            {
                var serviceUrl = catalog.GetService("AuditService").Url;
                var identityServiceurl = catalog.GetService("IdentityService").Url;

                var authClient = new AuthorizationServiceClient(new AuthorizationClientOptions(new Uri(identityServiceurl), userContextProvider.ClientId) { Token = GetAccessToken(userContextProvider) });
                var options = new AuditClientOptions(new Uri(serviceUrl), authClient);

                return new AuditServiceClient(options);
            }

            return null;
        }

        /// <summary>
        /// Copies the user context's client id, expiry, refresh token and access token into a new
        /// token object, read at the moment of the call.
        /// </summary>
        private static IAccessToken GetAccessToken(IUserContextProvider userContext)
        {
            return new AccessToken()
            {
                ClientId = userContext.ClientId,
                Expiry = userContext.AccessTokenExpiryUtc,
                RefreshToken = userContext.RefreshToken,
                Token = userContext.AccessToken
            };
        }
    }
}
