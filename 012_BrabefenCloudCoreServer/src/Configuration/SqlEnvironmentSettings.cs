/*
 * Keeps a snapshot dictionary of the EnvironmentSettings table and refreshes it, at most once
 * every 15 seconds, when the indexer is read. LoadAllSettings checks the timestamp twice. The
 * first check, without the lock, avoids contention while the snapshot is fresh. The second, inside
 * the lock, stops threads that were waiting from reloading right after another thread did. Loads
 * and saves replace the dictionary reference instead of editing it in place, so readers never see
 * a half-built dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Configuration
{
    /// <summary>
    /// Uses the same SqlEnvironmentSetting rows as SqlConfigurationManager, but caches them in a
    /// field with its own timestamp instead of a MemoryCache.
    /// </summary>
    public class SqlEnvironmentSettings
    {
        /// <summary>
        /// Class Constructor.
        /// </summary>
        #pragma warning disable CS0618 // Type or member is obsolete
        [Obsolete("Please use SqlEnvironmentSettings(string, bool, ITraceManager) instead.")]
        internal SqlEnvironmentSettings(ICoreServiceFactory f, string sqlConfigKey, bool loadOnStartup)
            : this(f.GetConfigurationManager().GetSetting(sqlConfigKey), loadOnStartup, f.GetTraceEventProvider("ConfigurationComponent"), f.GetRetryPolicy("SqlEnvironmentSettings"))
        {
        
        }
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// UTC time of the last successful load. It stays null until the first load, which forces
        /// the first read to query.
        /// </summary>
        private DateTime? _asOf;
        private IEntityStorageProvider<SqlEnvironmentSetting> _repo;
        private ITraceEventProvider _logger;

        /// <summary>
        /// Guards both the reload and the copy-and-swap in SaveSetting.
        /// </summary>
        private object _sqlLoadLock = new object();

        private  Dictionary<string, string> _sqlEnvSettings = new Dictionary<string, string>();

        internal SqlEnvironmentSettings(string connectionString, bool loadOnStartup, ITraceEventProvider logger, IRetryPolicy retry)
        {
            _logger = logger;
            _repo = new SqlTableStorage<SqlEnvironmentSetting>(new FauxTenantProvider("core"), new FauxConnectionStringProvider(connectionString), new ToSqlParameters<SqlEnvironmentSetting>(), retry, logger);
            if (loadOnStartup)
            {
                // When loadOnStartup is false, the first indexer read performs the load instead.
                LoadAllSettings();
            }
        }

        private void LoadAllSettings()
        {
            if (_asOf.HasValue)
            {
                // Example: after a load at 10:00:00, a read at 10:00:14 returns here, while a read
                // at 10:00:16 goes on to reload.
                if (_asOf.Value.ToUniversalTime() > DateTime.UtcNow.AddSeconds(-15))
                {
                    return;
                }
            }

            try
            {
                lock (_sqlLoadLock)
                {
                    if (_asOf.HasValue)
                    {
                        if (_asOf.Value.ToUniversalTime() > DateTime.UtcNow.AddSeconds(-15))
                        {
                            return;
                        }
                    }
                    var newSettings = new Dictionary<string, string>();


                    // FindAll fetches every row. Add throws if a name repeats.
                    IEnumerable<SqlEnvironmentSetting> resp = _repo.ExecuteQuery(FilterBuilder.FindAll);
                    foreach (SqlEnvironmentSetting sqlSetting in resp)
                    {
                        newSettings.Add(sqlSetting.Name, sqlSetting.Value);
                    }

                    // The swap happens only after the loop completes. A failed query therefore
                    // leaves the old snapshot and timestamp in place, so the next read retries.
                    _sqlEnvSettings = newSettings;
                    _asOf = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {                
                // The error is logged, then rethrown to the indexer's caller.
                _logger.TraceError(ex);
                throw;
            }
        }
         
        internal void SaveSetting(string key, string value)
        {
            // The query and write run outside the lock. Only the dictionary swap below is
            // serialized.
            var resp = _repo.ExecuteQuery(FilterBuilder.IsEqual("Name", key)).SingleOrDefault();
            if (resp != null)
            {
                resp.Value = value;
                resp = _repo.Update(resp);

            }
            else
            {
                resp = _repo.Create(new SqlEnvironmentSetting { Name = key, Value = value });
            }

            lock (_sqlLoadLock)
            {
                // Copies, changes, then swaps the dictionary. A reader holding the old reference
                // never sees it being modified. The indexer assignment adds a new name or
                // overwrites an existing one.
                Dictionary<string, string> entries = new Dictionary<string, string>(_sqlEnvSettings);
                entries[resp.Name] = resp.Value;
                _sqlEnvSettings = entries;
            }
        }

        internal string this[string propertyName]
        {
            get
            {
                // Reloads from SQL if the snapshot is older than 15 seconds. Exceptions from the
                // reload propagate.
                LoadAllSettings();

                // Reading the field once keeps ContainsKey and the lookup on the same snapshot,
                // even if a swap happens between them.
                Dictionary<string, string> entries = _sqlEnvSettings;

                if (!entries.ContainsKey(propertyName))
                {
                    return null;
                }
                return entries[propertyName];
            }
        }
    }
}
