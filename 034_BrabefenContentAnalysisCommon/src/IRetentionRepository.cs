/*
 * Stores retention records of T for each file: fetch by integer file id with query options,
 * create, or update only the properties named in the list, each call cancellable.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Common
{
    public interface IRetentionRepository<T>
    {
        Task<T> GetAsync(int fileId, IQueryOptions queryOptions, CancellationToken ct);

        Task<T> CreateAsync(T retentionInfo, CancellationToken ct);

        Task<T> UpdatePropertiesAsync(T retentionInfo, IEnumerable<string> properties, CancellationToken ct);
    }
}
