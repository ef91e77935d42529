/*
 * Retention operations for T keyed by integer file id, plus two async checks on a
 * FileRetentionViewInfo.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Common.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Common
{
    public interface IRetentionService<T>
    {
        Task<T> GetAsync(int fileId, IQueryOptions queryOptions, CancellationToken ct);

        Task<T> CreateAsync(T retentionInfo, CancellationToken ct);

        Task<T> UpdatePropertiesAsync(T retentionInfo, IEnumerable<string> properties, CancellationToken ct);

        /// <summary>
        /// One check reports whether retention for the file itself has expired; the next reports it
        /// for the file's matches.
        /// </summary>
        Task<bool> IsFileRetentionExpiredAsync(FileRetentionViewInfo retentionInfo);

        Task<bool> IsFileMatchesRetentionExpiredAsync(FileRetentionViewInfo retentionInfo);
    }
}
