using System;
using System.IO;
using System.Xml;
using Brabefen.Explorer;
using Brabefen.SharePoint.Adapters;

namespace Brabefen.SharePoint
{
    /// <summary>A connection node: an adapter and the place it points to.</summary>
    public abstract class SPConnection : Connection, SPNode, ICloneable
    {
        protected SPConnection(SharePointAdapter adapter)
        {
            Adapter = adapter;
        }

        protected SPConnection(XmlNode connectionXml) : this(SharePointAdapter.Create(connectionXml))
        {
        }

        public SharePointAdapter Adapter { get; private set; }

        public string ServerRelativeUrl
        {
            get { return Adapter.ServerRelativeUrl; }
        }

        public override string Url
        {
            get { return Adapter.Url; }
            set { Adapter.Url = value; }
        }

        public override string Name
        {
            get { return base.Name ?? Adapter.ServerDisplayName; }
            set { base.Name = value; }
        }

        /// <summary>The Connection element that rebuilds this node (see ExplorerNode.CreateNode).</summary>
        public override string XML
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(Adapter.ToXML());
                XmlElement connection = doc.CreateElement("Connection");
                connection.SetAttribute("NodeType", GetType().AssemblyQualifiedName);
                foreach (XmlAttribute attribute in doc.DocumentElement.Attributes)
                    connection.SetAttribute(attribute.Name, attribute.Value);
                return connection.OuterXml;
            }
        }

        public object Clone()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(XML);
            return ExplorerNode.CreateNode(doc.DocumentElement);
        }
    }

    /// <summary>A SQL server or database holding SharePoint content; its child is the top site.</summary>
    public class SPServer : SPConnection
    {
        public SPServer(SharePointAdapter adapter) : base(adapter)
        {
        }

        public SPServer(XmlNode connectionXml) : base(connectionXml)
        {
        }
    }
}
