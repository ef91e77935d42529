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

        public virtual void Dispose()
        {
        }
    }
}
