/*
 * Sets up the data layer in the Unity container. It first maps the open generic
 * IAsyncEntityStorageProvider<> to SqlTableStorage<>, then resolves core-scoped providers for four
 * entity types and pins each one as a registered instance. Finally it maps the repository
 * interfaces to their implementations. The generic mapping has to come first, because
 * RegisterEntityStorageProvider resolves through it.
 */
#region Using Directives
using System.Diagnostics.CodeAnalysis;
using Brabefen.Cloud.Core.Server.Configuration;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.EntityStorage;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Models;
using Microsoft.Practices.Unity;
#endregion

namespace Brabefen.ContentAnalysis.Data.Infrastructure
{
    /// <summary> Data Layer Module. </summary>
    public class DataLayerModule : UnityContainerExtension
    {
        /// <summary> Initialises this object. </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        protected override void Initialize()

        {
            var configManager = new LocalConfigurationManager();
            // The tenant provider, the SQL parameter mapper and the retry policy are resolved on
            // every later resolve. The trace component is resolved once, right here, so
            // ITraceManager must already be registered when this extension initializes.
            Container.RegisterType(
                typeof(IAsyncEntityStorageProvider<>),
                typeof(SqlTableStorage<>),
                new InjectionConstructor(
                    new ResolvedParameter<ITenantProvider>(),
                    new ConfigurationBasedConnectionStringProvider("ConnectionString", configManager),
                    new ResolvedParameter(typeof(IEntityToSqlParameters<>)),
                    new ResolvedParameter<IRetryPolicy>(),
                    Container.Resolve<ITraceManager>().EntityStorageComponent));

            // Each of these four entity types then resolves to its pinned core-scoped instance and
            // not to the per-request generic mapping.
            RegisterEntityStorageProvider<LogsInfo>();
            RegisterEntityStorageProvider<TenantFilesInfo>();
            RegisterEntityStorageProvider<TenantJobsInfo>();
            RegisterEntityStorageProvider<JobBookmarkInfo>();
            // These are plain type mappings, so each resolve builds a new object unless a lifetime
            // is given elsewhere.
            Container.RegisterType<ILogRepository, LogRepository>();
            Container.RegisterType<IRetentionRepository<FileRetentionInfo>, RetentionRepository<FileRetentionInfo>>();
            Container.RegisterType<IRetentionRepository<FileRetentionViewInfo>, RetentionRepository<FileRetentionViewInfo>>();
            Container.RegisterType<ITenantFilesRepository, TenantFilesRepository>();
            Container.RegisterType<ICrudRepository<TenantJobsInfo>, CrudRepository<TenantJobsInfo>>();
            Container.RegisterType<ICrudRepository<TenantwiseJobInfo>, CrudRepository<TenantwiseJobInfo>>();
            Container.RegisterType<ICrudRepository<SeverityDetailInfo>, CrudRepository<SeverityDetailInfo>>();
            Container.RegisterType<ICrudRepository<TagResultInfo>, CrudRepository<TagResultInfo>>();
            Container.RegisterType<IJobBookmarkRepository, JobBookmarkRepository>();
            Container.RegisterType<IFileTypeData, FileTypeData>();
        }

        /// <summary> Registers the entity storage provider for the core storage scope. </summary>
        /// <typeparam name="T"> Entity type. </typeparam>
        private void RegisterEntityStorageProvider<T>() where T : class
        {
            // The overrides replace the constructor arguments whose parameter names match. This
            // fixes both the storage scope and the tenant to "core".
            var factory = Container.Resolve<IAsyncEntityStorageProvider<T>>(
                   new ParameterOverride("storageScope", "core"),
                   new ParameterOverride("tenantProvider", new FauxTenantProvider("core")));

            // The type is inferred as IAsyncEntityStorageProvider<T>. Registering it as an
            // instance makes every later resolve of that type return this same object.
            Container.RegisterInstance(factory);
        }
    }
}
