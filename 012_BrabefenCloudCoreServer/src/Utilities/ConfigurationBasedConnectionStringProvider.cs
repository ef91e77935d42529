/*
 * Supplies a connection string read from the configuration manager under a key given at
 * construction. Both arguments are checked by Guard when the object is built. The setting is read
 * on first use and then cached.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Utilities
{
	public class ConfigurationBasedConnectionStringProvider : IConnectionStringProvider
	{
		private string _connectionString = string.Empty;
		private string _configKey = string.Empty;
		private IConfigurationManager _cfg;

		public ConfigurationBasedConnectionStringProvider(string configKey, IConfigurationManager cfg)
		{
			Guard.ArgumentNotNull(cfg, "cfg");
			this._cfg = cfg;

			Guard.ArgumentNotNullOrEmptyString(configKey, "configKey");
			this._configKey = configKey;
		}
		public string GetConnectionString()
		{
			//LazyLoad
			if (string.IsNullOrEmpty(_connectionString))
			{
				// Only a non-empty value is cached. If the setting is missing or empty, every call
				// reads the configuration again.
				_connectionString = _cfg.GetSetting(_configKey);
			}
			return _connectionString;
		}
	}
}
