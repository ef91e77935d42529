using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.UI.WinForms.Explorer;
using Brabefen.Widgets;

namespace Brabefen.UI.WinForms.Widgets
{
    /// <summary>The explorer tree over a collection of connection nodes.</summary>
    public class ExplorerControl : UserControl, HasSelectableObjects
    {
        public delegate void SelectedNodeChangedHandler(ReadOnlyCollection<ExplorerTreeNode> selectedNodes);

        private readonly EnhancedTreeView w_treeView = new EnhancedTreeView { Dock = DockStyle.Fill, HideSelection = false };
        private readonly List<Type> m_nodeTypeFilter = new List<Type>();
        private NodeCollection m_dataSource;

        public event SelectedNodeChangedHandler SelectedNodeChanged;

        public ExplorerControl()
        {
            Controls.Add(w_treeView);
            w_treeView.BeforeExpand += (s, e) => ((ExplorerTreeNode)e.Node).LoadChildren();
            w_treeView.AfterSelect += (s, e) =>
            {
                if (SelectedNodeChanged != null)
                    SelectedNodeChanged(SelectedNodes);
            };
            Actions = new Brabefen.Actions.Action[0];
        }

        public NodeCollection DataSource
        {
            get { return m_dataSource; }
            set
            {
                m_dataSource = value;
                Redraw();
            }
        }

        public Brabefen.Actions.Action[] Actions { get; set; }

        /// <summary>Node types the tree leaves out.</summary>
        public List<Type> NodeTypeFilter
        {
            get { return m_nodeTypeFilter; }
        }

        public bool MultiSelectEnabled
        {
            get { return w_treeView.MultiSelectEnabled; }
            set { w_treeView.MultiSelectEnabled = value; }
        }

        public EnhancedTreeView.AllowSelectionDelegate MultiSelectLimitationMethod
        {
            get { return w_treeView.MultiSelectLimitationMethod; }
            set { w_treeView.MultiSelectLimitationMethod = value; }
        }

        public bool CheckBoxes
        {
            get { return w_treeView.CheckBoxes; }
            set { w_treeView.CheckBoxes = value; }
        }

        public override ContextMenuStrip ContextMenuStrip
        {
            get { return base.ContextMenuStrip; }
            set
            {
                base.ContextMenuStrip = value;
                w_treeView.ContextMenuStrip = value;
            }
        }

        public ExplorerTreeNode SelectedNode
        {
            get { return w_treeView.SelectedNode as ExplorerTreeNode; }
        }

        public ReadOnlyCollection<ExplorerTreeNode> SelectedNodes
        {
            get { return w_treeView.SelectedNodes.OfType<ExplorerTreeNode>().ToList().AsReadOnly(); }
        }

        public IXMLAbleList SelectedObjects
        {
            get { return new NodeCollection(SelectedNodes.Select(n => n.Node)); }
        }

        HasSelectableObjects HasSelectableObjects.FocusedSelectableContainer
        {
            get { return null; }
        }

        /// <summary>Builds the tree again from the data source.</summary>
        public void Redraw()
        {
            w_treeView.BeginUpdate();
            w_treeView.Nodes.Clear();
            if (m_dataSource != null)
                foreach (Node node in m_dataSource.Where(n => !m_nodeTypeFilter.Any(t => t.IsInstanceOfType(n))))
                    w_treeView.Nodes.Add(new ExplorerTreeNode(node));
            w_treeView.EndUpdate();
        }

        /// <summary>Selects the tree node at each location, expanding the nodes above it.</summary>
        public void NavigateToLocation(IEnumerable<Location> locations)
        {
            foreach (Location location in locations)
            {
                ExplorerTreeNode treeNode = Find(w_treeView.Nodes, location);
                if (treeNode != null)
                    w_treeView.SelectedNode = treeNode;
            }
        }

        public void NavigateToLocation(Location location)
        {
            NavigateToLocation(new[] { location });
        }

        private static ExplorerTreeNode Find(TreeNodeCollection nodes, Location location)
        {
            foreach (ExplorerTreeNode treeNode in nodes.OfType<ExplorerTreeNode>())
            {
                string path = treeNode.Node.Path ?? "";
                if (string.Equals(path, location.Path, StringComparison.OrdinalIgnoreCase))
                    return treeNode;
                if (location.Path.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))
                {
                    treeNode.LoadChildren();
                    treeNode.Expand();
                    ExplorerTreeNode found = Find(treeNode.Nodes, location);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }
    }

    /// <summary>The explorer tree as the application control hosts it.</summary>
    public class ExplorerControlWithNavigation : ExplorerControl
    {
    }
}
