// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using System.Collections.Generic;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;

namespace Microsoft.SharePoint.BusinessData.MetadataModel
{
    /// <summary>An external system with its named instances (connections).</summary>
    public class LobSystem : ILobSystem
    {
        private readonly NamedLobSystemInstanceDictionary m_instances = new NamedLobSystemInstanceDictionary();

        public LobSystem(string name, params string[] instanceNames)
        {
            Name = name;
            foreach (var instanceName in instanceNames)
            {
                m_instances.Add(new KeyValuePair<string, ILobSystemInstance>(instanceName, new LobSystemInstance(instanceName)));
            }
        }

        public string Name { get; private set; }

        public INamedLobSystemInstanceDictionary GetLobSystemInstances() { return m_instances; }

        private class LobSystemInstance : ILobSystemInstance
        {
            public LobSystemInstance(string name) { Name = name; }
            public string Name { get; private set; }
        }
    }
}
