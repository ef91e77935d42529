/*
 * Service-level form of the same read contract: the items of T that match query options and their
 * count, each call cancellable.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Common
{
    public interface ICrudService<T>
    {
        Task<IEnumerable<T>> GetsAsync(IQueryOptions queryOptions, CancellationToken ct);

        Task<int> CountAsync(IQueryOptions queryOptions, CancellationToken ct);
    }
}
