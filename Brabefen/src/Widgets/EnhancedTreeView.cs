using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace Brabefen.Widgets
{
    /// <summary>A tree view that can keep several nodes selected (Ctrl+click) when MultiSelectEnabled.</summary>
    public class EnhancedTreeView : TreeView
    {
        /// <summary>Whether a node may join the current multiple selection.</summary>
        public delegate bool AllowSelectionDelegate(TreeNode node, ReadOnlyCollection<TreeNode> selectedNodes);

        private readonly List<TreeNode> m_selectedNodes = new List<TreeNode>();

        public bool MultiSelectEnabled { get; set; }

        public AllowSelectionDelegate MultiSelectLimitationMethod { get; set; }

        public ReadOnlyCollection<TreeNode> SelectedNodes
        {
            get { return m_selectedNodes.AsReadOnly(); }
        }

        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            bool add = MultiSelectEnabled && (ModifierKeys & Keys.Control) == Keys.Control && e.Node != null &&
                (MultiSelectLimitationMethod == null || MultiSelectLimitationMethod(e.Node, SelectedNodes));
            foreach (TreeNode node in m_selectedNodes)
                node.BackColor = BackColor;
            if (!add)
                m_selectedNodes.Clear();
            if (e.Node != null && !m_selectedNodes.Contains(e.Node))
                m_selectedNodes.Add(e.Node);
            if (m_selectedNodes.Count > 1)
                foreach (TreeNode node in m_selectedNodes)
                    node.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
            base.OnAfterSelect(e);
        }
    }
}
