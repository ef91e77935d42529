/*
 * Supplies Service Bus tokens by fetching shared access signatures from a valet client and caching
 * them per audience in a memory cache. The web-token and security-token paths both follow the
 * Begin/End pattern. Begin returns a cached signature or requests a new one for the configured
 * namespace with a 24-hour lifetime, then completes a task that serves as the IAsyncResult. End
 * reads that task, reports the signature's expiry as cacheUntil, and rethrows the underlying
 * exception on failure.
 */
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Valet.Contracts;

using Microsoft.ServiceBus;

using System;
using System.IdentityModel.Tokens;
using System.Runtime.Caching;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Messaging.AzureServiceBus
{
    public class AzureValetTokenProvider : TokenProvider
    {
        public const string DEFAULT_STORAGE_SB_NAMESPACE = "application-q-storage";
        private readonly string _sbNamespace = DEFAULT_STORAGE_SB_NAMESPACE;
        private readonly TimeSpan DEFAULT_TOKEN_TTL = TimeSpan.FromHours(24);
        private readonly IValetClient _valet;
        /// <summary>
        /// Static, so every instance shares it, and entries are keyed by appliesTo alone, not by
        /// namespace.
        /// </summary>
        private static MemoryCache _cache = new MemoryCache(nameof(AzureValetTokenProvider) + "Cache");

        public AzureValetTokenProvider(IValetClient valet, string busId)
            : base(true, true)
        {
            Guard.ArgumentNotNull(valet, nameof(valet));
            Guard.ArgumentNotNullOrEmptyString(busId, "sbNamespace");
            _sbNamespace = busId;
            _valet = valet;
        }

        protected override IAsyncResult OnBeginGetWebToken(string appliesTo, string action, TimeSpan timeout, AsyncCallback callback, object state)
        {
            // Passing state makes the returned task's AsyncState the caller's state, as the
            // Begin/End pattern expects.
            var tcs = new TaskCompletionSource<string>(state);
            Task<string> getSig;
            var cached = (string)_cache.Get(appliesTo);
            if (cached != null)
            {
                getSig = Task.FromResult(cached);
            }
            else
            {
                getSig = _valet.GetSasTokenAsync(_sbNamespace, appliesTo, DEFAULT_TOKEN_TTL);
            }


            getSig.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // Passing the inner exceptions keeps the valet's own errors unwrapped, so
                    // End's InnerException is the original error rather than a nested
                    // AggregateException.
                    tcs.TrySetException(t.Exception.InnerExceptions);
                }
                else if (t.IsCanceled)
                {
                    tcs.TrySetCanceled();
                }
                else
                {
                    tcs.TrySetResult(t.Result);
                    // AddOrGetExisting leaves any entry already stored by a concurrent request for
                    // the same appliesTo, and the entry expires when the signature itself expires.
                    _cache.AddOrGetExisting(appliesTo, t.Result,
                        new CacheItemPolicy
                        {
                            AbsoluteExpiration = new SharedAccessSignatureToken(t.Result).ExpiresOn
                        });
                }

                if (callback != null)
                {
                    // The callback runs only after the task is completed, so End can read Result
                    // without waiting.
                    callback(tcs.Task);
                }
            });

            // Task implements IAsyncResult, so this same task is what End later casts back.
            return tcs.Task;
        }

        protected override string OnEndGetWebToken(IAsyncResult result, out DateTime cacheUntil)
        {
            try
            {
                // Reading Result throws AggregateException if the task faulted or was cancelled,
                // which the catch below unwraps.
                var res = (Task<string>)result;
                var sig = new SharedAccessSignatureToken(res.Result);
                cacheUntil = sig.ExpiresOn;
                return res.Result;
            }
            catch (AggregateException e)
            {
                // Rethrows the inner exception with its original stack trace; the throw after it
                // is never reached and only satisfies the method's need to return or throw.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Same as the web-token path; only the End method differs in what it returns.
        /// </summary>
        protected override IAsyncResult OnBeginGetToken(string appliesTo, string action, TimeSpan timeout, AsyncCallback callback, object state)
        {
            var tcs = new TaskCompletionSource<string>(state);
            Task<string> getSig;
            var cached = (string)_cache.Get(appliesTo);
            if (cached != null)
            {
                getSig = Task.FromResult(cached);
            }
            else
            {
                getSig = _valet.GetSasTokenAsync(_sbNamespace, appliesTo, DEFAULT_TOKEN_TTL);
            }

            getSig.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    tcs.TrySetException(t.Exception.InnerExceptions);
                }
                else if (t.IsCanceled)
                {
                    tcs.TrySetCanceled();
                }
                else
                {
                    tcs.TrySetResult(t.Result);
                    _cache.AddOrGetExisting(appliesTo, t.Result,
                        new CacheItemPolicy
                        {
                            AbsoluteExpiration = new SharedAccessSignatureToken(t.Result).ExpiresOn
                        });
                }

                if (callback != null)
                {
                    callback(tcs.Task);
                }
            });

            return tcs.Task;
        }

        protected override SecurityToken OnEndGetToken(IAsyncResult result, out DateTime cacheUntil)
        {
            try
            {
                var res = (Task<string>)result;
                var sig = new SharedAccessSignatureToken(res.Result);
                cacheUntil = sig.ExpiresOn;
                // The parsed signature object itself is returned as the SecurityToken.
                return sig;
            }
            catch (AggregateException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
