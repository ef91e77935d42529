/*
 * Client for a licensing REST service that checks a user's app permissions, reads the app manifest
 * catalog and tenant licenses, creates and updates licenses, and queries store products. Each call
 * builds a Request from a URI template registered on the request config, attaches the config's
 * access token and session id, sends it through the request handler, throws on an error response
 * and deserializes the JSON body. Three static caches are shared by every instance: permission
 * results per app, tenant and user (15 minutes if allowed, 1 minute if denied), the manifest
 * catalog (5 minutes) and license lists per tenant (15 minutes). A user context provider switches
 * caching on: with one, the update methods fill the static caches and return null so callers read
 * from the caches; without one, they hand back the freshly fetched results.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Linq;

using System.Collections.Generic;
using System.Threading.Tasks;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Licensing;
using Brabefen.Cloud.Core.Licensing.Client.Models;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Licensing.Client.Utilities;

using Newtonsoft.Json;

using Nito.AsyncEx;

using Brabefen.Cloud.Core.Client.Helper;
using Brabefen.Cloud.Core.Licensing.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System.Collections.Concurrent;
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;

namespace Brabefen.Cloud.Core.Licensing.Client
{
	/// <summary>
	/// Instances hold the request config, handler, logger and user context provider, while the
	/// caches are static, so results fetched through one instance are served to every other
	/// instance in the process.
	/// </summary>
	public class LicenseClient : ILicenseClient
	{
		#region nested types

		/// <summary>
		/// Cache entry for one catalog manifest, keeping the owning tenant and the owner-only flag
		/// so tenant-scoped reads can filter without calling the service again.
		/// </summary>
		private class AppManifestCacheItem
		{
			public AppManifest AppManifest { get; set; }
			public string OwningTenant { get; set; }
			public bool OwningTenantOnly { get; set; }
		}

		/// <summary>
		/// Per-tenant license snapshot: Licenses keeps the service's order for list reads,
		/// LicensesByAppId gives direct lookup by app id, both built from one response, and
		/// LastUpdated (UTC) drives the 15-minute expiry.
		/// </summary>
		private class AppLicenseCacheItem
		{
			public List<IAppLicense> Licenses { get; set; }
			public Dictionary<Guid, IAppLicense> LicensesByAppId { get; set; }
			public DateTime LastUpdated { get; set; }
		}

		/// <summary>
		/// Envelope for OData collection responses, whose items arrive under a "value" array; only
		/// the product queries use it.
		/// </summary>
		internal class ODataResponse<T>
		{
			/// <summary>
			/// Json.NET matches property names case-insensitively by default, so the JSON "value"
			/// array fills this property.
			/// </summary>
			public T[] Value { get; set; }
		}

		#endregion

		#region private fields

		/// <summary>
		/// Sends every request; the constructor puts a default RequestHandler here when none is
		/// passed, so it is not null after construction.
		/// </summary>
		private IRequestHandler _handler;
		/// <summary>
		/// Supplies the URI for each key plus the access token and session id attached to every
		/// request; the constructor rejects null.
		/// </summary>
		private IRequestConfig _callContext;
		/// <summary>
		/// Optional; each trace call is guarded by a null check, so a missing logger only silences
		/// tracing.
		/// </summary>
		private ITraceEventProvider _logger;
		/// <summary>
		/// Optional; when present it supplies the current tenant and user id and turns on the
		/// cached, tenant-scoped read paths.
		/// </summary>
		private IUserContextProvider _userContextProvider;

		/// <summary>
		/// Replaced as a whole list on each refresh rather than changed in place, and null until
		/// the first refresh made with caching on.
		/// </summary>
		private static List<AppManifestCacheItem> _appManifestCache = null;
		/// <summary>
		/// UTC time of the last manifest refresh; MinValue makes the first freshness check fail, so
		/// the first cached read always fetches.
		/// </summary>
		private static DateTime _appManifestCacheLastUpdated = DateTime.MinValue;
		/// <summary>
		/// Points at the same items as _appManifestCache, keyed by (app id, version); Tuple keys
		/// compare by value, so a newly built tuple finds an existing entry.
		/// </summary>
		private static Dictionary<Tuple<Guid, Version>, AppManifestCacheItem> _appIdVersionMap = null;


		/// <summary>
		/// Keyed by tenant string with the default ordinal comparer, so "Acme" and "acme" are
		/// separate entries here, unlike the lowercase comparison used for manifests.
		/// </summary>
		private static ConcurrentDictionary<string, AppLicenseCacheItem> _licenseCache = new ConcurrentDictionary<string, AppLicenseCacheItem>();

		/// <summary>
		/// Instance-level async mutex with one slot; it serializes permission fetches through this
		/// instance so callers that miss the cache at the same time wait, then recheck, instead of
		/// each calling the service.
		/// </summary>
		private AsyncSemaphore _cacheLock = new AsyncSemaphore(1);

		/// <summary>
		/// Key is (app id, tenant, user id); value is the permission result and the UTC time it was
		/// stored, which the reader compares against the 15- or 1-minute lifetime.
		/// </summary>
		private static ConcurrentDictionary<Tuple<Guid, string, Guid>, Tuple<AppPermissionLicenseDTO, DateTime>> _appPermissionsCache = new ConcurrentDictionary<Tuple<Guid, string, Guid>, Tuple<AppPermissionLicenseDTO, DateTime>>();

		#endregion

		#region private const

		// service name (should not be able to be overridden; hard-code to make sure it used properly)
		public const string ServiceName = "LicenseService";

		#endregion

		#region private RequestConfig API URIs

		// ---
		// this is expected missing from the serviceConfiguration
		// so we setup the defaults here
		private Dictionary<string, string> API_URIS = new Dictionary<string, string>
			{

				{ "AppManifest",            "/api/v1.0/AppCatalog"},
				{ "AppPermission",          "/api/v1.0/apppermissions/app/{0}"},
				{ "AppPermissionTenant",    "api/v1.0/apppermissions/app/{0}/tenant/{1}/userid/{2}" },
				{ "LicensedApps",           "/api/v1.0/apppermissions/availableapps"},
				{ "TenantLicenses",         "/api/v1.0/applicenses/tenant/{0}"},
				{ "TenantAppLicenses",      "api/v1.0/applicenses/app/{0}/tenant/{1}"},
				{ "Discovery",              "api/service-discovery" },
				{ "TenantLicensesBySku",     "/api/v1.0/applicenses/tenant/{0}/sku/{1}" },
				{ "Products",               "/api/v1.0/Products" },
				{ "ProductAddOns",          "/api/v1.0/Products?$filter=GroupId eq '{0}' and IsAddOn eq true" },
				{ "ProductBySku",           "/api/v1.0/Products('{0}')" },
				{ "CreateCustomProduct",    "api/v1.0/orders/customproduct/{0}" }
			};


		#endregion

		#region ctor

		/// <summary>
		/// Instantiates a new license client instance that takes calls the Licensing REST API.
		/// </summary>
		public LicenseClient (IRequestConfig serviceContext, 
                              IRequestHandler customHandler = null,
                              ITraceEventProvider logger = null,
                              IUserContextProvider userContextProvider = null)
		{
			// Every request later reads its URIs, token and session id from this config, which is
			// why a null config is refused just below.
			_callContext = serviceContext;

			// add the local defaults missing from the request config
			if (serviceContext != null)
			{
				// Registers the default API paths; later GetUri calls depend on these keys, and
				// their {0}, {1}, {2} placeholders are filled by string.Format at each call site.
				_callContext.AddApiUris(API_URIS);
			}
			else
			{
				throw new ArgumentNullException("serviceContext is required when constructing an instance of the License.");
			}

			_handler = customHandler;
			if (customHandler == null)
			{
				// Falls back to the library's own handler so request sending always has an
				// implementation.
				_handler = new RequestHandler();
			}

			_logger = logger;
            // Left null when not given; calls then run with no tenant, skip the static caches and
            // use fresh service results.
            _userContextProvider = userContextProvider;
		}

        #endregion

        #region App Permissions

        /// <summary>
        /// Gets whether or not the current user has access to a given app, based on the tenant in the Request Config
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public async Task<AppPermissionLicenseDTO> GetUserAppLicense(Guid appId)
        {
            String tenant = null;
            Guid userId = Guid.Empty;
            // Without a provider the tenant stays null and the user id empty, so the permission
            // lookup below is neither tenant-scoped nor cached.
            if (_userContextProvider != null)
            {
                tenant = _userContextProvider.CurrentTenant;
                userId = _userContextProvider.UserId;
            }
            // sysCall false selects the "AppPermission" path that names only the app, so the
            // service identifies the caller from the access token; tenant and user id here serve
            // only as the cache key.
            return await getAppPermissionLicense(appId, tenant, userId, false);
        }

        /// <summary>
        /// Gets whether or not a given user has access to a given app on a given tenant.
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="tenant"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<AppPermissionLicenseDTO> GetUserAppLicenseTenant(Guid appId, String tenant, Guid userId)
        {
            // sysCall true selects the path that carries app, tenant and user id; the result is
            // cached only when the tenant is not null or empty.
            return await getAppPermissionLicense(appId, tenant, userId, true);
        }

        /// <summary>
        /// Gets a list of all Apps and Generic permissions the current user has access to.
        /// </summary>
        /// <param name="includeNonVisible">Whether or not to include apps that are not visible on the tile launcher.</param>
        /// <returns></returns>
        public async Task<List<AllowedAppDTO>> GetEntitledAppsForUser(String tenant, Guid userId, bool includeNonVisible)
        {
            // The request is built from includeNonVisible and the request config alone; the result
            // is the service's list of allowed apps for the token's caller.
            return await getAvailableApps(includeNonVisible);
        }

        /// <summary>
        /// Gets a list of all Apps the current user has access to that are visible on the tile launcher.
        /// </summary>
        /// <returns></returns>
        public async Task<List<AllowedAppDTO>> GetEntitledAppsForUser(String tenant, Guid userId)
        {
            // Same call with non-visible apps left out, i.e. without the extra path segment.
            return await getAvailableApps(false);
        }

        /// <summary>
        /// Both a null result (empty response) and a denied result give false; errors from the
        /// fetch propagate as exceptions.
        /// </summary>
        public async Task<bool> HasApp(Guid appId)
        {
            AppPermissionLicenseDTO license = await GetUserAppLicense(appId);
            if (license != null && license.IsAllowed)
                return true;
            
            return false;
        }

        /// <summary>
        /// Linear scan of the license's permissions, returning true on the first id match; for
        /// example permissions [A, B] queried for B match on the second pass, and a denied or null
        /// license gives false without scanning.
        /// </summary>
        public async Task<bool> HasPermission(Guid appId, Guid permissionId)
        {
            AppPermissionLicenseDTO license = await GetUserAppLicense(appId);
            if (license != null && license.IsAllowed)
            {
                if (license.AppLicense.Permissions != null && license.AppLicense.Permissions.Count > 0)
                {
                    foreach (ILicensePermission p in license.AppLicense.Permissions)
                    {
                        if (p.PermissionId == permissionId)
                            return true;
                    }
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// Same scan as HasPermission but over the license's features, matching on FeatureId.
        /// </summary>
        public async Task<bool> HasFeature(Guid appId, Guid featureId)
        {
            AppPermissionLicenseDTO license = await GetUserAppLicense(appId);
            if (license != null && license.IsAllowed)
            {
                if (license.AppLicense.Features != null && license.AppLicense.Features.Count > 0)
                {
                    foreach (ILicenseFeature f in license.AppLicense.Features)
                    {
                        if (f.FeatureId == featureId)
                            return true;
                    }
                }
                return false;
            }

            return false;
        }

        #endregion

        #region App Manifests

        /// <summary>
        /// Gets a list of all AppManifests the current user has access to.
        /// </summary>
        /// <returns></returns>
        public async Task<List<IAppManifest>> GetAvailableAppManifests()
        {
            String tenant = null;
            Boolean isSysCall = false;
            if (_userContextProvider != null)
            {
                tenant = _userContextProvider.CurrentTenant;
                // With a provider the manifest cache is used; the update then returns null, so
                // results is only read on the provider-less branch.
                isSysCall = true;
            }
            List<AppCatalogDTO> results = await updateAppManifestCacheIfNeededAsync(isSysCall);

            // with a tenant, read from the cache and filter out manifests owned by other tenants
            if (tenant != null)
            {
                // Keeps manifests open to all plus those owned by the current tenant, comparing
                // names through ToLower; an owner-only manifest of "Acme" is kept for tenant
                // "acme" and dropped for tenant "other".
                return _appManifestCache.Where(ci => ci.OwningTenantOnly == false || ci.OwningTenant.ToLower() == tenant.ToLower()).Select(ci => ci.AppManifest).ToList<IAppManifest>();
            }
            else
            {
                // No tenant filter applies here: every catalog entry from the fresh fetch is
                // returned.
                return results.Select(ci => ci.AppManifest).ToList<IAppManifest>();
            }
        }

        /// <summary>
        /// Returns the App Manifest for a given app and version.
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public async Task<IAppManifest> GetAppManifest(Guid appId, Version appVersion)
        {
            String tenant = null;
            Boolean isSysCall = false;
            if (_userContextProvider != null)
            {
                tenant = _userContextProvider.CurrentTenant; 
                isSysCall = true;
            }
            List<AppCatalogDTO> results = await updateAppManifestCacheIfNeededAsync(isSysCall);

            // if we're capturing the tenant, validate we're not returning an appmanifest that has the owningTenentOnly flag
            // without a mathicng tenant
            if (tenant != null)
            {
                // Version equality compares every component, so a request for 1.2 does not match a
                // cached 1.2.0, because the unset build number differs.
                if (_appIdVersionMap.ContainsKey(new Tuple<Guid, Version>(appId, appVersion)))
                {
                    // return the result
                    AppManifestCacheItem ci = _appIdVersionMap[new Tuple<Guid, Version>(appId, appVersion)];

                    // do we want to check the tenant?
                    if (ci.OwningTenantOnly && ci.OwningTenant.ToLower() != tenant.ToLower())
                        return null;

                    // Returns the cached manifest object itself, shared with every other caller.
                    return ci.AppManifest;
                }
                else
                {
                    // no matching manifest in the tenant's scope
                    return null;
                }
            }
            else
            {
                // otherwise its results
                foreach (AppCatalogDTO ci in results)
                {
                    // Without a provider, scans the fresh catalog and returns the first entry
                    // whose app id and version both match.
                    if (ci.AppId == appId && ci.AppVersion == appVersion)
                        return ci.AppManifest;
                }

                // no matching manifest - so return null
                return null;
            }
        }

        #endregion

        #region Tenancy Licenses

        public async Task<List<IAppLicense>> GetAllTenancyLicenses()
        {
            string tenant = null;
            bool useCache = false;

            if (_userContextProvider != null)
            {
                tenant = _userContextProvider.CurrentTenant;
                useCache = true;
            }

            // With caching the update returns null and the tenant's list is read from
            // _licenseCache below; without it the fresh list is returned and nothing is stored.
            List<IAppLicense> result = await updateLicenseCacheIfNeededAsync(useCache, tenant);

            if (useCache)
            {
                AppLicenseCacheItem cache;
                // A missing entry also results when the service returned no licenses, because the
                // refresh removes the tenant then, so an empty license set comes back as null.
                if (_licenseCache.TryGetValue(tenant, out cache))
                {
                    return cache.Licenses;
                }
                else
                {
                    return null;
                }
            }

            return result;
        }

        public async Task<IAppLicense> GetTenancyLicense(Guid appId)
        {
            string tenant = null;
            bool useCache = false;
            if (_userContextProvider != null)
            {
                tenant = _userContextProvider.CurrentTenant;
                useCache = true;
            }

            List<IAppLicense> result = await updateLicenseCacheIfNeededAsync(useCache, tenant);

            if (useCache)
            {
                // Managed environments are cached by tenant => license
                AppLicenseCacheItem cache;
                if (_licenseCache.TryGetValue(tenant, out cache))
                {
                    IAppLicense license = null;
                    // Constant-time lookup in the per-app dictionary built during the refresh; an
                    // app without a license gives null.
                    if (cache.LicensesByAppId.TryGetValue(appId, out license))
                        return license;
                    else
                        return null;
                }
                else
                {
                    return null;
                }

            }
            else
            {
                // Unmanaged environments cached in place
                foreach (IAppLicense l in result)
                {
                    // Provider-less path: linear scan of the fresh list, first license with a
                    // matching app id wins.
                    if (l.AppId == appId) { return l; }
                }

                return null;
            }
        }

        /// <summary>
        /// Uses the caller's tenant, not the current one; the result is always read from the static
        /// cache, never from the update's return value.
        /// </summary>
        public async Task<List<IAppLicense>> GetTenancyLicenses(string tenant)
        {
            List<IAppLicense> results = null;

            bool isSysCall = false;
            if (_userContextProvider != null)
            {
                isSysCall = true;
            }

            // Without a provider the update returns a fresh list that is dropped here, so the
            // answer comes only from whatever a provider-backed call has already cached for this
            // tenant.
            await updateLicenseCacheIfNeededAsync(isSysCall, tenant);

            // Returns null when the tenant has no cached entry, including after an empty service
            // response removed it.
            if (_licenseCache.ContainsKey(tenant))
            {
                results = _licenseCache[tenant].Licenses;
            }

            return results;
        }

        /// <summary>
        /// POSTs the license as JSON to the tenant's license collection and returns the service's
        /// copy; the license cache is not touched, so cached reads for the tenant can lag by up to
        /// 15 minutes.
        /// </summary>
        public async Task<AppLicenseDTO> AddNewLicense(String tenant, IAppLicense license)
        {
            // build the request
            Request req = new Request(new Uri(string.Format(_callContext.GetUri("TenantLicenses").ToString(), tenant)));
            req.Authorization = _callContext.AccessToken;
            req.SessionId = _callContext.SessionId;
            req.Method = HttpMethod.Post;
            req.Content = new StringContent(Serializer.ToJson(license));
            req.ContentType = "application/json";

            // send it, and check for error
            IResponse<string> response = await _handler.ExecuteAsync<string>(req);
            // Throwing here keeps an error body from being parsed as a license.
            response.ThrowOnError();

            if (_logger != null)
            {
                _logger.TraceInfo("AddNewLicense: Deserializing JSON response.");
            }

            // otherwise return the license object reconstituted from the response
            return Serializer.FromJson<AppLicenseDTO>(response.ContentString);
        }

        /// <summary>
        /// POSTs with no body; the SKU in the path decides what license the service creates for the
        /// tenant.
        /// </summary>
        public async Task<AppLicenseDTO> AddNewLicenseBySku(String tenant, String sku)
        {
            // build the request
            Request req = new Request(new Uri(string.Format(_callContext.GetUri("TenantLicensesBySku").ToString(), tenant, sku)));
            req.Authorization = _callContext.AccessToken;
            req.SessionId = _callContext.SessionId;
            req.Method = HttpMethod.Post;
            req.ContentType = "application/json";

            // send it, and check for error
            IResponse<string> response = await _handler.ExecuteAsync<string>(req);
            response.ThrowOnError();

            if (_logger != null)
            {
                _logger.TraceInfo("AddNewLicenseBySku: Deserializing JSON response.");
            }

            // otherwise return the license object reconstituted from the response
            return Serializer.FromJson<AppLicenseDTO>(response.ContentString);
        }

        /// <summary>
        /// PUTs to the per-app license path, whose template takes the app id first and the tenant
        /// second, so the arguments are in that order.
        /// </summary>
        public async Task<AppLicenseDTO> UpdateLicense(String tenant, IAppLicense license)
        {
            // build the request
            Request req = new Request(new Uri(string.Format(_callContext.GetUri("TenantAppLicenses").ToString(), license.AppId, tenant)));
            req.Authorization = _callContext.AccessToken;
            req.SessionId = _callContext.SessionId;
            req.Method = HttpMethod.Put;
            req.Content = new StringContent(Serializer.ToJson(license));
            req.ContentType = "application/json";

            // send it, and check for error
            IResponse<string> response = await _handler.ExecuteAsync<string>(req);
            response.ThrowOnError();

            if (_logger != null)
            {
                _logger.TraceInfo("AddNewLicense: Deserializing JSON response.");
            }

            // otherwise return the license object reconstituted from the response
            return Serializer.FromJson<AppLicenseDTO>(response.ContentString);
        }

        /// <summary>
        /// GET on the same per-app path as UpdateLicense, always from the service; the license
        /// cache is not consulted.
        /// </summary>
        public async Task<AppLicenseDTO> GetLicense(String tenant, Guid appId)
        {
            Request req = new Request(new Uri(string.Format(_callContext.GetUri("TenantAppLicenses").ToString(), appId, tenant)));
            req.Authorization = _callContext.AccessToken;
            req.SessionId = _callContext.SessionId;
            req.Method = HttpMethod.Get;
            req.ContentType = "application/json";

            // send it, and check for error
            IResponse<string> response = await _handler.ExecuteAsync<string>(req);
            response.ThrowOnError();

            if (_logger != null)
            {
                _logger.TraceInfo("GetLicense: Deserializing JSON response.");
            }

            // otherwise return the license object reconstituted from the response
            return Serializer.FromJson<AppLicenseDTO>(response.ContentString);
        }

        #endregion

        #region Store

        /// <summary>
        /// Builds an OData key lookup, Products('sku'), with the SKU inserted unescaped.
        /// </summary>
        public async Task<StoreProductDTO> GetProductBySku(string sku)
        {
            // build the request
            Request req = new Request(new Uri(string.Format(_callContext.GetUri("ProductBySku").ToString(), sku)));
            req.Authorization = _callContext.AccessToken;
            req.SessionId = _callContext.SessionId;
            req.Method = HttpMethod.Get;
            req.ContentType = "application/json";

            // send it, and check for error
            var response = await _handler.ExecuteAsync<string>(req);
            response.ThrowOnError();

            if (_logger != null)
            {
                _logger.TraceInfo("GetProductBySku: Deserializing JSON response.");
            }

            // otherwise return the product object reconstituted from the response
            return Serializer.FromJson<StoreProductDTO>(response.ContentString);
        }

        public async Task<List<StoreProductDTO>> GetProductAddOns(string storeGroupId)
        {
            // build the request
            Request req = new Request(new Uri(string.Format(_callContext.GetUri("ProductAddOns").ToString(), escapeODataLiteral(storeGroupId))));
            req.Authorization = _callContext.AccessToken;
            req.SessionId = _callContext.SessionId;
            req.Method = HttpMethod.Get;
            req.ContentType = "application/json";

            // send it, and check for error
            var response = await _handler.ExecuteAsync<string>(req);
            response.ThrowOnError();

            if (_logger != null)
            {
                _logger.TraceInfo("GetProductBySku: Deserializing JSON response.");
            }

            // Reads the OData envelope with JsonConvert and copies the items into a new list.
            ODataResponse<StoreProductDTO> list = JsonConvert.DeserializeObject<ODataResponse<StoreProductDTO>>(response.ContentString);
            // otherwise return the product objects reconstituted from the response
            return new List<StoreProductDTO>(list.Value);
        }

        /// <summary>
        /// By default adds a filter that drops add-ons; with includeAddOns the plain product
        /// collection is requested.
        /// </summary>
        public async Task<List<StoreProductDTO>> GetAllProducts(bool includeAddOns = false)
        {
            string uri = _callContext.GetUri("Products").ToString();
            if (!includeAddOns)
            {
                uri += "?$filter=IsAddOn eq false";
            }

            // build the request
            Request req = new Request(new Uri(uri));
            req.Authorization = _callContext.AccessToken;
            req.SessionId = _callContext.SessionId;
            req.Method = HttpMethod.Get;
            req.ContentType = "application/json";

            // send it, and check for error
            var response = await _handler.ExecuteAsync<string>(req);
            response.ThrowOnError();

            if (_logger != null)
            {
                _logger.TraceInfo("GetProductBySku: Deserializing JSON response.");
            }

            ODataResponse<StoreProductDTO> list = JsonConvert.DeserializeObject<ODataResponse<StoreProductDTO>>(response.ContentString);
            // otherwise return the product objects reconstituted from the response
            return new List<StoreProductDTO>(list.Value);
        }

        /// <summary>
        /// Always filters on the group; for group "g1" without add-ons the query becomes
        /// ?$filter=GroupId eq 'g1' and IsAddOn eq false.
        /// </summary>
        public async Task<List<StoreProductDTO>> GetProductsByGroupId(string storeGroupId, bool includeAddOns = false)
        {
            string uri = _callContext.GetUri("Products").ToString();
            uri = uri + "?$filter=GroupId eq '" + escapeODataLiteral(storeGroupId) + "'";
            if (!includeAddOns)
            {
                uri += " and IsAddOn eq false";
            }

            // build the request
            Request req = new Request(new Uri(uri));
            req.Authorization = _callContext.AccessToken;
            req.SessionId = _callContext.SessionId;
            req.Method = HttpMethod.Get;
            req.ContentType = "application/json";

            // send it, and check for error
            var response = await _handler.ExecuteAsync<string>(req);
            response.ThrowOnError();

            if (_logger != null)
            {
                _logger.TraceInfo("GetProductBySku: Deserializing JSON response.");
            }

            ODataResponse<StoreProductDTO> list = JsonConvert.DeserializeObject<ODataResponse<StoreProductDTO>>(response.ContentString);
            // otherwise return the product objects reconstituted from the response
            return new List<StoreProductDTO>(list.Value);
        }

        /// <summary>
        /// POSTs with an empty body to create a custom product for the SKU and returns the store
        /// address from the reply.
        /// </summary>
        public async Task<Uri> GetStorePurchaseLink(string sku)
        {
            // build the request
            Request req = new Request(new Uri(string.Format(_callContext.GetUri("CreateCustomProduct").ToString(), sku)));
            req.Authorization = _callContext.AccessToken;
            req.SessionId = _callContext.SessionId;
            req.Method = HttpMethod.Post;
            req.ContentType = "application/json";
            req.Content = null;

            // send it, and check for error
            var response = await _handler.ExecuteAsync<string>(req);
            response.ThrowOnError();

            if (_logger != null)
            {
                _logger.TraceInfo("GetStorePurchaseLink: Deserializing JSON response.");
            }

            // otherwise return the store link reconstituted from the response
            CustomProductDTO dto = Serializer.FromJson<CustomProductDTO>(response.ContentString);
            // The Uri constructor throws when storeUrl is null or not an absolute URI, so a reply
            // without a usable link surfaces as an exception.
            return new Uri(dto.storeUrl);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Doubles single quotes, the escape for OData string literals: "o'neil" becomes "o''neil";
        /// null passes through, and string.Format then inserts an empty string.
        /// </summary>
        private static string escapeODataLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Checks the cache without locking, takes the instance semaphore, checks again, then
        /// fetches and stores; both checks use the same lifetimes so a waiter can reuse a result
        /// another call just stored.
        /// </summary>
        private async Task<AppPermissionLicenseDTO> getAppPermissionLicense(Guid appId, string tenant, Guid userId, bool sysCall)
        {
            Guard.ArgumentNotNull(_callContext, "_callContext");

            // Only cache calls with a tenant, otherwise we'll cache a value without the callers tenant
            bool shouldCache = !String.IsNullOrEmpty(tenant);
            // Built even when caching is off; a null tenant is allowed inside the tuple because
            // the key is only used when shouldCache is true.
            Tuple<Guid, string, Guid> cacheKey = new Tuple<Guid, string, Guid>(appId, tenant, userId);

            try
            {
                if (_logger != null)
                {
                    _logger.TraceInfo("getAppLicense: Begin.");
                }

                Tuple<AppPermissionLicenseDTO, DateTime> cachedPermision;
                if (shouldCache && _appPermissionsCache.TryGetValue(cacheKey, out cachedPermision))
                {
                    // Allowed results live 15 minutes and denials 1 minute: stored at 10:00, an
                    // allowed result is served until 10:15, while a denial is refetched after
                    // 10:01, so a newly granted permission shows up quickly.
                    if (cachedPermision.Item1.IsAllowed == true && cachedPermision.Item2.AddMinutes(15) > DateTime.UtcNow)
                    {
                        return cachedPermision.Item1;
                    }
                    if (cachedPermision.Item1.IsAllowed == false && cachedPermision.Item2.AddMinutes(1) > DateTime.UtcNow)
                    {
                        return cachedPermision.Item1;
                    }
                }


                // ConfigureAwait(false) resumes without the caller's synchronization context, so
                // waiting here does not need that context to be free.
                await _cacheLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Rechecked under the lock because a caller queued behind another fetch for
                    // the same key may now find a fresh entry and skip the request.
                    if (shouldCache && _appPermissionsCache.TryGetValue(cacheKey, out cachedPermision))
                    {
                        if (cachedPermision.Item1.IsAllowed == true && cachedPermision.Item2.AddMinutes(15) > DateTime.UtcNow)
                        {
                            return cachedPermision.Item1;
                        }
                        if (cachedPermision.Item1.IsAllowed == false && cachedPermision.Item2.AddMinutes(1) > DateTime.UtcNow)
                        {
                            return cachedPermision.Item1;
                        }
                    }

                    Uri reqUri;
                    // create the request
                    if (!sysCall)
                    {
                        reqUri = new Uri(string.Format(_callContext.GetUri("AppPermission").ToString(), appId.ToString()));
                    }
                    else
                    {
                        // Tenant-scoped path; the tenant string goes into the path as given.
                        reqUri = new Uri(string.Format(_callContext.GetUri("AppPermissionTenant").ToString(), appId.ToString(), tenant, userId.ToString()));
                    }
                    StringContent reqContent = new StringContent(string.Empty);

                    Request request = new Request(reqUri);
                    request.Authorization = _callContext.AccessToken;
                    request.SessionId = _callContext.SessionId;
                    request.Method = HttpMethod.Get;
                    request.ContentType = "application/json";

                    // send the request
                    IResponse<string> response = await _handler.ExecuteAsync<string>(request);
                    response.ThrowOnError();

                    if (_logger != null)
                    {
                        _logger.TraceInfo("getAppLicense: Deserializing JSON response.");
                    }

                    AppPermissionLicenseDTO appLicense = Serializer.FromJson<AppPermissionLicenseDTO>(response.ContentString);

                    // A null result is returned without caching, so the next call for the key asks
                    // the service again.
                    if (appLicense == null)
                    {
                        return null;
                    }

                    if (shouldCache)
                    {
                        Tuple<AppPermissionLicenseDTO, DateTime> cacheVal = new Tuple<AppPermissionLicenseDTO, DateTime>(appLicense, DateTime.UtcNow);
                        // Overwrites any expired entry for the key, since stale entries are never
                        // removed otherwise.
                        _appPermissionsCache.AddOrUpdate(cacheKey, cacheVal, (k, v) => { return cacheVal; });
                    }
                    return appLicense;
                }
                finally
                {
                    // Released in finally so a failed request still frees the slot; otherwise
                    // every later call on this instance would wait forever.
                    _cacheLock.Release();
                }
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.TraceError(ex);
                }
                // Rethrows the original exception with its stack after tracing it; the finally
                // below still logs the end.
                throw;
            }
            finally
            {
                if (_logger != null)
                {
                    _logger.TraceInfo("getAppLicense: End.");
                }
            }
        }

        /// <summary>
        /// Fetches the caller's allowed apps without caching; every call goes to the service.
        /// </summary>
        private async Task<List<AllowedAppDTO>> getAvailableApps(bool includeNonVisible)
        {
            try
            {
                if (_logger != null)
                {
                    _logger.TraceInfo("getAvailableApps: Begin.");
                }

                if (_logger != null)
                {
                    _logger.TraceInfo("getAvailableApps: Preparing REST call for available apps.");
                }
                Guard.ArgumentNotNull(_callContext, "_callContext");

                // create the request
                Uri availAppsUri = _callContext.GetUri("LicensedApps");
                if (includeNonVisible)
                {
                    // Appends a path segment that asks the service to include apps not shown on
                    // the launcher.
                    availAppsUri = new Uri(availAppsUri.ToString() + "/includenonvisible");
                }
                Request request = new Request(availAppsUri);
                request.Authorization = _callContext.AccessToken;
                request.SessionId = _callContext.SessionId;
                request.Method = HttpMethod.Get;
                request.ContentType = "application/json";

                // send the request
                IResponse<string> response = await _handler.ExecuteAsync<string>(request);
                response.ThrowOnError();

                if (_logger != null)
                {
                    _logger.TraceInfo("getAvailableApps: Deserializing JSON response.");
                }

                // deserialize and return the results
                return Serializer.FromJson<List<AllowedAppDTO>>(response.ContentString);
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.TraceError(ex);
                }
                throw;
            }
            finally
            {
                if (_logger != null)
                {
                    _logger.TraceInfo("getAvailableApps: End.");
                }
            }
        }

        /// <summary>
        /// With useCache it returns null whether the cache was still fresh or has just been
        /// refreshed, and callers then read the static fields; without it the fresh catalog is
        /// returned and the statics stay untouched.
        /// </summary>
        public async Task<List<AppCatalogDTO>> updateAppManifestCacheIfNeededAsync(Boolean useCache)
        {
            try
            {
                if (_logger != null)
                {
                    _logger.TraceInfo("updateAppManifestCacheIfNeededAsync: Begin.");
                }

                // if we're using the cache and the cache is valid
                if (useCache && _appManifestCache != null && _appIdVersionMap != null && _appManifestCacheLastUpdated.AddMinutes(5) > DateTime.UtcNow)
                {
                    return null;
                }

                if (_logger != null)
                {
                    _logger.TraceInfo("updateAppManifestCacheIfNeededAsync: Preparing REST call for app manifests.");
                }

                Guard.ArgumentNotNull(_callContext, "_callContext");
                // create the request
                Request request = new Request(_callContext.GetUri("AppManifest"));
                request.Authorization = _callContext.AccessToken;
                request.SessionId = _callContext.SessionId;
                request.Method = HttpMethod.Get;
                request.ContentType = "application/json";

                // send the request
                IResponse<string> response = await _handler.ExecuteAsync<string>(request);
                response.ThrowOnError();

                if (_logger != null)
                {
                    _logger.TraceInfo("updateAppManifestCacheIfNeededAsync: Deserializing JSON response.");
                }
                // receive, deserialize and cache the results
                List<AppCatalogDTO> results = Serializer.FromJson<List<AppCatalogDTO>>(response.ContentString);

                if (useCache)
                {
                    // Both structures are built in locals and assigned at the end, so readers
                    // never see a partly filled cache.
                    Dictionary<Tuple<Guid, Version>, AppManifestCacheItem> appIdVersionMap = new Dictionary<Tuple<Guid, Version>, AppManifestCacheItem>();
                    List<AppManifestCacheItem> newCache = new List<AppManifestCacheItem>();
                    foreach (AppCatalogDTO y in results)
                    {
                        AppManifestCacheItem ci = new AppManifestCacheItem
                        {
                            AppManifest = y.AppManifest,
                            OwningTenant = y.OwningTenant,
                            OwningTenantOnly = y.OwningTenantOnly
                        };
                        newCache.Add(ci);
                        // Dictionary.Add throws on a repeated (app id, version) in the catalog,
                        // which ends the refresh before any assignment and leaves the previous
                        // cache in place.
                        appIdVersionMap.Add(new Tuple<Guid, Version>(y.AppId, y.AppVersion), ci);
                    }
                    _appManifestCacheLastUpdated = DateTime.UtcNow;
                    _appManifestCache = newCache;
                    _appIdVersionMap = appIdVersionMap;
                    return null;
                }
                return results;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.TraceError(ex);
                }
                throw;
            }
            finally
            {
                if (_logger != null)
                {
                    _logger.TraceInfo("updateAppManifestCacheIfNeededAsync: End.");
                }
            }
        }

        private async Task<List<IAppLicense>> updateLicenseCacheIfNeededAsync(Boolean useCache, String tenant)
        {
            try
            {
                if (_logger != null)
                {
                    _logger.TraceInfo("updateLicenseCacheIfNeededAsync: Begin.");
                }

                // Recreates the dictionary if it is null before the first cached lookup.
                if (useCache && _licenseCache == null)
                {
                    _licenseCache = new ConcurrentDictionary<string, AppLicenseCacheItem>();
                }

                AppLicenseCacheItem cache = null;
                // if we're using the cache and the cache is valid
                if (useCache && _licenseCache.TryGetValue(tenant, out cache))
                {
                    // A tenant entry is fresh for 15 minutes; an older one falls through to a
                    // refetch that replaces it.
                    if (cache.LastUpdated.AddMinutes(15) > DateTime.UtcNow)
                    {
                        return null;
                    }
                }

                if (_logger != null)
                {
                    _logger.TraceInfo("updateLicenseCacheIfNeededAsync: Preparing REST call for app licenses.");
                }
                Guard.ArgumentNotNull(_callContext, "_callContext");
                // create the request
                Request request = new Request(new Uri(string.Format(_callContext.GetUri("TenantLicenses").ToString(), tenant)));
                request.Authorization = _callContext.AccessToken;
                request.SessionId = _callContext.SessionId;
                request.Method = HttpMethod.Get;
                request.ContentType = "application/json";

                // send the request
                IResponse<string> response = await _handler.ExecuteAsync<string>(request);
                response.ThrowOnError();

                if (_logger != null)
                {
                    _logger.TraceInfo("updateLicenseCacheIfNeededAsync: Deserializing JSON response.");
                }

                // receive, deserialize and cache the results
                List<IAppLicense> cachedLicenses = Serializer.FromJson<List<IAppLicense>>(response.ContentString);

                if (useCache)
                {
                    // An empty or null response removes the tenant's entry instead of caching an
                    // empty list, so such tenants are fetched again on every call.
                    if (cachedLicenses == null || cachedLicenses.Count == 0)
                    {
                        _licenseCache.TryRemove(tenant, out cache);
                    }
                    else
                    {
                        AppLicenseCacheItem cacheItem = new AppLicenseCacheItem();
                        cacheItem.Licenses = cachedLicenses;
                        cacheItem.LicensesByAppId = new Dictionary<Guid, IAppLicense>();
                        foreach (IAppLicense license in cacheItem.Licenses)
                        {
                            // Add throws if the service lists two licenses for one app id, ending
                            // the refresh before the new item is stored, so the previous entry
                            // stays.
                            cacheItem.LicensesByAppId.Add(license.AppId, license);
                        }
                        cacheItem.LastUpdated = DateTime.UtcNow;
                        // Replaces the tenant's whole item; readers holding the old item keep a
                        // consistent snapshot.
                        _licenseCache.AddOrUpdate(tenant, cacheItem, (key, existingVal) => { return cacheItem; });
                    }
                    return null;
                }

                // Provider-less path returns the fresh list, which may be null when the body
                // deserializes to null.
                return cachedLicenses;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.TraceError(ex);
                }
                throw;
            }
            finally
            {
                if (_logger != null)
                {
                    _logger.TraceInfo("updateLicenseCacheIfNeededAsync: End.");
                }
            }
        }
        #endregion

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only records disposal in disposedValue; later calls change nothing, and the handler,
        /// semaphore and static caches are left as they are.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
