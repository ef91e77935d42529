/*
 * Registers the services the API needs into a Unity container, in an order where later steps
 * resolve or capture instances made by earlier ones. The one-argument overload passes the
 * "SqlStorage" key to the two-argument overload. That key goes to the SQL settings, the
 * configuration manager and the connection string provider. One CoreServiceFactory built over the
 * container backs the trace manager, the configuration manager and the service catalog. Factory
 * lambdas build clients and repositories at resolve time, looking up addresses in the catalog
 * then, and a "unity" config section, if present, is applied last.
 */
namespace Brabefen.Cloud.Core.Server.Utilities
{
    using System;
    using Microsoft.Practices.Unity;
    using Interfaces;
    using Storage;
    using Repositories;
    using Models;
    using Instrumentation;
    using Models.Mappers;
    using Brabefen.Cloud.AppInsights;
    using Microsoft.Practices.Unity.Configuration;
    using System.Configuration;
    using Retry.EnterpriseLibrary;
    using Platform.Contracts;
    using Core.Web;
    using Brabefen.Cloud.Client;
    using Brabefen.Cloud.Metrics;

    /// <summary>
    /// This class registers the services needed by the API in the IOC Container
    /// </summary>
    public static class ContainerBootstrapper
    {
        /// <summary>
        /// This method configures the IOC Container for tests
        /// </summary>
        /// <param name="_container">The Unity Container</param>
        public static void ConfigureTestContainer(IUnityContainer _container)
        {
            ContainerBootstrapper.ConfigureTestContainer(_container, "SqlStorage");
        }

        /// <summary>
        /// This method configures the IOC Container for tests
        /// </summary>
        /// <param name="_container">The Unity Container</param>
        /// <param name="cloudSqlConfigKey">The key for cloudSql</param>
        public static void ConfigureTestContainer(IUnityContainer _container, string cloudSqlConfigKey)
        {
            // A null or empty key falls back to the same default as the one-argument overload, so
            // passing "" behaves like calling that overload.
            if (string.IsNullOrEmpty(cloudSqlConfigKey))
            {
                cloudSqlConfigKey = "SqlStorage";
            }
            // ContainerControlledLifetimeManager keeps this one settings object for every resolve
            // from this container.
            _container.RegisterInstance<SqlCloudSettings>(new SqlCloudSettings { CloudSqlConfigKey = cloudSqlConfigKey }, new ContainerControlledLifetimeManager());

            _container.RegisterType(typeof(IEntityRepository<>), typeof(SimpleEntityRepository<>));
            // This registration is named "json", so a plain resolve of IEntityStorageProvider<T>
            // gets SqlTableStorage<T> from the next line; JsonFileStorage<T> comes only when
            // "json" is asked for by name.
            _container.RegisterType(typeof(IEntityStorageProvider<>), typeof(JsonFileStorage<>), "json");
            _container.RegisterType(typeof(IEntityStorageProvider<>), typeof(SqlTableStorage<>));


            _container.RegisterType(typeof(IToJson<>), typeof(ToJson<>));
            _container.RegisterType(typeof(IFromJson<>), typeof(FromJson<>));
            _container.RegisterType(typeof(IJsonSerializer), typeof(JsonSerializer));

            _container.RegisterType(typeof(IEntityToSqlParameters<>), typeof(ToSqlParameters<>));
            _container.RegisterType(typeof(IFromDataRecord<>), typeof(FromDataRecord<>));

            #region Queueing
            _container.RegisterType(typeof(IQueueProvider), typeof(MsmqProvider));
            #endregion Queueing

            #region Email
            _container.RegisterType(typeof(IEmailManager), typeof(EmailManager));
            #endregion

            #region InstrumentationProviders
            _container.RegisterInstance<IAppInsightsClient>(new AppInsightsClient());
            _container.RegisterType(typeof(ITraceEventProvider), typeof(AppInsightTraceEventProvider));
            #endregion

            #region TransientFaultHandling 

            // The factory runs on each resolve and builds a new EnterpriseRetry with fixed
            // arguments. Its trace provider is resolved with sourceName "ResiliencyComponent", so
            // ITraceEventProvider must already be registered, as it is above.
            _container.RegisterType(
                typeof(IRetryPolicy),
                typeof(EnterpriseRetry),
                new InjectionFactory((c, t, s) => new EnterpriseRetry(
                    _container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "ResiliencyComponent")),
                    "defaultRetry",
                    5,
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(5),
                    TimeSpan.FromMinutes(5),
                    TimeSpan.FromMinutes(2))));

