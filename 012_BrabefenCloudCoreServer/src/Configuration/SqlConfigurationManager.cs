/*
 * Serves configuration from a SQL table of name/value rows. The whole table is kept as one
 * dictionary in a MemoryCache entry that expires 15 seconds after it is stored. Reads of settings
 * and connection strings both go through the indexer, which reloads the table via GetAllSettings
 * once the entry has expired. A save updates or inserts the row, then patches the cached
 * dictionary and restarts its 15-second lifetime. Settings and connection strings share one key
 * space, and a single lock object serializes loading and patching of the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Configuration
{
    /// <summary>
    /// Implements SQL table backed configuration storage.
    /// </summary>
    public class SqlConfigurationManager : IConfigurationManager
    {
        /// <summary>
        /// Table storage bound to tenant "core" and the connection string passed to the
        /// constructor. Its rows are SqlEnvironmentSetting.
        /// </summary>
        private readonly IEntityStorageProvider<SqlEnvironmentSetting> _repository;

        public string EnvironmentProfile
        {
            get { return _environment; }
            set
            {
                // Null or empty assignments are ignored, so the profile keeps its previous value,
                // which starts as "default".
                if (!string.IsNullOrEmpty(value))
                {
                    _environment = value;
                }
                    
            }
        }

        // Events
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler<TopologyChangedEventArgs> TopologyChanged;

        private string _environment = "default";

        /// <summary>
        /// Class Constructor.
        /// </summary>
        public SqlConfigurationManager(string connectionString, ITraceEventProvider logger, IRetryPolicy retry)
        {
            Guard.ArgumentNotNull(connectionString, "connectionString");
            Guard.ArgumentNotNull(logger, "logger");
            Guard.ArgumentNotNull(retry, "retry");
            _repository = new SqlTableStorage<SqlEnvironmentSetting>(new FauxTenantProvider("core"), new FauxConnectionStringProvider(connectionString), new ToSqlParameters<SqlEnvironmentSetting>(), retry, logger);
            // Warms the cache so lookups in the first 15 seconds do not query the database.
            GetAllSettings();
        }

        /// <summary>
        /// A named instance owned by this manager, separate from MemoryCache.Default, so each
        /// manager keeps its own copy of the table.
        /// </summary>
        readonly MemoryCache _cache = new MemoryCache("SqlConfigurationManager");
        readonly object _locker = new object();

        private IDictionary<string, string> GetAllSettings()
        {
            // The lock covers the query too. After expiry, concurrent callers wait for one load
            // instead of each querying SQL.
            lock (_locker)
            {
                var resp = _cache.Get(CACHE_KEY) as IDictionary<string, string>;
                if (resp == null)
                {
                    resp = new Dictionary<string, string>();
                    IEnumerable<SqlEnvironmentSetting> dbResp = _repository.ExecuteQuery(FilterBuilder.QueryOptions());
                    foreach (SqlEnvironmentSetting entry in dbResp)
                    {
                        // Name is the table key, so each name should appear once. Dictionary.Add
                        // would throw on a repeated name.
                        resp.Add(entry.Name, entry.Value);    
                    }

                    // The expiration is absolute. A table loaded at t=0 is served until t=15s,
                    // even if rows change in SQL in the meantime.
                    _cache.Set(CACHE_KEY, resp, DateTimeOffset.UtcNow.AddSeconds(15));
                }
                // Returns the cached instance itself, not a copy. SaveSetting relies on this to
                // patch the cached entries.
                return resp;
            }
        }

        public string GetConnectionString(string key)
        {
            Guard.ArgumentNotNull(key, "key");
            // Connection strings live in the same table as settings, so this is an ordinary name
            // lookup.
            return this[key];
        }

        public Task<string> GetConnectionStringAsync(string key)
        {
            Guard.ArgumentNotNull(key, "key");
            return Task.FromResult(GetConnectionString(key));
        }

        public string GetSetting(string key)
        {
            Guard.ArgumentNotNull(key, "key");
            return this[key];
        }

        public Task<string> GetSettingAsync(string key)
        {
            Guard.ArgumentNotNull(key, "key");
            return Task.FromResult(GetSetting(key));
        }

        public bool SaveConnectionString(string key, string connectionString)
        {
            Guard.ArgumentNotNull(key, "key");
            return SaveSetting(key, connectionString);
        }

        public Task<bool> SaveConnectionStringAsync(string key, string connectionString)
        {
            Guard.ArgumentNotNull(key, "key");
            return Task.FromResult(SaveSetting(key, connectionString));
        }

        public bool SaveSetting(string key, string value)
        {
            Guard.ArgumentNotNull(key, "key");
            // Finds the row by exact Name. SingleOrDefault throws if more than one row matches.
            var resp = _repository.ExecuteQuery(FilterBuilder.QueryOptions(null, FilterBuilder.IsEqual("Name", key), null)).SingleOrDefault();
            if (resp != null)
            {
                resp.Value = value;
                // The entity returned by storage replaces the local one, so the cache is patched
                // with what the store reports.
                resp = _repository.Update(resp);

            }
            else
            {
                resp = _repository.Create(new SqlEnvironmentSetting { Name = key, Value = value });
            }

            // This may reload from SQL if the entry expired. In that case the saved row is already
            // present, and the step below just rewrites its value.
            var entries = GetAllSettings();
            lock (_locker)
            {
                if (entries.ContainsKey(resp.Name))
                {
                    entries[resp.Name] = resp.Value;
                }
                else
                {
                    entries.Add(resp.Name, resp.Value);    
                }
                // Setting the entry again restarts its 15-second window from now.
                _cache.Set(CACHE_KEY, entries, DateTimeOffset.UtcNow.AddSeconds(15));
            }
            // Every path that completes returns true; this method never returns false.
            return true;
        }

        public Task<bool> SaveSettingAsync(string key, string value)
        {
            Guard.ArgumentNotNull(key, "key");
            return Task.FromResult(SaveSetting(key, value));
        }

        const string CACHE_KEY = "SettingsDictionary";

        internal string this[string propertyName]
        {
            get
            {
                lock (_locker)
                {
                    // GetAllSettings takes the same lock again. Monitor locks are reentrant, so
                    // the nesting does not deadlock.
                    IDictionary<string, string> entries = GetAllSettings();

                    // A missing name yields null rather than an exception.
                    if (!entries.ContainsKey(propertyName))
                    {
                        return null;
                    }
                    return entries[propertyName];
                }
            }
        }
    }

    /// <summary>
    /// Model used to read and write to sql
    /// </summary>
    [SqlTable("EnvironmentSettings")]
    internal class SqlEnvironmentSetting : ITenantDataEntity
    {
        /// <summary>
        /// The key used by SaveSetting's lookup, and the dictionary key in the cache.
        /// </summary>
        [SqlKey]
        public string Name { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Required by ITenantDataEntity; nothing in this file sets it.
        /// </summary>
        public string Tenant { get; set; }

        public DateTime? Created { get; set; }

        public DateTime? LastModified { get; set; }
    }
}
