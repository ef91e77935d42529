using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.DataStructures;
using Brabefen.Explorer;
using Brabefen.UI.WinForms.Explorer;
using Brabefen.Widgets;

namespace Brabefen.UI.WinForms
{
    /// <summary>The main control of a desktop program: an explorer over connections and the views that follow its selection.</summary>
    public abstract class ApplicationControl : UserControl, HasSelectableObjects
    {
        /// <summary>Raised when the node the program points at changes.</summary>
        public event Brabefen.UI.WinForms.Widgets.LocationBar.SelectedNodeChangedHandler CurrentNodeChanged;

        public abstract IXMLAbleList SelectedObjects { get; }
        public abstract IDataConverter<object, string> ItemsViewDataConverter { get; set; }
        public abstract NodeCollection DataSource { get; set; }
        public abstract Brabefen.Actions.Action[] Actions { get; set; }
        public abstract List<Type> NodeTypeFilter { get; }
        public abstract ExplorerTreeNode SelectedNode { get; }
        public abstract ReadOnlyCollection<ExplorerTreeNode> SelectedNodes { get; }
        public abstract bool ExplorerMultiSelectEnabled { get; set; }
        public abstract EnhancedTreeView.AllowSelectionDelegate ExplorerMultiSelectLimitationMethod { get; set; }
        public abstract bool ShowExplorerCheckBoxes { get; set; }
        public abstract void NavigateToLocation(Location location);
        public abstract void NavigateToLocation(IEnumerable<Location> locations);
        public abstract void Redraw();

        public virtual HasSelectableObjects FocusedSelectableContainer
        {
            get { return null; }
        }

        protected void FireSelectedNodeChanged(Node node)
        {
            var handler = CurrentNodeChanged;
            if (handler != null)
                handler(node);
        }
    }
}
