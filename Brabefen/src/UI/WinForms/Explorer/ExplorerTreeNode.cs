using System.Windows.Forms;
using Brabefen.Explorer;

namespace Brabefen.UI.WinForms.Explorer
{
    /// <summary>A tree node showing an explorer node; its children are read when it is first expanded.</summary>
    public class ExplorerTreeNode : TreeNode
    {
        private bool m_childrenLoaded;

        public ExplorerTreeNode(Node node) : base(node.DisplayName ?? node.Name ?? "")
        {
            Node = node;
            if (node.Children != null)
                Nodes.Add(new TreeNode());
        }

        public Node Node { get; private set; }

        /// <summary>Builds the child tree nodes from the node's children (once, or again after Reload).</summary>
        public void LoadChildren()
        {
            if (m_childrenLoaded)
                return;
            m_childrenLoaded = true;
            Nodes.Clear();
            if (Node.Children == null)
                return;
            foreach (Node child in Node.Children)
            {
                if (child.Parent == null)
                    child.Parent = Node;
                Nodes.Add(new ExplorerTreeNode(child));
            }
        }

        public void Reload()
        {
            m_childrenLoaded = false;
            Text = Node.DisplayName ?? Node.Name ?? "";
            LoadChildren();
        }
    }
}
