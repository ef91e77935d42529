/*
 * Reads log records as LogsInfo, both the records that match query options and their count, with
 * each call taking a cancellation token.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Common.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Common
{
    public interface ILogRepository
    {
        Task<IEnumerable<LogsInfo>> GetsAsync(IQueryOptions queryOptions, CancellationToken ct);

        Task<int> CountAsync(IQueryOptions queryOptions, CancellationToken ct);
    }
}
