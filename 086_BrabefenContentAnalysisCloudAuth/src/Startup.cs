/*
 * Bootstraps the OWIN web application. It picks an on-premises or cloud setup from SettingHelper,
 * and each setup fills the Unity container from UnityConfig.GetConfiguredContainer, adds OWIN
 * middleware for dependency injection and authentication, and mounts Web API. After either branch,
 * Configuration adds the business-service registrations the two modes share. In the cloud branch,
 * registration order matters: the service catalog needs the configuration manager and retry
 * factory, and a system login against the identity service then builds a composite configuration
 * manager, a Valet client and a tenancy resolver. The file storage factory is chosen last, from
 * the FileStorageProvider setting.
 */
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Caching;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Hosting;
using System.Web.Http.Dependencies;
using System.Web.Http.Routing;
using System.Web.Mvc;
using System.Net.Http.Headers;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Identity.Middleware;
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
using Brabefen.Cloud.FileStorage.Azure;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;
using Brabefen.Cloud.HierarchicalStorage.Client;
using Brabefen.Cloud.HierarchicalStorage.Client.Contracts;
using Brabefen.Cloud.Valet;
using Brabefen.Cloud.Valet.Contracts;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Models;
using Brabefen.ContentAnalysis.Data.Infrastructure;
using Brabefen.ContentAnalysis.Utility;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;
using Microsoft.Practices.Unity.WebApi;
using Brabefen.Cloud.Interception.Unity;
using Brabefen.Cloud.EnvironmentSettings;
using Brabefen.Cloud.Metrics;
using Brabefen.Cloud.Authorization.Client;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security;
using Owin;
using Brabefen.Cloud.Audit.Client;
using Microsoft.Owin;
using Pysco68.Owin.Authentication.Ntlm;
using System.Web.Routing;
using Brabefen.Cloud.AppInsights;

