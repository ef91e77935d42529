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

        /// <summary>When the connection last dropped what it had read (see ReleaseChildren).</summary>
        public DateTime LastRefreshTimestamp { get; protected set; } = DateTime.Now;

        private ConnectionStatus? m_status;

        /// <summary>Whether the adapter reaches its server: checked once, Unavailable when the server does not answer.</summary>
        public override ConnectionStatus Status
        {
            get
            {
                if (m_status == null)
                {
                    try
                    {
                        Adapter.CheckConnection();
                        m_status = ConnectionStatus.Connected;
                    }
                    catch (System.Net.WebException)
                    {
                        m_status = ConnectionStatus.Unavailable;
                    }
                    catch (Exception)
                    {
                        m_status = ConnectionStatus.Invalid;
                    }
                }
                return m_status.Value;
            }
        }

        /// <summary>The node at an absolute or server-relative URL inside this connection; null if there is none.</summary>
        public Node GetNodeByUrl(string url)
        {
            foreach (string prefix in new[] { DisplayUrl ?? "", ServerRelativeUrl ?? "" })
            {
                string root = prefix.TrimEnd('/');
                if (root.Length > 0 && (url ?? "").StartsWith(root, System.StringComparison.OrdinalIgnoreCase))
                    return GetNodeByPath(url.Substring(root.Length));
            }
            return null;
        }

        public object Clone()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(XML);
            return ExplorerNode.CreateNode(doc.DocumentElement);
        }
    }

    /// <summary>A SQL server or database holding SharePoint content; its child is the top site.</summary>
    public class SPServer : SPBaseServer
    {
        public SPServer(SharePointAdapter adapter) : base(adapter)
        {
        }

        public SPServer(XmlNode connectionXml) : base(connectionXml)
        {
        }
    }
}
