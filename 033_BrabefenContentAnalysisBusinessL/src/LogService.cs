namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Brabefen.ContentAnalysis.Common;
    using Brabefen.ContentAnalysis.Common.Models;

    public class LogService : ILogService
    {
        readonly ILogRepository _logRepository;

        public LogService(ILogRepository logRepository)
        {
            this._logRepository = logRepository;
        }

        public async Task<IEnumerable<LogsInfo>> GetsAsync(IQueryOptions queryOptions, CancellationToken ct)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            return await _logRepository.GetsAsync(queryOptions, ct).ConfigureAwait(false);
        }

        public async Task<int> CountAsync(IQueryOptions queryOptions, CancellationToken ct)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            return await _logRepository.CountAsync(queryOptions, ct).ConfigureAwait(false);
        }
    }
}