namespace Brabefen.ContentAnalysis.CloudAuthentication
{
    /// <summary>
    /// Includes configurations of the app like database etc
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class Startup
    {
        /// <summary>
        /// Passed as DefaultFolderName to every client that GetHierarchicalStorageServiceClient
        /// builds, in both modes.
        /// </summary>
        private const string DefaultFolderNameForHSS = "ca";
        /// <summary>
        /// Created with each Startup instance and disposed in DomainUnloadHandler; the
        /// null-conditional call there means a null value is simply skipped.
        /// </summary>
        internal SettingsService _settingsSrv = new SettingsService();

        /// <summary>
        /// Configure server and client authentication
        /// </summary>
        public void ConfigureAuth(IAppBuilder app)
        {
            // The ?? operator replaces only a null setting, so an empty string from the settings
            // source passes through unchanged. Any value here must also parse as an absolute URI,
            // or the new Uri calls below throw during startup.
            var authUri = SettingHelper.GetSettingValue("BrabefenAuthUri") ??
                          "https://localhost:44300/OAuth/Authorize";
            var tokenUri = SettingHelper.GetSettingValue("BrabefenTokenUri") ?? "https://localhost:44300/Token";
            var logout = SettingHelper.GetSettingValue("BrabefenAuthLogout") ??
                         "https://localhost:44300/Account/Logout";
            // ClientId and thumbprint fall back to empty strings rather than URLs, and the same
            // thumbprint goes to both the CORS policy provider and the auth options.
            var clientId = SettingHelper.GetSettingValue("ClientId") ?? string.Empty;

            var thumbprint = SettingHelper.GetSettingValue("AuthThumbprint") ?? string.Empty;

            // OWIN runs middleware in registration order, so cross-origin policy is applied before
            // the Brabefen authentication middleware registered below sees the request.
            app.UseCors(new CorsOptions
            {
                PolicyProvider = new BrabefenCorsPolicyProvider(new BrabefenCorsProviderOptions
                {
                    OriginUrl = SettingHelper.GetSettingValue("BrabefenOriginUri") ??
                                "https://localhost:44300/api/v1.0/origins",
                    Thumbprint = thumbprint
                })
            });

            // Only a factory delegate is defined here; the auth middleware calls it with a core
            // service factory whenever it needs a session manager, and each call builds a new
            // SimpleAppSessionManager.
            BrabefenAuthOptions.AppSessionManagerFactory sessionManager =
                coreFactory => new SimpleAppSessionManager(coreFactory);

            // The string endpoints read above are converted to Uri objects here, so a malformed
            // setting fails at startup rather than on the first sign-in.
            app.UseBrabefenAuth(new BrabefenAuthOptions(app)
            {
                AuthorizationUri = new Uri(authUri),
                AuthorizationLogOutUri = new Uri(logout),
                TokenUri = new Uri(tokenUri),
                ClientId = clientId,
                Thumbprint = thumbprint,
                AppLocalSessionManagerFactory = sessionManager
            });

            // add this call if you want to enable caching behavior.
            app.UseBrabefenCacheBehavior();
        }

        /// <summary>
        /// Used only by ConfigurationOnPrem, after the DI middleware. Sign-ins default to the
        /// "ApplicationCookie" authentication type, then NTLM middleware is added to authenticate
        /// Windows users.
        /// </summary>
        public void ConfigureAuthOnPrem(IAppBuilder app)
        {
            app.SetDefaultSignInAsAuthenticationType("ApplicationCookie");
            app.UseNtlmAuthentication();
        }

        /// <summary>
        /// Executes configuration for cloud or on premise
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        public void Configuration(IAppBuilder app)
        {
            // Logged before the mode check, so it appears in both on-premises and cloud startups.
            Logger.Instance.Info("Setting is loaded from database");

            // On premises, the SCM version is loaded into memory only after ConfigurationOnPrem
            // has finished wiring the container and pipeline.
            if (SettingHelper.IsOnPremMode())
            {
                ConfigurationOnPrem(app);
                new ScmService().LoadScmVersionInMemory();
            }
            else
            {
                ConfigurationCloud(app);
            }

            // Runs after either branch, so these registrations are added on top of the
            // mode-specific ones. In a fluent chain the receiver is evaluated before the final
            // call's argument, so AddNewExtension<DataLayerModule> and the other RegisterType
            // calls run before container.Resolve<IFileTypeData>() is evaluated. The
            // FileTypeService is therefore built once, here at startup. The generic services are
            // mapped only for the closed types listed, such as two RetentionService and four
            // CrudService variants.
            var container = UnityConfig.GetConfiguredContainer();
            container.AddNewExtension<DataLayerModule>()
                   .RegisterType<IJournalService, JournalService>()
                   .RegisterType<IAuditService, AuditService>()
                   .RegisterType<IHierarchicalStorageService, BusinessLogic.HierarchicalStorageService>()
                   .RegisterType<ILogService, LogService>()
                   .RegisterType<IRetentionService<FileRetentionInfo>, RetentionService<FileRetentionInfo>>()
                   .RegisterType<IRetentionService<FileRetentionViewInfo>, RetentionService<FileRetentionViewInfo>>()
                   .RegisterType<IFileSubmitService, BusinessLogic.FileSubmitService>()
                   .RegisterType<ITenantFilesService, TenantFilesService>()
                   .RegisterType<ICrudService<SeverityDetailInfo>, CrudService<SeverityDetailInfo>>()
                   .RegisterType<ICrudService<TenantJobsInfo>, CrudService<TenantJobsInfo>>()
                   .RegisterType<ICrudService<TenantwiseJobInfo>, CrudService<TenantwiseJobInfo>>()
                   .RegisterType<ICrudService<TagResultInfo>, CrudService<TagResultInfo>>()
                   .RegisterInstance<IFileTypeService>(new FileTypeService(container.Resolve<IFileTypeData>()));
        }

        /// <summary>
        /// Both configuration paths subscribe this to AppDomain.DomainUnload, so it runs when the
        /// hosting domain unloads.
        /// </summary>
        public void DomainUnloadHandler(object sender, EventArgs e)
        {
            // if any max represents any data in memory, dispose them to free up resources
            _settingsSrv?.Dispose();

            var runtimeType = typeof(HttpRuntime);
            var runtime = runtimeType.InvokeMember("_theRuntime",
                                                   BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.GetField,
                                                   null, null, null) as HttpRuntime;

            runtimeType.InvokeMember("_shutDownMessage",
                                     BindingFlags.NonPublic | BindingFlags.Instance |
                                     BindingFlags.GetField,
                                     null, runtime, null);
        }

        /// <summary>
        /// Cloud Configuration and assigns inversion of control and http routes to this web api helper
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void ConfigurationCloud(IAppBuilder app)
        {
            // Subscribed before any registration, so the handler is attached even if a later step
            // in this method throws.
            AppDomain.CurrentDomain.DomainUnload += DomainUnloadHandler;
            var httpConfiguration = new HttpConfiguration();

            // Added to the Web API message-handler pipeline, so it wraps every Web API request;
            // the on-premises path has no such handler.
            httpConfiguration.MessageHandlers.Add(new CorrelationIdMessageHandler());

            var container = UnityConfig.GetConfiguredContainer();
            // Must finish before the dependency resolver is created and before ICoreServiceFactory
            // is resolved below, because both rely on the registrations it makes.
            RegisterCloudTypes(container);

            httpConfiguration.DependencyResolver = new UnityDependencyResolver(container);

            // Each time the DI middleware asks for a container, the lambda creates a new child of
            // the configured container and wraps it in a completed task.
            var options = new BrabefenDependencyInjectionOptions(app, () => Task.FromResult(container.CreateChildContainer()));
            app.UseBrabefenDependencyInjection(options);
            // Middleware order here is dependency injection, discovery, correlation, then the
            // authentication stack from ConfigureAuth. Web API is mounted later, so authentication
            // runs before controllers.
            app.UseBrabefenDiscovery();
            app.UseBrabefenCorrelationBehavior();
            ConfigureAuth(app);

            // This is the CoreServiceFactory instance that RegisterCloudTypes registered with a
            // hierarchical lifetime.
            var coreServiceFactory = container.Resolve<ICoreServiceFactory>();

            // Web API routes get the core service factory, and MVC routes go into the global
            // RouteTable, so both frameworks are served by the same application.
            WebApiConfig.Register(httpConfiguration, coreServiceFactory);
            MvcConfig.RegisterRoutes(RouteTable.Routes);

            // Switched to the WebAppComponent trace provider only after registration, because the
            // ITraceManager it comes from exists only once RegisterCloudTypes has run.
            Logger.UseTraceEventProvider(container.Resolve<ITraceManager>().WebAppComponent);

            // Registered after all authentication middleware, so Web API sees requests only after
            // they have passed through the pipeline built above.
            app.UseWebApi(httpConfiguration);

            // Forces Web API initialization now instead of on the first request, so configuration
            // errors in WebApiConfig surface during startup.
            httpConfiguration.EnsureInitialized();

            // Uses the BusinessLogic assembly name as the source of the version information this
            // middleware reports.
            app.UseBrabefenVersion(
                new BrabefenVersionOptions(app, "Brabefen.ContentAnalysis.BusinessLogic.dll"));
        }

        /// <summary>
        /// On premise configuration with windows authentication
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Security.Claims.ClaimsIdentity")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private void ConfigurationOnPrem(IAppBuilder app)
        {
            // Unlike the cloud path, no correlation message handler, discovery or correlation
            // middleware is added here.
            AppDomain.CurrentDomain.DomainUnload += DomainUnloadHandler;
            var httpConfiguration = new HttpConfiguration();

            var container = UnityConfig.GetConfiguredContainer();
            // Registers the claims-based tenant and user providers first; the two RegisterInstance
            // calls after it override them, because Unity keeps the last unnamed registration for
            // a type.
            RegisterOnPremTypes(container);

            // Every request on premises therefore sees the fixed tenant "Brabefen" and a
            // Windows-based user context.
            container.RegisterInstance<ITenantProvider>(new FauxTenantProvider("Brabefen"));
            container.RegisterInstance<IUserContextProvider>(new WinUserContextProvider());

            // Same per-request child-container factory as in the cloud path, created from this
            // container.
            var options = new BrabefenDependencyInjectionOptions(app, () => Task.FromResult(container.CreateChildContainer()));
            app.UseBrabefenDependencyInjection(options);
            // Called after the DI middleware, so NTLM authentication runs with the request's child
            // container already in place.
            ConfigureAuthOnPrem(app);

            httpConfiguration.DependencyResolver = new UnityDependencyResolver(UnityConfig.GetConfiguredContainer());

            var coreServiceFactory = container.Resolve<ICoreServiceFactory>();

            // Only Web API routes are registered on premises; MVC routes are added only in the
            // cloud path.
            WebApiConfig.Register(httpConfiguration, coreServiceFactory);

            app.UseWebApi(httpConfiguration);

            new ClaimsIdentity(ClaimsPrincipal.Current.Identity);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        private void RegisterOnPremTypes(IUnityContainer _container)
        {
            // Open generic mappings; Unity closes them for whatever entity type is requested, for
            // example IEntityRepository<CloudConnection> becomes
            // SimpleEntityRepository<CloudConnection>.
            _container.RegisterType(typeof(IEntityRepository<>), typeof(SimpleEntityRepository<>));
            // The named "json" registration and the unnamed SqlTableStorage registration below
            // coexist. A plain resolve returns SqlTableStorage, and JSON file storage is returned
            // only when resolving by the name "json".
            _container.RegisterType(typeof(IEntityStorageProvider<>), typeof(JsonFileStorage<>), "json");

            _container.RegisterType(typeof(IEntityStorageProvider<>), typeof(SqlTableStorage<>));

            _container.RegisterType(typeof(IToJson<>), typeof(ToJson<>));
            _container.RegisterType(typeof(IFromJson<>), typeof(FromJson<>));

            _container.RegisterType(typeof(IJsonSerializer), typeof(Cloud.Core.Server.Utilities.JsonSerializer));
            _container.RegisterType(typeof(IEntityToSqlParameters<>), typeof(ToSqlParameters<>));
            _container.RegisterType(typeof(IFromDataRecord<>), typeof(FromDataRecord<>));

            // MSMQ is the queue provider only in this on-premises registration set; the cloud set
            // registers no IQueueProvider.
            _container.RegisterType(typeof(IQueueProvider), typeof(MsmqProvider));

            _container.RegisterType(typeof(IEmailManager), typeof(EmailManager));

            // Registered under a name, so it is found only by resolving IWorkerEntryPoint with
            // "SampleWorker" or by resolving all named registrations.
            _container.RegisterType<IWorkerEntryPoint, SampleWorker>("SampleWorker");

            // AppName is set through property injection after construction, so every resolved
            // trace provider carries "CA Web Services".
            _container.RegisterType(typeof(ITraceEventProvider), typeof(ComponentTraceEventProvider),
                                    new InjectionProperty("AppName", "CA Web Services"));

            // A new EnterpriseRetry is built on each resolve. Its trace provider is resolved with
            // the constructor parameter sourceName overridden to "ResiliencyComponent". The lambda
            // uses the captured root _container rather than the factory argument c, so the trace
            // provider always comes from the root container.
            _container.RegisterType(typeof(IRetryPolicy), typeof(Cloud.Retry.EnterpriseLibrary.EnterpriseRetry),
                                    new InjectionFactory((c, t, s) => new Cloud.Retry.EnterpriseLibrary.EnterpriseRetry(
                                                             _container.Resolve<ITraceEventProvider>(
                                                                 new ParameterOverride("sourceName", "ResiliencyComponent")),
                                                             "defaultRetry", 5, TimeSpan.FromSeconds(1.0),
                                                             TimeSpan.FromSeconds(2.0), TimeSpan.FromSeconds(5.0),
                                                             TimeSpan.FromMinutes(5.0), TimeSpan.FromMinutes(2.0))));

            // The retry factory gets the same "ResiliencyComponent" trace source as the default
            // retry policy, and is likewise rebuilt on each resolve.
            _container.RegisterType(typeof(IRetryFactory), typeof(Cloud.Retry.EnterpriseLibrary.EnterpriseRetryFactory),
                                    new InjectionFactory((c, t, s) => new Cloud.Retry.EnterpriseLibrary.EnterpriseRetryFactory(
                                                             _container.Resolve<ITraceEventProvider>(
                                                                 new ParameterOverride("sourceName",
                                                                                       "ResiliencyComponent")))));

            _container.RegisterType<IObjectResolutionProvider, DefaultObjectResolutionProvider>();


            // The core factory is constructed over the container before the tenant, user, trace
            // and configuration instances below are registered; it is registered itself a few
            // lines later.
            var coreFactory = new CoreServiceFactory(_container);

            // Hierarchical lifetime ties these registrations to the container they are resolved
            // from, which matters because each request runs in a child container.
            _container.RegisterInstance<ITenantProvider>(new ClaimsTenantProvider(), new HierarchicalLifetimeManager());
            _container.RegisterInstance<IUserContextProvider>(new ClaimsUserContextProvider(), new HierarchicalLifetimeManager());
            _container.RegisterInstance<ICoreServiceFactory>(coreFactory, new HierarchicalLifetimeManager());
            _container.RegisterInstance<ITraceManager>(new TraceManager(coreFactory));

            // The on-premises configuration manager is built from the core factory.
            // RegisterServiceCatalog and the HSS client factory resolve it later, so it must be
            // registered before them.
            _container.RegisterInstance<IConfigurationManager>(new ApplicationConfigurationManager(coreFactory));
            // Resolved once, here. The factory lambda below captures this variable, so every
            // CloudConnectionRepository receives the same logger object.
            var repoLogger = _container.Resolve<ITraceManager>().EntityStorageComponent;


            // The logger constructor parameter of the entity repository is overridden with the
            // shared EntityStorageComponent logger; the repository itself is resolved anew for
            // each build.
            _container.RegisterType(typeof(ICloudConnectionRepository), typeof(CloudConnectionRepository),
                                   new InjectionFactory((c, t, s) => new CloudConnectionRepository(_container.Resolve<IEntityRepository<CloudConnection>>(new ParameterOverride("logger", repoLogger)))));
            _container.RegisterType(typeof(ICloudConnectionManager), typeof(CloudConnectionManager));

            // The factory is built immediately, which resolves the configuration manager and a
            // trace provider with sourceName "FileStorageComponent". This is the only
            // IFileStorageFactory on premises.
            _container.RegisterInstance<IFileStorageFactory>(
                                                             new FileStorageFactory(
                                                                 _container.Resolve<IConfigurationManager>(),
                                                                 _container.Resolve<ITraceEventProvider>(
                                                                  new ParameterOverride("sourceName", "FileStorageComponent"))));

            // Must come after IConfigurationManager and IRetryFactory are registered, because
            // RegisterServiceCatalog resolves both right away.
            RegisterServiceCatalog(_container);

            // GetAuditServiceClient returns null when SettingHelper.IsCloudMode() is false, so the
            // result of this factory depends on that setting.
            _container.RegisterType(typeof(IAuditServiceClient), typeof(AuditServiceClient), new InjectionFactory(c =>
                GetAuditServiceClient(c.Resolve<IServiceCatalogProvider>(), c.Resolve<IUserContextProvider>())));

            // the journal service registered for both modes takes a job-service client
            _container.RegisterType(typeof(IJobServiceClient), typeof(JobServiceClient), new InjectionFactory(c =>
                GetJobServiceClient(c.Resolve<IUserContextProvider>(), c.Resolve<IServiceCatalogProvider>(), c.Resolve<IRetryFactory>(), c.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "WebAppComponent")))));

            // Each resolve builds a fresh HSS client using the catalog, the configuration manager,
            // a retry factory and the current user context.
            _container.RegisterType(typeof(IHierarchicalStorageServiceClient),
                                    typeof(HierarchicalStorageServiceClient), new InjectionFactory(c =>
                                        GetHierarchicalStorageServiceClient(c.Resolve<IServiceCatalogProvider>(), c.Resolve<IConfigurationManager>(), c.Resolve<IRetryFactory>(), c.Resolve<IUserContextProvider>())));

            // From here on, the trace manager reacts to diagnostic configuration changes without a
            // restart.
            coreFactory.GetTraceManager().ListenForDiagnosticConfigChanges();

            var configMgr = coreFactory.GetConfigurationManager();
            configMgr.GetSetting("unity.config");
            // Routes SettingChanged events from the configuration manager to the core factory's
            // ConfigurationChanged handler.
            configMgr.SettingChanged += coreFactory.ConfigurationChanged;

            UnityConfigurationSection section = null;

            // Any exception from reading or casting the "unity" section is swallowed and leaves
            // section null, so an absent or malformed section just skips file-based registrations.
            try
            {
                section = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
            }
            catch
            {
            }

            // Loaded last, and only when the section defines at least one container, so
            // registrations from the config file override the code registrations above for the
            // same type and name.
            if (section != null && section.Containers.Count > 0)
            {
                _container.LoadConfiguration();
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        private void RegisterCloudTypes(IUnityContainer _container)
        {
            // The same key is given to SqlCloudSettings and to the connection string provider
            // below, so both read the same SQL storage setting.
            const string storageConfigKeyName = "SqlStorage";

            // Container-controlled lifetime keeps this one settings object for the root container
            // and every child container.
            _container.RegisterInstance(typeof(SqlCloudSettings),
                                        new SqlCloudSettings { CloudSqlConfigKey = storageConfigKeyName },
                                        new ContainerControlledLifetimeManager());

            _container.RegisterType(typeof(IEntityRepository<>), typeof(SimpleEntityRepository<>));
            _container.RegisterType(typeof(IEntityStorageProvider<>), typeof(JsonFileStorage<>), "json");
            _container.RegisterType(typeof(IEntityStorageProvider<>), typeof(SqlTableStorage<>));

            _container.RegisterType(typeof(IToJson<>), typeof(ToJson<>));
            _container.RegisterType(typeof(IFromJson<>), typeof(FromJson<>));

            _container.RegisterType(typeof(IJsonSerializer), typeof(Cloud.Core.Server.Utilities.JsonSerializer));
            _container.RegisterType(typeof(IEntityToSqlParameters<>), typeof(ToSqlParameters<>));
            _container.RegisterType(typeof(IFromDataRecord<>), typeof(FromDataRecord<>));

            _container.RegisterType(typeof(IEmailManager), typeof(EmailManager));

            // A single AppInsightsClient instance is registered, and traces in the cloud go
            // through AppInsightTraceEventProvider instead of the component provider used on
            // premises.
            _container.RegisterInstance<IAppInsightsClient>(new AppInsightsClient());

            _container.RegisterType(typeof(ITraceEventProvider), typeof(AppInsightTraceEventProvider),
                                    new InjectionProperty("AppName", "CA Web Services"));

            _container.RegisterType(typeof(IRetryPolicy), typeof(Cloud.Retry.EnterpriseLibrary.EnterpriseRetry),
                                    new InjectionFactory((c, t, s) => new Cloud.Retry.EnterpriseLibrary.EnterpriseRetry(
                                                             _container.Resolve<ITraceEventProvider>(
                                                                 new ParameterOverride("sourceName", "ResiliencyComponent")),
                                                             "defaultRetry", 5, TimeSpan.FromSeconds(1.0),
                                                             TimeSpan.FromSeconds(2.0), TimeSpan.FromSeconds(5.0),
                                                             TimeSpan.FromMinutes(5.0), TimeSpan.FromMinutes(2.0))));

            _container.RegisterType(typeof(IRetryFactory), typeof(Cloud.Retry.EnterpriseLibrary.EnterpriseRetryFactory),
                                    new InjectionFactory((c, t, s) => new Cloud.Retry.EnterpriseLibrary.EnterpriseRetryFactory(
                                                             _container.Resolve<ITraceEventProvider>(
                                                                 new ParameterOverride("sourceName",
                                                                                       "ResiliencyComponent")))));

            _container.RegisterType<IObjectResolutionProvider, DefaultObjectResolutionProvider>();


            // Built before the instances below are registered, then registered with a hierarchical
            // lifetime like the on-premises core factory.
            var coreServiceFactory = new CoreServiceFactory(_container);

            _container.RegisterInstance<ITenantProvider>(new ClaimsTenantProvider(), new HierarchicalLifetimeManager());
            _container.RegisterInstance<IUserContextProvider>(new ClaimsUserContextProvider(), new HierarchicalLifetimeManager());
            _container.RegisterInstance<ICoreServiceFactory>(coreServiceFactory, new HierarchicalLifetimeManager());
            _container.RegisterInstance<ITraceManager>(new TraceManager(coreServiceFactory));

            // The local manager is IConfigurationManager only until the composite manager replaces
            // it near the end of this method, and it stays captured in several lambdas below.
            var cfg = new LocalConfigurationManager();
            _container.RegisterInstance<IConfigurationManager>(cfg);

            _container.RegisterInstance<IConnectionStringProvider>(
                                                                   new ConfigurationBasedConnectionStringProvider(
                                                                    storageConfigKeyName, cfg));
            // Resolved once and captured, so all repositories built by the two registrations below
            // log through the same EntityStorageComponent instance.
            var repoLogger = _container.Resolve<ITraceManager>().EntityStorageComponent;

            // The repository is resolved anew each time a CloudConnectionRepository is built, with
            // the shared logger passed as an override.
            _container.RegisterType(typeof(ICloudConnectionRepository), typeof(CloudConnectionRepository),
                                    new InjectionFactory((c, t, s) => new CloudConnectionRepository(_container.Resolve<IEntityRepository<CloudConnection>>(new ParameterOverride("logger", repoLogger)))));

            // Unlike the registration above, this repository is resolved right now, at
            // registration time, with the logger override and a fixed tenant provider for "core".
            // Every CloudConnectionIssuerRepository then receives that single repository object.
            _container.RegisterType(typeof(ICloudConnectionIssuerRepository), typeof(CloudConnectionIssuerRepository),
                                    new InjectionConstructor(_container.Resolve<IEntityRepository<CloudConnectionIssuer>>(new ParameterOverride("logger", repoLogger), new ParameterOverride("tenantProvider", new FauxTenantProvider("core")))));

            _container.RegisterType(typeof(ICloudConnectionManager), typeof(CloudConnectionManager));

            // When this runs, IConfigurationManager still resolves to the local manager, so the
            // service catalog is configured with local settings only.
            RegisterServiceCatalog(_container);

            // On each resolve, a TokenAwareRequestHandler is built around an authentication client
            // pointed at the catalog's IdentityService URL. If the user context has a null or
            // empty ClientId, for example before any user sign-in, the "SystemClientId" setting
            // from the local manager is used instead.
            _container.RegisterType(typeof(IRequestHandler), typeof(TokenAwareRequestHandler),
                                    new InjectionFactory((c, t, s) =>
                                    {
                                        var userContext = _container.Resolve<IUserContextProvider>();
                                        return new TokenAwareRequestHandler(new AuthenticationServiceClient(new AuthenticationClientOptions(new Uri(_container.Resolve<IServiceCatalogProvider>().GetService("IdentityService").Url), string.IsNullOrEmpty(userContext.ClientId) ? cfg.GetSetting("SystemClientId") : userContext.ClientId) { UserContext = userContext }));
                                    }));

            // Same HSS client factory as on premises. Because it resolves IConfigurationManager at
            // build time, clients built after the composite manager is registered receive the
            // composite one.
            _container.RegisterType(typeof(IHierarchicalStorageServiceClient),
                                      typeof(HierarchicalStorageServiceClient), new InjectionFactory(c =>
                                          GetHierarchicalStorageServiceClient(c.Resolve<IServiceCatalogProvider>(), c.Resolve<IConfigurationManager>(), c.Resolve<IRetryFactory>(), c.Resolve<IUserContextProvider>())));

            // The trace manager starts reacting to diagnostic configuration changes here.
            _container.Resolve<ITraceManager>().ListenForDiagnosticConfigChanges();

            var configMgr = _container.Resolve<IConfigurationManager>();
            configMgr.GetSettingAsync("unity.config").GetAwaiter().GetResult();
            // Subscribes the core factory to change events from the local manager, which is still
            // the registered IConfigurationManager at this point.
            configMgr.SettingChanged += coreServiceFactory.ConfigurationChanged;

            UnityConfigurationSection section = null;

            // Any exception while reading or casting the "unity" section is swallowed and leaves
            // section null.
            try
            {
                section = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
            }
            catch (Exception)
            {
            }

            // File-based registrations load only when the section has at least one container, and
            // they can override registrations made above.
            if (section != null && section.Containers.Count > 0)
            {
                _container.LoadConfiguration();
            }

            // Building the composite synchronously logs in the system account against the identity
            // service and looks up the environment settings service. An exception from either call
            // is rethrown by GetResult and stops startup.
            var compositeConfigurationManager = GetCompositeConfigurationManager(cfg, _container.Resolve<IServiceCatalogProvider>(), _container.Resolve<IRetryFactory>(), _container.Resolve<ITraceManager>());

            // The generic argument is inferred from the variable's type, IConfigurationManager, so
            // this replaces the local manager. Every later resolve of IConfigurationManager in
            // this method and at request time returns the composite.
            _container.RegisterInstance(compositeConfigurationManager);
            _container.Resolve<IConfigurationManager>();

            // Blocks on the async setup, and ConfigureAwait(false) keeps the continuation off the
            // current synchronization context. The Valet client reads its system credentials
            // through the composite manager.
            _container.RegisterInstance<IValetClient>(
                                                      ConfigureValetClientWithAppIdentityAsync(
                                                          _container.Resolve<IServiceCatalogProvider>(),
                                                          _container.Resolve<IConfigurationManager>(),
                                                          _container.Resolve<IRetryFactory>()).ConfigureAwait(false)
                                                                                              .GetAwaiter()
                                                                                              .GetResult());

            // Depends on the Valet client registered just above, so it must follow it.
            _container.RegisterInstance<IAzureStorageTokenProvider>(
                                                                    new AzureStorageTokenProvider(
                                                                        _container.Resolve<IValetClient>()));

            // Performs a second, separate system login, because
            // ConfigureTenancyStorageResolverAsync calls GetSystemAuthenticationServiceClientAsync
            // again rather than reusing the Valet login.
            _container.RegisterInstance<ITenancyStorageResolver>(
                                                                 ConfigureTenancyStorageResolverAsync(
                                                                     _container.Resolve<IServiceCatalogProvider>(),
                                                                     _container.Resolve<IConfigurationManager>(),
                                                                     _container.Resolve<IRetryFactory>()).ConfigureAwait(
                                                                                                                         false)
                                                                                                         .GetAwaiter()
                                                                                                         .GetResult());

            // Job, audit and metric clients are registered as factories, so each resolve builds a
            // client from the current request's user context.
            _container.RegisterType(typeof(IJobServiceClient), typeof(JobServiceClient), new InjectionFactory(c =>
                GetJobServiceClient(c.Resolve<IUserContextProvider>(), c.Resolve<IServiceCatalogProvider>(), c.Resolve<IRetryFactory>(), c.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "WebAppComponent")))));

            _container.RegisterType(typeof(IAuditServiceClient), typeof(AuditServiceClient), new InjectionFactory(c =>
                GetAuditServiceClient(c.Resolve<IServiceCatalogProvider>(), c.Resolve<IUserContextProvider>())));

            _container.RegisterType(typeof(IMetricServiceClient), typeof(MetricServiceClient), new InjectionFactory(c =>
                GetMetricServiceClient(c.Resolve<IServiceCatalogProvider>(), c.Resolve<IUserContextProvider>(), c.Resolve<ITenantProvider>())));

            // Comes last because the Azure branch resolves IAzureStorageTokenProvider and
            // ITenancyStorageResolver, which are registered only above.
            ConfigureFileStorage(_container, compositeConfigurationManager);
        }

