using System;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Groupdocs.Web.UI.Controllers;
using Brabefen.Cloud.AppInsights;
using Brabefen.Cloud.Audit;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Identity.Middleware;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Compute;
using Brabefen.Cloud.Core.Server.Configuration;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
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
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Portal.App_Start;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.Cloud.Telemetry;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Diagnostics;
using Microsoft.Owin.Security;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;
using Microsoft.Practices.Unity.WebApi;
using Owin;
using Pysco68.Owin.Authentication.Ntlm;
using Swashbuckle.Application;
using Swashbuckle.OData;

#pragma warning disable SA1649 // File name must match first type name

namespace Brabefen.Cloud.Scm.Portal
#pragma warning restore SA1649 // File name must match first type name
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class Startup
    {
        internal Brabefen.Cloud.Scm.BusinessLogic.SettingsService _settingsSrv = new SettingsService();

        public void ConfigureAuthCloud(IAppBuilder app)
        {
            // auth base uri
           var authBase = SettingHelper.GetSettingValue("BrabefenAuthUri") ?? "https://localhost:44300/OAuth/Authorize";

            // token base uri
           var tokenBase = SettingHelper.GetSettingValue("BrabefenTokenUri") ?? "https://localhost:44300/Token";

            // logout base uri
           var logoutBase = SettingHelper.GetSettingValue("BrabefenAuthLogout") ?? "https://localhost:44300/Account/Logout";

            // my client id
           var myClientId = SettingHelper.GetSettingValue("ClientId") ?? string.Empty;
           var thumbprint = SettingHelper.GetSettingValue("AuthThumbprint");

           thumbprint = thumbprint ?? string.Empty;

          // add CORS support options
           app.UseCors(new CorsOptions()
           {
                PolicyProvider = new BrabefenCorsPolicyProvider(new BrabefenCorsProviderOptions()
                {
                    OriginUrl = SettingHelper.GetSettingValue("BrabefenOriginUri") ?? "https://localhost:44300/api/v1.0/origins",
                    Thumbprint = thumbprint
                })
           });

            BrabefenAuthOptions.AppSessionManagerFactory sessionManagerFactory = (coreFactory) =>
            {
                return new SimpleAppSessionManager(coreFactory);
            };

           app.UseBrabefenAuth(
           new BrabefenAuthOptions(app)
           {
             AuthorizationUri = new Uri(authBase),
             AuthorizationLogOutUri = new Uri(logoutBase),
             TokenUri = new Uri(tokenBase),
             ClientId = myClientId,
             Thumbprint = thumbprint,
             AppLocalSessionManagerFactory = sessionManagerFactory
           });

           BrabefenCacheOptions cacheOptions = null;
           app.UseBrabefenCacheBehavior(cacheOptions);
        }

      public void ConfigureAuthOnPrem(IAppBuilder app)
      {
          // The thumbprint is still required for cors.
          var thumbprint = SettingHelper.GetSettingValue("AuthThumbprint");
          thumbprint = thumbprint ?? string.Empty;

          app.UseCors(new CorsOptions()
          {
              PolicyProvider = new BrabefenCorsPolicyProvider(new BrabefenCorsProviderOptions()
              {
                  OriginUrl = SettingHelper.GetSettingValue("BrabefenOriginUri") ?? "https://localhost:44326/api/v1.0/origins",
                  Thumbprint = thumbprint
              })
          });
          app.SetDefaultSignInAsAuthenticationType("ApplicationCookie");
          app.UseNtlmAuthentication();

          BrabefenCacheOptions cacheOptions = null;
          app.UseBrabefenCacheBehavior(cacheOptions);
      }

      public void Configuration(IAppBuilder app)
      {
         // add my logger and immediately confirm
         Logger.Instance.Debug("Application is started...");

        if (SettingHelper.IsOnPremMode())
        {
          ConfigurationOnPrem(app);
        }
        else
        {
          ConfigurationCloud(app);
        }
      }

      public void DomainUnloadHandler(object sender, EventArgs e)
      {
         _settingsSrv?.Dispose();

         Type t = typeof(HttpRuntime);

         HttpRuntime httpRuntime = t.InvokeMember("_theRuntime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.GetField, null, null, null) as HttpRuntime;
         string shutDownMessage = t.InvokeMember("_shutDownMessage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetField, null, httpRuntime, null) as string;

         Logger.Instance.Info(string.Format("Hosting AppDomain Shutting down for reason: {0}", shutDownMessage));
      }

      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
      private void ConfigurationCloud(IAppBuilder app)
      {
#if DEBUG
         app.UseErrorPage(new ErrorPageOptions());
#endif

         // hack for now...
         if (app.Properties.ContainsKey("host.AppMode")) app.Properties["host.AppMode"] = "development";
         else app.Properties.Add("host.AppMode", "development");

         AppDomain.CurrentDomain.DomainUnload += this.DomainUnloadHandler;

         var config = new HttpConfiguration();

         // configure the CorrelationIdMessageHandler immediately so all incoming requests are marked with the correlation.
         config.MessageHandlers.Add(new CorrelationIdMessageHandler());

         // retrieve the container
         IUnityContainer container = UnityConfig.GetConfiguredContainer();

         // next, register the cloud-specific dependency types
         this.RegisterCloudTypes(container);

         // and now, resolve our core factory so we can use it when configuring Middleware..
         ICoreServiceFactory coreFactory = container.Resolve<ICoreServiceFactory>();

         // The following items are consumed by various middleware components along
         // the pipeline to allow for DI
         this.RegisterInstances(container);

         // setup dependency injection in OWIN pipeline
         var diOptions = new BrabefenDependencyInjectionOptions(
                             app,
                             () => Task.FromResult(container.CreateChildContainer()));

         app.UseBrabefenDependencyInjection(diOptions);

         BrabefenCorrelationOptions correlationOptions = null;
         app.UseBrabefenCorrelationBehavior(correlationOptions);

         this.ConfigureAuthCloud(app);

         var swaggerConfig = config.EnableSwagger(
             "api/{apiVersion}/docs",
             c =>
             {
                 c.SingleApiVersion("v1.0", "Scm Api Docs");
                 c.CustomProvider(defaultProvider => new ODataSwaggerProvider(defaultProvider, c, config));

                 c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
             });
         swaggerConfig.EnableSwaggerUi();

         // Config global dependency resolver (instance of UnityConfig)
         config.DependencyResolver = new UnityDependencyResolver(UnityConfig.GetConfiguredContainer())
;
         WebApiConfig.Register(config, coreFactory);
         app.UseWebApi(config);

         BrabefenDiscoveryOptions discoveryOptions = null;
         app.UseBrabefenDiscovery(discoveryOptions);

         var versionOptions = new BrabefenVersionOptions(app, "Brabefen.Cloud.Scm.Portal.dll");
         app.UseBrabefenVersion(versionOptions);

         var usageOptions = new BrabefenUsageOptions(app, container.Resolve<ITelemetryServiceClient>(), WellKnownSettingNames.AppId);
         app.UseBrabefenUsageData(usageOptions);

         this.GroupDocViewer(container.Resolve<IConfigurationManager>());
      }

      private void GroupDocViewer(IConfigurationManager configMgr)
      {
         // storage root path is required
         Groupdocs.Web.UI.Viewer.SetRootStoragePath(configMgr.GetSettingAsync("FileSystemStorageRoot").GetAwaiter().GetResult());

         // file list request handling are required
         Groupdocs.Web.UI.Viewer.EnableFileListRequestHandling(true);
      }

      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
      private void ConfigurationOnPrem(IAppBuilder app)
      {
         AppDomain.CurrentDomain.DomainUnload += this.DomainUnloadHandler;

         var config = new HttpConfiguration();
         IUnityContainer container = UnityConfig.GetConfiguredContainer();

         // load dependency types
         this.RegisterOnPremTypes(container);

         container.RegisterInstance<ITenantProvider>(new FauxTenantProvider("Brabefen"));

         // use 'Windows' as security
         container.RegisterInstance<IUserContextProvider>(new WinUserContextProvider());

         // setup dependency injection in OWIN pipeline
         var diOptions = new BrabefenDependencyInjectionOptions(
                             app,
                             () => Task.FromResult(container.CreateChildContainer()));
         app.UseBrabefenDependencyInjection(diOptions);

         this.ConfigureAuthOnPrem(app);

         config.DependencyResolver = new UnityDependencyResolver(UnityConfig.GetConfiguredContainer())
;

         var coreFactory = container.Resolve<ICoreServiceFactory>();
         WebApiConfig.Register(config, coreFactory);

         // Have to use this AFTER our security middleware has been registered
         app.UseWebApi(config);

         ClaimsIdentity caller = new ClaimsIdentity(ClaimsPrincipal.Current.Identity);
         if (caller == null)
         {
            Logger.Instance.Info("ClaimsIdentity is null");
         }
      }

      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
      private void RegisterOnPremTypes(IUnityContainer _container)
      {
         // setup GD controller
         _container.RegisterType(
                 typeof(Groupdocs.Web.UI.Controllers.GroupdocsViewerController),
                 typeof(Groupdocs.Web.UI.Controllers.GroupdocsViewerController),
                 new InjectionFactory((c, t, s) => new GroupdocsViewerController()));

         _container.RegisterType<IAuditServiceFactory, AuditFactory>();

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

         _container.RegisterType<IWorkerEntryPoint, SampleWorker>("SampleWorker");
         _container.RegisterType(typeof(ITraceEventProvider), typeof(ComponentTraceEventProvider));
         _container
             .RegisterType(
                typeof(IRetryPolicy),
                typeof(EnterpriseRetry),
                new InjectionFactory((c, t, s) =>
                   new EnterpriseRetry(
                      _container.Resolve<ITraceEventProvider>(
                         new ParameterOverride("sourceName", "ResiliencyComponent")),
                      "defaultRetry",
                      5,
                      TimeSpan.FromSeconds(1),
                      TimeSpan.FromSeconds(2),
                      TimeSpan.FromSeconds(5),    // Once we hit a short term failure situation they are likely to be many
                      TimeSpan.FromMinutes(5),    // Don't wait too long in case they ordered a large batch
                      TimeSpan.FromMinutes(2))    // This is a 'per object piece' (like per document) such as migration, discovery, or list items.
               ));
         _container
            .RegisterType(
                typeof(IRetryFactory),
                typeof(EnterpriseRetryFactory),
                new InjectionFactory((c, t, s) =>
                   new EnterpriseRetryFactory(
                      _container.Resolve<ITraceEventProvider>(
                         new ParameterOverride("sourceName", "ResiliencyComponent")))));

         _container.RegisterType<IObjectResolutionProvider, DefaultObjectResolutionProvider>();
         CoreServiceFactory coreFactory = new CoreServiceFactory(_container);
         _container.RegisterType<IFileStorageProvider, FileSystemStorage>();

         // Configure services used by the service factory.
         // Registered as container pseudo-singletons...
         _container.RegisterInstance<ITenantProvider>(new ClaimsTenantProvider(), new HierarchicalLifetimeManager());
         _container.RegisterInstance<IUserContextProvider>(new ClaimsUserContextProvider(), new HierarchicalLifetimeManager());
         _container.RegisterInstance<ICoreServiceFactory>(coreFactory, new HierarchicalLifetimeManager());
         _container.RegisterInstance<ITraceManager>(new TraceManager(coreFactory));

         _container.RegisterInstance<IConfigurationManager>(
          new ApplicationConfigurationManager(
            coreFactory,
            sqlConfigKey: null));
         var repoLogger = _container.Resolve<ITraceManager>().EntityStorageComponent;

         // setup CloudConnectionRepository
         _container.RegisterType(
             typeof(ICloudConnectionRepository),
             typeof(CloudConnectionRepository),
             new InjectionFactory((c, t, s) => new CloudConnectionRepository(_container.Resolve<IEntityRepository<CloudConnection>>(new ParameterOverride("logger", repoLogger)))));

         _container.RegisterType(
             typeof(ICloudConnectionManager),
             typeof(CloudConnectionManager));

         // setup JobServiceClient
         _container.RegisterType(typeof(IJobServiceClient), typeof(JobServiceClient), new InjectionFactory(c => null));

         // register the config notification method
         coreFactory.GetTraceManager().ListenForDiagnosticConfigChanges();

         // Register the config change listener
         var config = coreFactory.GetConfigurationManager();

         // NOTE: There is a bug in GetSettingAsync internal impl that causes an async deadlock.
         // Calling GetAwaiter().GetResult() is a temporary workaround.
         Task<string> settingTask = config.GetSettingAsync("unity.config");
         settingTask.GetAwaiter().GetResult();
         config.SettingChanged += new EventHandler<SettingChangedEventArgs>(coreFactory.ConfigurationChanged);

         // Load the configuration system.
         UnityConfigurationSection section = null;

         try
         {
            // System.Configuration.ConfigurationManager will throw an
            // exception if there is no configuration section at all
            section = (UnityConfigurationSection)System.Configuration.ConfigurationManager.GetSection("unity");
         }
         catch
         {
            // Do nothing, keep going with section set to null.
         }

         if (section != null && section.Containers.Count > 0)
         {
            _container.LoadConfiguration();
         }
      }

      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
      private void RegisterInstances (IUnityContainer container)
      {
         // Setup the app insights provider static info next
         string appName = "MCS.Scm";

         string appId = SettingHelper.GetSettingValue("AppId");
         Guid wellknownGuid = new Guid(appId);

         var currentAssembly = typeof(UnityConfig).GetTypeInfo().Assembly;
         var appVersion = currentAssembly.GetName().Version.ToString();

         var configurationManager = container.Resolve<IConfigurationManager>();

         // NOTE: There is a bug in GetSettingAsync internal impl that causes an async deadlock.
         // Calling GetAwaiter().GetResult() is a temporary workaround.
         Task<string> farmTask = configurationManager.GetSettingAsync("FarmId");
         var farmIdStr = farmTask.GetAwaiter().GetResult();
         var partitionKeyId = string.IsNullOrWhiteSpace(farmIdStr) ? Guid.Empty : new Guid(farmIdStr);

         var client = GetMetricCatalogServiceClientAsync(new ServiceCatalogCache(configurationManager), configurationManager, container.Resolve<IRetryFactory>()).GetAwaiter().GetResult();

         container.RegisterInstance<IMetricCatalogServiceClient>(client);
         container.RegisterType<IPreEmptiveTelemetryServiceClientFactory, PreEmptiveTelemetryServiceClientFactory>();
         var clientFactory = container.Resolve<IPreEmptiveTelemetryServiceClientFactory>();

         var preEmptiveOptions = new PreEmptiveClientOptions(wellknownGuid, appName, appVersion, partitionKeyId);
         var telClient = clientFactory.CreateClient(preEmptiveOptions, container.Resolve<ITraceManager>().WebAppComponent);
         container.RegisterInstance<ITelemetryServiceClient>(telClient, new ContainerControlledLifetimeManager());

         container.RegisterType<ITraceEventProvider, ComponentTraceEventProvider>(
            new InjectionProperty("AppName", appName));
      }

      private async Task<IMetricCatalogServiceClient> GetMetricCatalogServiceClientAsync(IServiceCatalogProvider serviceCatalogProvider, IConfigurationManager configurationManager, IRetryFactory retryFactory)
      {
         string authRoot = await configurationManager.GetSettingAsync(key: "AuthRoot").ConfigureAwait(false);
         string user = await configurationManager.GetSettingAsync(key: "SystemLogin").ConfigureAwait(false);
         string pwd = await configurationManager.GetSettingAsync(key: "SystemSecret").ConfigureAwait(false);
         string clientId = await configurationManager.GetSettingAsync(key: "SystemClientId").ConfigureAwait(false);
         try
         {
            AuthenticationServiceClient authClient = new AuthenticationServiceClient(new AuthenticationClientOptions(new Uri(authRoot), clientId)
            {
               RetryPolicy = GetAuthRetryPolicy(retryFactory)
            });
            await authClient.AuthenticateAsync(user, pwd).ConfigureAwait(false);
            return new MetricCatalogServiceClient(
             new MetricCatalogClientOptions(new Uri(serviceCatalogProvider.GetService("MetricCatalogService").Url), authClient));
         }
         catch (Exception ex)
         {
            throw new Exception($"the Service named:{"MetricCatalogService"} were not found", ex);
         }
      }

      private static IRetryPolicy GetAuthRetryPolicy(IRetryFactory retryFactory)
      {
         return retryFactory.GetRetryPolicy(
            descriptor: "AuthLogin",
            maxRetryCount: 5,
            minBackoff: TimeSpan.FromSeconds(1),
            retryIncrement: TimeSpan.FromSeconds(2),
            maxBackoff: TimeSpan.FromSeconds(10),
            retryWindow: TimeSpan.FromMinutes(5),
            retryOnTimeout: TimeSpan.FromSeconds(30));
      }

      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
      private void RegisterCloudTypes(IUnityContainer _container)
      {
         string connectionString = "SqlStorage";
         _container.RegisterInstance(typeof(SqlCloudSettings), new SqlCloudSettings()
         {
            CloudSqlConfigKey = connectionString
         }, new ContainerControlledLifetimeManager());

         _container.RegisterType<IAuditServiceFactory, AuditFactory>();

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

         _container.RegisterInstance<IAppInsightsClient>(new AppInsightsClient());
         _container.RegisterType(typeof(ITraceEventProvider), typeof(AppInsightTraceEventProvider));
         _container
             .RegisterType(
                typeof(IRetryPolicy),
                typeof(EnterpriseRetry),
                new InjectionFactory((c, t, s) =>
                   new EnterpriseRetry(
                      _container.Resolve<ITraceEventProvider>(
                         new ParameterOverride("sourceName", "ResiliencyComponent")),
                      "defaultRetry",
                      5,
                      TimeSpan.FromSeconds(1),
                      TimeSpan.FromSeconds(2),
                      TimeSpan.FromSeconds(5),    // Once we hit a short term failure situation they are likely to be many
                      TimeSpan.FromMinutes(5),    // Don't wait too long in case they ordered a large batch
                      TimeSpan.FromMinutes(2))    // This is a 'per object piece' (like per document) such as migration, discovery, or list items.
               ));
         _container
            .RegisterType(
                typeof(IRetryFactory),
                typeof(EnterpriseRetryFactory),
                new InjectionFactory((c, t, s) =>
                   new EnterpriseRetryFactory(
                      _container.Resolve<ITraceEventProvider>(
                         new ParameterOverride("sourceName", "ResiliencyComponent")))));

         _container.RegisterType<IObjectResolutionProvider, DefaultObjectResolutionProvider>();
         CoreServiceFactory coreFactory = new CoreServiceFactory(_container);

         _container.RegisterType<IFileStorageProvider, FileSystemStorage>();

         // Configure services used by the service factory.
         // Registered as container pseudo-singletons...
         _container.RegisterInstance<ITenantProvider>(new ClaimsTenantProvider(), new HierarchicalLifetimeManager());
         _container.RegisterInstance<IUserContextProvider>(new ClaimsUserContextProvider(), new HierarchicalLifetimeManager());
         _container.RegisterInstance<ICoreServiceFactory>(coreFactory, new HierarchicalLifetimeManager());
         _container.RegisterInstance<ITraceManager>(new TraceManager(coreFactory));

         LocalConfigurationManager cfg = new LocalConfigurationManager();
         _container.RegisterInstance<IConfigurationManager>(cfg);
         _container.RegisterInstance<IConnectionStringProvider>(
            new ConfigurationBasedConnectionStringProvider(
                connectionString,
                cfg));
         var repoLogger = _container.Resolve<ITraceManager>().EntityStorageComponent;

         // setup CloudConnectionRepository
         _container.RegisterType(
             typeof(ICloudConnectionRepository),
             typeof(CloudConnectionRepository),
             new InjectionFactory((c, t, s) => new CloudConnectionRepository(_container.Resolve<IEntityRepository<CloudConnection>>(new ParameterOverride("logger", repoLogger)))));

         _container.RegisterType(
             typeof(ICloudConnectionIssuerRepository),
             typeof(CloudConnectionIssuerRepository),
             new InjectionConstructor(_container.Resolve<IEntityRepository<CloudConnectionIssuer>>(new ParameterOverride("logger", repoLogger), new ParameterOverride("tenantProvider", new FauxTenantProvider("core")))));

         _container.RegisterType(
             typeof(ICloudConnectionManager),
             typeof(CloudConnectionManager));

         // Register StorageFarm/Service configuration components

         IRetryFactory retryFactory = _container.Resolve<IRetryFactory>();

         var catalog = new ServiceCatalogCache(
            _container.Resolve<IConfigurationManager>(),
            retryFactory.GetRetryPolicy(
               descriptor: "ContainerBootstrapper.ServiceCatalogCacheRetry",
               maxRetryCount: 5,
               minBackoff: TimeSpan.FromSeconds(1),
               retryIncrement: TimeSpan.FromSeconds(2),
               maxBackoff: TimeSpan.FromSeconds(10),
               retryWindow: TimeSpan.FromMinutes(5),
               retryOnTimeout: TimeSpan.FromSeconds(30)));

         _container.RegisterInstance<IServiceCatalogProvider>(
            catalog);

         _container.RegisterType(
            typeof(IRequestHandler),
            typeof(TokenAwareRequestHandler),
            new InjectionFactory((c, t, s) =>
            {
               var userContext = _container.Resolve<IUserContextProvider>();

               return new TokenAwareRequestHandler(
                   new AuthenticationServiceClient(
                      new AuthenticationClientOptions(new Uri(_container.Resolve<IServiceCatalogProvider>().GetService("IdentityService").Url), string.IsNullOrEmpty(userContext.ClientId) ? cfg.GetSetting("SystemClientId") : userContext.ClientId)
                      {
                         UserContext = userContext
                      }));
            }));

         // Register JobsService service clients
         _container.RegisterType<IJobServiceClient>(new InjectionFactory(c =>
         {
            return GetJobServiceClient(
               c.Resolve<IServiceCatalogProvider>(),
               c.Resolve<IConfigurationManager>(),
               c.Resolve<IRetryFactory>(),
               c.Resolve<IUserContextProvider>());
         }));

         // register Metric services
         _container.RegisterType(
            typeof(IMetricServiceClient),
            typeof(MetricServiceClient),
            new InjectionFactory((c, t, s) =>
            {
               ServiceCatalog metricService = catalog.GetService("MetricService");
               if (metricService == null)
               {
                  throw new System.InvalidOperationException("The address for 'MetricService' could not be found in the service catalog.");
               }

               var tokens = new AuthenticationServiceClient(new AuthenticationClientOptions(new Uri(catalog.GetService("IdentityService").Url), cfg.GetSetting("SystemClientId")) { UserContext = _container.Resolve<IUserContextProvider>() });
               return new MetricServiceClient(new MetricClientOptions(new Uri(metricService.Url), tokens, _container.Resolve<ITenantProvider>()) { InnerHandler = _container.Resolve<IRequestHandler>() });
            }));

         // register the config notification method
         _container.Resolve<ITraceManager>().ListenForDiagnosticConfigChanges();

         // Register the config change listener
         var config = _container.Resolve<IConfigurationManager>();

         // NOTE: There is a bug in GetSettingAsync internal impl that causes an async deadlock.
         // Calling GetAwaiter().GetResult() is a temporary workaround.
         Task<string> settingTask = config.GetSettingAsync("unity.config");
         settingTask.GetAwaiter().GetResult();
         config.SettingChanged += new EventHandler<SettingChangedEventArgs>(coreFactory.ConfigurationChanged);

         // Load the configuration system.
         UnityConfigurationSection section = null;

         try
         {
            // System.Configuration.ConfigurationManager will throw an
            // exception if there is no configuration section at all
            section = (UnityConfigurationSection)System.Configuration.ConfigurationManager.GetSection("unity");
         }
         catch (Exception)
         {
            // Do nothing, keep going with section set to null.
         }

         if (section != null && section.Containers.Count > 0)
         {
            _container.LoadConfiguration();
         }

         // register composite configuration manager to chain the IConfigurationManager from EnvironmentSettings
         var configuration = GetCompositeConfigurationManager(cfg, _container.Resolve<IServiceCatalogProvider>(), _container.Resolve<IRetryFactory>(), _container.Resolve<ITraceManager>());
         _container.RegisterInstance<IConfigurationManager>(configuration);
         _container.Resolve<IConfigurationManager>();
         {
             _container.RegisterType(
             typeof(GroupdocsViewerController),
             typeof(GroupdocsViewerController),
             new InjectionFactory((c, t, s) => new GroupdocsViewerController()));
         }
      }

      private static IConfigurationManager GetCompositeConfigurationManager(IConfigurationManager localConfigurationManager, IServiceCatalogProvider serviceCatalogProvider, IRetryFactory retryFactory, ITraceManager traceManager)
      {
         var requestConfig = new RequestConfig(new Uri(serviceCatalogProvider.GetService(Brabefen.Cloud.EnvironmentSettings.EnvironmentSettingsServiceClient.ServiceName).Url));

         // NOTE: There is a bug in GetSettingAsync internal impl that causes an async deadlock.
         // Calling GetAwaiter().GetResult() is a temporary workaround.
         var authTask = GetSystemAuthenticationServiceClientAsync(localConfigurationManager, serviceCatalogProvider, retryFactory);
         var requestTokenHandler = new TokenAwareRequestHandler(authTask.GetAwaiter().GetResult());

         ITraceEventProvider traceEventProvider = traceManager.ConfigurationComponent;
         var serviceConfigurationManager = new EnvSettingsServiceConfigurationManager(new EnvironmentSettingsServiceClient(requestConfig, customHandler: requestTokenHandler, logger: traceEventProvider));

         // NOTE: Compiler cannot derrive the type, so we specify it.  This gets around a recent change to
         // the Interception.Unity library.
         return new CompositeBuilder<IConfigurationManager>()
                 .For(new[] { localConfigurationManager, serviceConfigurationManager })
                .WithErrorStrategy(ErrorStrategy.ContinueWithOtherConfigurationManagers)
                .HandleReturnValues(ReturnValueOption.GetNonNullFirst)
                .Build();
      }

      private static async Task<IAuthenticationServiceClient> GetSystemAuthenticationServiceClientAsync(
        IConfigurationManager configurationManager,
        IServiceCatalogProvider serviceCatalogProvider,
        IRetryFactory retryFactory)
      {
         string authRoot = serviceCatalogProvider.GetService("IdentityService").Url;
         string user = await configurationManager.GetSettingAsync(key: "SystemLogin").ConfigureAwait(false);
         string pwd = await configurationManager.GetSettingAsync(key: "SystemSecret").ConfigureAwait(false);
         string clientId = await configurationManager.GetSettingAsync(key: "SystemClientId").ConfigureAwait(false);

         AuthenticationServiceClient authClient = new AuthenticationServiceClient(
         new AuthenticationClientOptions(new Uri(authRoot), clientId)
         {
            RetryPolicy = GetAuthRetryPolicy(retryFactory)
         });

         await authClient.AuthenticateAsync(user, pwd).ConfigureAwait(false);

         return authClient;
      }

      private static IJobServiceClient GetJobServiceClient(
         IServiceCatalogProvider serviceCatalog,
         IConfigurationManager configurationManager,
         IRetryFactory retryFactory,
         IUserContextProvider userContext)
      {
         var address = serviceCatalog.GetService("JobsService").Url;

         string clientId = userContext.ClientId;
         if (string.IsNullOrEmpty(clientId))
         {
            clientId = configurationManager.GetSettingAsync(key: "SystemClientId").ConfigureAwait(false).GetAwaiter().GetResult();
         }

         var authProvider = new AuthenticationServiceClient(
         new AuthenticationClientOptions(new Uri(serviceCatalog.GetService("IdentityService").Url), clientId)
         {
            UserContext = userContext,
            RetryPolicy = GetAuthRetryPolicy(retryFactory)
         });

         return new JobServiceClient(new JobServiceClientOptions(new Uri(address), authProvider)
         {
            RetryFactory = retryFactory
         });
      }
   }
}
