namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Brabefen.Cloud.Core.Server.Interfaces;
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Brabefen.ContentAnalysis.Common;

    public class CrudService<T> : ICrudService<T>
    {
        readonly ICrudRepository<T> _crudRepository;

        public CrudService(ICrudRepository<T> crudRepository)
        {
            this._crudRepository = crudRepository;
        }

        public async Task<IEnumerable<T>> GetsAsync(IQueryOptions queryOptions, CancellationToken ct)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            return await _crudRepository.GetsAsync(queryOptions, ct).ConfigureAwait(false);
        }

        public async Task<int> CountAsync(IQueryOptions queryOptions, CancellationToken ct)
        {
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));

            return await _crudRepository.CountAsync(queryOptions, ct).ConfigureAwait(false);
        }
    }
}
