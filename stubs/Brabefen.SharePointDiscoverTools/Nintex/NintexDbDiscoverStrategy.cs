// Plain stand-in for the farm-discovery library Brabefen.SharePointDiscoverTools (not in this tree, not served): the members the content backup provider (055) calls.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Brabefen.SharePointDiscoverTools.Nintex
{
    /// <summary>
    /// Finds the Nintex workflow databases: the configuration database, whose connection string the farm keeps in a
    /// farm property, and the content databases that the configuration database lists.
    /// </summary>
    public class NintexDbDiscoverStrategy : IDiscoverStrategy
    {
        /// <summary>Farm property keys that may hold the configuration database connection string, tried in order.</summary>
        public static readonly string[] ConfigurationDatabasePropertyKeys = { "NW2007ConfigurationDatabase", "NintexConfigurationDatabase" };

        /// <summary>The content databases listed in the configuration database.</summary>
        public const string ContentDatabasesQuery = "SELECT [DatabaseServer], [DatabaseName] FROM [dbo].[Databases]";

        private readonly Func<string, object> getFarmProperty;

        /// <param name="getFarmProperty">Reads a property of the local farm by key (null when unset).</param>
        public NintexDbDiscoverStrategy(Func<string, object> getFarmProperty)
        {
            this.getFarmProperty = getFarmProperty ?? throw new ArgumentNullException(nameof(getFarmProperty));
        }

        public string Name { get { return "Nintex"; } }

        public IEnumerable<DiscoveredItem> DiscoverDatabases()
        {
            var result = new List<DiscoveredItem>();
            var configConnectionString = GetConfigurationConnectionString();
            if (string.IsNullOrEmpty(configConnectionString))
            {
                return result;
            }
            var config = new SqlConnectionStringBuilder(configConnectionString);
            result.Add(new DiscoveredItem(config.InitialCatalog, config.InitialCatalog, config.ConnectionString) { Source = Name });

            try
            {
                using (var connection = new SqlConnection(config.ConnectionString))
                using (var command = new SqlCommand(ContentDatabasesQuery, connection))
                {
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var content = new SqlConnectionStringBuilder(config.ConnectionString)
                            {
                                DataSource = reader["DatabaseServer"].ToString(),
                                InitialCatalog = reader["DatabaseName"].ToString()
                            };
                            if (!string.Equals(content.InitialCatalog, config.InitialCatalog, StringComparison.OrdinalIgnoreCase)
                                || !string.Equals(content.DataSource, config.DataSource, StringComparison.OrdinalIgnoreCase))
                            {
                                result.Add(new DiscoveredItem(content.InitialCatalog, content.InitialCatalog, content.ConnectionString) { Source = Name });
                            }
                        }
                    }
                }
            }
            catch (SqlException)
            {
                // configuration database unreachable or without content database list: the configuration database alone
            }
            return result;
        }

        private string GetConfigurationConnectionString()
        {
            foreach (var key in ConfigurationDatabasePropertyKeys)
            {
                var value = getFarmProperty(key) as string;
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            return null;
        }
    }
}