        /// <summary>
        /// Copies the client ID, access token, refresh token and expiry from the user context into
        /// a new token object. GetAuditServiceClient uses it to give the authorization client the
        /// signed-in user's token.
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

        /// <summary>
        /// The cache options are resolved and built once, so every ServiceCatalogCache created by
        /// either branch below shares the same options object. Retries are configured as 5
        /// attempts, starting at a 1-second interval and growing by 2 seconds.
        /// </summary>
        private static void RegisterServiceCatalog(IUnityContainer container)
        {
            var cacheOption = new ServiceCatalogCacheOptions
            {
                ConfigMgr = container.Resolve<IConfigurationManager>(),
                RetryFactory = container.Resolve<IRetryFactory>(),
                RetryCount = 5,
                RetryInitialInterval = TimeSpan.FromSeconds(1.0),
                RetryIncrement = TimeSpan.FromSeconds(2.0),
                InnerHandler = SettingHelper.IsOnPremMode()
                    ? new RequestHandler(true)
                    : (IRequestHandler) new RequestHandler()
            };

            // For the site named "ContentAnalysisResultsService", compared without regard to case,
            // a new ServiceCatalogCache is created on every resolve. Every other site shares one
            // cache instance for the lifetime of the container.
            if (HostingEnvironment.SiteName.Equals("ContentAnalysisResultsService", StringComparison.OrdinalIgnoreCase))
            {
                container.RegisterType(typeof(IServiceCatalogProvider), typeof(ServiceCatalogCache),
                    new InjectionFactory(c => new ServiceCatalogCache(cacheOption)));
            }
            else
            {
                container.RegisterInstance(typeof(IServiceCatalogProvider), new ServiceCatalogCache(cacheOption));
            }
        }

