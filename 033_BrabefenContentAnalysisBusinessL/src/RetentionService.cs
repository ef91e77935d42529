/*
 * Validates arguments, then delegates reads, creation and property updates to the injected
 * repository, awaiting each with ConfigureAwait(false) so the continuation does not resume on the
 * caller's context. Two expiry checks are computed in memory from a FileRetentionViewInfo and
 * complete synchronously.
 */
using System;
using System.Collections.Generic;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.FileParser.Unity;
using System.Threading.Tasks;
using System.Threading;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Common.Models;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class RetentionService<T> : IRetentionService<T>
    {
        #region Fields
       
        /// <summary>
        /// Set once in the constructor and used by every repository-backed method.
        /// </summary>
        private readonly IRetentionRepository<T> _retentionRepository;
        #endregion
        #region Constructor
        public RetentionService(IRetentionRepository<T> retentionRepository)

        {
            _retentionRepository = retentionRepository;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets Retention details by file Id
        /// </summary>
        /// <returns></returns>
        public async Task<T> GetAsync(int fileId, IQueryOptions queryOptions, CancellationToken ct)
        {
            // Only queryOptions is checked; fileId and ct are passed on as given.
            Guard.ArgumentNotNull(queryOptions, nameof(queryOptions));
            return await _retentionRepository.GetAsync(fileId, queryOptions, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Create a new Retention Info
        /// </summary>
        /// <returns></returns>
        public async Task<T> CreateAsync(T retentionInfo, CancellationToken ct)
        {
            Guard.ArgumentNotNull(retentionInfo, nameof(retentionInfo));
            return await _retentionRepository.CreateAsync(retentionInfo, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Update Retention Info
        /// </summary>
        /// <returns></returns>
        public async Task<T> UpdatePropertiesAsync(T retentionInfo, IEnumerable<string> properties, CancellationToken ct)
        {
            // The properties argument, naming the members to update, is passed to the repository
            // as given.
            Guard.ArgumentNotNull(retentionInfo, nameof(retentionInfo));
            return await _retentionRepository.UpdatePropertiesAsync(retentionInfo, properties, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Check whether File retention expired or not.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsFileRetentionExpiredAsync(FileRetentionViewInfo retentionInfo)
        {
            Guard.ArgumentNotNull(retentionInfo, nameof(retentionInfo));
            // The file counts as expired only when a FileRetention value exists and is strictly
            // before the current UTC time; a null value means not expired. Example: a retention
            // one minute in the past gives true.
            return await Task.FromResult(retentionInfo.FileRetention.HasValue && retentionInfo.FileRetention.Value < DateTime.UtcNow).ConfigureAwait(false);
        }

        /// <summary>
        /// Check whether File Match retention expired or not.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsFileMatchesRetentionExpiredAsync(FileRetentionViewInfo retentionInfo)
        {
            Guard.ArgumentNotNull(retentionInfo, nameof(retentionInfo));
            // The same rule applies to MatchesRetention, so matches can be expired while the
            // file's own retention is not.
            return await Task.FromResult(retentionInfo.MatchesRetention.HasValue && retentionInfo.MatchesRetention.Value < DateTime.UtcNow).ConfigureAwait(false);
        }      
        #endregion
    }
}
