// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Navigation
{
    /// <summary>The children of one navigation node.</summary>
    public class SPNavigationNodeCollection : System.Collections.Generic.List<SPNavigationNode>
    {
        internal SPNavigationNodeCollection(SPNavigationNode parent) { Parent = parent; }

        public SPNavigationNode Parent { get; private set; }
        public SPNavigation Navigation { get { return Parent.Navigation; } }

        public SPNavigationNode AddAsFirst(SPNavigationNode node) { return Insert(0, node); }
        public SPNavigationNode AddAsLast(SPNavigationNode node) { return Insert(Count, node); }

        /// <summary>Adds the node after <paramref name="previousNode"/>, a node of this collection.</summary>
        public SPNavigationNode Add(SPNavigationNode node, SPNavigationNode previousNode)
        {
            int index = IndexOf(previousNode);
            if (index < 0) throw new ArgumentException("The previous node is not in this collection.", "previousNode");
            return Insert(index + 1, node);
        }

        public void Delete(SPNavigationNode node)
        {
            if (!Remove(node)) throw new ArgumentException("The node is not in this collection.", "node");
            node.Parent = null;
        }

        private new SPNavigationNode Insert(int index, SPNavigationNode node)
        {
            if (node == null) throw new ArgumentNullException("node");
            if (node.Parent != null) throw new InvalidOperationException("The node is already in a navigation.");
            node.Parent = Parent;
            SetNavigation(node, Navigation);
            base.Insert(index, node);
            return node;
        }

        private static void SetNavigation(SPNavigationNode node, SPNavigation navigation)
        {
            node.Navigation = navigation;
            if (node.Id == 0 && navigation != null) node.Id = navigation.NextNodeId();
            foreach (SPNavigationNode child in node.Children) SetNavigation(child, navigation);
        }
    }
}
