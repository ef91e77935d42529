using System;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Brabefen.Explorer
{
    /// <summary>A node that can be rebuilt from its connection XML and a path below it.</summary>
    public abstract class ExplorerNode : Node
    {
        public virtual void Dispose(bool disposeChildren)
        {
            Dispose();
        }

        /// <summary>
        /// Builds the node a location string names: the Connection element's NodeType is the node class
        /// (assembly-qualified; version and key are not required to match), built from that element, and the
        /// Location's Path walks down its children by name.
        /// </summary>
        public static ExplorerNode CreateNodeFromLocationString(string location)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(location);
            XmlNode connectionXml = doc.DocumentElement.SelectSingleNode("Connection");
            if (connectionXml == null)
                throw new ArgumentException("The location holds no Connection element.");
            Node node = CreateNode(connectionXml);
            string path = doc.DocumentElement.Attributes["Path"] == null ? "" : doc.DocumentElement.Attributes["Path"].Value;
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Node child = node.Children == null ? null : node.Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                if (child == null)
                    throw new ArgumentException("No node '" + name + "' below '" + node.DisplayUrl + "'.");
                node = child;
            }
            return node as ExplorerNode;
        }

        /// <summary>Builds a connection node from its XML: the class named by NodeType, with a constructor taking the XmlNode.</summary>
        public static Node CreateNode(XmlNode connectionXml)
        {
            XmlAttribute nodeType = connectionXml.Attributes["NodeType"];
            if (nodeType == null)
                throw new ArgumentException("The connection has no NodeType.");
            Type type = ResolveType(nodeType.Value);
            return (Node)Activator.CreateInstance(type, connectionXml);
        }

        internal static Type ResolveType(string assemblyQualifiedName)
        {
            Type type = Type.GetType(assemblyQualifiedName, false);
            if (type != null)
                return type;
            string[] parts = assemblyQualifiedName.Split(',');
            string typeName = parts[0].Trim();
            if (parts.Length > 1)
            {
                try
                {
                    type = Assembly.Load(parts[1].Trim()).GetType(typeName, false);
                }
                catch (System.IO.IOException)
                {
                }
            }
            if (type == null)
                type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null);
            if (type == null)
                throw new TypeLoadException("Unknown node type " + assemblyQualifiedName);
            return type;
        }
    }
}