        /// <summary>
        /// In cloud mode, a missing AuditService entry or a missing IdentityService URL raises an
        /// exception, which the catch wraps. Callers therefore always see an Exception whose inner
        /// exception holds the cause.
        /// </summary>
        private static IAuditServiceClient GetAuditServiceClient(IServiceCatalogProvider catalog, IUserContextProvider userContext)
        {
            try
            {
                // NOTE: User context contains the necessary info for service-to-service
                // communication after the user has logged in.
                if (SettingHelper.IsCloudMode())
                {
                    var peer = catalog.GetService("AuditService")?.Url;

                    if (peer == null)
                    {
                        throw new InvalidOperationException(
                            "The address for 'AuditService' could not be found in the service catalog.");
                    }

                    // The authorization client carries a snapshot of the user's token, taken when
                    // the factory runs, rather than reading the user context later.
                    var authClient = new AuthorizationServiceClient(new AuthorizationClientOptions(new Uri(catalog.GetService("IdentityService")?.Url), userContext.ClientId)
                    {
                        Token = GetAccessToken(userContext),
                    });

                    return new AuditServiceClient(new AuditClientOptions(new Uri(peer), authClient));

                }
                // Reached whenever SettingHelper.IsCloudMode() is false; no audit client is built
                // then.
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while creating Audit Service Client.", ex);
            }
        }

