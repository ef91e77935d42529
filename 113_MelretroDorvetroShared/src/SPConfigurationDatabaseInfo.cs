/*
 * Holds a configuration database's version string and farm GUID, both fixed at construction,
 * together with a list of LivePBServer entries. The list starts empty in the constructor and grows
 * through AddServer.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Shared
{
    [Serializable]
    public class SPConfigurationDatabaseInfo
    {
        private readonly string m_Version;
        private readonly Guid m_FarmId;
        readonly PBSerializedObjectList<LivePBServer> m_ContentProviderServers;

        public SPConfigurationDatabaseInfo(string version, Guid farmId)
        {
            m_Version = version;
            m_FarmId = farmId;
            m_ContentProviderServers = new PBSerializedObjectList<LivePBServer>();
        }

        public string Version
        {
            get { return m_Version; }
        }

        public Guid FarmId
        {
            get { return m_FarmId; }
        }

        public void AddServer(LivePBServer server)
        {
            m_ContentProviderServers.Add(server);
        }

        /// <summary>
        /// Returns the object's own list rather than a copy, so changes made through it also change
        /// this object.
        /// </summary>
        public PBSerializedObjectList<LivePBServer> ContentProverServers
        {
            get { return m_ContentProviderServers; }
        }
    }
}
