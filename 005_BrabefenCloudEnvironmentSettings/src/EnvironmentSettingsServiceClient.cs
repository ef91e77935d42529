/*
 * Talks to the environment settings web API to list, read, create, update and delete named
 * settings. It keeps an ObjectCache of single settings and of the full list, and each entry
 * expires an hour after it is written. Every call that reaches the service first builds a Request
 * in CreateRequestAsync, which may fetch a fresh token into the shared request config. It then
 * sends the request through the handler with the retry policy, checks the status code,
 * deserializes the body with Json.NET and adjusts the cache. The options constructor sets up
 * retries with a transient-error filter; the obsolete constructor uses no retries and registers
 * its paths on a caller-owned request config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Web.Extensions;
using Newtonsoft.Json;

namespace Brabefen.Cloud.EnvironmentSettings
{
    public class EnvironmentSettingsServiceClient : IEnvironmentSettingsServiceClient
    {
        private readonly IRequestHandler _handler;
        private readonly IRequestConfig _requestConfig;
        private readonly ITraceEventProvider _logger;
        private readonly IRetryPolicy _retryPolicy;
        private readonly ObjectCache _cache;
        private readonly ITokenProvider _tokenProvider;
        private readonly TimeSpan _requestTimeout;
        /// <summary>
        /// Keys into API_URIS, passed to GetUri after AddApiUris registers the path templates on
        /// the request config.
        /// </summary>
        private const string SETTING_RESOURCE = "SettingResource";
        private const string SETTING_COLLECTION_RESOURCE = "SettingCollectionResource";
        private const string CACHE_NAME = "EnvironmentSettings";
        public const string ALL_SETTINGS_CACHE_KEY = "AllSettings";
        /// <summary>
        /// Per-setting cache key; with the name "Timeout" it becomes Setting_Timeout.
        /// </summary>
        public const string NAMED_SETTING_CACHE_KEY = "Setting_{0}";

        /// <summary>
        /// The single-setting path keeps a {0} slot that string.Format fills with the escaped name;
        /// the collection path has none.
        /// </summary>
        private Dictionary<string, string> API_URIS = new Dictionary<string, string>()
        {
            { SETTING_RESOURCE, "/api/v1.0/EnvironmentSettings('{0}')" },
            { SETTING_COLLECTION_RESOURCE, "/api/v1.0/EnvironmentSettings" },
        };

        public EnvironmentSettingsServiceClient(EnvironmentSettingsClientOptions options)
        {
            Guard.ArgumentNotNull(options, nameof(options));
            if (options.RetryFactory != null)
            {
                // The policy name includes a hash of the retry numbers, so clients configured with
                // the same numbers ask the factory for the same name.
                var retryHashKey = (options.RetryCount + options.InitialInterval.Milliseconds +
                                    options.Increment.Milliseconds).GetHashCode();
                _retryPolicy = options.RetryFactory.GetRetryPolicy($"EnvironmentSettingsServiceClient{retryHashKey}",
                    options.RetryCount, options.InitialInterval, options.Increment, TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
                // Subscribing lets RetryPolicy_OnIsTransient classify each failure for this
                // policy.
                _retryPolicy.OnIsTransient += RetryPolicy_OnIsTransient;
            }
            else
            {
                // Without a factory, RetryCount, InitialInterval and Increment are ignored.
                _retryPolicy = new NoRetryPolicy();
            }
            _requestTimeout = options.DefaultRequestTimeout;
            _tokenProvider = options.TokenProvider;
            // This constructor creates its own request config, whereas the obsolete one registers
            // the paths on the caller's object.
            _requestConfig = new RequestConfig(options.BaseUri);
            _requestConfig.AddApiUris(API_URIS);
            // A null cache or handler is replaced by a new MemoryCache named EnvironmentSettings
            // or a new RequestHandler.
            _cache = options.CustomCache ?? new MemoryCache(CACHE_NAME);
            _handler = options.InnerHandler ?? new RequestHandler();
            _logger = options.Logger;
        }

        /// <summary>
        /// Decides whether a failed attempt counts as transient. HTTP errors are transient unless
        /// the status is 409, 400, 404 or 403, so a 503 yields true and a 404 yields false. Socket,
        /// connection and timeout failures are transient, and any other exception leaves e.Result
        /// as it was.
        /// </summary>
        private void RetryPolicy_OnIsTransient(object sender, OnIsTransientEventArgs e)
        {
            var nonTransientReponseCodes = new[]
            {
                HttpStatusCode.Conflict, HttpStatusCode.BadRequest, HttpStatusCode.NotFound, HttpStatusCode.Forbidden,
            };
            if (e.Exception is ResponseException)
            {
                var response = ((ResponseException) e.Exception).Response;
                e.Result = !(nonTransientReponseCodes.Contains(response.StatusCode));
            }
            else if (e.Exception.IsSocketException() || e.Exception.IsConnectionException() || e.Exception is TimeoutException)
            {
                e.Result = true;
            }
        }

        [Obsolete("Please use EnvironmentSettingsServiceClient(EnvironmentSettingsClientOptions options) constructor instead")]
        public EnvironmentSettingsServiceClient(IRequestConfig requestConfig, ObjectCache customCache = null, IRequestHandler customHandler = null, ITraceEventProvider logger = null)
        {
            if (requestConfig == null)
                throw new ArgumentNullException(
                    "requestConfig is required when constructing an instance of the EnvironmentSettingsServiceClient.");
            _requestConfig = requestConfig;
            // The paths are added to the caller's own config object; no token provider is set on
            // this path, so CreateRequestAsync never overwrites its tokens.
            requestConfig.AddApiUris(API_URIS);
            _cache = customCache ?? new MemoryCache(CACHE_NAME);
            _handler = customHandler ?? new RequestHandler();
            _logger = logger;
            // No retries and a fixed one-minute timeout, because retry and timeout settings exist
            // only in the options type.
            _retryPolicy = new NoRetryPolicy();
            _requestTimeout = TimeSpan.FromMinutes(1);
        }

        public static string ServiceName => "EnvironmentSettingsService";

        /// <summary>
        /// Evaluated on each access, so every cache write gets an expiry one hour after that write.
        /// </summary>
        private DateTimeOffset AbsoluteCacheExpiration => DateTimeOffset.UtcNow.AddHours(1);

        public Task<IEnumerable<ISetting>> GetAllSettingsAsync(bool useCache = true)
        {
            return GetAllSettingsAsync(new CancellationToken(), useCache);
        }

        public async Task<IEnumerable<ISetting>> GetAllSettingsAsync(CancellationToken cancellationToken, bool useCache = true)
        {
            // The cache is read even when useCache is false; only the check below skips it, and a
            // fresh result still overwrites the cached list.
            var cached = _cache.Get(ALL_SETTINGS_CACHE_KEY) as IEnumerable<ISetting>;
            if (useCache && cached != null)
            {
                _logger?.TraceDetails("EnvironmentSettingsServiceClient: using cached settings");
                return cached;
            }

            var uri = _requestConfig.GetUri(SETTING_COLLECTION_RESOURCE);
            var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
            var response = await _handler.ExecuteAsync<SettingCollection>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);
            response.ThrowOnError();
            // The body wraps the settings in a value array; ToArray materialises them so the
            // cached list is a fixed snapshot.
            var settings = (JsonConvert.DeserializeObject<SettingCollection>(response.ContentString)).value
                .Cast<ISetting>().ToArray();
            _cache.Set(ALL_SETTINGS_CACHE_KEY, settings, AbsoluteCacheExpiration);
            return settings;
        }

        public Task<ISetting> GetSettingByNameAsync(string name, bool useCache = true)
        {
            return GetSettingByNameAsync(name, new CancellationToken(), useCache);
        }

        public async Task<ISetting> GetSettingByNameAsync(string name, CancellationToken cancellationToken,
            bool useCache = true)
        {
            Guard.ArgumentNotNullOrEmptyString(name, nameof(name));

            // Looks at the per-name entry first and then at the cached full list, so a name seen
            // only through GetAllSettingsAsync is still served from cache.
            var cached = GetCachedSetting(name);
            if (useCache && cached != null)
            {
                _logger?.TraceDetails($"EnvironmentSettingsServiceClient: using cached setting value for {name}");
                return cached;
            }

            // The template's {0} gets the escaped name: the quote in it's is doubled to it''s and
            // a space becomes %20 before it lands between the parentheses.
            var uri = new Uri(string.Format(_requestConfig.GetUri(SETTING_RESOURCE).ToString(), EscapeKey(name)));
            var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
            var response = await _handler.ExecuteAsync<Setting>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);
            // A 404 returns null and leaves the cache as it is; any other error status throws in
            // ThrowOnError before the cache is touched.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger?.TraceWarning($"EnvironmentSettingsServiceClient: Setting {name} was not found");
                return null;
            }

            response.ThrowOnError();
            var setting = JsonConvert.DeserializeObject<Setting>(response.ContentString);
            UpdateSettingInCache(setting);
            return setting;
        }

        public Task<ISetting> UpdateSettingAsync(UpdateSettingCommand command)
        {
            return UpdateSettingAsync(command, new CancellationToken());
        }

        public async Task<ISetting> UpdateSettingAsync(UpdateSettingCommand command, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(command, nameof(command));

            // The command's Name selects the resource, and the whole command is serialised as the
            // JSON body.
            var uri = new Uri(string.Format(_requestConfig.GetUri(SETTING_RESOURCE).ToString(), EscapeKey(command.Name)));
            var request = await CreateRequestAsync(uri, new HttpMethod("Patch")).ConfigureAwait(false);
            request.Content = new StringContent(
                JsonConvert.SerializeObject(command),
                System.Text.Encoding.UTF8,
                "application/json");

            var webResponse = await _handler.ExecuteAsync<Setting>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);

            webResponse.ThrowOnError();

            var response = JsonConvert.DeserializeObject<Setting>(webResponse.ContentString);
            // The setting returned by the server, not the command, is what goes into both cache
            // entries.
            UpdateSettingInCache(response);
            return response;
        }

        public Task<ISetting> AddSettingAsync(CreateSettingCommand command)
        {
            return AddSettingAsync(command, new CancellationToken());
        }

        public async Task<ISetting> AddSettingAsync(CreateSettingCommand command, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull(command, nameof(command));

            var uri = _requestConfig.GetUri(SETTING_COLLECTION_RESOURCE);
            var request = await CreateRequestAsync(uri, HttpMethod.Post).ConfigureAwait(false);
            request.Content = new StringContent(
                JsonConvert.SerializeObject(command),
                System.Text.Encoding.UTF8,
                "application/json");

            var response = await _handler.ExecuteAsync<Setting>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);
            // A 409 becomes an InvalidOperationException carrying the response body; it is checked
            // before ThrowOnError, so a duplicate create surfaces as that exception instead.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                throw new InvalidOperationException(response.ContentString);
            }

            response.ThrowOnError();
            var setting = JsonConvert.DeserializeObject<Setting>(response.ContentString);
            UpdateSettingInCache(setting);
            return setting;
        }

        public Task RemoveSettingAsync(string name)
        {
            return RemoveSettingAsync(name, new CancellationToken());
        }

        public async Task RemoveSettingAsync(string name, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(name, nameof(name));

            var uri = new Uri(string.Format(_requestConfig.GetUri(SETTING_RESOURCE).ToString(), EscapeKey(name)));
            var request = await CreateRequestAsync(uri, HttpMethod.Delete).ConfigureAwait(false);
            var response = await _handler.ExecuteAsync<string>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);
            // A missing setting is only logged, so deleting twice does not throw. Either way the
            // local cache entries for the name are dropped, while any other error throws first and
            // leaves the cache unchanged.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger?.TraceWarning($"EnvironmentSettingsServiceClient: Setting {name} was not found");
            }
            else
            {
                response.ThrowOnError();
            }
            RemoveSettingFromCache(name);
        }

        /// <summary>
        /// Keeps the cached full list, when present, consistent with a setting the server just
        /// returned, and always refreshes the per-name entry.
        /// </summary>
        private void UpdateSettingInCache(ISetting setting)
        {
            var cached = _cache.Get(ALL_SETTINGS_CACHE_KEY) as IEnumerable<ISetting>;
            if (cached != null)
            {
                var settings = new List<ISetting> {setting};
                // Replaces any cached entry with the same name by the new one, which ends up last:
                // with [A, B, C] cached, updating B gives [A, C, B].
                cached = cached.Where(s => s.Name != setting.Name).Union(settings).ToList();
                _cache.Set(ALL_SETTINGS_CACHE_KEY, cached, AbsoluteCacheExpiration);
            }
            // The per-name entry is written even when no full list is cached.
            _cache.Set(string.Format(NAMED_SETTING_CACHE_KEY, setting.Name), setting, AbsoluteCacheExpiration);
        }

        /// <summary>
        /// Drops the per-name entry and filters the name out of the cached list, which also renews
        /// the list's one-hour expiry.
        /// </summary>
        private void RemoveSettingFromCache(string name)
        {
            if (_cache.Get(string.Format(NAMED_SETTING_CACHE_KEY, name)) != null)
            {
                _cache.Remove(string.Format(NAMED_SETTING_CACHE_KEY, name));
            }
            var cached = _cache.Get(ALL_SETTINGS_CACHE_KEY) as IEnumerable<ISetting>;
            if (cached != null)
            {
                cached = cached.Where(s => s.Name != name).ToList();
                _cache.Set(ALL_SETTINGS_CACHE_KEY, cached, AbsoluteCacheExpiration);
            }
        }

        private static string EscapeKey(string name)
        {
            // Single quotes are doubled before percent-escaping so a quote inside the name cannot
            // close the quoted key in the template; null passes through as null.
            return name == null ? null : Uri.EscapeDataString(name.Replace("'", "''"));
        }

        private ISetting GetCachedSetting(string name)
        {
            if (_cache.Get(string.Format(NAMED_SETTING_CACHE_KEY, name)) is ISetting cached)
            {
                return cached;
            }
            // The list scan compares names with ==, so matching is exact and case-sensitive.
            var settings = _cache.Get(ALL_SETTINGS_CACHE_KEY) as IEnumerable<ISetting>;
            return settings?.FirstOrDefault(o => o.Name == name);
        }

        private async Task<Request> CreateRequestAsync(Uri requestUri, HttpMethod method)
        {
            // With a token provider, a token is fetched for every request and written into the
            // shared request config before the new Request copies AccessToken and SessionId from
            // it.
            if (_tokenProvider != null)
            {
                var token = await _tokenProvider.RetrieveTokenAsync().ConfigureAwait(false);
                _requestConfig.AccessToken = token.Token;
                _requestConfig.RefreshToken = token.RefreshToken;
                _requestConfig.ClientId = token.ClientId;
            }
            return new Request(requestUri)
            {
                Authorization = _requestConfig.AccessToken,
                SessionId = _requestConfig.SessionId,
                Method = method,
                Timeout = _requestTimeout
            };
        }
    }

    /// <summary>
    /// Json.NET fills this from response bodies; the client returns it as ISetting and caches the
    /// same instances.
    /// </summary>
    internal sealed class Setting : ISetting
    {
        public string Name { get; set; }

        public string Value { get; set; }
        public string Tenant { get; set; }

        public DateTime Created { get; set; }

        public DateTime? LastModified { get; set; }
    }

    internal class SettingCollection
    {
        /// <summary>
        /// Receives the value array of the collection response; the lower-case name matches that
        /// JSON property.
        /// </summary>
        public IEnumerable<Setting> value { get; set; }
    }
}
