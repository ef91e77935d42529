/*
 * Gives repository subclasses a set of protected default operations over a synchronous entity
 * storage provider. Each default asks the store whether it supports the needed capability, then
 * either forwards the call or throws NotImplementedException. Because each default is virtual, a
 * subclass can override one operation and keep the rest. The store and logger come directly from
 * the caller or, through an obsolete constructor, from a core service factory.
 */
using System.Collections.Generic;

using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Repositories
{
    public abstract class EntityRepositoryBase<T>
        where T : ITenantDataEntity
    {
        protected IEntityStorageProvider<T> _store;
        /// <summary>
        /// Assigned only by the factory-based constructor; it stays null when the store-and-logger
        /// constructor is used.
        /// </summary>
        protected ICoreServiceFactory _factory;
        protected ITraceEventProvider _logger;

        /// <summary>
        /// Both arguments are guarded here, while the factory-based constructor performs no
        /// argument checks.
        /// </summary>
        public EntityRepositoryBase(IEntityStorageProvider<T> store, ITraceEventProvider logger)
        {
            Guard.ArgumentNotNull(store, nameof(store));
            Guard.ArgumentNotNull(logger, nameof(logger));

            _store = store;
            _logger = logger;
        }

        [Obsolete("Use of this constructor that relies on ICoreServiceFactory for DI is deprecated.  Please use the constructor that takes a store and logger explicitly instead.")]
        public EntityRepositoryBase(string storageScope, string configSettingKey, ICoreServiceFactory factory)
        {
            _factory = factory;
            // Resolves the store from the factory by storage scope and config key. The logger is
            // taken from the trace manager under the entity storage component name.
            _store = factory.GetStorage<T>(storageScope, configSettingKey);
            _logger = factory.GetTraceManager()[ApplicationConstants.ComponentNameConstants.EntityStorageComponent];
        }

        protected virtual T DefaultCreateImpl(T entity)
        {

            if (_store.HasCapability(StorageCapabilities.Create)) {
                return _store.Create(entity);
            }
            else {
                throw new NotImplementedException();
            }


        }

        /// <summary>
        /// The two query overloads differ only in input: this one takes a bare filter expression
        /// and the next takes full query options. Both need the Read capability.
        /// </summary>
        protected virtual IEnumerable<T> DefaultExecuteQueryImpl(IFilterExpression query)
        {
            if (_store.HasCapability(StorageCapabilities.Read)) {
                return _store.ExecuteQuery(query);
            }
            else {
                throw new NotImplementedException();
            }


        }

        protected virtual IEnumerable<T> DefaultExecuteQueryImpl(IQueryOptions queryOptions)
        {
            if (_store.HasCapability(StorageCapabilities.Read)) {
                return _store.ExecuteQuery(queryOptions);
            }
            else {
                throw new NotImplementedException();
            }



        }

        protected virtual T DefaultUpdateImpl(T entity)
        {

            if (_store.HasCapability(StorageCapabilities.Update)) {
                return _store.Update(entity);
            }
            else {
                throw new NotImplementedException();
            }
        }

        protected virtual T DefaultUpdatePropertiesImpl(T entity, IEnumerable<string> properties)
        {

            if (_store.HasCapability(StorageCapabilities.UpdatePropertiesSubset)) {
                return _store.UpdateProperties(entity, properties);
            }
            else {
                throw new NotImplementedException();
            }

        }

        /// <summary>
        /// Fetch shares the Read capability with the query methods above.
        /// </summary>
        protected virtual T DefaultFetchImpl(T entity)
        {

            if (_store.HasCapability(StorageCapabilities.Read)) {
                return _store.Fetch(entity);
            }
            else {
                throw new NotImplementedException();
            }


        }

        protected virtual bool DefaultDeleteImpl(T entity)
        {

            if (_store.HasCapability(StorageCapabilities.Delete)) {
                return _store.Delete(entity);
            }
            else {
                throw new NotImplementedException();
            }

        }

        /// <summary>
        /// Deleting by query options passes back the store's int, while deleting by entity passes
        /// back its bool. Both need the Delete capability.
        /// </summary>
        protected virtual int DefaultDeleteImpl(IQueryOptions queryOptions)
        {

            if (_store.HasCapability(StorageCapabilities.Delete)) {
                return _store.Delete(queryOptions);
            }
            else {
                throw new NotImplementedException();
            }

        }

        protected virtual int DefaultCountImpl(IQueryOptions queryOptions)
        {

            if (_store.HasCapability(StorageCapabilities.Count)) {
                return _store.Count(queryOptions);
            }
            else {
                throw new NotImplementedException();
            }


        }

        /// <summary>
        /// Forwards to the store's own entity count and needs the Count capability.
        /// EntityRepository.Count(T), by contrast, fetches the entity and needs Read.
        /// </summary>
        protected virtual int DefaultCountImpl(T entity)
        {

            if (_store.HasCapability(StorageCapabilities.Count)) {
                return _store.Count(entity);
            }
            else {
                throw new NotImplementedException();
            }
        }
    }
}