            _container.RegisterType(
                typeof(IRetryFactory),
                typeof(EnterpriseRetryFactory),
                new InjectionFactory((c, t, s) => new EnterpriseRetryFactory(_container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "ResiliencyComponent")))));

            #endregion TransientFaultHandling

            #region Other_CSF_Dependencies
            _container.RegisterType<IObjectResolutionProvider, DefaultObjectResolutionProvider>();

            // The factory is created after the registrations above, and the same instance is
            // handed to the trace manager, configuration manager and service catalog below.
            CoreServiceFactory _configuredFactory = new CoreServiceFactory(_container);

            _container.RegisterType(typeof(IFileStorageProvider), typeof(FileSystemStorage));
            #endregion Other_CSF_Dependencies

            #region Providers
            _container.RegisterInstance<ITenantProvider>(new ClaimsTenantProvider(), new HierarchicalLifetimeManager());
            _container.RegisterInstance<IUserContextProvider>(new ClaimsUserContextProvider(), new HierarchicalLifetimeManager());
            #endregion Providers

            #region Services
            _container.RegisterInstance<ICoreServiceFactory>(_configuredFactory, new HierarchicalLifetimeManager());
            var _traceManager = new TraceManager(_configuredFactory);
            // RegisterInstance with no lifetime manager keeps this one TraceManager for every
            // resolve, which the repository logger below relies on.
            _container.RegisterInstance<ITraceManager>(_traceManager);
            var config = new ApplicationConfigurationManager(_configuredFactory, cloudSqlConfigKey);
            _container.RegisterInstance<IConfigurationManager>(config);

            // The connection string provider gets the same key and the same configuration manager
            // instance as the line above, so both read the same SQL setting.
            _container.RegisterInstance<IConnectionStringProvider>(new ConfigurationBasedConnectionStringProvider(cloudSqlConfigKey, config));
            _container.RegisterInstance<IPlatformFactory>(new PlatformFactory(_container));

            // Resolved once at bootstrap; this trace source is captured by the repository
            // registrations below and passed as their "logger" override.
            var repoLogger = _container.Resolve<ITraceManager>().EntityStorageComponent;

            #endregion Services

            #region Repositories 

            // InjectionFactory resolves a fresh IEntityRepository<CloudConnection> every time the
            // repository is resolved.
            _container.RegisterType(
                typeof(ICloudConnectionRepository),
                typeof(CloudConnectionRepository),
                new InjectionFactory((c, t, s) => new CloudConnectionRepository(
                    _container.Resolve<IEntityRepository<CloudConnection>>(new ParameterOverride("logger", repoLogger))

                )));

            // Unlike the factory above, InjectionConstructor takes a value resolved right now. One
            // IEntityRepository<CloudConnectionIssuer> with tenant "core" is built at bootstrap
            // and passed to every CloudConnectionIssuerRepository.
            _container.RegisterType(
                typeof(ICloudConnectionIssuerRepository),
                typeof(CloudConnectionIssuerRepository),
                new InjectionConstructor(
                    _container.Resolve<IEntityRepository<CloudConnectionIssuer>>(new ParameterOverride("logger", repoLogger), new ParameterOverride("tenantProvider", new FauxTenantProvider("core")))
                )
            );
            _container.RegisterType(typeof(ICloudConnectionManager), typeof(CloudConnectionManager));

            // Resolving here runs the IRetryFactory lambda registered above, so that registration
            // must come first.
            var retryFactory = _container.Resolve<IRetryFactory>();

            // The catalog is built eagerly with its own named retry policy and registered as a
            // single instance that ServiceUri below reads.
            var catalog = new ServiceCatalogCache(
                _configuredFactory.GetConfigurationManager(),
                retryFactory.GetRetryPolicy(
                    "ContainerBootstrapper.ServiceCatalogCacheRetry",
                    5,
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(10),
                    TimeSpan.FromMinutes(5),
                    TimeSpan.FromSeconds(30))
            );
            _container.RegisterInstance(typeof(IServiceCatalogProvider), catalog);

            // The address of a service in the catalog; a service the catalog lacks is an error.
            Uri ServiceUri(string name)
            {
                var service = catalog.GetService(name);
                if (service == null)
                {
                    throw new InvalidOperationException($"The address for '{name}' could not be found in the service catalog.");
                }
                // Uri's constructor throws if the catalog's Url is null or not an absolute
                // address, so a bad entry also fails at resolve time.
                return new Uri(service.Url);
            }

            #region AppClients

            // Each resolve builds a new AuthenticationServiceClient for the "IdentityService"
            // address and wraps a new RequestHandler. A catalog without that entry makes this
            // resolve throw.
            _container.RegisterType(
                typeof(IRequestHandler),
                typeof(UserContextAwareRequestHandler),
                new InjectionFactory((c, t, s) =>
                {
                    var userContextProvider = _container.Resolve<IUserContextProvider>();
                    var member = new AuthenticationServiceClient(
                        userContextProvider.ClientId,
                        ServiceUri("IdentityService"),
                        userContextProvider);

                    return new UserContextAwareRequestHandler(
                        new RequestHandler(), 
                        userContextProvider, 
                        member, 
                        _container.Resolve<ITraceManager>().ConfigurationComponent);
                }));
            // Each resolve looks up "MetricService" and "IdentityService" and resolves
            // IRequestHandler as the inner handler. That handler's own factory looks up
            // "IdentityService" again, so one client costs three catalog lookups.
            _container.RegisterType(
                typeof(IMetricServiceClient),
                typeof(MetricServiceClient),
                new InjectionFactory((c, t, s) =>
                {
                    var serviceUri = ServiceUri("MetricService");
                    var userContextProvider = _container.Resolve<IUserContextProvider>();
                    var tokenProvider = new AuthenticationServiceClient(userContextProvider.ClientId, ServiceUri("IdentityService"), userContextProvider);
                    return new MetricServiceClient(new MetricClientOptions(serviceUri, tokenProvider, _container.Resolve<ITenantProvider>())
                        { InnerHandler = _container.Resolve<IRequestHandler>() });
                }));

            #endregion

            // Built per resolve from the registered configuration manager and a trace provider for
            // "ResiliencyComponent".
            _container.RegisterType(
                   typeof(IFileStorageFactory),
                   typeof(FileStorageFactory),
                   new InjectionFactory((c, t, s) =>
                   {
                       return new FileStorageFactory(
                           _container.Resolve<IConfigurationManager>(),
                           _container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", "ResiliencyComponent")))
                       ;
                   }));
            #endregion Repositories 
            #region Listen_for_diag changes
            // Called only after the trace manager and configuration manager exist.
            _configuredFactory.GetTraceManager().ListenForDiagnosticConfigChanges();
            #endregion
            var appconfig = _configuredFactory.GetConfigurationManager();
            //Listen to changes and reload Container if changes are detected
            appconfig.GetSetting("unity.config");
            // Any setting change is routed to the shared factory's ConfigurationChanged handler.
            appconfig.SettingChanged += _configuredFactory.ConfigurationChanged;
            UnityConfigurationSection configuration = null;
            try
            {
                // ConfigurationManager here is the static System.Configuration class, not
                // IConfigurationManager. Any exception leaves configuration null, so the
                // file-based load below is skipped.
                configuration = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
            }
            catch (Exception) { /* This exception is very common if there are no configurations being applied but we are registering the container */ }

            // Runs last, so registrations from the config file can replace the ones made in code
            // above; a section with no containers is ignored.
            if (configuration != null && configuration.Containers.Count > 0)
                _container.LoadConfiguration();
        }
    }
}
