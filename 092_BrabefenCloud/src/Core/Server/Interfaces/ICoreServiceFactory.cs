using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>Hands out the services of the cloud core (configuration, tracing, storage, queues, retry ...).</summary>
    public interface ICoreServiceFactory
    {
        T Resolve<T>();
        IConfigurationManager GetConfigurationManager();
        ITraceManager GetTraceManager();
        ITraceEventProvider GetTraceEventProvider(string sourceName);
        IRetryPolicy GetRetryPolicy(string name);
        IRetryFactory GetRetryFactory();
        ITenantProvider GetTenantProvider();
        IUserContextProvider GetUserContextProvider();
        IEntityRepository<T> GetRepository<T>() where T : ITenantDataEntity;
        IEntityRepository<T> GetRepository<T>(string storageScope) where T : ITenantDataEntity;
        IEntityRepository<T> GetRepository<T>(string storageScope, string configSettingKey) where T : ITenantDataEntity;
        IEntityStorageProvider<T> GetStorage<T>(string storageScope, string configSettingKey) where T : ITenantDataEntity;
        IQueueProvider GetQueueProvider(string storageScope);
        IFileStorageProvider GetFileStorageProvider(string storageScope);
        IEmailManager GetEmailManager();
        IServiceCatalogProvider GetServiceCatalogProvider();
        ICloudConnectionManager GetConnectionManager();
        /// <summary>Reacts to a changed setting of the configuration (for example a changed container configuration).</summary>
        void ConfigurationChanged(object sender, SettingChangedEventArgs e);
    }

    public interface IConfigurationManager
    {
        string EnvironmentProfile { get; }
        string GetSetting(string key);
        Task<string> GetSettingAsync(string key);
        bool SaveSetting(string key, string value);
        Task<bool> SaveSettingAsync(string key, string value);
        string GetConnectionString(string key);
        Task<string> GetConnectionStringAsync(string key);
        bool SaveConnectionString(string key, string connectionString);
        Task<bool> SaveConnectionStringAsync(string key, string connectionString);
        event EventHandler<SettingChangedEventArgs> SettingChanged;
        event EventHandler<TopologyChangedEventArgs> TopologyChanged;
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(string settingName) { SettingName = settingName; }
        public string SettingName { get; }
    }

    public class TopologyChangedEventArgs : EventArgs
    {
    }

    public interface ITenantProvider
    {
        string CurrentTenant { get; }
        bool TenantIsKnown();
    }

    /// <summary>The user (or app) a call runs for.</summary>
    public interface IUserContextProvider
    {
        string CorrelationId { get; }
        string CurrentTenant { get; }
        string Language { get; }
        Guid SessionId { get; }
        Guid UserId { get; }
        string UserName { get; }
        List<Guid> UserRoles { get; }
        string RefreshToken { get; }
        string ClientId { get; }
        string AccessToken { get; }
        DateTime AccessTokenExpiryUtc { get; }
        bool ContextIsKnown();
        bool IsUserInRole(Guid roleId);
    }

    public interface IServiceCatalogProvider
    {
        Models.ServiceCatalog GetService(string serviceName);
        Models.ServiceCatalog GetService(string serviceName, bool includeInactive);
        List<Models.ServiceCatalog> GetServiceCatalog();
        List<Models.ServiceCatalog> GetServiceCatalog(bool includeInactive);
    }

    /// <summary>Resolves objects by type, for code that must not know the container.</summary>
    public interface IObjectResolutionProvider
    {
        T Resolve<T>();
        /// <summary>A factory that makes new instances of T.</summary>
        Func<T> GetResolver<T>();
    }

    /// <summary>A worker run by the worker-role host.</summary>
    public interface IWorkerEntryPoint
    {
        bool OnStart();
        void Run();
        void OnStop();
    }
}