        /// <summary>
        /// The metric client, unlike the audit client, is built regardless of mode, and it also
        /// receives the tenant provider.
        /// </summary>
        private static IMetricServiceClient GetMetricServiceClient(IServiceCatalogProvider catalog, IUserContextProvider userContext, ITenantProvider tenantProvider)
        {
            try
            {
                var peer = catalog.GetService("MetricService")?.Url;

                if (peer == null)
                {
                    throw new InvalidOperationException(
                        "The address for 'MetricService' could not be found in the service catalog.");
                }

                // Authentication here goes through the user context itself. If the catalog has no
                // IdentityService URL, new Uri(null) throws, and the catch below wraps that error.
                var authClient = new AuthenticationServiceClient(new AuthenticationClientOptions(new Uri(catalog.GetService("IdentityService")?.Url), userContext.ClientId) { UserContext = userContext });

                return new MetricServiceClient(new MetricClientOptions(new Uri(peer), authClient, tenantProvider));
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while creating Metric Service Client.", ex);
            }
        }

        private static IJobServiceClient GetJobServiceClient(IUserContextProvider userContext, IServiceCatalogProvider serviceCatalog, IRetryFactory retryFactory, ITraceEventProvider logger)
        {
            try
            {
                // The catalog key is "JobsService"; a null URL stops creation before any
                // authentication client is built.
                var jobsServiceUrl = serviceCatalog.GetService("JobsService")?.Url;

                if (jobsServiceUrl == null)
                {
                    throw new InvalidOperationException("The address for 'JobService' could not be found in the service catalog.");
                }

                // UriKind.Absolute makes a relative IdentityService URL throw; the IdentityService
                // entry is not null-checked here, so a missing one also throws and is wrapped by
                // the catch.
                var appsAuthClient =
                    new AuthenticationServiceClient(new AuthenticationClientOptions(new Uri(serviceCatalog.GetService("IdentityService").Url,
                    UriKind.Absolute), userContext.ClientId)
                    {
                        UserContext = userContext
                    });

                // The caller's logger and retry factory are passed to the job client, and the
                // registrations use a trace provider with source "WebAppComponent".
                return new JobServiceClient(new JobServiceClientOptions(new Uri(jobsServiceUrl), appsAuthClient) { Logger = logger, RetryFactory = retryFactory });
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while creating Job Service Client.", ex);
            }
        }

