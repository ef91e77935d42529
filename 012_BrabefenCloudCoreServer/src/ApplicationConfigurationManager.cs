namespace Brabefen.Cloud.Core.Server
{
	using Brabefen.Cloud.Core.Server.Configuration;
	using Brabefen.Cloud.Core.Server.Interfaces;
	using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
	using System;
	using System.Collections.Generic;
	using System.Configuration;
	using System.IO;
	using System.Threading.Tasks;
    using System.Web;
    using System.Web.Configuration;

    public class ApplicationConfigurationManager : IConfigurationManager
	{
		private Lazy<SqlEnvironmentSettings> _sql = null;
		private string _environment;
		public ApplicationConfigurationManager(ICoreServiceFactory factory, string sqlConfigKey)
			: this(factory.GetTraceEventProvider("ConfigurationComponent"), factory.GetRetryPolicy("ApplicationConfigurationManager"), sqlConfigKey)
		{
		}
		public ApplicationConfigurationManager(ICoreServiceFactory factory)
			: this(factory, null)
		{
		}
		private AddInSettings _addin = new AddInSettings();
		protected ITraceEventProvider _logger;
        public ApplicationConfigurationManager(ITraceEventProvider logger, IRetryPolicy retry, string sqlConfigKey = null)
		{
			_logger = logger;
			if (!string.IsNullOrWhiteSpace(sqlConfigKey))
			{
				_sql = new Lazy<SqlEnvironmentSettings>(() =>
				{
					// External lookup is disabled here; searching the SQL settings would
					// re-enter this lazy initializer.
					string connectionString = GetSettingImpl(sqlConfigKey, false);
					var useSql = !string.IsNullOrWhiteSpace(connectionString);
					return new SqlEnvironmentSettings(connectionString, useSql, logger, retry);
				});
			}
			_environment = GetSettingImpl("environment", false);
			if (string.IsNullOrEmpty(_environment))
				_environment = "default";

			_addin.LoadAllAddIns();
		}
		public string EnvironmentProfile
		{
			get { return _environment; }
		}

		public Task<string> GetSettingAsync(string key)
		{
			var ret = GetSetting(key);
			return Task.FromResult(ret);
		}

		public Task<bool> SaveSettingAsync(string key, string value)
		{
			var ret = SaveSetting(key, value);
			return Task.FromResult(ret);
		}

		public Task<string> GetConnectionStringAsync(string key)
		{
			var ret = GetConnectionString(key);
			return Task.FromResult(ret);
		}

		public Task<bool> SaveConnectionStringAsync(string key, string connectionString)
		{
			var ret = SaveConnectionString(key, connectionString);
			return Task.FromResult(ret);
		}

        public string GetSetting(string key)
        {
            // This is an API call.  SQL Environment profiles are available to this method
            return GetSettingImpl(key);
        }

        public bool SaveSetting(string key, string value)
        {
            return SaveSettingCore(key, value);
        }

        public string GetConnectionString(string key)
        {
	        return GetConnectionStringCore(key);
        }

		private string GetConnectionStringCore(string key, bool lookExternal = true)
		{
			// Validate
			Guard.ArgumentNotNullOrEmptyString(key, nameof(key));

			Guid tid = _logger.TraceIn(key);
			string uri = null;
			_logger.TraceInfo("Looking for ConnectionString '{0}' in local app.config connectionStrings section.", key);
			try
			{
				// Check app config
				object connectionStrings = null;
				try
				{
					connectionStrings = ConfigurationManager.GetSection("connectionStrings");
				}
				catch (Exception)
				{
					// GetSection() throws System Exception.
				}
				if ((null != connectionStrings) && (ConfigurationManager.ConnectionStrings[key] != null))
					uri = ConfigurationManager.ConnectionStrings[key].ConnectionString;
				// Check Sql
				if (lookExternal && (null != _sql))
					uri = uri ?? _sql.Value[key];
                    // Get Settings
                uri = uri ?? _addin[key];
				return uri;
			}
			catch (Exception ex)
			{
				_logger.TraceError(ex);
				throw;
			}
			finally
			{
				_logger.TraceOut(tid, key);
			}
		}
		public bool SaveConnectionString(string key, string connectionString)
		{
			// Validate
			Guard.ArgumentNotNullOrEmptyString(key, nameof(key));

			Guid tid = _logger.TraceIn(key);
			bool result = false;
			try
			{
				System.Configuration.Configuration config = OpenLocalConfiguration();
				ConnectionStringSettingsCollection connectionStrings = config.ConnectionStrings.ConnectionStrings;
				if (connectionStrings[key] != null)
				{
					_logger.TraceInfo("Saving ConnectionString '{0}' in local app.config connectionStrings section.", key);
					connectionStrings[key].ConnectionString = connectionString;
					config.Save(ConfigurationSaveMode.Modified);
					ConfigurationManager.RefreshSection(config.ConnectionStrings.SectionInformation.Name);
					result = true;
				}
				if ((!result) && (null != _sql))
				{
					_logger.TraceInfo("Saving ConnectionString '{0}' in SqlEnvironmentSettings.", key);
					_sql.Value.SaveSetting(key, connectionString);
					result = true;
				}
				if(result)
				{
					OnSettingChanged(key);
				}
				return result;
			}
			catch (Exception ex)
			{
				_logger.TraceError(ex);
				throw;
			}
			finally
			{
				_logger.TraceOut(tid, key);
			}
		}

        /// <summary>
        /// This is an API call.  SQL Environment profiles are considered to be "external" settings.  
        /// In some cases, only internal settings are appropriate for search.  In those cases, set 
        /// lookExternal parameter to 'false' to avoid searching for external (sql) environment profiles.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="lookExternal"></param>
        /// <returns></returns>
        private string GetSettingImpl(string key, bool lookExternal = true)
        {
            // Validate
            Guard.ArgumentNotNullOrEmptyString(key, nameof(key));

            // Return value
            Guid tid = _logger.TraceIn(key, lookExternal);
            string uri = null;
            try
            {
                // Check app Config
                uri = GetAppConfigSetting(key);
                // Also check - Connection Strings
                if (string.IsNullOrWhiteSpace(uri))
                    uri = GetConnectionStringCore(key, lookExternal);
                // Check ADDIN(s) after app.config
                if (string.IsNullOrWhiteSpace(uri))
                    uri = GetAddInSetting(key);

                // Check ENV Settings after AppConfig
                if (lookExternal && string.IsNullOrWhiteSpace(uri))
                    uri = GetSqlEnvironmentSetting(key);

                return uri;
            }
            catch (Exception e)
            {
                _logger.TraceError(e);
                throw;
            }
            finally
            {
                _logger.TraceOut(tid, key);
            }
        }

		/// <summary>
		/// Deliver the initial configuration changes to subscribers
		/// </summary>
		private void DeliverInitialConfig()
		{
			HandleConfigChange(new KeyValuePair<string, string>("systemDiagnostics.config", GetSetting("systemDiagnostics.config")));
			HandleConfigChange(new KeyValuePair<string, string>("mailSettingsSmtp.config", GetSetting("mailSettingsSmtp.config")));
            HandleConfigChange(new KeyValuePair<string, string>("unity.config", GetSetting("unity.config")));
		}

		/// <summary>
		/// Handle the Config Table Update
		/// Configuration do not change frequently.
		/// We'll refresh all subscribers with all setting when any of the setting changes.
		/// </summary>
		/// <param name="setting"></param>
		private void HandleConfigChange(KeyValuePair<string, string> setting)
		{
			_logger.TraceInfo("Configuration has changed.  Key:{0}", setting.Key);
			if (null != SettingChanged)
			{
				// Apply changes
				ConfigurationChanged(setting.Key, setting.Value);
				SettingChanged(this, new SettingChangedEventArgs(setting.Key));
			}
		}

		/// <summary>
		/// Configuration contents have changed, evaluate and change local app config object
		/// </summary>
		/// <param name="settingName"></param>
		/// <param name="settingValue"></param>
		private void ConfigurationChanged(string settingName, string settingValue)
		{
			// Trace sections that have known notification mechanisms but not 
			// without their own observable configuration objects (like Unity is.)
			if ("mailSettingsSmtp.config" == settingName)
			{
				// .Net Contract configuration setting
				var section = "system.net/mailSettings/smtp";
				ApplyConfigSectionContents(section, settingValue, "mailSettingsSmtp.config");
				Console.WriteLine("ConfigurationManager Received notification of config section {0} change: '{1}'", section, settingName);
			}
			else if ("systemDiagnostics.config" == settingName)
			{
				var section = "system.diagnostics";
				ApplyConfigSectionContents(section, settingValue, "systemDiagnostics.config");
				Console.WriteLine("ConfigurationManager Received notification of config section {0} change: '{1}'", section, settingName);
			}
            else if ("unity.config" == settingName)
            {
                var section = "unity";
                ApplyConfigSectionContents(section, settingValue, "unity.config");
                Console.WriteLine("ConfigurationManager Received notification of config section {0} change: '{1}'", section, settingName);
            }
		}

		/// <summary>
		/// Opens the local configuration file: Web.config in a web host, else the program's own.
		/// </summary>
		private static System.Configuration.Configuration OpenLocalConfiguration()
		{
			if (HttpContext.Current != null)
				return WebConfigurationManager.OpenWebConfiguration("~");
			return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
		}

		/// <summary>
		/// Apply new configuration contents to Application Configuration
		/// This API uses Statics to discover/deploy content.  It exists because  
		/// .Net Config classes allow for setting Section "Handlers", but not 
		/// "contents" directly from code.  Config accessors are message driven,  
		/// but by way of their generic interfaces.  Config access is not 
		/// object-oriented and they do not implement Observer or Observable
		/// interfaces.  Therefore, Config Editing is not monitorable (from code). 
		/// </summary>
		/// <param name="sectionName"></param>
		/// <param name="sectionContent"></param>
		/// <param name="configFileName"></param>
		private void ApplyConfigSectionContents(string sectionName, string sectionContent, string configFileName)
		{
			if (string.IsNullOrEmpty(sectionContent))
			{
				_logger.TraceInfo("No central Configuration contents found. Skipping deployment of central configuration content for section '{0}.'", sectionName);
				return;
			}

			System.Configuration.Configuration localConfig = OpenLocalConfiguration();

			// Get Section
			if (null == localConfig)
			{
				_logger.TraceInfo("No Local Configuration file found.  Section Named '{0}' could not be loaded locally. " +
					"Skipping deployment of central configuration content for that section.", sectionName);
				return;
			}

			// Get Section
			ConfigurationSection section;
			try
			{
				section = localConfig.GetSection(sectionName);
				if (null == section)
				{
					_logger.TraceInfo("Section Named '{0}' not be found locally - skipping deployment of central configuration content for that section.", sectionName);
					return;
				}
			}
			catch
			{
				_logger.TraceInfo("Section Named '{0}' could not be loaded locally. " + 
					"(It's contents may be invalid.)  Skipping deployment of central configuration content for that section.", sectionName);
				return;
			}

			// Section is 'non-editable' when they are embedded in app.config directly (.ie. handled by the .Net ConfigurationSectionHandler classes directly)
			if (string.IsNullOrEmpty(section.SectionInformation.ConfigSource))
			{
				// Bound to application XML Source - skipping 
				return;
			}
			string sourceConfigPath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile), configFileName);
			// Compare Configuration Contents
			// Skip if the file is already up to date with server.
			if (AreContentsIdentical(sourceConfigPath, sectionContent))
			{
				_logger.TraceInfo("Skipped section named '{0}' because it is already up-to-date.", sectionName);
				return;
			}
			// Contents are different, attempt overwrite
			_logger.TraceInfo("Deploying central {0} configuration content", sectionName);
			string backupSourceConfigPath = sourceConfigPath + ".bak";
			try
			{
				// Remove old backup		
				if (File.Exists(backupSourceConfigPath))
				{
					_logger.TraceInfo("Remove current {0} configuration backup from location: {1}", sectionName, backupSourceConfigPath);
					File.Delete(backupSourceConfigPath);
				}
				// Back up existing Config File
				if (File.Exists(sourceConfigPath))
				{
					_logger.TraceInfo("Backup current {0} configuration from {1} to location: {2}", sectionName, sourceConfigPath, backupSourceConfigPath);
					File.Move(sourceConfigPath, backupSourceConfigPath);
				}
				// Update existing Config File (or create it)
				if (File.Exists(sourceConfigPath) == false)
				{
					_logger.TraceInfo("Deploy latest {0} configuration from centralized profile {1} to location: {2}", sectionName, EnvironmentProfile, sourceConfigPath);
					using (var c = File.CreateText(sourceConfigPath))
                    {
						c.Write(sectionContent);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.TraceError(ex);
				// Restore backup file
				if (File.Exists(sourceConfigPath) == false && File.Exists(backupSourceConfigPath) == true)
				{
					// Restore backup
					_logger.TraceInfo("Restoring {0} configuration from backup '{1}' to location: '{2}'", sectionName, backupSourceConfigPath, sourceConfigPath);
					File.Copy(backupSourceConfigPath, sourceConfigPath);
					_logger.TraceInfo("Restored {0} configuration from backup '{1}' to location: '{2}'", sectionName, backupSourceConfigPath, sourceConfigPath);
				}
			}
		}

		/// <summary>
		/// Compare two Files
		/// We may derive a more generic/reliable method
		/// </summary>
		/// <param name="sourceConfigPath"></param>
		/// <param name="sectionContent"></param>
		/// <returns></returns>
		private bool AreContentsIdentical(string sourceConfigPath, string sectionContent)
		{
			var info = new FileInfo(sourceConfigPath);
			if (!info.Exists)
				return false;
			// Because the content is an XML configuration section, and for performance reasons, 
			// we will skip deep comparison if the file and contents are of a different size.
			var len = info.Length;
			if (sectionContent.Length != len)
				return false;
			using (var reader = System.IO.File.OpenText(sourceConfigPath))
			{
				var file = reader.ReadToEnd();
				return file == sectionContent;
			}
		}

		/// <summary>
		/// Returns null if app.config or web.config does not contain key
		/// GetSetting calls this FIRST
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		private string GetAppConfigSetting(string key)
		{
			// Look at web.config or app.config
			_logger.TraceInfo("Looking for Setting '{0}' in local app.config settings section.", key);
			return ConfigurationManager.AppSettings.Get(key);
		}

        /// <summary>
        /// Return null if ENV table does not contain key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GetSqlEnvironmentSetting(string key)
        {
	        if (_sql != null)
	        {
		        _logger.TraceInfo("Looking for Setting '{0}' in EnvironmentSettings Sql table.", key);
		        return _sql.Value[key];
	        }

	        return null;
        }

		/// <summary>
		/// GetSetting calls typed Add-in config value - after 
		/// app.config and connection strings
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		private string GetAddInSetting(string key)
		{
			// Look at addin.config files in the Bin directory
			_logger.TraceInfo("Looking for Setting '{0}' in local addin.config files.", key);
			return _addin[key];
		}

		/// <summary>
		/// Returns false if app.config or web.config does not contain key
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		private bool SaveAppConfigSetting(string key, string value)
		{
			// Attempt to save locally - this behavior should not change with profile or configuration source as a root methodology.  Configuration Initialization controls deployment of central configurations
			bool result = false;
			System.Configuration.Configuration config = OpenLocalConfiguration();
			KeyValueConfigurationCollection commonSettings = config.AppSettings.Settings;
			if (commonSettings[key] != null)
			{
				commonSettings[key].Value = value;
				config.Save(ConfigurationSaveMode.Modified);
				ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Returns false if ENV table does not contain key
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		private bool SaveSqlEnvironmentSetting(string key, string value)
		{
			// Attempt to save to central database, if applicable
			bool result = false;
			try
			{
				// NOTE: Using contextual (local) profile vs agent
				if (null != _sql)
				{
					_sql.Value.SaveSetting(key, value);
					result = true;
				}
			}
			catch
			{
				throw;
			}
			return result;
		}

        private bool SaveSettingCore(string key, string value)
        {
            // Validate
            Guard.ArgumentNotNullOrEmptyString(key, nameof(key));

            // Execute
            _logger.TraceIn(key);
            bool result = false;
            bool notified = false;
            try
            {
                // Check app Config
                if (false == string.IsNullOrWhiteSpace(GetAppConfigSetting(key)))
                    result = SaveAppConfigSetting(key, value);
                // Check ENV Settings after AppConfig
                if ((!result) && (!string.IsNullOrWhiteSpace(GetSqlEnvironmentSetting(key))))
                    result = SaveSqlEnvironmentSetting(key, value);
                // Check ConnectionString
                if ((!result) && (!string.IsNullOrWhiteSpace(GetConnectionString(key))))
	                notified = result = SaveConnectionString(key, value);
                // Localize Setting (just in case)
                if (!result) result = SaveSqlEnvironmentSetting(key, value);
                // Return
                if (result && !notified)
                {
                    OnSettingChanged(key);
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                throw;
            }
            return result;
        }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler<TopologyChangedEventArgs> TopologyChanged;

		protected void OnSettingChanged(string key)
		{
			if (SettingChanged != null)
			{
				SettingChanged(this, new SettingChangedEventArgs(key));
			}
		}
	}
}
