using System;
using System.Configuration;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Hands out the core services registered in a Unity container (see ContainerBootstrapper).
    /// Repositories and storages are built per storage scope and connection-string setting.
    /// </summary>
    public class CoreServiceFactory : ICoreServiceFactory
    {
        private const string UnityConfigSetting = "unity.config";
        private readonly IUnityContainer _container;

        public CoreServiceFactory(IUnityContainer container)
        {
            Guard.ArgumentNotNull(container, nameof(container));
            _container = container;
        }

        public T Resolve<T>() => _container.Resolve<T>();

        public IConfigurationManager GetConfigurationManager() => _container.Resolve<IConfigurationManager>();

        public ITraceManager GetTraceManager() => _container.Resolve<ITraceManager>();

        /// <summary>A new trace provider for the source (the trace manager caches them by name).</summary>
        public ITraceEventProvider GetTraceEventProvider(string sourceName)
            => _container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", sourceName));

        /// <summary>A fresh policy (its listeners belong to the caller) with the core's default timings.</summary>
        public IRetryPolicy GetRetryPolicy(string name)
            => GetRetryFactory().GetRetryPolicy(name, 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2));

        public IRetryFactory GetRetryFactory() => _container.Resolve<IRetryFactory>();

        public ITenantProvider GetTenantProvider() => _container.Resolve<ITenantProvider>();

        public IUserContextProvider GetUserContextProvider() => _container.Resolve<IUserContextProvider>();

        public IEntityRepository<T> GetRepository<T>() where T : ITenantDataEntity
            => GetRepository<T>(GetTenantProvider().CurrentTenant, null);

        public IEntityRepository<T> GetRepository<T>(string storageScope) where T : ITenantDataEntity
            => GetRepository<T>(storageScope, null);

        public IEntityRepository<T> GetRepository<T>(string storageScope, string configSettingKey) where T : ITenantDataEntity
            => _container.Resolve<IEntityRepository<T>>(
                new ParameterOverride("store", GetStorage<T>(storageScope, configSettingKey)),
                new ParameterOverride("logger", GetTraceManager().EntityStorageComponent));

        /// <summary>The registered entity storage for the scope, reading its connection string from the given setting.</summary>
        public IEntityStorageProvider<T> GetStorage<T>(string storageScope, string configSettingKey) where T : ITenantDataEntity
        {
            var connectionString = GetConfigurationManager().GetSetting(string.IsNullOrEmpty(configSettingKey) ? ApplicationConstants.DefaultNamespaces.SqlStorage : configSettingKey);
            return _container.Resolve<IEntityStorageProvider<T>>(
                new ParameterOverride("tenantProvider", new FauxTenantProvider(storageScope)),
                new ParameterOverride("connectionStringProvider", new FauxConnectionStringProvider(connectionString)),
                new ParameterOverride("retryPolicy", GetRetryPolicy("SqlTableStorage")),
                new ParameterOverride("logger", GetTraceManager().EntityStorageComponent));
        }

        public IQueueProvider GetQueueProvider(string storageScope)
            => _container.Resolve<IQueueProvider>(new ParameterOverride("storageScope", storageScope));

        public IFileStorageProvider GetFileStorageProvider(string storageScope)
            => _container.Resolve<IFileStorageProvider>(
                new ParameterOverride("storageScope", storageScope),
                new ParameterOverride("logger", GetTraceManager().FileStorageComponent));

        public IEmailManager GetEmailManager() => _container.Resolve<IEmailManager>();

        public IServiceCatalogProvider GetServiceCatalogProvider() => _container.Resolve<IServiceCatalogProvider>();

        public ICloudConnectionManager GetConnectionManager() => _container.Resolve<ICloudConnectionManager>();

        /// <summary>Loads the "unity" configuration section again when the container configuration changed.</summary>
        public void ConfigurationChanged(object sender, SettingChangedEventArgs e)
        {
            if (e == null || !string.Equals(e.SettingName, UnityConfigSetting, StringComparison.OrdinalIgnoreCase))
                return;
            ConfigurationManager.RefreshSection("unity");
            var section = ConfigurationManager.GetSection("unity") as UnityConfigurationSection;
            if (section != null && section.Containers.Count > 0)
                _container.LoadConfiguration(section);
        }
    }

    /// <summary>Resolves objects through the core factory.</summary>
    public class DefaultObjectResolutionProvider : IObjectResolutionProvider
    {
        private readonly Func<Type, object> _resolve;

        public DefaultObjectResolutionProvider(IUnityContainer container)
        {
            Guard.ArgumentNotNull(container, nameof(container));
            _resolve = t => container.Resolve(t);
        }

        public DefaultObjectResolutionProvider(ICoreServiceFactory factory)
        {
            Guard.ArgumentNotNull(factory, nameof(factory));
            _resolve = t => typeof(ICoreServiceFactory).GetMethod(nameof(ICoreServiceFactory.Resolve)).MakeGenericMethod(t).Invoke(factory, null);
        }

        public T Resolve<T>() => (T)_resolve(typeof(T));

        public Func<T> GetResolver<T>() => () => Resolve<T>();
    }
}
