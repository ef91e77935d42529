using System;
using System.Collections.Generic;

namespace Brabefen.Explorer
{
    /// <summary>A node of the explorer tree (connection, site, list, folder, item, version).</summary>
    public abstract class Node : IDisposable
    {
        public virtual string Name { get; set; }

        public virtual string DisplayName
        {
            get { return Name; }
        }

        /// <summary>Address of the node at its source (server-relative for SharePoint).</summary>
        public virtual string Url { get; set; }

        public virtual string DisplayUrl
        {
            get { return Url; }
        }

        /// <summary>Where the node sits in the tree: its parent's path and its own name.</summary>
        public virtual string Path
        {
            get { return Parent == null ? Name : Parent.Path + "/" + Name; }
        }

        public Node Parent { get; set; }

        /// <summary>Child nodes, or null for a leaf.</summary>
        public virtual IEnumerable<Node> Children
        {
            get { return null; }
        }

        /// <summary>The connection node this node is reached through (itself for a connection).</summary>
        public virtual Connection Connection
        {
            get
            {
                Node node = this;
                while (node != null && !(node is Connection))
                    node = node.Parent;
                return (Connection)node;
            }
        }

        /// <summary>Whether the node's source can be reached.</summary>
        public virtual ConnectionStatus Status
        {
            get { return ConnectionStatus.Connected; }
        }

        /// <summary>The Metabase record this node stands for, or null.</summary>
        public virtual Brabefen.Metabase.Record Record
        {
            get { return this as Brabefen.Metabase.Record; }
        }

        /// <summary>The node's columns: its public browsable properties, as platform properties.</summary>
        public virtual System.ComponentModel.PropertyDescriptorCollection GetProperties()
        {
            var properties = new System.ComponentModel.PropertyDescriptorCollection(null);
            foreach (System.ComponentModel.PropertyDescriptor property in System.ComponentModel.TypeDescriptor.GetProperties(this, true))
                properties.Add(new NodePropertyDescriptor(property, MetabasePDTarget.PLATFORM_SPECIFIC));
            return properties;
        }

        /// <summary>An address a browser can show for the node, or null.</summary>
        public virtual string LinkableUrl
        {
            get { return null; }
        }

        /// <summary>Where the node sits, to find it again in an explorer tree.</summary>
        public Location Location
        {
            get { return new Location(Path); }
        }

        /// <summary>Raised when the node's children were read again or changed.</summary>
        public event NodeChildrenChangedHandler ChildrenChanged;

        protected void FireChildrenChanged()
        {
            NodeChildrenChangedHandler handler = ChildrenChanged;
            if (handler != null)
                handler();
        }

        /// <summary>The XML that rebuilds the node (connections only; null for others).</summary>
        public virtual string XML
        {
            get { return null; }
        }

        /// <summary>Drops the children read so far, so that the next read goes to the source again.</summary>
        public virtual void ReleaseChildren()
        {
        }

        /// <summary>Reads the children from the source now.</summary>
        public virtual void FetchChildren()
        {
            if (Children != null)
                Children.GetEnumerator().MoveNext();
        }

        /// <summary>The node below this one at a '/'-separated path of child names or URLs; null if there is none.</summary>
        public virtual Node GetNodeByPath(string path)
        {
            string[] parts = (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return this;
            for (int i = parts.Length; i > 0 && Children != null; i--)
            {
                string head = string.Join("/", parts, 0, i);
                foreach (Node child in Children)
                {
                    if (string.Equals(child.Name, head, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals((child.Url ?? "").Trim('/'), head, StringComparison.OrdinalIgnoreCase))
                        return child.GetNodeByPath(string.Join("/", parts, i, parts.Length - i));
                }
            }
            return null;
        }

        public virtual void Dispose()
        {
        }
    }
}
