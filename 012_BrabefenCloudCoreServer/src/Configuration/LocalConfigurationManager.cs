/*
 * Reads and writes settings in the application's own configuration file through
 * ConfigurationManager. GetSetting looks in appSettings first and falls back to a connection
 * string with the same key; the constructor relies on this to pick the environment profile. The
 * save methods only change keys that already exist. Each save writes the exe config to disk,
 * refreshes the cached section so later reads see the new value, then raises SettingChanged. The
 * async methods run the synchronous versions and return completed tasks.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Configuration
{
    /// <summary>
    /// Implements traditional application scope settings management.
    /// </summary>
    public class LocalConfigurationManager : IConfigurationManager
    {
        // Events
        /// <summary>
        /// Event that occurs when a setting has been changed.
        /// </summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// Event that occurs when a topology change has been detected.
        /// </summary>
        public event EventHandler<TopologyChangedEventArgs> TopologyChanged;

        /// <summary>
        /// Fixed at construction. It becomes "default" when neither an appSetting nor a connection
        /// string named "environment" has a non-empty value.
        /// </summary>
        private readonly string _environment;
        /// <summary>
        /// Class Constructor.
        /// </summary>
        public LocalConfigurationManager()
        {
            _environment = GetSetting("environment");
            if (string.IsNullOrEmpty(_environment))
            {
                _environment = "default";
            }
        }

        public string EnvironmentProfile
        {
            get { return _environment; }
        }

        public string GetConnectionString(string key)
        {
            Guard.ArgumentNotNull(key, "key");
            // The section is checked before indexing ConnectionStrings. An unknown key yields null
            // rather than an exception.
            object configSection = ConfigurationManager.GetSection("connectionStrings");
            return configSection == null || ConfigurationManager.ConnectionStrings[key] == null
                ? null
                : ConfigurationManager.ConnectionStrings[key].ConnectionString;
        }

        public Task<string> GetConnectionStringAsync(string key)
        {
            Guard.ArgumentNotNull(key, "key");
            // Task.FromResult runs the lookup synchronously on the caller's thread and hands back
            // an already-completed task.
            return Task.FromResult(GetConnectionString(key));
        }

        public string GetSetting(string key)
        {
            Guard.ArgumentNotNull(key, "key");
            string value = ConfigurationManager.AppSettings.Get(key);

            // A missing value and a whitespace-only value both count as absent. So a key defined
            // only under connectionStrings is still returned through GetSetting.
            if (string.IsNullOrWhiteSpace(value))
            {
                value = GetConnectionString(key);
            }

            return value;
        }

        public Task<string> GetSettingAsync(string key)
        {
            Guard.ArgumentNotNull(key, "key");
            return Task.FromResult(GetSetting(key));
        }

        public bool SaveConnectionString(string key, string connectionString)
        {
            Guard.ArgumentNotNull(key, "key");
            Guard.ArgumentNotNull(connectionString, "connectionString");

            // Opens the running executable's config file for editing, separate from the cached
            // copy that ConfigurationManager reads from.
            System.Configuration.Configuration c = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ConnectionStringSettingsCollection settings = c.ConnectionStrings.ConnectionStrings;
            var success = false;
            // A key that does not already exist is not added. The method returns false and no
            // event fires.
            if (settings[key] != null)
            {
                settings[key].ConnectionString = connectionString;
                // Modified mode writes only the changed elements. RefreshSection then drops the
                // cached section, so GetConnectionString reads the saved value instead of the
                // stale one.
                c.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(c.ConnectionStrings.SectionInformation.Name);
                success = true;
            }

            if (success)
            {
                OnSettingChanged(key);
            }

            return success;
    

        }

        public Task<bool> SaveConnectionStringAsync(string key, string connectionString)
        {
            Guard.ArgumentNotNull(key, "key");
            Guard.ArgumentNotNull(connectionString, "connectionString");

            return Task.FromResult(SaveConnectionString(key, connectionString));
        }

        public bool SaveSetting(string key, string value)
        {
            Guard.ArgumentNotNull(key, "key");
            Guard.ArgumentNotNull(value, "value");

            var success = false;
            System.Configuration.Configuration c = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            KeyValueConfigurationCollection settings = c.AppSettings.Settings;

            // As with connection strings, only existing appSettings keys are updated. New keys
            // return false.
            if (settings[key] != null)
            {
                settings[key].Value = value;
                c.Save(ConfigurationSaveMode.Modified);
                // Without this refresh, GetSetting would keep returning the value loaded at
                // startup.
                ConfigurationManager.RefreshSection(c.AppSettings.SectionInformation.Name);
                success = true;
            }

            if (success)
            {
                OnSettingChanged(key);
            }

            return success;
        }

        public Task<bool> SaveSettingAsync(string key, string value)
        {
            Guard.ArgumentNotNull(key, "key");
            Guard.ArgumentNotNull(value, "value");

            return Task.FromResult(SaveSetting(key, value));
        }

        /// <summary>
        /// Raises the SettingChanged event.
        /// </summary>
        protected void OnSettingChanged(string key)
        {
            // Handlers run synchronously on the saving thread, after the file has been written.
            if (SettingChanged != null)
            {
                SettingChanged(this, new SettingChangedEventArgs(key));
            }
        }
    }
}
