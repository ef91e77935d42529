/*
 * OWIN startup for the admin portal, which builds the whole request pipeline in one of two modes
 * chosen once by the on-prem setting check in Configuration. The cloud path fills a Unity
 * container in stages: storage, retry, service catalog and a composite configuration manager
 * first, then the metric catalog and telemetry clients. It then adds error-page, per-request child
 * container, correlation, CORS and token-auth middleware ahead of Web API, discovery, version and
 * usage-data middleware. The on-prem path registers local storage, claims and Windows context
 * providers, then CORS, cookie sign-in with NTLM and Web API. Each stage resolves types the stage
 * before it registered, so the order of calls cannot be rearranged freely.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Identity.Middleware;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Compute;
using Brabefen.Cloud.Core.Server.Configuration;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using Brabefen.Cloud.Core.Server.Managers;
using Brabefen.Cloud.Core.Server.MessageHandlers;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Repositories;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.EnvironmentSettings;
using Brabefen.Cloud.Interception.Unity;
using Brabefen.Cloud.Metrics;
using Brabefen.Cloud.Retry.EnterpriseLibrary;
using Brabefen.Cloud.Telemetry;
using Brabefen.ContentAnalysis.Admin.Portal.App_Start;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Utility;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Diagnostics;
using Microsoft.Owin.Security;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;
using Microsoft.Practices.Unity.WebApi;
using Owin;
using Pysco68.Owin.Authentication.Ntlm;

namespace Brabefen.ContentAnalysis.Admin.Portal
{
    /// <summary>
    /// Entry class for OWIN with no fields of its own; the Unity container is passed between the
    /// methods and holds all shared state.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class Startup
    {
        #region Methods

        /// <summary>
        /// Configures the authentication cloud.
        /// </summary>
        /// <param name="app">The application.</param>
        /// <param name="config">The configuration.</param>
        /// <param name="serviceCatalogProvider">The service catalog provider.</param>
        public async Task ConfigureAuthCloud(
            IAppBuilder app,
            IConfigurationManager config,
            IServiceCatalogProvider serviceCatalogProvider)
        {
            // Every endpoint below defaults to this identity root plus a fixed path, for example a
            // root R with no token setting gives R + "/Token".
            string authRoot = serviceCatalogProvider.GetService("IdentityService").Url;

            // Assigned further down, and used by both the CORS options and the auth options.
            string thumbprint;
            // Only a null setting falls back to the catalog-derived default; an empty string is
            // kept as is and would make the Uri constructor throw when the auth options are built.
            string authorizationUrl = await config.GetSettingAsync("BrabefenAuthUri").ConfigureAwait(false) ??
                                      authRoot + "/OAuth/Authorize";

            string tokenUrl = await config.GetSettingAsync("BrabefenTokenUri").ConfigureAwait(false) ??
                              authRoot + "/Token";

            string authorizationLogoutUrl = await config.GetSettingAsync("BrabefenAuthLogout").ConfigureAwait(false) ??
                                            authRoot + "/Account/Logout";

            // Origin URL is handed to the CORS policy provider, not to the auth middleware.
            string originUrl = await config.GetSettingAsync("BrabefenOriginUri").ConfigureAwait(false) ??
                               authRoot + "/api/v1.0/origins";

            // Unlike the URLs, a missing client id becomes an empty string rather than a derived
            // value.
            string clientId = await config.GetSettingAsync("SystemClientId").ConfigureAwait(false) ?? string.Empty;

            thumbprint = await config.GetSettingAsync("AuthThumbprint").ConfigureAwait(false) ?? string.Empty;

            // OWIN runs middleware in registration order, so CORS handling sits ahead of the auth
            // middleware added next.
            app.UseCors(new CorsOptions
            {
                PolicyProvider = new BrabefenCorsPolicyProvider(new BrabefenCorsProviderOptions
                {
                    OriginUrl = originUrl,
                    Thumbprint = thumbprint
                })
            });

            // The options receive a delegate rather than an instance, so each session manager is
            // built from whatever core factory the auth code passes in.
            BrabefenAuthOptions.AppSessionManagerFactory appSessionManagerFactory = (coreFactory) => new SimpleAppSessionManager(coreFactory);

            // Any of the three URLs that is not a valid absolute URI throws here and aborts
            // startup.
            app.UseBrabefenAuth(new BrabefenAuthOptions(app)
            {
                AuthorizationUri = new Uri(authorizationUrl),
                AuthorizationLogOutUri = new Uri(authorizationLogoutUrl),
                TokenUri = new Uri(tokenUrl),
                ClientId = clientId,
                Thumbprint = thumbprint,
                AppLocalSessionManagerFactory = appSessionManagerFactory
            });

            app.UseBrabefenCacheBehavior();
        }

        /// <summary>
        /// Configures the OnPrem authentication.
        /// </summary>
        /// <param name="app">The application.</param>
        public void ConfigureAuthOnPrem(IAppBuilder app)
        {
            // Called first so the setting lookups below read loaded values.
            SettingManager.LoadSettingsValue();
            // Missing thumbprint becomes an empty string, the same fallback the cloud path uses.
            string thumbprint = SettingHelper.GetSettingValue("AuthThumbprint") ?? string.Empty;

            // Without an origin setting the policy provider falls back to a fixed local address.
            app.UseCors(new CorsOptions
            {
                PolicyProvider = new BrabefenCorsPolicyProvider(new BrabefenCorsProviderOptions
                {
                    OriginUrl =
                        SettingHelper.GetSettingValue("BrabefenOriginUri") ??
                        "https://localhost:44330/api/v1.0/origins",
                    Thumbprint = thumbprint
                })
            });

            // Set before the NTLM middleware is added so it has a sign-in type to issue identities
            // under.
            app.SetDefaultSignInAsAuthenticationType("ApplicationCookie");
            app.UseNtlmAuthentication();
            app.UseBrabefenCacheBehavior();
        }

        /// <summary>
        /// Configuration for owin.
        /// </summary>
        /// <param name="app">The application.</param>
        public void Configuration(IAppBuilder app)
        {
            // OWIN entry point; the mode check is made once per startup.
            Logger.Instance.Debug("Application is started...");
            if (SettingHelper.IsOnPremMode())
            {
                ConfigurationOnPrem(app);
            }
            else
            {
                // Configuration must be synchronous, so the cloud setup is blocked on;
                // GetAwaiter().GetResult() rethrows the original exception instead of an
                // AggregateException.
                ConfigurationCloud(app).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Configurations the cloud.
        /// </summary>
        /// <param name="app">The application.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private async Task ConfigurationCloud(IAppBuilder app)
        {
            // Registered first so it wraps every middleware added after it, with all diagnostic
            // detail hidden.
            app.UseErrorPage(new ErrorPageOptions
            {
                ShowEnvironment = false,
                ShowExceptionDetails = false,
                ShowSourceCode = false,
                ShowHeaders = false
            }); // NOTE : This is temporary until better ExceptionHandling is in place.

            // Add throws on an existing key, so the indexer is used when the host already set the
            // mode; either way the value ends up as "development".
            if (app.Properties.ContainsKey("host.AppMode"))
            {
                app.Properties["host.AppMode"] = "development";
            }
            else
            {
                app.Properties.Add("host.AppMode", "development");
            }

            // Built now but only handed to Web API after the DI and auth middleware are in place.
            HttpConfiguration config = new HttpConfiguration();
            config.MessageHandlers.Add(new CorrelationIdMessageHandler());

            // Configure dependency injection
            IUnityContainer rootContainer = UnityConfig.GetConfiguredContainer();
            // Must run before the next line, since it is what registers the ICoreServiceFactory
            // instance.
            RegisterCloudTypes(rootContainer);
            ICoreServiceFactory factory = rootContainer.Resolve<ICoreServiceFactory>();
            // Runs after the cloud registrations because it resolves the configuration manager,
            // retry factory and trace manager they added.
            RegisterInstances(rootContainer);

            // Each call of the delegate creates a new child of the root container, so
            // registrations made in a child do not reach the root.
            BrabefenDependencyInjectionOptions dependencyInjectionOptions =
                new BrabefenDependencyInjectionOptions(
                    app,
                    () => Task.FromResult(rootContainer.CreateChildContainer()));

            app.UseBrabefenDependencyInjection(dependencyInjectionOptions);

            app.UseBrabefenCorrelationBehavior();

            // Resolves the composite manager, because the last unnamed IConfigurationManager
            // registration in RegisterCloudTypes replaced the local one.
            var configurationManager = rootContainer.Resolve<IConfigurationManager>();
            var serviceCatalogProvider = rootContainer.Resolve<IServiceCatalogProvider>();
            // Awaited before UseWebApi so API requests pass through CORS and auth first.
            await ConfigureAuthCloud(app, configurationManager, serviceCatalogProvider).ConfigureAwait(false);

            config.DependencyResolver = new UnityDependencyResolver(UnityConfig.GetConfiguredContainer());
            // The Web API setup receives the factory resolved right after the cloud types were
            // registered.
            WebApiConfig.Register(config, factory);

            app.UseWebApi(config);

            app.UseBrabefenDiscovery();

            const string c_AppFileName = "Brabefen.ContentAnalysis.Admin.Portal.dll";
            // The version middleware is given this assembly file name alongside the app.
            app.UseBrabefenVersion(new BrabefenVersionOptions(app, c_AppFileName));

            // Telemetry client was registered as a singleton by RegisterInstances, so that call
            // must already have run.
            BrabefenUsageOptions usageOptions = new BrabefenUsageOptions(app, rootContainer.Resolve<ITelemetryServiceClient>(), WellKnownSettingNames.AdminCenterAppId);

            app.UseBrabefenUsageData(usageOptions);
        }

        /// <summary>
        /// Configurations the on prem.
        /// </summary>
        /// <param name="app">The application.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void ConfigurationOnPrem(IAppBuilder app)
        {
            HttpConfiguration config = new HttpConfiguration();

            // Configure dependency injection
            IUnityContainer container = UnityConfig.GetConfiguredContainer();
            // Registers claims-based tenant and user providers that the next two lines replace,
            // since a later unnamed registration of the same type wins.
            RegisterOnPremTypes(container);

            container.RegisterInstance<ITenantProvider>(new FauxTenantProvider("Brabefen"));
            container.RegisterInstance<IUserContextProvider>(new WinUserContextProvider());
            BrabefenDependencyInjectionOptions dependencyInjectionOptions =
                new BrabefenDependencyInjectionOptions(
                    app,
                    () => Task.FromResult(container.CreateChildContainer()));

            // Child containers come from this same container, so they see the replacements just
            // made.
            app.UseBrabefenDependencyInjection(dependencyInjectionOptions);

            // Auth is added after DI and before Web API, matching the cloud order.
            ConfigureAuthOnPrem(app);

            config.DependencyResolver = new UnityDependencyResolver(UnityConfig.GetConfiguredContainer());

            // Resolved only after RegisterOnPremTypes registered the factory instance.
            ICoreServiceFactory factory = container.Resolve<ICoreServiceFactory>();

            WebApiConfig.Register(config, factory);
            app.UseWebApi(config);

            // dev love only. Verify inbound request is truly authenticated for debugging cookies and such
            ClaimsIdentity id = new ClaimsIdentity(ClaimsPrincipal.Current.Identity);
            if (id == null)
            {
                Logger.Instance.Info("ClaimsIdentity is null");
            }
        }

        /// <summary>
        /// Handler which is executed before the AppDomain is stopped/unloaded.<para />
        /// https://msdn.microsoft.com/en-us/library/system.appdomain.domainunload(v=vs.110).aspx<para />
        /// It returns the reason responsible for generating this particular event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        public void DomainUnloadHandler(object sender, EventArgs e)
        {
            // Reads the non-public static runtime field of HttpRuntime by reflection; InvokeMember
            // throws MissingFieldException if the field name does not exist.
            Type type = typeof(HttpRuntime);
            object runtime = type.InvokeMember("_theRuntime", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.GetField, null, null, null);
            // Reads the instance shutdown message from that runtime object; the as cast yields
            // null for a non-string value, which is then logged as an empty reason.
            string shutDownMessage = type.InvokeMember("_shutDownMessage", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, runtime, null) as string;
            Logger.Instance.Info(string.Format("Hosting AppDomain Shutting down for reason: {0}", shutDownMessage));
        }

        /// <summary>
        /// Registers the cloud types.
        /// </summary>
        /// <param name="container">The container.</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void RegisterCloudTypes(IUnityContainer container)
        {
            const string C_SqlStorageConfigKey = "SqlStorage";

            // Single settings instance telling SQL storage which config key to read.
            container.RegisterInstance(typeof(SqlCloudSettings), new SqlCloudSettings { CloudSqlConfigKey = C_SqlStorageConfigKey }, new ContainerControlledLifetimeManager());
            // Open generic mappings, so any closed type such as IEntityRepository<CloudConnection>
            // resolves to the matching SimpleEntityRepository.
            container.RegisterType(typeof(IEntityRepository<>), typeof(SimpleEntityRepository<>));
            // JSON storage is registered under the name "json" and the SQL storage as the unnamed
            // default, so a plain resolve yields SqlTableStorage and JSON needs the name.
            container.RegisterType(typeof(IEntityStorageProvider<>), typeof(JsonFileStorage<>), "json");
            container.RegisterType(typeof(IEntityStorageProvider<>), typeof(SqlTableStorage<>));
            container.RegisterType(typeof(IToJson<>), typeof(ToJson<>));
            container.RegisterType(typeof(IFromJson<>), typeof(FromJson<>));

            container.RegisterType(typeof(IJsonSerializer), typeof(JsonSerializer));

            container.RegisterType(typeof(IEntityToSqlParameters<>), typeof(ToSqlParameters<>));
            container.RegisterType(typeof(IFromDataRecord<>), typeof(FromDataRecord<>));

            container.RegisterType(typeof(IQueueProvider), typeof(MsmqProvider));

            container.RegisterType(typeof(IEmailManager), typeof(EmailManager));

            // The core factory receives the container itself, and the same instance is then
            // registered as ICoreServiceFactory.
            CoreServiceFactory coreServiceFactory = new CoreServiceFactory(container);
            container.RegisterInstance<ICoreServiceFactory>(coreServiceFactory, new HierarchicalLifetimeManager());

            ICoreServiceFactory factory = container.Resolve<ICoreServiceFactory>();

            // Local manager is registered first so the catalog cache below can read from it; the
            // composite replaces this registration at the end of the method.
            LocalConfigurationManager localConfigurationManager = new LocalConfigurationManager();

            container.RegisterInstance<IConfigurationManager>(localConfigurationManager);

            container.RegisterType(typeof(ITraceEventProvider), typeof(ComponentTraceEventProvider));

            // The lambda resolves through the captured root container rather than its own
            // argument, so even resolves from a child container build the trace provider from the
            // root, with sourceName overridden.
            container.RegisterType(typeof(IRetryPolicy), typeof(EnterpriseRetry), new InjectionFactory(
                (c, t, s) => new EnterpriseRetry(
                    container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "ResiliencyComponent")),
                    "defaultRetry",
                    5,
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(5),
                    TimeSpan.FromMinutes(5),
                    TimeSpan.FromMinutes(2))));

            // Same construction as the retry policy, so both share the overridden trace source
            // name.
            container.RegisterType(typeof(IRetryFactory), typeof(EnterpriseRetryFactory), new InjectionFactory(
                (c, t, s) => new EnterpriseRetryFactory(
                    container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "ResiliencyComponent")))));

            // Resolved now because the catalog cache needs a named policy at construction time.
            IRetryFactory retryFactory = container.Resolve<IRetryFactory>();
            // Uses the same six retry values as the auth login policy further down.
            var cache =
                new ServiceCatalogCache(
                    container.Resolve<IConfigurationManager>(),
                    retryFactory.GetRetryPolicy("ContainerBootstrapper.ServiceCatalogCacheRetry", 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
                        TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30)));

            // Registered as one instance, so every resolve of the catalog provider shares this
            // cache.
            container.RegisterInstance(typeof(IServiceCatalogProvider), cache);

            // Create client to authenticate against the service.
            container.RegisterType(typeof(IRequestHandler), typeof(TokenAwareRequestHandler), new InjectionFactory(
                (c, t, s) =>
                {
                    // Runs on each resolve; the user's client id wins, and only a null or empty
                    // one falls back to the local manager's setting, not the composite.
                    IUserContextProvider userContextProvider = container.Resolve<IUserContextProvider>();
                    var authClient =
                        new Brabefen.Cloud.Client.AuthenticationServiceClient(
                            new AuthenticationClientOptions(new Uri(container.Resolve<IServiceCatalogProvider>().GetService("IdentityService").Url),
                                (string.IsNullOrEmpty(userContextProvider.ClientId) ? localConfigurationManager.GetSetting("SystemClientId") : userContextProvider.ClientId))
                            {
                                UserContext = userContextProvider
                            });
                    // Wraps the authentication client in the request handler with a null second
                    // argument.
                    return new TokenAwareRequestHandler(authClient,null);
                }));

            container.RegisterInstance(typeof(ITraceManager), new TraceManager(coreServiceFactory));

            // Builds the composite, which authenticates synchronously inside, so the catalog,
            // retry factory and trace manager must be registered before this line.
            container.RegisterInstance(typeof(IConfigurationManager), GetCompositeConfigurationManager(localConfigurationManager, container.Resolve<IServiceCatalogProvider>(), container.Resolve<IRetryFactory>(), container.Resolve<ITraceManager>()));

            container.Resolve<IConfigurationManager>();
        }

        /// <summary>
        /// Registers the instances.
        /// </summary>
        /// <param name="container">The container.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void RegisterInstances(IUnityContainer container)
        {
            string appName = "MCS.CA.Admin";
            Guid appId = WellKnownSettingNames.AdminCenterAppId;
            // Version comes from the assembly containing UnityConfig.
            string appVersion = typeof(UnityConfig).GetTypeInfo().Assembly.GetName().Version.ToString();

            // Resolves the composite manager registered at the end of RegisterCloudTypes.
            var config = container.Resolve<IConfigurationManager>(); // NOTE : This should already exist, but let's be defensive about that.
            var farmId = config.GetSettingAsync("FarmId").GetAwaiter().GetResult();
            // Null, empty or whitespace gives Guid.Empty; any other value must parse as a GUID or
            // the Guid constructor throws FormatException.
            Guid farmGuid = string.IsNullOrWhiteSpace(farmId) ? Guid.Empty : new Guid(farmId);

            // Builds a new catalog cache over the configuration with no retry policy, separate
            // from the registered one, and blocks until the authenticated client exists.
            container.RegisterInstance(typeof(IMetricCatalogServiceClient), GetMetricCatalogServiceClientAsync(
                new ServiceCatalogCache(config),
                config,
                container.Resolve<IRetryFactory>()).GetAwaiter().GetResult());

            container.RegisterType<IPreEmptiveTelemetryServiceClientFactory, PreEmptiveTelemetryServiceClientFactory>();

            var preEmptiveClientFactory = container.Resolve<IPreEmptiveTelemetryServiceClientFactory>();

            var preEmptiveOptions = new PreEmptiveClientOptions(appId, appName, appVersion, farmGuid);

            var traceManager = container.Resolve<ITraceManager>();

            // Telemetry client is tagged with the trace manager's web app component and the
            // options built above.
            ITelemetryServiceClient telemetryServiceClient = preEmptiveClientFactory.CreateClient(preEmptiveOptions,
                traceManager.WebAppComponent);

            // Container-controlled lifetime makes this the single telemetry client for the root
            // and its children.
            container.RegisterInstance(typeof(ITelemetryServiceClient), telemetryServiceClient,
                new ContainerControlledLifetimeManager());

            // Replaces the earlier ITraceEventProvider mapping with one that injects AppName; only
            // providers resolved after this point get the name.
            container.RegisterType<ITraceEventProvider, ComponentTraceEventProvider>(
                new InjectionProperty("AppName", appName));
        }

        /// <summary>
        /// Gets the metric catalog service client.
        /// </summary>
        /// <param name="serviceCatalogProvider">The service catalog provider.</param>
        /// <param name="configurationManager">The configuration manager.</param>
        /// <param name="retryFactory">The retry factory.</param>
        /// <returns>A configured instance of the metric catalog service client implementation.</returns>
        /// <exception cref="System.Exception"></exception>
        /// <exception cref="System.InvalidOperationException">Thrown when the 'Metric Catalog Service' cannot be found.</exception>
        private async Task<IMetricCatalogServiceClient> GetMetricCatalogServiceClientAsync(IServiceCatalogProvider serviceCatalogProvider, IConfigurationManager configurationManager, IRetryFactory retryFactory)
        {
            // Authenticates the system account first, then looks up the metric catalog URL and
            // builds the client with that authenticated client.
            const string C_MetricCatalog_ServiceName = "MetricCatalogService";

            var authRoot = serviceCatalogProvider.GetService("IdentityService").Url;
            // Login and secret come from configuration and go straight to AuthenticateAsync.
            var user = await configurationManager.GetSettingAsync("SystemLogin").ConfigureAwait(false);
            var pwd = await configurationManager.GetSettingAsync("SystemSecret").ConfigureAwait(false);

            // Please be aware the 'SystemClientId' != client_id in OAuth (which is what is being used to verify the client id.)
            var clientId = await configurationManager.GetSettingAsync("SystemClientId").ConfigureAwait(false);

            try
            {
                var authClient = new AuthenticationServiceClient(new AuthenticationClientOptions(new Uri(authRoot), clientId)
                {
                    // NOTE : Ensure authentication client is using a retry policy to handle services not being avail.
                    RetryPolicy = GetAuthRetryPolicy(retryFactory)
                });

                await authClient.AuthenticateAsync(user, pwd).ConfigureAwait(false);

                // A missing catalog entry yields a null URL through the null-conditional operator
                // instead of a NullReferenceException.
                var metricCatalogServiceUrl = serviceCatalogProvider.GetService(C_MetricCatalog_ServiceName)?.Url;
                if (metricCatalogServiceUrl == null)
                {
                    throw new InvalidOperationException("The address for 'Metric Catalog Service' could not be found in the service catalog.");
                }

                return new MetricCatalogServiceClient(
                    new MetricCatalogClientOptions(new Uri(metricCatalogServiceUrl), authClient));
            }
            catch (Exception ex)
            {
                // Every failure in the try, including auth errors and the missing-URL exception,
                // is rethrown as a general Exception with the cause kept as its inner exception.
                throw new Exception($"the Service named:{C_MetricCatalog_ServiceName} were not found", ex);
            }
        }

        /// <summary>
        /// Gets the composite configuration manager.
        /// </summary>
        /// <param name="localConfigurationManager">The local configuration manager.</param>
        /// <param name="serviceCatalogProvider">The service catalog provider.</param>
        /// <param name="retryFactory">The retry factory.</param>
        /// <param name="traceManager">The trace manager.</param>
        /// <returns>An instance of the <see cref="IConfigurationManager"/> implementation.</returns>
        private static IConfigurationManager GetCompositeConfigurationManager(IConfigurationManager localConfigurationManager, IServiceCatalogProvider serviceCatalogProvider, IRetryFactory retryFactory, ITraceManager traceManager)
        {
            // Environment settings service address comes from the catalog entry named by the
            // client's ServiceName.
            RequestConfig requestConfig = new RequestConfig(new Uri(serviceCatalogProvider.GetService(EnvironmentSettingsServiceClient.ServiceName).Url));
            // Blocks on authenticating the system account, so startup waits for the identity
            // service and its retry policy.
            TokenAwareRequestHandler tokenAwareRequestHandler = new TokenAwareRequestHandler(GetSystemAuthenticationServiceClientAsync(localConfigurationManager, serviceCatalogProvider, retryFactory).GetAwaiter().GetResult(), null);
            ITraceEventProvider configurationComponent = traceManager.ConfigurationComponent;
            // The environment settings client gets the authenticated handler and the trace
            // manager's configuration component.
            EnvSettingsServiceConfigurationManager envSettingsServiceConfigurationManager = new EnvSettingsServiceConfigurationManager(new EnvironmentSettingsServiceClient(requestConfig, null, tokenAwareRequestHandler, configurationComponent));

            // Combines the local manager and the environment settings manager, in that order,
            // using the FailAny error strategy and the PreferShorted return-value option.
            return new CompositeBuilder<IConfigurationManager>().For(new[] { localConfigurationManager, envSettingsServiceConfigurationManager }).WithErrorStrategy(ErrorStrategy.FailAny).HandleReturnValues(ReturnValueOption.PreferShorted).Build();
        }

        /// <summary>
        /// Gets the authentication retry policy.
        /// </summary>
        /// <param name="retryFactory">The retry factory.</param>
        /// <returns>An instance of an auth retry policy.</returns>
        private static IRetryPolicy GetAuthRetryPolicy(IRetryFactory retryFactory)
        {
            // Named policy shared by both authentication helpers; its values equal those of the
            // service catalog cache policy.
            return retryFactory.GetRetryPolicy(
                "AuthLogin",
                5,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromMinutes(5),
                TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Gets the authentication service client.
        /// </summary>
        /// <param name="configurationManager">The configuration manager.</param>
        /// <param name="serviceCatalogProvider">The service catalog provider.</param>
        /// <param name="retryFactory">The retry factory.</param>
        /// <returns>An <see cref="IAuthenticationServiceClient"/> implementation.</returns>
        private static async Task<IAuthenticationServiceClient> GetSystemAuthenticationServiceClientAsync(IConfigurationManager configurationManager, IServiceCatalogProvider serviceCatalogProvider, IRetryFactory retryFactory)
        {
            // Same lookup and authentication steps as the metric client method, but failures
            // propagate unwrapped.
            var authRoot = serviceCatalogProvider.GetService("IdentityService").Url;
            var user = await configurationManager.GetSettingAsync("SystemLogin").ConfigureAwait(false);
            var pwd = await configurationManager.GetSettingAsync("SystemSecret").ConfigureAwait(false);

            // NOTE : Please be aware the 'SystemClientId' != client_id in OAuth (which is what is being used to verify the client id.)
            var clientId = await configurationManager.GetSettingAsync("SystemClientId").ConfigureAwait(false);

            var authClient = new AuthenticationServiceClient(new AuthenticationClientOptions(new Uri(authRoot), clientId)
            {
                // NOTE : Ensure authentication client is using a retry policy to handle services not being avail.
                RetryPolicy = GetAuthRetryPolicy(retryFactory)
            });
            await authClient.AuthenticateAsync(user, pwd).ConfigureAwait(false);

            // Returned already authenticated, ready for the token-aware request handler.
            return authClient;
        }

        /// <summary>
        /// Registers the on prem types.
        /// </summary>
        /// <param name="_container">The container.</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void RegisterOnPremTypes(IUnityContainer _container)
        {
            // Same storage, serializer, SQL mapping, queue and email registrations as the cloud
            // path.
            _container.RegisterType(typeof(IEntityRepository<>), typeof(SimpleEntityRepository<>));
            _container.RegisterType(typeof(IEntityStorageProvider<>), typeof(JsonFileStorage<>), "json");
            _container.RegisterType(typeof(IEntityStorageProvider<>), typeof(SqlTableStorage<>));
            _container.RegisterType(typeof(IToJson<>), typeof(ToJson<>));
            _container.RegisterType(typeof(IFromJson<>), typeof(FromJson<>));

            _container.RegisterType(typeof(IJsonSerializer), typeof(JsonSerializer));

            _container.RegisterType(typeof(IEntityToSqlParameters<>), typeof(ToSqlParameters<>));
            _container.RegisterType(typeof(IFromDataRecord<>), typeof(FromDataRecord<>));

            _container.RegisterType(typeof(IQueueProvider), typeof(MsmqProvider));
            _container.RegisterType(typeof(IEmailManager), typeof(EmailManager));
            // Named registration, so it is only reached by resolving with the name "SampleWorker".
            _container.RegisterType<IWorkerEntryPoint, SampleWorker>("SampleWorker");

            _container.RegisterType(typeof(ITraceEventProvider), typeof(ComponentTraceEventProvider));

            // Policies library stuff
            _container.RegisterType(typeof(IRetryPolicy), typeof(EnterpriseRetry), new InjectionFactory(
                (c, t, s) => new EnterpriseRetry(
                    _container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "ResiliencyComponent")),
                    "defaultRetry",
                    5,
                    TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(5),
                    TimeSpan.FromMinutes(2))));

            _container.RegisterType(typeof(IRetryFactory), typeof(EnterpriseRetryFactory), new InjectionFactory(
                (c, t, s) => new EnterpriseRetryFactory(_container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "ResiliencyComponent")))));

            _container.RegisterType<IObjectResolutionProvider, DefaultObjectResolutionProvider>();

            // Created before the registrations below; those it needs are added before anything
            // asks it for services.
            CoreServiceFactory coreServiceFactory = new CoreServiceFactory(_container);
            _container.RegisterType(typeof(IFileStorageProvider), typeof(FileSystemStorage));

            // Hierarchical lifetime managers on these providers; ConfigurationOnPrem later
            // overrides both registrations.
            _container.RegisterInstance<ITenantProvider>(new ClaimsTenantProvider(),
                new HierarchicalLifetimeManager());
            _container.RegisterInstance<IUserContextProvider>(new ClaimsUserContextProvider(),
                new HierarchicalLifetimeManager());

            _container.RegisterInstance<ICoreServiceFactory>(coreServiceFactory, new HierarchicalLifetimeManager());
            _container.RegisterInstance<ITraceManager>(new TraceManager(coreServiceFactory));

            // On-prem configuration is served by the application manager built on the core
            // factory, not by a composite.
            ApplicationConfigurationManager appConfigManager =
                new ApplicationConfigurationManager(coreServiceFactory, null);
            _container.RegisterInstance<IConfigurationManager>(appConfigManager);

            // Captured once here and passed into every repository the factory below creates.
            ITraceEventProvider repoLogger = _container.Resolve<ITraceManager>().EntityStorageComponent;

            // Each resolve builds a CloudConnectionRepository around an entity repository whose
            // logger argument is overridden with the storage component.
            _container.RegisterType(typeof(ICloudConnectionRepository), typeof(CloudConnectionRepository), new InjectionFactory(
                (c, t, s) => new CloudConnectionRepository(_container.Resolve<IEntityRepository<CloudConnection>>(new ParameterOverride("logger", repoLogger)))));
            _container.RegisterType(typeof(ICloudConnectionManager), typeof(CloudConnectionManager));

            // Trace manager starts watching diagnostic configuration after the configuration
            // manager is registered.
            coreServiceFactory.GetTraceManager().ListenForDiagnosticConfigChanges();

            IConfigurationManager configManager = coreServiceFactory.GetConfigurationManager();

            // The returned value is discarded.
            configManager.GetSetting("unity.config");
            // Setting changes are routed to the core factory from here on.
            configManager.SettingChanged += coreServiceFactory.ConfigurationChanged;

            UnityConfigurationSection section = null;
            // Any failure reading the section is swallowed and leaves it null, so a bad section
            // skips file-based configuration instead of aborting startup.
            try
            {
                section = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
            }
            catch
            {
                // ignore
            }

            // Loaded only when the section exists and declares at least one container, and after
            // the code registrations, so entries for the same type and name replace them.
            if (section != null && section.Containers.Count > 0)
            {
                _container.LoadConfiguration();
            }
        }
        #endregion Methods
    }
}