        /// <summary>
        /// Wraps the local configuration manager together with a manager backed by the environment
        /// settings service, whose URL comes from the catalog under
        /// EnvironmentSettingsServiceClient.ServiceName.
        /// </summary>
        private static IConfigurationManager GetCompositeConfigurationManager(IConfigurationManager localConfigurationManager, IServiceCatalogProvider serviceCatalogProvider, IRetryFactory retryFactory, ITraceManager traceManager)
        {
            var envSettingConfig = new RequestConfig(new Uri(serviceCatalogProvider.GetService(EnvironmentSettingsServiceClient.ServiceName).Url));

            // Logs in the system account synchronously, so the environment settings client sends
            // requests through a handler that already holds a token.
            var handler = new TokenAwareRequestHandler(GetSystemAuthenticationServiceClientAsync(localConfigurationManager, serviceCatalogProvider, retryFactory).GetAwaiter().GetResult());

            var logger = traceManager.ConfigurationComponent;

            var esConfigManager = new EnvSettingsServiceConfigurationManager(new EnvironmentSettingsServiceClient(envSettingConfig, null, handler, logger));

            // Creating composite configuration manager by registering both local and environment setting manager
            var builder = new CompositeBuilder<IConfigurationManager>();

            // The local manager is listed first and the environment-settings manager second. The
            // error strategy and return-value option set here decide how failures and results from
            // the two are combined.
            return builder
                .For(localConfigurationManager, esConfigManager)
                .WithErrorStrategy(ErrorStrategy.FailAll)
                .HandleReturnValues(ReturnValueOption.First)
                .Build();
        }

