using System.Xml;

namespace Brabefen.Explorer
{
    /// <summary>Connection nodes, built from a ConnectionCollection element with one Connection element each.</summary>
    public class ConnectionCollection : NodeCollection
    {
        public ConnectionCollection()
        {
        }

        public ConnectionCollection(XmlNode connectionsXml)
        {
            foreach (XmlNode connectionXml in connectionsXml.SelectNodes("Connection"))
                Add(ExplorerNode.CreateNode(connectionXml));
        }
    }
}
