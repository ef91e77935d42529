/*
 * Builds a repository for each storage scope. Each CreateRepo call makes a SQL table storage from
 * a configured connection string, a tenant provider made from the scope, a parameter mapper, the
 * retry policy and the trace provider, then wraps that storage in a repository.
 */
using AutoMapper;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces;
using Brabefen.Cloud.HierarchicalStorage.DataLayer.Models;

namespace Brabefen.Cloud.HierarchicalStorage.DataLayer.Repositories
{
	public class HierarchicalStorageRepositoryFactory : IHierarchicalStorageRepositoryFactory
	{
		private ITraceEventProvider _logger;

		private IRetryPolicy _retry;

		private IConfigurationManager _cfg;

		private IMapper _mapper;

		/// <summary>
		/// Configuration key for the connection string. Every repository built here reads the same
		/// key, whatever the scope.
		/// </summary>
		private const string Default_Hierarchical_Storage_Key = "ConnectionString";

		public HierarchicalStorageRepositoryFactory(ITraceEventProvider logger, IRetryPolicy retry, IConfigurationManager cfg, IMapper mapper)
		{
			this._logger = logger;
			this._retry = retry;
			this._cfg = cfg;
			this._mapper = mapper;
		}

		public IHierarchicalStorageRepository CreateRepo(string storageScope)
		{
			ConfigurationBasedConnectionStringProvider store = new ConfigurationBasedConnectionStringProvider(Default_Hierarchical_Storage_Key, this._cfg);
			// The scope goes only into FauxTenantProvider, so two different scopes share one
			// connection string.
			SqlTableStorage<Models.HierarchicalStorage> tableStorage = new SqlTableStorage<Models.HierarchicalStorage>(new FauxTenantProvider(storageScope), store, new ToSqlParameters<Models.HierarchicalStorage>(), this._retry, this._logger);
			return new HierarchicalStorageRepository(tableStorage, this._mapper);
		}
	}
}
