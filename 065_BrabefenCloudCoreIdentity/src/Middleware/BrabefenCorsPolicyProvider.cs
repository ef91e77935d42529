/*
 * Builds a CORS policy that allows any method and header, with origins taken from a JSON string
 * array fetched over HTTP from OriginUrl. The list and its refresh deadline are static to this
 * class, so they are shared by its instances and kept apart from the local provider's. A refresh
 * happens at most every 15 minutes, or whenever the list is empty, and only when the per-request
 * container is enabled. A configured thumbprint lets the HTTPS call accept a chain that fails
 * validation, as long as a certificate in that chain matches the thumbprint.
 */
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    using Microsoft.Owin;
    using Microsoft.Owin.Cors;
    using Server.Instrumentation;
    using Server.Interfaces;
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;
    using System.Web.Cors;
    using System.Web.Script.Serialization;

    /// <summary>
    /// Provides cors policies to apply to cors middlware.  Policies built on the fly per request to preserve dynamic configuration.
    /// </summary>
    public class BrabefenCorsPolicyProvider : ICorsPolicyProvider
    {
        private static ConcurrentBag<string> _originCache = new ConcurrentBag<string>();
        private static DateTime _nextOriginUpdate = DateTime.UtcNow;
        private CorsPolicy _policy;
        private BrabefenCorsProviderOptions _options;
        private object _policyChangeLock = new object();
        private static readonly object _originCacheLock = new object();

        public BrabefenCorsPolicyProvider(BrabefenCorsProviderOptions options)
        {
            // Null options fall back to a fresh options object carrying its defaults.
            _options = options ?? new BrabefenCorsProviderOptions();

            _policy = new CorsPolicy
            {
                AllowAnyMethod = true,
                AllowAnyHeader = true
            };
        }

        /// <summary>
        /// Returns the cors policy for this request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request)
        {
            IOwinContext context = request.Context;

            if (context.IsDependencyContainerSupported())
            {
                //Component re-use causes variable problem without this
                if (_nextOriginUpdate <= DateTime.UtcNow || _originCache == null || _originCache.Count == 0 || _policy.Origins.Count == 0)
                {
                    var logger = context.GetCoreServiceFactory().GetTraceEventProvider("IdentityComponent");

                    try
                    {
                        // Awaited before ApplyOrigins, so the policy is built from the freshly
                        // fetched list.
                        await UpdateOriginCacheAsync(logger);

                        ApplyOrigins(_policy, logger);

                        _nextOriginUpdate = DateTime.UtcNow.AddMinutes(15);
                    }
                    catch (Exception e)
                    {
                        if(logger!=null)
                        {
                            logger.TraceError(e);
                        }


                        // After a failure the deadline stays unchanged, so the next request
                        // retries the fetch.
                        throw;
                    }

                }
            }

            return _policy;
        }

        public Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request, System.Threading.CancellationToken cancellationToken)
        {
            return GetCorsPolicyAsync(request);
        }

        private void ApplyOrigins(CorsPolicy policy, ITraceEventProvider logger)
        {
            // An empty list leaves the policy's earlier origins in place.
            if (_originCache == null || _originCache.Count == 0)
            {
                if(logger!=null)
                {
                    logger.TraceError("Origins could not be retrieved from remote auth server. Warning - using potentially stale origin cache values.");
                }

                return;
            }

            // Building and swapping in the new policy happen under one lock, so concurrent
            // refreshes do not interleave.
            lock (_policyChangeLock)
            {
                var newPolicy = new CorsPolicy
                {
                    AllowAnyMethod = true,
                    AllowAnyHeader = true
                };
                string[] origins;
                lock (_originCacheLock)
                {
                    origins = _originCache.ToArray();
                }
                foreach (var origin in origins)
                {
                    newPolicy.Origins.Add(origin);
                }
                _policy = newPolicy;
            }
        }

        private async Task<ConcurrentBag<string>> UpdateOriginCacheAsync(ITraceEventProvider logger)
        {
            var responseString = string.Empty;

            using (var webRequestHandler = new WebRequestHandler())
            {
                // With no thumbprint configured, the default certificate validation stays in
                // force.
                if (!string.IsNullOrEmpty(_options.Thumbprint))
                {
                    webRequestHandler.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    {
                        //Note that we can't just match on certificate and thumbprint because in this scenario, our certificate is actually signed by Azure
                        var certs = chain.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate);
                        // Accepts when there are no errors at all, or when the only error flag is
                        // a chain error and some chain certificate's Thumbprint (uppercase hex)
                        // equals the option exactly. A name mismatch or missing certificate is
                        // always rejected.
                        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                            || (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors && certs.Any(c => c.Thumbprint == _options.Thumbprint));
                    };
                }

                using (var client = new HttpClient(webRequestHandler))
                {
                    try
                    {
                        // The correlation id lets the remote server's logs be tied to this
                        // request.
                        client.DefaultRequestHeaders.Add("x-mcs-correlation", InstrumentationUtility.GetCorrelationId()); //This enables outgoing correlation logging;
                        var response = await client.GetAsync(_options.OriginUrl);
                        responseString = await response.Content.ReadAsStringAsync();
                    }
                    catch(Exception e)
                    {
                        if(logger!=null)
                        {
                            logger.TraceError(e);
                        }


                        throw;
                    }
                }
            }

            var serializer = new JavaScriptSerializer();
            // Expects a JSON array of strings such as ["origin-a","origin-b"]; each entry becomes
            // an origin unchanged.
            var origins = serializer.Deserialize<System.Collections.Generic.List<string>>(responseString);

            string o; //This is our trash holder
            // ConcurrentBag has no Clear method here, so the shared bag is drained item by item
            // before refilling.
            lock (_originCacheLock)
            {
                while (!_originCache.IsEmpty)
                {
                    _originCache.TryTake(out o);
                }

                foreach (var origin in origins)
                {
                    _originCache.Add(origin);
                }
            }

            return _originCache;
        }
    }
}
