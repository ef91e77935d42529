using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>An entity stored per tenant.</summary>
    public interface ITenantDataEntity
    {
        string Tenant { get; set; }
        DateTime? Created { get; set; }
        DateTime? LastModified { get; set; }
    }

    /// <summary>Where, select, order, paging and expansion of a query.</summary>
    public interface IQueryOptions
    {
        IFilterExpression Where { get; set; }
        IFilterExpression Select { get; set; }
        IFilterExpression OrderBy { get; set; }
        int Top { get; set; }
        int Skip { get; set; }
        /// <summary>Free text a platform search looks for.</summary>
        string SearchExpression { get; set; }
        IEnumerable<IExpandQueryOptions> Expand { get; }
        void AddExpandQueryOptions(IExpandQueryOptions expand);
    }

    public interface IExpandQueryOptions : IQueryOptions
    {
        IFilterExpression NavigationProperty { get; set; }
    }

    [Flags]
    public enum StorageCapabilities
    {
        None = 0,
        Create = 1 << 0,
        Read = 1 << 1,
        Update = 1 << 2,
        Delete = 1 << 3,
        Count = 1 << 4,
        UpdatePropertiesSubset = 1 << 5,
        // The wider capabilities hold the basic ones they rest on: a store declares the wider ones.
        PartialUpdate = 1 << 6 | Update | UpdatePropertiesSubset,
        Projection = 1 << 7 | Read,
        Expansion = 1 << 8 | Read,
        PartitionByTenant = 1 << 9 | Create | Read | Update | Delete,
        PartitionByEnvironment = 1 << 10 | Create | Read | Update | Delete,
        DeleteByQuery = 1 << 11 | Delete | Count,
        Searching = 1 << 12 | Read | Count,
        Paging = 1 << 13 | Read | Count,
        BulkUpdate = 1 << 14 | Update,
        IsolatedReads = 1 << 15 | Read,
        IsolatedModification = 1 << 16 | Create | Update | Delete,
        Addition = Create,
        Deletion = Delete,
        Write = Update,
    }

    public interface IEntityStorageProvider<T>
    {
        T Create(T entity);
        T Fetch(T entityWithCriteria);
        IEnumerable<T> ExecuteQuery(IFilterExpression query);
        IEnumerable<T> ExecuteQuery(IQueryOptions queryOptions);
        T Update(T entity);
        T UpdateProperties(T entity, IEnumerable<string> properties);
        bool Delete(T entity);
        int Delete(IQueryOptions queryOptions);
        int Count(T entityWithCriteria);
        int Count(IQueryOptions queryOptions);
        bool HasCapability(StorageCapabilities toCheck);
    }

    public interface IEntityRepository<T>
    {
        T Add(T entity);
        T Update(T entity);
        T UpdateProperties(T entity, IEnumerable<string> properties);
        bool Delete(T entity);
        int Delete(IQueryOptions queryOptions);
        T Fetch(T entity);
        IEnumerable<T> FindWhere(IFilterExpression filter);
        IEnumerable<T> FindWhere(IQueryOptions queryOptions);
        int Count(T entityWithCriteria);
        int Count(IQueryOptions queryOptions);
    }

    public interface IConnectionStringProvider
    {
        string GetConnectionString();
    }

    public interface IMapper<TIn, TOut>
    {
        TOut MapFrom(TIn input);
    }

    public interface IToJson<T> : IMapper<T, Storage.JsonString> { }

    public interface IFromJson<T> : IMapper<Storage.JsonString, T> { }

    public interface IEntityToSqlParameters<T> : IMapper<T, IEnumerable<System.Data.SqlClient.SqlParameter>> { }

    public interface IFromDataRecord<T> : IMapper<System.Data.IDataRecord, T>
    {
        T MapFrom(System.Data.IDataRecord input, Func<T> creator);
    }

    public interface IJsonSerializer
    {
        T FromJson<T>(string json);
        string ToJson<T>(T o);
    }
}
