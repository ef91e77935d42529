/*
 * Collects appSettings entries and connection strings from per-add-in config files in an "add-ins"
 * folder beside the application base directory, and answers lookups by key or name. LoadAllAddIns
 * walks each subfolder, opens the config file named after that folder, and appends all its entries
 * to one shared list. The indexer then searches that list. LoadAllAddIns must run before the
 * indexer can return anything, and calls after a completed scan do nothing.
 */
using System;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Configuration
{
    /// <summary>
    /// This treats add-in config as settings inferior to the API config.
    /// </summary>
    public class AddInSettings
    {
        /// <summary>
        /// Class Constructor.
        /// </summary>
        public AddInSettings()
        {
        }

        /// <summary>
        /// Set only after a full scan. If the add-ins folder is missing, it stays false, so a later
        /// call checks the disk again.
        /// </summary>
        private bool _isLoaded = false;

        /// <summary>
        /// Mixes KeyValueConfigurationElement and ConnectionStringSettings entries from every
        /// add-in, in folder enumeration order. Entries with the same key from different add-ins
        /// are all kept.
        /// </summary>
        private List<ConfigurationElement> _list = new List<ConfigurationElement>();

        public void LoadAllAddIns()
        {
            if (_isLoaded)
            {
                return;
            }
            var addInRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "add-ins");
            if (!Directory.Exists(addInRoot))
            {
                return;
            }
            var folders = Directory.EnumerateDirectories(addInRoot);
            foreach (var folder in folders)
            {
                // For a folder add-ins\Reports, the file looked for is
                // add-ins\Reports\Reports.config.
                var configName = String.Format("{0}.config", Path.GetFileName(folder));
                LoadAddInConfig(Path.Combine(folder, configName));
            }
            _isLoaded = true;
        }

        private void LoadAddInConfig(string addInConfigFullPath)
        {
            // A folder without a matching config file adds nothing and raises no error.
            if (!File.Exists(addInConfigFullPath))
            {
                return;
            }

            // A file map lets the add-in file be opened as a standalone exe configuration, apart
            // from the application's own config.
            var filemap = new ExeConfigurationFileMap { ExeConfigFilename = addInConfigFullPath };
            var c = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);

            var settings = c.AppSettings.Settings.OfType<ConfigurationElement>();
            _list.AddRange(settings);

            var connStrings = c.ConnectionStrings.ConnectionStrings.Cast<ConfigurationElement>();
            _list.AddRange(connStrings);
        }

        public string this[string propertyName]
        {
            get
            {
                // An appSettings entry matches on its key attribute and a connection string on its
                // name. FirstOrDefault takes the earliest match in list order, so an add-in loaded
                // earlier shadows later ones with the same key.
                var entry = _list.Where(item =>
                {
                    //items are of different types and don't share inheritance
                    //because they are in the same list they need to be inspected based on type
                    if (item.ElementInformation.IsPresent &&
                        item.ElementInformation.Properties["key"] != null &&
                        Convert.ToString(item.ElementInformation.Properties["key"].Value) == propertyName ||
                        item.ElementInformation.Properties["name"] != null &&
                        Convert.ToString(item.ElementInformation.Properties["name"].Value) == propertyName)
                    {
                        return true;
                    }

                    return false;
                }).FirstOrDefault();
                if (entry != null)
                {
                    // Only these two element types yield a value. Any other matched type, or no
                    // match at all, returns null.
                    if (entry.ElementInformation.Type == typeof(ConnectionStringSettings))
                    {
                        return entry.ElementInformation.Properties["connectionString"].Value.ToString();
                    }
                    if (entry.ElementInformation.Type == typeof(KeyValueConfigurationElement))
                    {
                        return entry.ElementInformation.Properties["value"].Value.ToString();
                    }
                }
                return null;
            }
        }
    }
}
