using System.Collections.Generic;

namespace Brabefen.Explorer
{
    public enum NodeCollectionChangeType
    {
        NodeAdded,
        NodeRemoved,
        Cleared
    }

    public delegate void NodeCollectionChangedHandler(NodeCollectionChangeType changeType, Node changedNode);

    /// <summary>Items of a list (or of one folder in it) that an items view shows; changes made through it are announced.</summary>
    public class ListItemCollection : NodeCollection
    {
        private readonly List m_parentList;

        public event NodeCollectionChangedHandler OnNodeCollectionChanged;

        public ListItemCollection(List parentList, Folder parentFolder, ICollection<Node> nodes) : base(nodes)
        {
            m_parentList = parentList;
            ParentFolder = parentFolder;
        }

        public virtual List ParentList
        {
            get { return m_parentList; }
        }

        public Folder ParentFolder { get; private set; }

        public bool IsReadOnly { get; set; }

        /// <summary>The kind of collection (items or versions): items views compare it before reusing their rows.</summary>
        public System.Type CollectionType
        {
            get { return GetType(); }
        }

        public new void Add(Node node)
        {
            base.Add(node);
            FireChanged(NodeCollectionChangeType.NodeAdded, node);
        }

        public new bool Remove(Node node)
        {
            bool removed = base.Remove(node);
            if (removed)
                FireChanged(NodeCollectionChangeType.NodeRemoved, node);
            return removed;
        }

        public new void Clear()
        {
            base.Clear();
            FireChanged(NodeCollectionChangeType.Cleared, null);
        }

        protected void FireChanged(NodeCollectionChangeType changeType, Node node)
        {
            NodeCollectionChangedHandler handler = OnNodeCollectionChanged;
            if (handler != null)
                handler(changeType, node);
        }
    }

    /// <summary>The stored versions of one list item.</summary>
    public class ListItemVersionCollection : ListItemCollection
    {
        public ListItemVersionCollection(ListItem parentItem, List parentList, Folder parentFolder, ICollection<Node> nodes)
            : base(parentList, parentFolder, nodes)
        {
            ParentItem = parentItem;
        }

        public ListItem ParentItem { get; private set; }
    }
}
