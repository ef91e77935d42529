/*
 * Keeps the discovery service's catalog in one process-wide MemoryCache that every instance
 * shares. Each constructor fetches the catalog right away, and a later read fetches it again once
 * the 15-minute absolute expiry has passed. A fetch reads the discovery base URL and the auth
 * thumbprint from configuration. It then issues a blocking GET through the request handler with
 * the chosen retry policy and unwraps the JSON "value" array into ServiceCatalog objects. All
 * lookups go through GetServiceCatalog, and the single-service search considers only entries with
 * no target environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading.Tasks;

using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public class ServiceCatalogCache : IServiceCatalogProvider
    {
        #region Fields, Constructor

        /// <summary>
        /// Key of the single cache entry that holds the whole catalog list.
        /// </summary>
        private static string SERVICE_CATALOG = "ServiceCatalog";
        /// <summary>
        /// Static, so every instance reads and refreshes the same entry, whichever constructor or
        /// handler built it.
        /// </summary>
        private static MemoryCache _serviceCatalog = new MemoryCache("ServiceCatalogListCache");
        protected IConfigurationManager _configMgr;
        private readonly IRetryPolicy _retryPolicy;
        private readonly IRequestHandler _handler;

        public ServiceCatalogCache(IConfigurationManager configMgr)
            : this(configMgr, new Web.NoRetryPolicy())
        {
        }

        /// <summary>
        /// A null retry policy falls back to no retries, and this overload always uses a new
        /// default RequestHandler. Any exception from the initial fetch leaves the constructor, so
        /// construction needs a reachable discovery service unless the cache is already filled.
        /// </summary>
        public ServiceCatalogCache(IConfigurationManager configMgr, IRetryPolicy retryPolicy)
        {
            _configMgr = configMgr;
            if (null == retryPolicy)
                _retryPolicy = new Web.NoRetryPolicy();
            else
                _retryPolicy = retryPolicy;
            _handler = new Web.RequestHandler();
            FetchServiceLocations();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceCatalogCache"/> class.
        /// </summary>
        /// <param name="options"><see cref="ServiceCatalogCacheOptions"/> to use when configuring the class.</param>
        public ServiceCatalogCache(ServiceCatalogCacheOptions options)
        {
            Guard.ArgumentNotNull(options, "options");
            Guard.ArgumentNotNull(options.ConfigMgr, "ConfigMgr");
            _configMgr = options.ConfigMgr;
            if (null != options.RetryFactory)
            {
                // TimeSpan.Milliseconds is only the 0–999 millisecond part, and an int hashes to
                // itself. So RetryCount 3, 500 ms and 250 ms give 753 and the policy name
                // "ServiceCatalogCache753", while a 2-second interval adds 0.
                int key = (options.RetryCount + options.RetryInitialInterval.Milliseconds + options.RetryIncrement.Milliseconds).GetHashCode();
                _retryPolicy = options.RetryFactory.GetRetryPolicy(
                    nameof(ServiceCatalogCache) + key,
                    options.RetryCount,
                    options.RetryInitialInterval,
                    options.RetryIncrement,
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(3));
            }
            else
                _retryPolicy = new Web.NoRetryPolicy();
            // An injected handler replaces the default one for every catalog fetch.
            _handler = options.InnerHandler ?? new Web.RequestHandler();
            FetchServiceLocations();
        }

        #endregion

        #region IServiceCatalogProvider Members

        public ServiceCatalog GetService(string serviceName)
        {
            return GetService(serviceName, false);
        }

        public ServiceCatalog GetService(string serviceName, bool includeInactive)
        {
            return SearchServiceCatalog(serviceName, includeInactive);
        }

        public List<ServiceCatalog> GetServiceCatalog()
        {
            return GetServiceCatalog(false);
        }

        /// <summary>
        /// On a cache hit this returns the cached list itself when includeInactive is true, so
        /// callers that change it change the shared cache. The filtered path builds a new list on
        /// every call.
        /// </summary>
        public List<ServiceCatalog> GetServiceCatalog(bool includeInactive)
        {
            // FetchServiceLocations answers from the cache while the entry is there.
            List<ServiceCatalog> activeServices = FetchServiceLocations();

            if (null != activeServices)
            {
                if (!includeInactive)
                    return activeServices.Where(s => s.IsActive).ToList();
                return activeServices;
            }
            return null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads the cache entry once, so a call from the constructor does not fetch while another
        /// instance has already filled the entry; the as-cast yields null if the entry is missing,
        /// has expired or holds another type, and the catalog is then fetched.
        /// </summary>
        private List<ServiceCatalog> FetchServiceLocations()
        {
            var cachedServices = _serviceCatalog[SERVICE_CATALOG] as List<ServiceCatalog>;
            if (null != cachedServices)
            {
                return cachedServices;
            }
            else
            {
                var pp = _configMgr.GetSetting("AuthThumbprint");
                // Trailing slashes are trimmed before the fixed path is appended, so "host/" and
                // "host" both become "host/api/v1.0/ServiceCatalog".
                IRequest request = new Web.Request(new Uri(_configMgr.GetSetting("DiscoveryServiceUrl").TrimEnd(char.Parse("/")) + @"/api/v1.0/ServiceCatalog"))
                {
                    Method = HttpMethod.Get,
                    ThumbPrint = pp
                };
                // Blocks the calling thread until the retry policy finishes. The typed result is
                // not used, because the body is parsed from ContentString below.
                var response = _handler.ExecuteAsync<List<ServiceCatalog>>(request, _retryPolicy).ConfigureAwait(false).GetAwaiter().GetResult();
                response.ThrowOnError();
                var activeServices = ParseDiscoveryJson(response.ContentString);

                // The expiry is absolute, so the list is fetched again 15 minutes after this fetch
                // however often it is read.
                CacheItemPolicy policy = new CacheItemPolicy()
                {
                    AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(15)
                };
                _serviceCatalog.Set(SERVICE_CATALOG, activeServices, policy);
                return activeServices;
            }
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive, and the first entry with an empty
        /// TargetEnvironment and the same name wins. Entries bound to a target environment are
        /// never returned, and the method returns null when nothing matches.
        /// </summary>
        private ServiceCatalog SearchServiceCatalog(string serviceName, bool includeInactive)
        {
            var catalog = GetServiceCatalog(includeInactive);
            foreach (var item in catalog)
            {
                if (string.IsNullOrEmpty(item.TargetEnvironment))
                {
                    if (serviceName.Equals(item.Name))
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        private List<ServiceCatalog> ParseDiscoveryJson(string json)
        {
            // Expects a JSON object whose "value" property is an array. Each element is turned
            // back into text and deserialized on its own into a ServiceCatalog.
            var jsonArray = JObject.Parse(json)["value"].Children().ToList();
            var jsonList = new List<ServiceCatalog>();

            foreach (var item in jsonArray)
            {
                ServiceCatalog feat = JsonConvert.DeserializeObject<ServiceCatalog>(item.ToString());
                jsonList.Add(feat);
            }
            return jsonList;
        }
        #endregion
    }
}
