using System.Collections.Generic;
using System.Windows.Forms;
using Brabefen.Explorer;

namespace Brabefen.UI.WinForms.Widgets
{
    /// <summary>Shows a set of nodes as a tree (children load when expanded) and returns the one picked.</summary>
    public class NodeChooserDialog : SimpleDialog
    {
        private readonly Label m_message = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(8) };
        private readonly TreeView m_tree = new TreeView { Dock = DockStyle.Fill };
        private IEnumerable<Node> m_dataSource;

        public NodeChooserDialog()
        {
            Height = 420;
            Rows.Visible = false;
            Controls.Add(m_tree);
            Controls.Add(m_message);
            m_tree.BringToFront();
            m_tree.BeforeExpand += (s, e) => Fill(e.Node.Nodes, ((Node)e.Node.Tag).Children);
            m_tree.AfterSelect += (s, e) => OkButton.Enabled = true;
            OkButton.Enabled = false;
        }

        public string Message
        {
            get { return m_message.Text; }
            set { m_message.Text = value; }
        }

        public IEnumerable<Node> DataSource
        {
            get { return m_dataSource; }
            set
            {
                m_dataSource = value;
                Fill(m_tree.Nodes, value);
            }
        }

        public Node SelectedNode
        {
            get { return m_tree.SelectedNode == null ? null : (Node)m_tree.SelectedNode.Tag; }
        }

        private static void Fill(TreeNodeCollection treeNodes, IEnumerable<Node> nodes)
        {
            treeNodes.Clear();
            if (nodes == null)
                return;
            foreach (Node node in nodes)
            {
                TreeNode treeNode = treeNodes.Add(node.DisplayName ?? node.Name);
                treeNode.Tag = node;
                treeNode.Nodes.Add("...");
            }
        }
    }
}
