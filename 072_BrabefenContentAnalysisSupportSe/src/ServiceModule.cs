/*
 * Builds the support service's Unity registrations, choosing one of two wiring paths by whether
 * on-premises mode is active, then adding the data layer module and job bookmark service. The
 * cloud path registers in dependency order: serializers, repositories, retry and tracing first,
 * then a local configuration manager and a service catalog cache that later steps use to find the
 * identity, environment settings, Valet and notification endpoints. Every remote client built here
 * goes through GetSystemAuthenticationServiceClientAsync, which logs in with system credentials
 * read from configuration before the client is returned. File storage and queue providers are
 * picked afterwards from settings read through the composite configuration manager. Both paths end
 * by loading the XML Unity section when it declares at least one container.
 */
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;
using Brabefen.Cloud.AppInsights;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Configuration;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Repositories;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.EnvironmentSettings;
using Brabefen.Cloud.FileStorage.Azure;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;
using Brabefen.Cloud.Interception.Unity;
using Brabefen.Cloud.Messaging.AzureServiceBus;
using Brabefen.Cloud.Notification;
using Brabefen.Cloud.Retry.EnterpriseLibrary;
using Brabefen.Cloud.Valet;
using Brabefen.Cloud.Valet.Contracts;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Data.Infrastructure;
using Brabefen.ContentAnalysis.SupportService.BusinessLogic;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.SupportService.BusinessLogic
{
  /// <summary>
  /// Unity calls Initialize when this extension is added to a container, so every registration
  /// below happens at that moment, on the container the extension is attached to.
  /// </summary>
  [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
  public class ServiceModule : UnityContainerExtension
  {
    /// <summary>
    /// Tenant name given to the faux tenant provider of the issuer repository and to both queue
    /// providers, so those work under one fixed tenant rather than the caller's claims.
    /// </summary>
    private const string MasterTenantName = "core";

    /// <summary>
    /// Ordering matters: mode-specific registrations come first, then DataLayerModule, and
    /// CoreFactory is handed the container last so it sees every registration made here.
    /// </summary>
    protected override void Initialize()
    {
      if (SettingHelper.IsOnPremMode())
        this.ConfigureOnPremContainer(this.Container);
      else
        this.ConfigureCloudContainer(this.Container);
      this.Container.AddNewExtension<DataLayerModule>();
      Container.RegisterType(typeof(IJobBookmarkService), typeof(JobBookmarkService));
      // CoreFactory receives the fully configured container.
      CoreFactory.Instance.SetCoreFactory(Container); 
    }

    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    private void ConfigureCloudContainer(IUnityContainer container)
    {
      const string connectionStringKey = "SqlStorage";

      // ContainerControlledLifetimeManager keeps this single settings object for the life of the
      // container.
      container.RegisterInstance(
        typeof(SqlCloudSettings),
          new SqlCloudSettings()
          {
            CloudSqlConfigKey = connectionStringKey
          },
          new ContainerControlledLifetimeManager());

      container.RegisterType(typeof(IEntityRepository<>),
                                  typeof(SimpleEntityRepository<>));
      // Named "json" registration; resolving IEntityStorageProvider<T> without a name yields the
      // unnamed SqlTableStorage registered next, and only the "json" name yields JsonFileStorage.
      container.RegisterType(typeof(IEntityStorageProvider<>),
                                  typeof(JsonFileStorage<>),
                                  "json");
      container.RegisterType(typeof(IEntityStorageProvider<>),
                                  typeof(SqlTableStorage<>));
      container.RegisterType(typeof(IToJson<>),
                                  typeof(ToJson<>));
      container.RegisterType(typeof(IFromJson<>),
                                  typeof(FromJson<>));
      container.RegisterType(typeof(IJsonSerializer),
                                  typeof(Brabefen.Cloud.Core.Server.Utilities.JsonSerializer));
      container.RegisterType(typeof(IEntityToSqlParameters<>),
                                  typeof(ToSqlParameters<>));
      container.RegisterType(typeof(IFromDataRecord<>),
                                  typeof(FromDataRecord<>));
      container.RegisterType(typeof(IEmailManager),
                                  typeof(EmailManager));
      // One AppInsightsClient instance is shared by every resolution of IAppInsightsClient.
      container.RegisterInstance<IAppInsightsClient>(new AppInsightsClient());
      // InjectionProperty sets AppName on every trace provider the container builds.
      container.RegisterType(typeof(ITraceEventProvider),
                                  typeof(AppInsightTraceEventProvider),
                                  new InjectionProperty("AppName", "CA Analysis Service"));
      // The factory ignores its own container argument and uses the captured container, resolving
      // a trace provider whose sourceName is overridden to "ResiliencyComponent"; the retry name
      // and timing arguments are fixed here.
      container.RegisterType(typeof(IRetryPolicy),
        typeof(EnterpriseRetry),
        new InjectionFactory((c, t, s) =>
          new EnterpriseRetry(
            container.Resolve<ITraceEventProvider>(
              new ParameterOverride("sourceName", "ResiliencyComponent")),
            "defaultRetry",
            5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2))));

      // Each resolution builds a new retry factory with its own ResiliencyComponent trace
      // provider.
      container.RegisterType(typeof(IRetryFactory),
        typeof(EnterpriseRetryFactory),
        new InjectionFactory((c, t, s) => new EnterpriseRetryFactory(container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "ResiliencyComponent")))));

      container.RegisterType<IObjectResolutionProvider, DefaultObjectResolutionProvider>();

      // One CoreServiceFactory is shared: it is registered below as ICoreServiceFactory and also
      // passed to TraceManager.
      var coreServiceFactory = new CoreServiceFactory(container);

      // Tenant and user context come from claims; these instances are registered with a
      // hierarchical lifetime manager.
      container.RegisterInstance<ITenantProvider>(
        new ClaimsTenantProvider(),
        new HierarchicalLifetimeManager());
      container.RegisterInstance<IUserContextProvider>(
        new ClaimsUserContextProvider(),
        new HierarchicalLifetimeManager());
      container.RegisterInstance(typeof(ICoreServiceFactory),
                                        coreServiceFactory,
                                        new HierarchicalLifetimeManager());
      container.RegisterInstance(typeof(ITraceManager),
                                        new TraceManager(coreServiceFactory));

      // Kept in a local because it is needed twice: by the connection string provider now and as
      // the first member of the composite manager later.
      var localConfigurationManager = new LocalConfigurationManager();
      container.RegisterInstance(typeof(IConfigurationManager),
                                        localConfigurationManager);
      container.RegisterInstance(typeof(IConnectionStringProvider),
                                        new ConfigurationBasedConnectionStringProvider(connectionStringKey, localConfigurationManager));

      // "clean" logger that Cloud.API's Repository classes would expect
      var traceManager = container.Resolve<ITraceManager>();
      var repoLogger = traceManager.EntityStorageComponent;

      // Through the factory, each resolution builds a fresh repository whose inner entity
      // repository gets the entity storage logger as its "logger" argument.
      container.RegisterType(typeof(ICloudConnectionRepository),
                                        typeof(CloudConnectionRepository),
                                        new InjectionFactory((c, t, s) =>
                                            new CloudConnectionRepository(container.Resolve<IEntityRepository<CloudConnection>>(
                                                                            new ParameterOverride("logger", repoLogger)))));
      // InjectionConstructor takes an already resolved object, so the inner repository is created
      // once here and shared by every CloudConnectionIssuerRepository; its tenant is fixed to
      // MasterTenantName instead of the claims tenant.
      container.RegisterType(typeof(ICloudConnectionIssuerRepository),
                                        typeof(CloudConnectionIssuerRepository),
                                        new InjectionConstructor(container.Resolve<IEntityRepository<CloudConnectionIssuer>>(
                                                                    new ParameterOverride("logger", repoLogger),
                                                                    new ParameterOverride("tenantProvider", new FauxTenantProvider(MasterTenantName)))));
      container.RegisterType(typeof(ICloudConnectionManager),
                                        typeof(CloudConnectionManager));
      // Resolved now because the service catalog cache needs a named retry policy before any
      // remote call is possible.
      IRetryFactory retryConfigurationFactory = container.Resolve<IRetryFactory>();

      var serviceCatalogCache = new ServiceCatalogCache(coreServiceFactory.GetConfigurationManager(), retryConfigurationFactory
        .GetRetryPolicy("ContainerBootstrapper.ServiceCatalogCacheRetry", 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30)));


      // Registered as an instance, so every later GetService lookup below goes through this one
      // cache.
      container.RegisterInstance(typeof(IServiceCatalogProvider), serviceCatalogCache);
      coreServiceFactory.GetTraceManager().ListenForDiagnosticConfigChanges();

      // Combines local settings with the remote environment settings service; the composite then
      // replaces the local IConfigurationManager registration.
      IConfigurationManager configurationManager =
        GetCompositeConfigurationManager(localConfigurationManager, container.Resolve<IServiceCatalogProvider>(),
          container.Resolve<IRetryFactory>(), container.Resolve<ITraceManager>());

      container.RegisterInstance<IConfigurationManager>(configurationManager);
      // The resolved value is discarded.
      container.Resolve<IConfigurationManager>();

      // Blocks until the system login and Valet client creation finish; any failure surfaces as
      // the wrapping exception and aborts container setup.
      container.RegisterInstance<Brabefen.Cloud.Valet.Contracts.IValetClient>(ConfigureValetClientWithAppIdentityAsync(container.Resolve<IServiceCatalogProvider>(),
      container.Resolve<IConfigurationManager>(), container.Resolve<IRetryFactory>()).ConfigureAwait(false).GetAwaiter().GetResult());

      // Captured once so the notification factory below logs through the worker role component.
      var workerRoleAppLogger = container.Resolve<ITraceManager>().WorkerRoleComponent;
      // Registered as a factory without a lifetime manager, so the login and client creation run,
      // blocking, each time INotificationClient is resolved rather than here.
      container.RegisterType<INotificationClient>(
        new InjectionFactory(c => ConfigureNotificationClientWithAppIdentityAsync(workerRoleAppLogger,
          container.Resolve<IServiceCatalogProvider>(), container.Resolve<IConfigurationManager>(),
            container.Resolve<IRetryFactory>()).GetAwaiter().GetResult()));

      container.RegisterInstance(typeof(IAzureStorageTokenProvider), new AzureStorageTokenProvider(container.Resolve<IValetClient>()));

      // Like the Valet client, created eagerly with a blocking wait; errors are wrapped and
      // rethrown.
      container.RegisterInstance(typeof(ITenancyStorageResolver),
        ConfigureTenancyStorageResolverAsync(container.Resolve<IServiceCatalogProvider>(), container.Resolve<IConfigurationManager>(),
          container.Resolve<IRetryFactory>()).ConfigureAwait(false).GetAwaiter().GetResult());

      // Both calls must follow the Valet client, tenancy resolver and composite manager
      // registrations, since the Azure options resolve them.
      ConfigureFileStorage(container, configurationManager);
      ConfigureQueueProvider(container, configurationManager);

      // Reads "unity.config" through the composite manager and discards the value.
      configurationManager.GetSettingAsync("unity.config").GetAwaiter().GetResult();
      // After this subscription, setting changes reported by the composite manager are forwarded
      // to the core service factory.
      configurationManager.SettingChanged += coreServiceFactory.ConfigurationChanged;

      Logger.UseTraceEventProvider(container.Resolve<ITraceManager>().WorkerRoleComponent);

      // A failure reading the Unity section is logged and rethrown; a missing section or one with
      // no containers skips LoadConfiguration.
      UnityConfigurationSection unitySection = null;
      try
      {
        unitySection = (UnityConfigurationSection)System.Configuration.ConfigurationManager.GetSection(UnityConfigurationSection.SectionName);
      }
      catch (Exception ex)
      {
        Logger.Instance.Error(ex);
        throw;
      }
      if (unitySection != null && unitySection.Containers.Count > 0)
      {
        this.Container.LoadConfiguration();
      }
    }

    /// <summary>
    /// Local wiring without the identity, catalog or Valet services: MSMQ queues, file system
    /// storage, a component trace provider and an application configuration manager.
    /// </summary>
    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    private void ConfigureOnPremContainer(IUnityContainer container)
    {
      container.RegisterType(typeof(IEntityRepository<>),
                                  typeof(SimpleEntityRepository<>));
      container.RegisterType(typeof(IEntityStorageProvider<>),
                                  typeof(JsonFileStorage<>),
                                  "json");
      container.RegisterType(typeof(IEntityStorageProvider<>),
                                  typeof(SqlTableStorage<>));
      container.RegisterType(typeof(IToJson<>),
                                  typeof(ToJson<>));
      container.RegisterType(typeof(IFromJson<>),
                                  typeof(FromJson<>));
      container.RegisterType(typeof(IJsonSerializer),
                                  typeof(Brabefen.Cloud.Core.Server.Utilities.JsonSerializer));
      container.RegisterType(typeof(IEntityToSqlParameters<>),
                                  typeof(ToSqlParameters<>));
      container.RegisterType(typeof(IFromDataRecord<>),
                                  typeof(FromDataRecord<>));
      // The queue provider is a type registration here, so each resolution builds a new
      // MsmqProvider through the container.
      container.RegisterType(typeof(IQueueProvider),
                                  typeof(MsmqProvider));
      container.RegisterType(typeof(IEmailManager),
                                  typeof(EmailManager));
      container.RegisterType(typeof(ITraceEventProvider),
                                  typeof(ComponentTraceEventProvider));
      container.RegisterType(typeof(IRetryPolicy),
        typeof(EnterpriseRetry),
        new InjectionFactory((c, t, s) =>
          new EnterpriseRetry(
            container.Resolve<ITraceEventProvider>(
              new ParameterOverride("sourceName", "ResiliencyComponent")),
            "defaultRetry",
            5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2))));

      container.RegisterType(typeof(IRetryFactory),
        typeof(EnterpriseRetryFactory),
        new InjectionFactory((c, t, s) => new EnterpriseRetryFactory(container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "ResiliencyComponent")))));

      container.RegisterType<IObjectResolutionProvider, DefaultObjectResolutionProvider>();

      var coreServiceFactory = new CoreServiceFactory(container);
      // Only this path registers IFileStorageProvider, pointing it at the file system.
      container.RegisterType(typeof(IFileStorageProvider), typeof(FileSystemStorage));

      container.RegisterInstance<ITenantProvider>(
        new ClaimsTenantProvider(),
        new HierarchicalLifetimeManager());
      container.RegisterInstance<IUserContextProvider>(
        new ClaimsUserContextProvider(),
        new HierarchicalLifetimeManager());
      container.RegisterInstance(typeof(ICoreServiceFactory),
                                        coreServiceFactory,
                                        new HierarchicalLifetimeManager());
      container.RegisterInstance(typeof(ITraceManager),
                                        new TraceManager(coreServiceFactory));

      // This manager is registered directly; no composite with a remote settings service is built
      // on this path.
      var configurationManager = new ApplicationConfigurationManager(coreServiceFactory, null);
      container.RegisterInstance(typeof(IConfigurationManager),
                                        configurationManager);

      // "clean" logger that Cloud.API's Repository classes would expect
      var traceManager = container.Resolve<ITraceManager>();
      // Same entity storage logger override used for the cloud connection repository in the cloud
      // path.
      var repoLogger = traceManager.EntityStorageComponent;

      container.RegisterType(typeof(ICloudConnectionRepository),
                                        typeof(CloudConnectionRepository),
                                        new InjectionFactory((c, t, s) =>
                                            new CloudConnectionRepository(container.Resolve<IEntityRepository<CloudConnection>>(
                                                                            new ParameterOverride("logger", repoLogger)))));
      // Unlike the cloud path, no issuer repository is registered here.
      container.RegisterType(typeof(ICloudConnectionManager),
                                        typeof(CloudConnectionManager));

      coreServiceFactory.GetTraceManager().ListenForDiagnosticConfigChanges();

      // Whatever manager coreServiceFactory reports is read for "unity.config" and subscribed for
      // setting changes.
      IConfigurationManager compositeConfigurationManager = coreServiceFactory.GetConfigurationManager();
      compositeConfigurationManager.GetSetting("unity.config");
      compositeConfigurationManager.SettingChanged += coreServiceFactory.ConfigurationChanged;

      UnityConfigurationSection unitySection = null;
      try
      {
        unitySection = (UnityConfigurationSection)System.Configuration.ConfigurationManager.GetSection(UnityConfigurationSection.SectionName);
      }
      catch (Exception ex)
      {
        // Traced through the worker role component and rethrown, so a broken section stops
        // initialization.
        traceManager.WorkerRoleComponent.TraceError(ex, true);
        throw;
      }
      if (unitySection != null && unitySection.Containers.Count > 0)
      {
        this.Container.LoadConfiguration();
      }
    }

    /// <summary>
    /// Credentials for the environment settings client come from the local manager, because the
    /// composite does not exist yet; the system login blocks while the request handler is built.
    /// The returned composite queries the local manager first, then the remote service, fails if
    /// either throws, and returns the first non-default answer, so a value present locally takes
    /// precedence over the remote one.
    /// </summary>
    private IConfigurationManager GetCompositeConfigurationManager(IConfigurationManager localConfigurationManager,
      IServiceCatalogProvider serviceCatalogProvider, IRetryFactory retryFactory, ITraceManager traceManager)
    {
      // The environment settings endpoint URL comes from the service catalog under the client's
      // own service name.
      var requestConfig = new RequestConfig(new Uri(serviceCatalogProvider.GetService(EnvironmentSettingsServiceClient.ServiceName).Url));
      var requestHandler = new TokenAwareRequestHandler(
        GetSystemAuthenticationServiceClientAsync(localConfigurationManager, serviceCatalogProvider, retryFactory)
          .GetAwaiter().GetResult(), null);

      var traceEventProvider = traceManager.ConfigurationComponent;

      var envSettingsServiceConfigurationManager = new EnvSettingsServiceConfigurationManager(
        new EnvironmentSettingsServiceClient(requestConfig, null, requestHandler, traceEventProvider));

      return new CompositeBuilder<IConfigurationManager>()
        .For(new[] { localConfigurationManager, envSettingsServiceConfigurationManager })
        .WithErrorStrategy(ErrorStrategy.FailOnException)
        .HandleReturnValues(ReturnValueOption.FirstNonDefaultValueOnly)
        .Build();
    }

    /// <summary>
    /// Logs in with system credentials, then builds a Valet client rooted at the catalog's "Valet"
    /// URL; any failure, including login, is wrapped with a message naming the Valet client.
    /// </summary>
    private async Task<IValetClient> ConfigureValetClientWithAppIdentityAsync(IServiceCatalogProvider serviceCatalogProvider,
      IConfigurationManager configurationManager, IRetryFactory retryFactory)
    {
      try
      {
        var authClient =
          await
            GetSystemAuthenticationServiceClientAsync(configurationManager, serviceCatalogProvider, retryFactory)
              .ConfigureAwait(false);
        var valetRoot = new Uri(serviceCatalogProvider.GetService("Valet").Url);
        return new ClientBuilder().CreateValetClient(valetRoot, authClient);
      }
      catch (Exception ex)
      {
        throw new Exception("An error occurred while creating Valet Client with app identity.", ex);
      }
    }

    /// <summary>
    /// Configures the file storage mechanism
    /// </summary>
    /// <param name="container">UnityContainer instance in which the storage object would be registered</param>
    /// <param name="configurationManager">ConfigurationManager instance from which to get the storage settings</param>
    private void ConfigureFileStorage(IUnityContainer container, IConfigurationManager configurationManager)
    {
      // Exact string match; any other value, null included, falls through to the
      // configuration-driven FileStorageFactory.
      if (configurationManager.GetSettingAsync("FileStorageProvider").GetAwaiter().GetResult() == "AzureFileStorageProvider")
      {
        // Needs the Azure storage token provider and tenancy resolver, both registered before this
        // method runs.
        container.RegisterInstance<IFileStorageFactory>(
          new AzureFileStorageFactory(container.Resolve<IAzureStorageTokenProvider>(), container.Resolve<ITenancyStorageResolver>(),
            container.Resolve<IRetryFactory>()));
      }
      else
      {
        // The trace provider is resolved with sourceName "FileStorageComponent".
        container.RegisterInstance<IFileStorageFactory>(
          new FileStorageFactory(
            configurationManager,
            container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "FileStorageComponent"))));
      }
    }

    /// <summary>
    /// Same login pattern as the Valet client; the resolver gets the catalog, the authenticated
    /// client and the retry factory.
    /// </summary>
    private async Task<ITenancyStorageResolver> ConfigureTenancyStorageResolverAsync(IServiceCatalogProvider serviceCatalogProvider,
      IConfigurationManager configurationManager, IRetryFactory retryFactory)
    {
      try
      {
        var authClient =
          await
            GetSystemAuthenticationServiceClientAsync(configurationManager, serviceCatalogProvider, retryFactory)
              .ConfigureAwait(false);
        return new TenancyStorageResolver(serviceCatalogProvider, authClient, retryFactory);
      }
      catch (Exception ex)
      {
        throw new Exception("An error occurred while creating TenancyResolver with app identity.", ex);
      }
    }

    /// <summary>
    /// Each call creates and logs in a separate client, so the composite, Valet, tenancy resolver
    /// and each notification resolution all authenticate independently. The three settings are read
    /// one after another through the given manager, and the identity service URL comes from the
    /// catalog.
    /// </summary>
    private async Task<IAuthenticationServiceClient> GetSystemAuthenticationServiceClientAsync(IConfigurationManager configurationManager,
      IServiceCatalogProvider serviceCatalogProvider, IRetryFactory retryFactory)
    {
      var authRoot = serviceCatalogProvider.GetService("IdentityService").Url;
      var login = await configurationManager.GetSettingAsync("SystemLogin").ConfigureAwait(false);
      var securityToken = await configurationManager.GetSettingAsync("SystemSecret").ConfigureAwait(false);
      var clientId = await configurationManager.GetSettingAsync("SystemClientId").ConfigureAwait(false);

      // Login uses the "AuthLogin" retry policy from GetAuthRetryPolicy.
      var authClient = new AuthenticationServiceClient(new AuthenticationClientOptions(new Uri(authRoot), clientId)
      {
        RetryPolicy = GetAuthRetryPolicy(retryFactory)
      });

      // Authentication completes before return, so callers receive a logged-in client or an
      // exception.
      await authClient.AuthenticateAsync(login, securityToken).ConfigureAwait(false);
      return authClient;
    }

    private async Task<INotificationClient> ConfigureNotificationClientWithAppIdentityAsync(ITraceEventProvider workerRoleAppLogger,
      IServiceCatalogProvider serviceCatalogProvider,
      IConfigurationManager configurationManager, IRetryFactory retryFactory)
    {
      try
      {
        var authClient =
          await
            GetSystemAuthenticationServiceClientAsync(configurationManager, serviceCatalogProvider, retryFactory)
              .ConfigureAwait(false);
        var notificationRoot = new Uri(serviceCatalogProvider.GetService("Notification").Url);
        return new Cloud.Notification.NotificationClient(new NotificationClientOptions(notificationRoot, authClient)
        {
          Logger = workerRoleAppLogger,
          RetryFactory = retryFactory
        });
      }
      catch (Exception ex)
      {
        // Reported through both the worker role trace provider and the static Logger before being
        // wrapped and rethrown.
        workerRoleAppLogger.TraceError(ex, true);
        Logger.Instance.Error(ex);
        throw new Exception("An error occurred while creating Notification Client with app identity.", ex);
      }
    }

    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
    private static void ConfigureQueueProvider(IUnityContainer container, IConfigurationManager configurationManager)
    {
      // Exact string match selects Service Bus; any other value or null registers MsmqProvider.
      if (configurationManager.GetSettingAsync("QueueProvider").GetAwaiter().GetResult() == "AzureServiceBusQueueProvider")
      {
        var serviceClientConnectionString =
          configurationManager.GetSettingAsync("QueueStorage").GetAwaiter().GetResult();

        var environment = configurationManager.GetSettingAsync("Environment").GetAwaiter().GetResult();
          
        // The trace manager indexer returns the trace provider for the named component.
        var logger =
          container.Resolve<ITraceManager>()["QueueStorageComponent"];

        // Requires the Valet client and object resolution provider registered earlier in the cloud
        // path.
        container.RegisterInstance<IQueueProvider>(
          new AzureServiceBusQueueProvider(MasterTenantName, serviceClientConnectionString, environment, logger, container.Resolve<IObjectResolutionProvider>(), container.Resolve<IValetClient>()));
      }
      else
      {
        container.RegisterInstance<IQueueProvider>(
          new MsmqProvider(MasterTenantName, container.Resolve<ICoreServiceFactory>()));
      }
    }

    /// <summary>
    /// Builds a new named policy on each call, with fixed retry count and timing arguments.
    /// </summary>
    private static IRetryPolicy GetAuthRetryPolicy(IRetryFactory retryFactory)
    {
      return retryFactory.GetRetryPolicy("AuthLogin", 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(30));
    }
  }
}
