using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.EntityStorage.Repositories
{
    public interface IAsyncEntityRepository<T>
    {
        Task<T> AddAsync(T entity, CancellationToken cancellationToken);
        Task<T> UpdateAsync(T entity, CancellationToken cancellationToken);
        Task<T> UpdatePropertiesAsync(T entity, IEnumerable<string> properties, CancellationToken cancellationToken);
        Task<bool> DeleteAsync(T entity, CancellationToken cancellationToken);
        Task<int> DeleteAsync(IQueryOptions queryOptions, CancellationToken cancellationToken);
        Task<T> FetchAsync(T entity, CancellationToken cancellationToken);
        Task<IEnumerable<T>> FindWhereAsync(IQueryOptions queryOptions, CancellationToken cancellationToken);
        Task<int> CountAsync(IQueryOptions queryOptions, CancellationToken cancellationToken);
    }
}
