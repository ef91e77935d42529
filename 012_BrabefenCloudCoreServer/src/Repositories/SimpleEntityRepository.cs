/*
 * Exposes the base class's default storage operations as a public IEntityRepository. Before each
 * call it writes one informational trace line naming the entity type. Every method logs first and
 * then delegates to the matching base default, so capability checks and NotImplementedException
 * come from the base. Instances are built from an explicit store and logger, or from a scope,
 * config key and factory through the obsolete base path.
 */
using System;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Server.Interfaces;
using System.Web;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
namespace Brabefen.Cloud.Core.Server.Repositories
{
    public class SimpleEntityRepository<T> : EntityRepositoryBase<T>, IEntityRepository<T>
         where T : ITenantDataEntity
    {
        public SimpleEntityRepository(IEntityStorageProvider<T> store, ITraceEventProvider logger) : base(store, logger) { }

        /// <summary>
        /// USE ONLY VIA UNITY!!!
        /// </summary>
        [Obsolete("***DO NOT USE THIS OVERLOAD IN YOUR CODE***.  It is for the Unity dependency resolver to use only...", error: true)]
        public SimpleEntityRepository(IEntityStorageProvider<T> store, ITraceEventProvider logger, object unityBait1, object unityBait2) : base(store, logger)
        { }

        /// <summary>
        /// Chains to the obsolete factory-based base constructor, so the store and logger are
        /// resolved from the factory rather than passed in.
        /// </summary>
        public SimpleEntityRepository(string storageScope, string configSettingKey, ICoreServiceFactory factory) : base(storageScope, configSettingKey, factory) { }

        public T Add(T entity)
        {
            // The log line is written even when the store lacks the Create capability and the base
            // then throws.
            _logger.TraceInfo($"SimpleEntityRepository<{typeof(T).Name}>.Add is Storing {typeof(T).Name}");
            return DefaultCreateImpl(entity);
        }

        public T Update(T entity)
        {
            _logger.TraceInfo($"SimpleEntityRepository<{typeof(T).Name}>.Update is Storing {typeof(T).Name}");
            return DefaultUpdateImpl(entity);
        }

        public T UpdateProperties(T entity, System.Collections.Generic.IEnumerable<string> properties)
        {
            // string.Join throws ArgumentNullException when properties is null. That case
            // therefore fails while logging, before the base checks the UpdatePropertiesSubset
            // capability.
            _logger.TraceInfo($"SimpleEntityRepository<{typeof(T).Name}>.UpdateProperties is Storing  {typeof(T).Name} fields ({string.Join(", ", properties)})");
            return DefaultUpdatePropertiesImpl(entity, properties);
        }

        public bool Delete(T entity)
        {

            _logger.TraceInfo($"SimpleEntityRepository<{typeof(T).Name}>.Delete is Deleting {typeof(T).Name}");
            return DefaultDeleteImpl(entity);
        }

        public T Fetch(T entity)
        {
            _logger.TraceInfo($"SimpleEntityRepository<{typeof(T).Name}>.Fetch is retrieving one {typeof(T).Name}");
            return DefaultFetchImpl(entity);
        }

        public IEnumerable<T> FindWhere(IFilterExpression filter)
        {
            _logger.TraceInfo($"SimpleEntityRepository<{typeof(T).Name}>.FindWhere is retrieving all Matching {typeof(T).Name}s");
            return DefaultExecuteQueryImpl(filter);
        }

        public IEnumerable<T> FindWhere(IQueryOptions queryOptions)
        {
            _logger.TraceInfo($"SimpleEntityRepository<{typeof(T).Name}>.FindWhere is retrieving all Matching {typeof(T).Name}s");
            return DefaultExecuteQueryImpl(queryOptions);
        }

        public int Count(IQueryOptions queryOptions)
        {
            _logger.TraceInfo($"SimpleEntityRepository<{typeof(T).Name}>.Count is retrieving row count matching {typeof(T).Name}s");
            return DefaultCountImpl(queryOptions);
        }

        public int Count(T entityWithCriteria)
        {
            _logger.TraceInfo($"SimpleEntityRepository<{typeof(T).Name}>.Count is retrieving row count matching {typeof(T).Name}s");
            // Returns whatever the store's own entity count reports, unlike the fetch-based 0 or 1
            // that EntityRepository gives.
            return DefaultCountImpl(entityWithCriteria);
        }

        public int Delete(IQueryOptions queryOptions)
        {
            _logger.TraceInfo($"SimpleEntityRepository<{typeof(T).Name}>.Delete is deleting rows matching the specified queryOptions. {typeof(T).Name}s");
            // Logs and then deletes by query options through the base. The result is the store's
            // int for the query, while Delete(T) returns a bool.
            return DefaultDeleteImpl(queryOptions);
        }
    }
}
