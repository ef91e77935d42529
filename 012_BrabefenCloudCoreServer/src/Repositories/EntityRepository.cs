/*
 * Implements both the synchronous and the asynchronous repository interfaces over one asynchronous
 * entity storage provider. Each async method checks its arguments and confirms the provider
 * advertises the matching storage capability. It then forwards the call, or throws
 * NotImplementedException when that capability is absent. Each synchronous method checks its
 * arguments and blocks on its async counterpart with no cancellation, so both paths share the same
 * capability checks. Counting by entity is built on Fetch, and searching by a bare filter is built
 * on query options; neither is forwarded directly.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.EntityStorage;
using Brabefen.Cloud.EntityStorage.Repositories;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Repositories
{
    public class EntityRepository<T> : IEntityRepository<T>, IAsyncEntityRepository<T>
     where T : ITenantDataEntity
    {
        #region Fields

        /// <summary>
        /// The only state; it is assigned once in the constructor, after the guard, and never
        /// changed.
        /// </summary>
        private readonly IAsyncEntityStorageProvider<T> _entityStorageProvider;

        #endregion Fields

        #region Constructors

        public EntityRepository(IAsyncEntityStorageProvider<T> entityStorageProvider)
        {
            Guard.ArgumentNotNull(entityStorageProvider, nameof(entityStorageProvider));

            _entityStorageProvider = entityStorageProvider;
        }

        #endregion Constructors

        #region Methods

        public T Add(T entity)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));

            // GetAwaiter().GetResult() blocks the calling thread until the provider finishes and
            // rethrows its exception directly rather than wrapped in an AggregateException. The
            // other synchronous wrappers below work the same way.
            return AddAsync(entity, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<T> AddAsync(T entity, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));

            // The capability check runs before the provider is called. A provider without Create
            // therefore fails with NotImplementedException and does no storage work.
            if (_entityStorageProvider.HasCapability(StorageCapabilities.Create))
            {
                return _entityStorageProvider.CreateAsync(entity, cancellationToken);
            }

            throw new NotImplementedException();
        }

        public int Count(T entityWithCriteria)
        {
            Guard.ArgumentNotNull(entityWithCriteria, nameof(entityWithCriteria));

            // Does not use the provider's count. It fetches the matching entity and reports 1 when
            // Fetch returns one and 0 when it returns null, so the result never exceeds 1. It
            // needs the Read capability, not Count.
            return Fetch(entityWithCriteria) == null ? 0 : 1;
        }

        public int Count(IQueryOptions queryOptions)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            return CountAsync(queryOptions, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<int> CountAsync(IQueryOptions queryOptions, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            if (_entityStorageProvider.HasCapability(StorageCapabilities.Count))
            {
                return _entityStorageProvider.CountAsync(queryOptions, cancellationToken);
            }

            throw new NotImplementedException();
        }

        public bool Delete(T entity)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));

            // Both Delete overloads need the Delete capability. The entity overload passes back
            // the provider's bool and the query overload the provider's int.
            return DeleteAsync(entity, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public int Delete(IQueryOptions queryOptions)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            return DeleteAsync(queryOptions, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<bool> DeleteAsync(T entity, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));

            if (_entityStorageProvider.HasCapability(StorageCapabilities.Delete))
            {
                return _entityStorageProvider.DeleteAsync(entity, cancellationToken);
            }

            throw new NotImplementedException();
        }

        public Task<int> DeleteAsync(IQueryOptions queryOptions, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            if (_entityStorageProvider.HasCapability(StorageCapabilities.Delete))
            {
                return _entityStorageProvider.DeleteAsync(queryOptions, cancellationToken);
            }

            throw new NotImplementedException();
        }

        public T Fetch(T entity)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));

            return FetchAsync(entity, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<T> FetchAsync(T entity, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));

            // Fetch and FindWhere share the Read capability, so a provider that cannot read also
            // makes Count(T) fail.
            if (_entityStorageProvider.HasCapability(StorageCapabilities.Read))
            {
                return _entityStorageProvider.FetchAsync(entity, cancellationToken);
            }

            throw new NotImplementedException();
        }

        public IEnumerable<T> FindWhere(IFilterExpression filter)
        {
            // Wraps the filter in query options with the other two arguments null, then goes
            // through the guarded IQueryOptions overload. The filter itself is not checked here.
            IQueryOptions queryOptions = FilterBuilder.QueryOptions(null, filter, null);

            return FindWhere(queryOptions);
        }

        public IEnumerable<T> FindWhere(IQueryOptions queryOptions)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            return FindWhereAsync(queryOptions, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<IEnumerable<T>> FindWhereAsync(IQueryOptions queryOptions, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            if (_entityStorageProvider.HasCapability(StorageCapabilities.Read))
            {
                return _entityStorageProvider.ExecuteQueryAsync(queryOptions, cancellationToken);
            }

            throw new NotImplementedException();
        }

        public T Update(T entity)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));

            return UpdateAsync(entity, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<T> UpdateAsync(T entity, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));

            if (_entityStorageProvider.HasCapability(StorageCapabilities.Update))
            {
                return _entityStorageProvider.UpdateAsync(entity, cancellationToken);
            }

            throw new NotImplementedException();
        }

        public T UpdateProperties(T entity, IEnumerable<string> properties)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));
            Guard.ArgumentNotNull(properties, nameof(properties));

            return UpdatePropertiesAsync(entity, properties, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<T> UpdatePropertiesAsync(T entity, IEnumerable<string> properties, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(entity, nameof(entity));
            Guard.ArgumentNotNull(properties, nameof(properties));

            // Partial updates need their own UpdatePropertiesSubset capability, so a provider that
            // supports full Update can still throw NotImplementedException here.
            if (_entityStorageProvider.HasCapability(StorageCapabilities.UpdatePropertiesSubset))
            {
                return _entityStorageProvider.UpdatePropertiesAsync(entity, properties, cancellationToken);
            }

            throw new NotImplementedException();
        }

        #endregion Methods
    }
}
