/*
 * Reads and writes configuration values through an environment-settings service client, which is
 * passed to the constructor and is the only state shared by all calls. Connection strings and
 * settings use the same store and code path, so the connection-string methods just forward to the
 * setting methods. Each synchronous method blocks on its asynchronous counterpart. A read fetches
 * the full setting list and returns the value of the first case-insensitive name match. A save
 * looks up the key and then updates the existing setting or creates a new one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.EnvironmentSettings;

namespace Brabefen.Cloud.Core.Server.Configuration
{
    public class EnvSettingsServiceConfigurationManager : Interfaces.IConfigurationManager
    {
        private readonly IEnvironmentSettingsServiceClient _settingServiceClient;
        /// <summary>
        /// Starts as "default" and never becomes null or empty, because the setter ignores such
        /// values.
        /// </summary>
        private string _environment = "default";

        public EnvSettingsServiceConfigurationManager(IEnvironmentSettingsServiceClient settingServiceClient)
        {
            Interfaces.Utilities.Guard.ArgumentNotNull(settingServiceClient, nameof(settingServiceClient));

            _settingServiceClient = settingServiceClient;
        }

        public string EnvironmentProfile
        {
            get => _environment;
            set
            {
                // For example, assigning "" after "prod" leaves the profile as "prod".
                if (!String.IsNullOrEmpty(value))
                    _environment = value;
            }
        }

        public event EventHandler<Interfaces.SettingChangedEventArgs> SettingChanged;

        public event EventHandler<Interfaces.TopologyChangedEventArgs> TopologyChanged;

        public string GetConnectionString(String key)
        {
            return GetConnectionStringAsync(key).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Connection strings share the setting namespace, so a connection string and a setting
        /// with the same key are the same entry.
        /// </summary>
        public Task<string> GetConnectionStringAsync(string key)
        {
            return GetSettingAsync(key);
        }

        public string GetSetting(String key)
        {
            return GetSettingAsync(key).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public async Task<string> GetSettingAsync(string key)
        {
            Interfaces.Utilities.Guard.ArgumentNotNull(key, nameof(key));

            // Every lookup fetches the whole list again. A key "dbconn" matches "DbConn", and a
            // key with no match yields null.
            var allSettings = await _settingServiceClient.GetAllSettingsAsync(true).ConfigureAwait(false);
            // SettingClient returns the first setting with the key
            return allSettings.FirstOrDefault(s => s.Name.Equals(key, StringComparison.InvariantCultureIgnoreCase))?.Value;
        }

        public bool SaveConnectionString(String key, String connectionString)
        {
            return SaveConnectionStringAsync(key, connectionString).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task<bool> SaveConnectionStringAsync(string key, string connectionString)
        {
            return SaveSettingAsync(key, connectionString);
        }

        public bool SaveSetting(String key, String value)
        {
            return SaveSettingAsync(key, value).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public async Task<bool> SaveSettingAsync(String key, String value)
        {
            Interfaces.Utilities.Guard.ArgumentNotNull(key, nameof(key));

            // Whether the named setting exists decides between an update and a create.
            var existingSetting = await _settingServiceClient.GetSettingByNameAsync(key, false).ConfigureAwait(false);
            if (existingSetting != null)
            {
                // If existing, perform update operation
                var updateCommand = new UpdateSettingCommand(key, value);
                await _settingServiceClient.UpdateSettingAsync(updateCommand).ConfigureAwait(false);
            }
            else
            {
                // If setting does not exist, perform create operation
                var createCommand = new CreateSettingCommand(key, value);
                await _settingServiceClient.AddSettingAsync(createCommand).ConfigureAwait(false);
            }

            // This is the only return, so failures from the client appear as exceptions, never as
            // false.
            return true;
        }
    }
}
