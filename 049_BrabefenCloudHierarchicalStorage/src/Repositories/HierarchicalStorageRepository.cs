/*
 * Repository that converts between the business interface and the table model with AutoMapper and
 * passes persistence to an async entity storage provider. AddAsync maps the input to a model, then
 * creates it. GetByIdAsync fetches by key, then maps the result, or returns null when nothing
 * matches.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Brabefen.Cloud.EntityStorage;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces;
using Brabefen.Cloud.HierarchicalStorage.DataLayer.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using IHierarchicalStorage = Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces.IHierarchicalStorage;

namespace Brabefen.Cloud.HierarchicalStorage.DataLayer.Repositories
{
	public class HierarchicalStorageRepository : IHierarchicalStorageRepository
	{
		private readonly IMapper _mapper;

		private readonly IAsyncEntityStorageProvider<Models.HierarchicalStorage> _store;

		/// <summary>
		/// Both dependencies are checked before they are assigned, so a missing mapper or store
		/// fails at construction instead of on first use.
		/// </summary>
		public HierarchicalStorageRepository(IAsyncEntityStorageProvider<Models.HierarchicalStorage> store, IMapper mapper)
		{
			Guard.ArgumentNotNull(mapper, nameof(mapper));
			Guard.ArgumentNotNull(store, nameof(store));
			this._mapper = mapper;
			this._store = store;
		}

		public async Task<IHierarchicalStorage> AddAsync(IHierarchicalStorage hierarchicalStorage, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(hierarchicalStorage, nameof(hierarchicalStorage));
			Models.HierarchicalStorage entity = this._mapper.Map<Models.HierarchicalStorage>(hierarchicalStorage);
			// The model the store returns is the result as it stands, because the model implements
			// the interface.
			return await this._store.CreateAsync(entity, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}

		public async Task<IHierarchicalStorage> GetByIdAsync(Guid id, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(id, nameof(id));
			// A probe entity with only Id set serves as the lookup key for the fetch.
			Models.HierarchicalStorage hierarchicalStorage = await this._store.FetchAsync(new Models.HierarchicalStorage
			{
				Id = id
			}, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			if (hierarchicalStorage != null)
			{
				return this._mapper.Map<Models.HierarchicalStorage>(hierarchicalStorage);
			}
			// A missing record gives null, not an exception.
			return null;
		}
	}
}
