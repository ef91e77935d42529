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

        object IXMLAbleList.this[int index]
        {
            get { return this[index]; }
        }
    }
}
