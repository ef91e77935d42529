// Plain stand-in for the farm-discovery library Brabefen.SharePointDiscoverTools (not in this tree, not served): the members the content backup provider (055) calls.
using System;
using Microsoft.Win32;

namespace Brabefen.SharePointDiscoverTools
{
    /// <summary>What the discovery knows of one server of the farm: ids, names and how it is addressed.</summary>
    public class SPServerInformation
    {
        private const string SqlClientAliasKey = @"SOFTWARE\Microsoft\MSSQLServer\Client\ConnectTo";

        public SPServerInformation(Guid serverId, string serverName)
        {
            ServerId = serverId;
            ServerName = serverName;
            DisplayName = serverName;
            IsAlias = IsSqlClientAlias(serverName);
        }

        public Guid ServerId { get; set; }
        public string ServerName { get; set; }
        public string DisplayName { get; set; }
        public string NetbiosName { get; set; }
        /// <summary>True when the server name is a SQL client alias registered on this machine.</summary>
        public bool IsAlias { get; set; }
        public bool IsFQDNorIp { get; set; }

        /// <summary>Looks the name up among the SQL client aliases (32 and 64 bit registry views).</summary>
        public static bool IsSqlClientAlias(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = root.OpenSubKey(SqlClientAliasKey))
                    {
                        if (key != null && key.GetValue(name) != null)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // no registry or no access: not an alias as far as we can tell
                }
            }
            return false;
        }
    }
}
