/*
 * Builds a file storage provider for a named tenant. Each call looks up the tenant's storage
 * account through the resolver and returns a new AzureFileStorageProvider. That provider is bound
 * to the account and the "filesystemstorage" container, and shares the token provider and retry
 * factory injected here.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;
using System.Threading;

namespace Brabefen.Cloud.FileStorage.Azure
{
    /// <summary>
    /// Implements the IFileStorageFactory interface.
    /// </summary>
    public class AzureFileStorageFactory: IFileStorageFactory
    {
        #region Fields

        private readonly IAzureStorageTokenProvider _storageTokenProvider;
        private readonly ITenancyStorageResolver _tenantStorageResolver;
        private readonly IRetryFactory _retryFactory;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// All three dependencies are rejected when null, so GetFileStorageProvider can use them
        /// without checks.
        /// </summary>
        public AzureFileStorageFactory(IAzureStorageTokenProvider storageTokenProvider, ITenancyStorageResolver tenantStorageResolver, IRetryFactory retryFactory)
        {
            Guard.ArgumentNotNull(storageTokenProvider, "storageTokenProvider");
            Guard.ArgumentNotNull(tenantStorageResolver, "tenantStorageResolver");
            Guard.ArgumentNotNull(retryFactory, "retryFactory");

            _storageTokenProvider = storageTokenProvider;
            _tenantStorageResolver = tenantStorageResolver;
            _retryFactory = retryFactory;
        }

        #endregion Constructors

        #region Methods

        /// <summary>Gets the file storage provider associated with the tenant.</summary>
        /// <param name="tenantName">Name of the tenant.</param>
        /// <returns>The file storage provider for the given tenant.</returns>
        public IFileStorageProvider GetFileStorageProvider(string tenantName)
        {
            Guard.ArgumentNotNullOrEmptyString(tenantName, "tenantName");

            // Blocks the calling thread until the async lookup completes, and the lookup cannot be
            // cancelled; a resolver failure surfaces here as its original exception rather than an
            // AggregateException.
            var storageAccount = _tenantStorageResolver.GetStorageAccountFromTenantAsync(tenantName, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
            return new AzureFileStorageProvider(storageAccount, tenantName, _storageTokenProvider, _retryFactory, "filesystemstorage");
        }

        #endregion Methods
    }
}
