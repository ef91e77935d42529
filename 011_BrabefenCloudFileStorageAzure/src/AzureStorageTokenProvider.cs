/*
 * Supplies a SAS query string for a storage account and caches it per account in a MemoryCache
 * until two minutes before the expiry the valet reports. GetTokenAsync checks the cache, then
 * takes a semaphore and checks again, so concurrent callers for an uncached account make only one
 * valet call. The semaphore is static, so fetches for different accounts and different instances
 * wait on each other.
 */
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.FileStorage.Azure
{
    using System.Runtime.Caching;
    using Brabefen.Cloud.Valet.Contracts;

    /// <summary>Provides the valet SAS token for Azure.</summary>
    public class AzureStorageTokenProvider : IAzureStorageTokenProvider
    {
        private IValetClient _valetClient;
        private static SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        private MemoryCache _sasTokenCache = new MemoryCache("SasTokenProviderCache");

        /// <summary>Initializes a new instance of the <see cref="AzureStorageTokenProvider" /> class.</summary>
        /// <param name="valet">The valet.</param>
        public AzureStorageTokenProvider(IValetClient valet)
        {
            Guard.ArgumentNotNull(valet, "IValetClient");
            _valetClient = valet;
        }
        private const int SAS_DURATION = 3600;
        /// <summary>Gets the token.</summary>
        /// <param name="storageAccount">The storage account.</param>
        /// <returns></returns>
        public async Task<string> GetTokenAsync(string storageAccount, CancellationToken cancellationToken)
        {
            var cachedToken = this._sasTokenCache.Get(storageAccount) as string;
            if (cachedToken != null)
            {
                return cachedToken;
            }

            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // check the cache again in case another thread cached the token
                // since the first check.
                cachedToken = this._sasTokenCache.Get(storageAccount) as string;
                if (cachedToken != null)
                {
                    return cachedToken;
                }


                // SAS_DURATION is passed to the valet client unchanged; the cache lifetime below
                // comes from the returned Expiration, not from this constant.
                var sasResult = await _valetClient.GetStorageAccountSasAsync(storageAccount, SAS_DURATION, cancellationToken).ConfigureAwait(false);

                if (sasResult != null)
                {
                    // The signature is a ';'-separated list. For example
                    // "BlobEndpoint=x;SharedAccessSignature=sv=1&sig=y" yields the token
                    // "?sv=1&sig=y", which callers append directly to a resource path.
                    string[] sasToken = sasResult.Signature.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    var policies = new CacheItemPolicy()
                    {
                        AbsoluteExpiration = sasResult.Expiration.AddMinutes(-2)
                    };
                    foreach (var keyvalue in sasToken)
                    {
                        // make sure its the right kind of signature before returning
                        if (keyvalue.Contains("SharedAccessSignature="))
                        {
                            var token = keyvalue.Replace("SharedAccessSignature=", "?");
                            this._sasTokenCache.Set(storageAccount, token, policies);
                            return token;
                        }
                    }
                }

            }
            finally
            {
                _lock.Release();
            }

            // Reached when the valet returns null or no segment contains SharedAccessSignature=;
            // nothing is cached, so the next call asks the valet again.
            return string.Empty;
        }
    }
}
