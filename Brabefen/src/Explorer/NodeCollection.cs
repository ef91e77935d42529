using System.Collections.Generic;
using Brabefen.Actions;

namespace Brabefen.Explorer
{
    /// <summary>A list of nodes that an action can take as its source or target.</summary>
    public class NodeCollection : List<Node>, IXMLAbleList
    {
        public NodeCollection()
        {
        }

        public NodeCollection(IEnumerable<Node> nodes) : base(nodes)
        {
        }

        /// <summary>Raised by AddNode and RemoveNode.</summary>
        public event System.ComponentModel.CollectionChangeEventHandler OnCollectionChanged;

        public void AddNode(Node node)
        {
            Add(node);
            if (OnCollectionChanged != null)
                OnCollectionChanged(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Add, node));
        }

        public void RemoveNode(Node node)
        {
            Remove(node);
            if (OnCollectionChanged != null)
                OnCollectionChanged(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Remove, node));
        }

        object IXMLAbleList.this[int index]
        {
            get { return this[index]; }
        }
    }
}
