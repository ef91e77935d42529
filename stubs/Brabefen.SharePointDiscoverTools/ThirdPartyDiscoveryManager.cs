// Plain stand-in for the farm-discovery library Brabefen.SharePointDiscoverTools (not in this tree, not served): the members the content backup provider (055) calls.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Brabefen.SharePointDiscoverTools
{
    /// <summary>
    /// Collects the databases (and the SQL servers holding them) of third-party products of the farm,
    /// through the discover strategies registered with it.
    /// </summary>
    public class ThirdPartyDiscoveryManager
    {
        private static readonly ThirdPartyDiscoveryManager instance = new ThirdPartyDiscoveryManager();
        private readonly List<IDiscoverStrategy> strategies = new List<IDiscoverStrategy>();
        private readonly object sync = new object();

        public static ThirdPartyDiscoveryManager Instance { get { return instance; } }

        public IList<IDiscoverStrategy> Strategies
        {
            get { lock (sync) { return strategies.ToList(); } }
        }

        /// <summary>Adds a strategy; a second one of the same type replaces the first.</summary>
        public void RegisterDiscoverStrategy(IDiscoverStrategy strategy)
        {
            if (strategy == null)
            {
                throw new ArgumentNullException(nameof(strategy));
            }
            lock (sync)
            {
                strategies.RemoveAll(s => s.GetType() == strategy.GetType());
                strategies.Add(strategy);
            }
        }

        public void UnregisterDiscoverStrategy(IDiscoverStrategy strategy)
        {
            lock (sync)
            {
                strategies.Remove(strategy);
            }
        }

        /// <summary>All databases the strategies find, each once (by connection string).</summary>
        public IList<DiscoveredItem> DiscoverDatabases()
        {
            var result = new List<DiscoveredItem>();
            foreach (var strategy in Strategies)
            {
                foreach (var db in strategy.DiscoverDatabases() ?? Enumerable.Empty<DiscoveredItem>())
                {
                    if (db.Source == null)
                    {
                        db.Source = strategy.Name;
                    }
                    if (!result.Any(r => string.Equals(r.CommunicationMetadata, db.CommunicationMetadata, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Add(db);
                    }
                }
            }
            return result;
        }

        /// <summary>The SQL servers holding the discovered databases: name = data source, metadata = its host name.</summary>
        public IList<DiscoveredItem> DiscoverSQLServers()
        {
            var result = new List<DiscoveredItem>();
            foreach (var db in DiscoverDatabases())
            {
                string dataSource;
                try
                {
                    dataSource = new SqlConnectionStringBuilder(db.CommunicationMetadata).DataSource;
                }
                catch (ArgumentException)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(dataSource) || result.Any(s => string.Equals(s.Name, dataSource, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                result.Add(new DiscoveredItem(dataSource, dataSource, Helper.SQLHelper.GetHostName(dataSource)) { Source = db.Source });
            }
            return result;
        }
    }
}