        /// <summary>
        /// Reads "SystemLogin", "SystemSecret" and "SystemClientId" in turn from whichever
        /// configuration manager is passed in, which is the composite or local one depending on the
        /// caller. It then authenticates before returning, so callers always receive a client that
        /// has already logged in.
        /// </summary>
        private static async Task<IAuthenticationServiceClient> GetSystemAuthenticationServiceClientAsync(IConfigurationManager configurationManager, IServiceCatalogProvider serviceCatalogProvider, IRetryFactory retryFactory)
        {
            var authRoot = serviceCatalogProvider.GetService("IdentityService").Url;
            var user = await configurationManager.GetSettingAsync("SystemLogin").ConfigureAwait(false);
            var pwd = await configurationManager.GetSettingAsync("SystemSecret").ConfigureAwait(false);
            var clientId = await configurationManager.GetSettingAsync("SystemClientId").ConfigureAwait(false);
            var authClient = new AuthenticationServiceClient(new AuthenticationClientOptions(new Uri(authRoot), clientId) { RetryPolicy = GetAuthRetryPolicy(retryFactory) });

            await authClient.AuthenticateAsync(user, pwd).ConfigureAwait(false);

            return authClient;
        }

        /// <summary>
        /// Every call asks the factory for a policy named "AuthLogin" with the same arguments. It
        /// serves both the system login and the HSS authentication clients.
        /// </summary>
        private static IRetryPolicy GetAuthRetryPolicy(IRetryFactory retryFactory)
        {
            return retryFactory.GetRetryPolicy("AuthLogin", 5, TimeSpan.FromSeconds(1.0), TimeSpan.FromSeconds(2.0),
                                               TimeSpan.FromSeconds(10.0), TimeSpan.FromMinutes(5.0), TimeSpan.FromSeconds(30.0));
        }

