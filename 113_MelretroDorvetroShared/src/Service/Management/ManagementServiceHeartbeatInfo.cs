/*
 * Heartbeat data that a management service reports: server name, port, UTC offset, capabilities,
 * identifiers, farm and version. The properties have private setters, so only the constructor
 * assigns them. The identifier list is held by reference, though, and its contents can still
 * change.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class ManagementServiceHeartbeatInfo
    {
        public string ServerName { get; private set; }

        public int TcpPort { get; private set; }

        public int UtcOffset { get; private set; }

        public BackupServiceCapability Capabilities { get; private set; }

        public List<string> ServerIdentifiers { get; private set; }

        /// <summary>
        /// No constructor assigns this, so it stays 0 for instances built here, alias copies
        /// included.
        /// </summary>
        public int HeartbeatInterval { get; private set; }

        public Guid FarmId { get; private set; }

        public string Version { get; private set; }

        public ManagementServiceHeartbeatInfo(string serverName, int tcpPort, int utcOffset, BackupServiceCapability capabilities, List<string> serverIdentifiers, Guid farmId, string version)
        {
            ServerName = serverName;
            TcpPort = tcpPort;
            UtcOffset = utcOffset;
            Capabilities = capabilities;
            ServerIdentifiers = serverIdentifiers;
            FarmId = farmId;
            Version = version;
        }

        /// <summary>
        /// Copies every value except two: the name becomes the alias, and the identifiers start as
        /// a new empty list.
        /// </summary>
        public ManagementServiceHeartbeatInfo GetAliasHeartbeat(string alias)
        {
            return new ManagementServiceHeartbeatInfo(alias, TcpPort, UtcOffset, Capabilities, new List<string>(), FarmId, Version);
        }
    }
}