        /// <summary>
        /// Logs in the system account, then finds the "Valet" URL in the catalog. Any failure,
        /// including a missing catalog entry, is wrapped in a single Exception with the original as
        /// its inner exception.
        /// </summary>
        private static async Task<IValetClient> ConfigureValetClientWithAppIdentityAsync(IServiceCatalogProvider serviceCatalogProvider, IConfigurationManager configurationManager, IRetryFactory retryFactory)
        {
            try
            {
                var client = await GetSystemAuthenticationServiceClientAsync(configurationManager, serviceCatalogProvider, retryFactory).ConfigureAwait(false);
                var valetUri = new Uri(serviceCatalogProvider.GetService("Valet").Url);
                var clientBuilder = new ClientBuilder();
                return clientBuilder.CreateValetClient(valetUri, client);
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while creating Valet Client with app identity.", ex);
            }
        }

        /// <summary>
        /// Blocks on reading "FileStorageProvider". The comparison is exact and case-sensitive, so
        /// only "AzureFileStorageProvider" selects Azure. A null or empty value, or a variant such
        /// as "azurefilestorageprovider", falls through to the non-Azure factory.
        /// </summary>
        private static void ConfigureFileStorage(IUnityContainer container, IConfigurationManager configurationManager)
        {
            var provider = configurationManager.GetSettingAsync("FileStorageProvider").GetAwaiter().GetResult();

            if (provider == "AzureFileStorageProvider")
            {
                container.RegisterInstance<IFileStorageFactory>(
                                                                new AzureFileStorageFactory(container.Resolve<IAzureStorageTokenProvider>(),
                                                                                            container.Resolve<ITenancyStorageResolver>(),
                                                                                            container.Resolve<IRetryFactory>()));
            }
            else
            {
                container.RegisterInstance<IFileStorageFactory>(
                                                                new FileStorageFactory(
                                                                    configurationManager,
                                                                    container.Resolve<ITraceEventProvider>(
                                                                        new ParameterOverride("sourceName", "FileStorageComponent")))
                                                               );
            }
        }

        /// <summary>
        /// Performs its own system login and then builds the resolver over the catalog, the
        /// logged-in client and the retry factory. Errors are wrapped the same way as in the Valet
        /// setup.
        /// </summary>
        private static async Task<ITenancyStorageResolver> ConfigureTenancyStorageResolverAsync(IServiceCatalogProvider serviceCatalogProvider, IConfigurationManager configurationManager, IRetryFactory retryFactory)
        {
            try
            {
                var client = await GetSystemAuthenticationServiceClientAsync(configurationManager, serviceCatalogProvider, retryFactory).ConfigureAwait(false);
                return new TenancyStorageResolver(serviceCatalogProvider, client, retryFactory);
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while creating TenancyResolver with app identity.", ex);
            }
        }

        private static IHierarchicalStorageServiceClient GetHierarchicalStorageServiceClient(IServiceCatalogProvider serviceCatalog, IConfigurationManager cfg, IRetryFactory retryFactory, IUserContextProvider userContext)
        {
            try
            {
                // A missing HierarchicalStorageService entry fails first. A missing
                // IdentityService URL is not checked and makes new Uri throw a few lines below,
                // inside the same try.
                var hssUrl = serviceCatalog.GetService("HierarchicalStorageService")?.Url;
                if (hssUrl == null)
                {
                    throw new InvalidOperationException("The address for 'HierarchicalStorageService' could not be found in the service catalog.");
                }

                var identityUrl = serviceCatalog.GetService("IdentityService")?.Url;

                // When the user context has no client ID, as happens for example when no user is
                // signed in, the system client ID from the given configuration manager is read
                // synchronously instead.
                var clientId = userContext.ClientId;
                if (string.IsNullOrEmpty(clientId))
                {
                    clientId = cfg.GetSettingAsync("SystemClientId").ConfigureAwait(false).GetAwaiter().GetResult();
                }

                // The authentication client gets the user context, the "AuthLogin" retry policy
                // and its own RequestHandler, chosen by mode in the same way as for the service
                // catalog.
                IAuthenticationServiceClient authClient =
                    new AuthenticationServiceClient(
                                                  new AuthenticationClientOptions(new Uri(identityUrl), clientId)
                                                  {
                                                      UserContext = userContext,
                                                      RetryPolicy = GetAuthRetryPolicy(retryFactory),
                                                      InnerHandler = SettingHelper.IsOnPremMode()
                                                          ? new RequestHandler(true)
                                                          : (IRequestHandler) new RequestHandler()
                                                  });
                // The storage client gets its own separate RequestHandler instance, the retry
                // factory and the default "ca" folder name.
                return new HierarchicalStorageServiceClient(
                    new HierarchicalStorageServiceClientOptions(
                            new
                                Uri(hssUrl), authClient)
                    {
                        RetryFactory = retryFactory,
                        InnerHandler = SettingHelper.IsOnPremMode()
                            ? new RequestHandler(true)
                            : (IRequestHandler) new RequestHandler(),
                        DefaultFolderName = DefaultFolderNameForHSS
                    });
            }
            catch (Exception ex)
            {
                // Wraps any failure, including missing catalog entries and URI errors, so the
                // container surfaces one consistent error message.
                throw new Exception("An error occurred while creating Hierarchical Storage Service Client.", ex);
            }
        }
    }
}
