/*
 * Hosts a tree explorer and a set of tabs that follow its selection. Choosing a single tree node
 * rebuilds the tab strip for that node, and switching tabs loads what the visible tab needs: the
 * node's own items, its children fetched on a worker thread and marshalled back through
 * FillItemsView, or a browser preview of its URL. A location bar is kept pointing at the node or
 * list item last chosen, while m_locPrevious and m_bSelectingNode pull the tree selection back
 * whenever it changes under a non-explorer tab. m_bUpdatingItemsList and m_previousItemsListNode
 * keep a single ChildrenChanged subscription on the watched node. The static GUIService lets
 * outside code veto browser navigation, and BuildToolStripImportMenu builds an import menu from
 * the tree selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Forms;
using Brabefen;
using Brabefen.Actions;
using Brabefen.DataStructures;
using Brabefen.Explorer;
using Brabefen.Metabase;
using Brabefen.UI.Standard.Explorer;
using Brabefen.UI.WinForms;
using Brabefen.UI.WinForms.Actions;
using Brabefen.UI.WinForms.Explorer;
using Brabefen.UI.WinForms.Widgets;

namespace Brabefen.UI.Metabase.Explorer
{
    /// <summary>
    /// This is the base control for all control that have a combination of an Explorer and local items view
    /// It is intended as a starting point
    /// </summary>
    public class MetabaseApplication : ApplicationControl
    {
        public MetabaseApplication()
        {
            InitializeComponent();

            // Must follow InitializeComponent, because Initialize attaches handlers to w_itemsView
            // and w_locationBar and fills w_tabPageMetabaseItemsView, all of which the designer
            // code creates.
            Initialize();
        }

        public override IXMLAbleList SelectedObjects
        {
            get 
            { 
                // Answers from whichever view is on the visible tab; the browser tab, or no
                // selected tab, falls through to null.
                if (w_tabsMetabaseExplorer.SelectedTab == w_tabPageExplorerView)
                { 
                    return this.w_explorerControl.SelectedObjects; 
                }
                else if (w_tabsMetabaseExplorer.SelectedTab == w_tabPageMetabaseItemsView)
                {
                    return w_itemsViewControlMetabase.SelectedObjects;
                }
                else if (w_tabsMetabaseExplorer.SelectedTab == w_tabPageItemsView)
                {
                    return this.w_itemsView.SelectedObjects;
                }

                return null;
            }
        }

        #region initialization

        private void Initialize()
        {
            this.SuspendLayout();
            // The metabase items view is built here rather than in the designer code and joins its
            // tab page while layout is suspended.
            w_itemsViewControlMetabase = new MetabaseItemsViewControlFull();
            FormatMetabaseItemsViewControlFull(w_itemsViewControlMetabase, new ItemsViewControlFull.SelectedListItemChangedHandler(this.On_itemsViewControlMetabase_SelectedListItemsChanged));
            w_tabPageMetabaseItemsView.Controls.Add(w_itemsViewControlMetabase);

            // Wire up the items view  events
            w_itemsView.SelectedListItemsChanged += new ItemsViewControlFull.SelectedListItemChangedHandler(w_itemsView_SelectedListItemsChanged);
            // Choices made in the location bar go to FireSelectedNodeChanged on the base class,
            // separately from the explorer's own SelectedNodeChanged route handled further down.
            w_locationBar.SelectedNodeChanged += new LocationBar.SelectedNodeChangedHandler(this.FireSelectedNodeChanged);
           
            this.ResumeLayout();
        }

        private void w_itemsView_SelectedListItemsChanged(ListItemCollection items)
        {
            // Selection events may be raised off the UI thread; Invoke re-enters this method
            // synchronously on the control's thread, and the original call then returns so the
            // work is not done twice.
            if (this.InvokeRequired)
            {
                System.Action<ListItemCollection> invoker = new System.Action<ListItemCollection>(w_itemsView_SelectedListItemsChanged);
                this.Invoke(invoker, items);
                return;
            }

            // Only the child-items tab drives the location bar here. With exactly one item
            // selected, the bar shows that item (null if it is not a Node); with none or several,
            // e.g. three rows Ctrl-selected, it falls back to the tree's selected node, or null
            // when the tree has none.
            if (this.w_tabsMetabaseExplorer.SelectedTab  == this.w_tabPageItemsView)
            {
                if (items == null || items.Count != 1)
                {
                    this.w_locationBar.Node = this.w_explorerControl.SelectedNode != null ? this.w_explorerControl.SelectedNode.Node : null;
                }
                else
                {
                    this.w_locationBar.Node = items[0] as Node;
                }
            }
        }

        protected static void FormatMetabaseItemsViewControlFull(MetabaseItemsViewControlFull itemsViewControlFull, ItemsViewControlFull.SelectedListItemChangedHandler listChangedHandler)
        {
            // A null control is ignored and gets no handler. The -1 refresh interval matches the
            // initial m_itemsViewAutoRefreshInterval, so the property and the control start out in
            // agreement.
            if (itemsViewControlFull != null)
            {
                itemsViewControlFull.AllowPropertyManagement = true;
                itemsViewControlFull.AutoRefreshInterval = -1;
                itemsViewControlFull.DataSource = null;
                itemsViewControlFull.Dock = DockStyle.Fill;
                itemsViewControlFull.ItemsViewContextMenu = null;
                itemsViewControlFull.Name = "w_itemsViewControlMetabase";
                itemsViewControlFull.TabIndex = 0;
                itemsViewControlFull.ViewFields = null;

                // Attached with +=, so running this twice on the same control would raise the
                // handler twice per selection change.
                itemsViewControlFull.SelectedListItemsChanged += listChangedHandler;
            }
        }

        #endregion

        #region overriden properties
        /// <summary>
        /// The getter reports this field rather than reading the control back; the setter pushes
        /// the value to w_itemsViewControlMetabase only, never to w_itemsView.
        /// </summary>
        private int m_itemsViewAutoRefreshInterval = -1;
        public int ItemsViewAutoRefreshInterval
        {
            get { return m_itemsViewAutoRefreshInterval; }
            set
            { m_itemsViewAutoRefreshInterval = value; w_itemsViewControlMetabase.AutoRefreshInterval = m_itemsViewAutoRefreshInterval; }
        }

        /// <summary>
        /// Applies to the child-items view w_itemsView only; the metabase items view is not
        /// touched.
        /// </summary>
        public override IDataConverter<object, string> ItemsViewDataConverter
        { get { return this.w_itemsView.DataConverter; } set { this.w_itemsView.DataConverter = value; } }

        public override ContextMenuStrip ContextMenuStrip
        {
            get
            {
                return base.ContextMenuStrip;
            }
            set
            {
                base.ContextMenuStrip = value;
                w_explorerControl.ContextMenuStrip = value;
                w_itemsView.ContextMenuStrip = value;
                w_itemsViewControlMetabase.ContextMenuStrip = value;
            }
        }
        #endregion

        #region GUIService methods

        /// <summary>
        /// Static, so one subscription list serves every instance of this control in the process,
        /// and a subscriber stays referenced until it removes itself.
        /// </summary>
        public static class GUIService
        {
            #region events
            private static event BrowserNavigateEventHandler m_browserNavigateEvent;
            public static event BrowserNavigateEventHandler BrowserNavigate
            {
                add
                {
                    m_browserNavigateEvent += value;
                }
                remove
                {
                    m_browserNavigateEvent -= value;
                }
            }
            #endregion

            public static bool FireBrowserNavigate(WebBrowser browser, Node node, string url)
            {
                // With no subscribers nothing can cancel, so false tells the caller to navigate on
                // its own.
                if (m_browserNavigateEvent != null)
                {
                    BrowserNavigateEventArgs args = new BrowserNavigateEventArgs(node, url);
                    m_browserNavigateEvent(browser, args);
                    // Every handler sees the same args object, with the browser as sender;
                    // whatever IsCanceled holds after the last handler runs is returned, and true
                    // makes the caller skip Browser.Navigate.
                    return args.IsCanceled;
                }

                return false;
            }
        }
        #endregion

        #region properties

        /// <summary>
        /// Gets the 'metabase items view' tab page, which shows the items of the
        /// currently selected tree node.
        /// </summary>
        protected System.Windows.Forms.TabPage MetabaseItemsViewTabPage
        {
            get { return w_tabPageMetabaseItemsView; }
        }
        #endregion

        /// <summary>
        /// Sets the Explorer control's data source.
        /// </summary>
        public override NodeCollection DataSource
        {
            get
            {
                return w_explorerControl.DataSource;
            }
            set
            {
                // The handler is removed from the old collection before the swap and added to the
                // new one afterwards, so only the current collection reaches
                // OnExplorerCollectionChanges. Moving from collection A to collection B leaves A
                // with no handler from this control, and assigning null simply detaches.
                if (w_explorerControl.DataSource != null)
                {
                    w_explorerControl.DataSource.OnCollectionChanged -= DataSource_OnCollectionChanged;
                }

                w_explorerControl.DataSource = value;

                if (w_explorerControl.DataSource != null)
                {
                    w_explorerControl.DataSource.OnCollectionChanged += DataSource_OnCollectionChanged;
                }
            }
        }

        /// <summary>
        /// Handles when the collection of this control changes.
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="e">The event arguments.</param>
        private void DataSource_OnCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e)
        {
            OnExplorerCollectionChanges(e);
        }

        /// <summary>
        /// Sets the explorer control's node action filter.
        /// </summary>
        public override Brabefen.Actions.Action[] Actions
        {
            get { return w_explorerControl.Actions; }
            set { w_explorerControl.Actions = value; }
        }
        
        /// <summary>
        /// Gets the Node types that are filtered out of the view.  Visible on the interface through Brabefen.UI.WinForms.Widgets.ExplorerControl
        /// </summary>
        public override System.Collections.Generic.List<Type> NodeTypeFilter
        {
            get { return w_explorerControl.NodeTypeFilter; }
        }
        /// <summary>
        /// Gets the selected node in the explorer control.
        /// </summary>
        public override ExplorerTreeNode SelectedNode
        {
            get { return w_explorerControl.SelectedNode; }
        }

        /// <summary>
        /// Gets the selected nodes in the explorer control.
        /// </summary>
        public override System.Collections.ObjectModel.ReadOnlyCollection<ExplorerTreeNode> SelectedNodes
        {
            get { return w_explorerControl.SelectedNodes; }
        }

        /// <summary>
        /// Gets or sets whether the explorer control supports multi-selecting
        /// </summary>
        public override bool ExplorerMultiSelectEnabled
        {
            get
            {
                return this.w_explorerControl.MultiSelectEnabled;
            }
            set
            {
                this.w_explorerControl.MultiSelectEnabled = value;
            }
        }

        /// <summary>
        /// Gets or sets the function used to determine when tree nodes are allowed to be selected.
        /// </summary>
        public override Brabefen.Widgets.EnhancedTreeView.AllowSelectionDelegate ExplorerMultiSelectLimitationMethod
        {
            get
            {
                return this.w_explorerControl.MultiSelectLimitationMethod;
            }
            set
            {
                this.w_explorerControl.MultiSelectLimitationMethod = value;
            }
        }

        /// <summary>
        /// Gets or sets whether explorer tree node check boxes are to be shown.
        /// </summary>
        public override bool ShowExplorerCheckBoxes
        {
            get
            {
                return this.w_explorerControl.CheckBoxes;
            }
            set
            {
                this.w_explorerControl.CheckBoxes = value;
            }
        }

        #region implemented/overridden methods

        public override void NavigateToLocation(Brabefen.Explorer.Location location)
        {
            // Wraps the single location in an array so both overloads share the tab switch made in
            // the collection overload.
            this.NavigateToLocation(new Brabefen.Explorer.Location[] { location });
        }

        public override void NavigateToLocation(IEnumerable<Brabefen.Explorer.Location> locations)
        {
            TabPage lastTabSelected = w_tabsMetabaseExplorer.SelectedTab;
            // The explorer tab must be selected first.
            // On_explorerControlMetabase_SelectedNodeChanged rebuilds the tabs only while that tab
            // is showing; under any other tab it would navigate back to m_locPrevious and undo
            // this navigation. The switch also raises SelectedIndexChanged and so runs
            // OnSelectedTabChanged.
            w_tabsMetabaseExplorer.SelectedTab = w_tabPageExplorerView;
            w_explorerControl.NavigateToLocation(locations);
        }


        public void BuildToolStripImportMenu(ActionPaletteControl actionPaletteControl, ActionCollection actions, ToolStripDropDownButton tsddbImport)
        {
            // The menu is rebuilt from scratch on every call, with the palette's HostingControl
            // set to the tree control.
            tsddbImport.DropDownItems.Clear();
            actionPaletteControl.HostingControl = this.w_explorerControl;

            // At most one node reaches the applicability check: the first selected object, and
            // only if it is a Node. With three nodes selected only the first counts; with nothing
            // selected, or a first object that is not a Node, the collection stays empty.
            NodeCollection selectedObjects = new NodeCollection();
            if (w_explorerControl.SelectedObjects != null && w_explorerControl.SelectedObjects.Count > 0)
            {
                Node node = w_explorerControl.SelectedObjects[0] as Node;
                if ( node != null )
                {
                    selectedObjects.Add(node);
                }
            }
            // Reassigning the parameter changes only the local reference, so the caller's
            // ActionCollection is left as passed in; an empty XMLAbleList is given alongside the
            // node selection.
            actions = actions.GetApplicableActions(new XMLAbleList(), selectedObjects);
            actionPaletteControl.AddMenus(tsddbImport.DropDownItems, actions, true);
            // The button is disabled whenever no applicable action produced a menu item.
            tsddbImport.Enabled = (tsddbImport.DropDownItems.Count > 0);
        }

        /// <summary>
        /// Compare two list item collections to see if they are different.
        /// The count of the items as well as the item ID's are compared.
        /// </summary>
        /// <param name="dataSourceA">The original datasource</param>
        /// <param name="dataSourceB">The new data source</param>
        /// <returns>True if the data sources differ; otherwise, false.</returns>
        public static bool DataSourcesDiffer(ListItemCollection dataSourceA, ListItemCollection dataSourceB)
        {
            // If neither data source is valid, then they are not different.
            if ((dataSourceA == null) && (dataSourceB == null))
            {
                return false;
            }
            // If one data source is not valid and the other is, then they are different.
            else if ((dataSourceA == null) || (dataSourceB == null))
            {
                return true;
            }

            // Collections with different CollectionType values differ even when they hold the same
            // items.
            if (dataSourceA.CollectionType != dataSourceB.CollectionType)
                return true;

            // If the data sources have different counts, then they are different.
            if (dataSourceA.Count != dataSourceB.Count)
            {
                return true;
            }

            // If for any index in the items, the items have different internal
            // ID's, then they are different.
            for (int index = 0; index < dataSourceA.Count; index++)
            {
                try
                {
                    // Items are compared in pairs by position. Two Records compare by ID: A = [ID
                    // 5, ID 7] and B = [ID 5, ID 8] differ at index 1 and return true, and the
                    // same IDs in a different order also differ.
                    if ((dataSourceA[index] is Record) && (dataSourceB[index] is Record))
                    {
                        if (((Record)dataSourceA[index]).ID != ((Record)dataSourceB[index]).ID)
                        {
                            return true;
                        }
                    }
                    else if ((dataSourceA[index] is ExplorerNode) && (dataSourceB[index] is ExplorerNode))
                    {
                        // Two ExplorerNodes differ when either one has no Record, or has a Record
                        // whose Exists() is false, even if both wrap the same record. They match
                        // only when both records exist and have equal IDs.
                        if ((((ExplorerNode)dataSourceA[index]).Record == null) ||
                            (((ExplorerNode)dataSourceB[index]).Record == null))
                        {
                            return true;
                        }
                        else if ((!((ExplorerNode)dataSourceA[index]).Record.Exists()) ||
                                (!((ExplorerNode)dataSourceB[index]).Record.Exists()))
                        {
                            return true;
                        }
                        else if (((ExplorerNode)dataSourceA[index]).Record.ID !=
                            ((ExplorerNode)dataSourceB[index]).Record.ID)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // Any other pairing, such as a Record beside an ExplorerNode or two items
                        // of another type, counts as a difference, so collections holding such
                        // items compare equal only when they are empty.
                        return true;
                    }
                }
                catch (Exception)
                {
                    // A throw from an indexer, a cast or Exists() is reported as a difference
                    // rather than passed up.
                    return true;
                }
            }

            // Reached only when every position matched, which includes two empty collections with
            // the same CollectionType.
            return false;
        }


        /// <summary>
        /// This event will occur when the explorer control recieves an event that it needs to refresh the current node
        /// Add actions to refresh the currently selected node(s) if you need to as well
        /// </summary>
        public override void Redraw()
        {
            // Only the tree is redrawn; the items views and the browser keep their contents until
            // a tab switch or a selection change refreshes them.
            w_explorerControl.Redraw();
        }
        #endregion

        #region addtional events

        /// <summary>
        /// Occurs when a node is selected.
        /// </summary>
        public event ExplorerControl.SelectedNodeChangedHandler SelectedNodeChanged;
        private void On_tabsMetabaseExplorer_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnSelectedTabChanged();
        }
        #endregion

        #region protected methods

        private void w_tabsMetabaseExplorer_Deselecting(object sender, TabControlCancelEventArgs e)
        {
            // Runs before the child-items tab loses focus. The view is cleared, and if its
            // collection's parent folder is an ExplorerNode that node is disposed, so the next
            // visit starts from an empty view and fetches again in OnSelectedTabChanged.
            if (e.TabPage == this.w_tabPageItemsView)
            {
                ListItemCollection oldCol = w_itemsView.DataSource;
                
                if (oldCol != null)
                {
                    w_itemsView.ClearItemsView();
                    if (oldCol.ParentFolder is ExplorerNode)
                    {
                        ((ExplorerNode)oldCol.ParentFolder).Dispose();
                    }
                    oldCol = null;
                }
            }
        }

        /// <summary>
        /// Handler when the selected tab changes to manage some rendering needs
        /// </summary>
        protected virtual void OnSelectedTabChanged()
        {
            // The selection is read once here for the final branch; the other branches read it
            // again or use the location bar.
            ExplorerTreeNode selectedNode = w_explorerControl.SelectedNode;

            // Update the 'metabase items view' tab with the contents of the selected
            // metabase tree node if this is the current tab (this ensures items are
            // only fetched when they need to be).
            if (w_tabsMetabaseExplorer.SelectedTab == w_tabPageMetabaseItemsView)
            {
                // Items are fetched only for the tab that is showing, so switching away and back
                // queries the node again each time.
                UpdateItemsListFromExplorerTreeNode(w_explorerControl.SelectedNode);
            }
            // Update the 'items view' tab with the contents (children) of the 
            // currently selected node, if selected node is a folder.
            else if (w_tabsMetabaseExplorer.SelectedTab == w_tabPageItemsView)
            {
                // A selected Folder has its children fetched on a worker thread; anything else,
                // including no selection, clears the view through FillItemsView(null, null).
                if (w_explorerControl.SelectedNode != null && w_explorerControl.SelectedNode.Node is Folder)
                {
                    FetchItemsAsync((Folder)w_explorerControl.SelectedNode.Node);
                }
                else
                {
                    FillItemsView(null, null);
                }
            }
            else if (w_tabsMetabaseExplorer.SelectedTab == w_tabPageBrowser)
            {
                // The preview follows the location bar rather than the tree, so a single list item
                // chosen in an items view is what gets previewed. A null LinkableUrl skips
                // navigation, and a GUIService subscriber that cancels leaves the browser on its
                // current page.
                Node node = w_locationBar.Node;
                if (node != null && node.LinkableUrl != null)
                {
                    if (!GUIService.FireBrowserNavigate(w_browserControl.Browser, node, node.LinkableUrl))
                    {
                        w_browserControl.Browser.Navigate(node.LinkableUrl);
                    }
                }
            }
            else if (selectedNode != null && selectedNode.Node != null && selectedNode.Node.Status == ConnectionStatus.Connected)
            {
                // Reached for the explorer tab or any page not listed above. The location bar
                // moves to the tree selection only when that node reports Connected; otherwise it
                // keeps its previous node.
                w_locationBar.Node = selectedNode.Node;
            }
        }

        /// <summary>
        /// An empty hook, called for every change to the explorer's DataSource collection;
        /// subclasses override it to react.
        /// </summary>
        protected virtual void OnExplorerCollectionChanges(System.ComponentModel.CollectionChangeEventArgs e)
        {

        }

        protected void FetchItemsAsync(Folder folder)
        {
            // Each call starts its own thread with the folder as the start argument. Overlapping
            // fetches are not ordered, and each fetch that finishes replaces the view's data
            // source when its FillItemsView runs.
            System.Threading.ParameterizedThreadStart threadstart = new System.Threading.ParameterizedThreadStart(FetchItems);
            System.Threading.Thread workerThread = new System.Threading.Thread(threadstart);      
            workerThread.Start(folder);
        }

        protected void FetchItems(object folderObj)
        {
            // Runs on the thread started by FetchItemsAsync, so the argument is the Folder passed
            // there.
            Folder folder = (Folder)folderObj;
            // Never assigned in this method, so the view always receives null view fields.
            FieldCollection viewFields = null;
            ListItemCollection items = null;
            try
            {
                w_itemsView.SetStatus(ItemCollectionViewStatus.Fetching);
                items = new ListItemCollection(folder as List, folder, new List<Node>(folder.GetItems()));                
            }
            catch (Exception exc)
            {
                // On failure the error is shown and items stays null, so the lines below still
                // reset the status and clear the view instead of leaving it in the fetching state.
                FlatXtraMessageBox.Show("Error fetching items: " + exc.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            w_itemsView.SetStatus(ItemCollectionViewStatus.Displaying);

            FillItemsView(items, viewFields);
        }

        protected void FillItemsView(ListItemCollection items, FieldCollection viewFields)
        {
            // Called from worker threads. Invoke blocks the caller until the UI thread has applied
            // the values, and the caller then returns without applying them again.
            if (base.InvokeRequired)
            {
                FillItemsViewDelegate del = new FillItemsViewDelegate(FillItemsView);
                base.Invoke(del, new object[] { items, viewFields });
                return;
            }

            try
            {
                // ViewFields is set before DataSource so the new items are laid out with the new
                // fields; an exception from either assignment is swallowed and leaves the view as
                // far as it got.
                w_itemsView.ViewFields = viewFields;
                w_itemsView.DataSource = items;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Handler for when a node is selected.
        /// </summary>
        /// <param name="selectedNodes">The selected nodes.</param>
        protected void On_explorerControlMetabase_SelectedNodeChanged(ReadOnlyCollection<ExplorerTreeNode> selectedNodes)
        {
            // Ignores the nested event raised by the NavigateToLocation call below while
            // m_bSelectingNode is set. This return comes before the try, so it is the only route
            // that skips Fire_SelectedNodeChanged.
            if (m_bSelectingNode)
            {
                return;
            }

            try
            {
                // Zero or several selected nodes leave only the explorer tab. For example,
                // Ctrl-selecting two nodes removes the items and browser tabs until a single node
                // is selected again and OnSelectedExplorerNodesChanged adds them back.
                if (selectedNodes.Count != 1)
                {
                    this.w_tabsMetabaseExplorer.TabPages.Clear();
                    this.w_tabsMetabaseExplorer.TabPages.Add(w_tabPageExplorerView);
                    return;
                }

                // When another tab is showing, the tree is pulled back to m_locPrevious with
                // m_bSelectingNode set, so the tree keeps matching the displayed tab and the
                // nested selection event is ignored.
                if (this.w_tabsMetabaseExplorer.SelectedTab == this.w_tabPageExplorerView)
                {
                    this.OnSelectedExplorerNodesChanged(selectedNodes);
                }
                else if (this.m_locPrevious != null)
                {
                    this.m_bSelectingNode = true;
                    this.w_explorerControl.NavigateToLocation(this.m_locPrevious);
                    this.m_bSelectingNode = false;
                }

                ExplorerTreeNode selectedNode = this.w_explorerControl.SelectedNode;
                // Whatever the tree now shows, whether the new node or the restored one, becomes
                // the location to restore next time. A tree node without a Node sets it to null,
                // and a later change under another tab is then not pulled back.
                this.m_locPrevious = (selectedNode != null && selectedNode.Node != null) ? selectedNode.Node.Location : (Location)null;

                if (selectedNode != null)
                {
                    // The location bar and the metabase items view follow the resulting selection
                    // even on the explorer tab, where UpdateItemsListFromExplorerTreeNode only
                    // moves the ChildrenChanged subscription.
                    w_locationBar.Node = selectedNode.Node;
                    UpdateItemsListFromExplorerTreeNode(selectedNode);
                }
            }
            finally
            {
                // Raised in finally, so listeners hear about every selection change handled here,
                // including multi-selections and cases where rebuilding the tabs throws.
                this.Fire_SelectedNodeChanged();
            }
        }

        /// <summary>
        /// Handler for when a node is selected and supplies the node.
        /// </summary>
        /// <param name="selectedNodes">The selected nodes.</param>
        protected virtual void OnSelectedExplorerNodesChanged(ReadOnlyCollection<ExplorerTreeNode> selectedNodes)
        {
            // Callers must pass a non-empty collection; the handler above guarantees exactly one
            // node, and when more are given the last one is used.
            ExplorerTreeNode node = selectedNodes[selectedNodes.Count - 1];
            if (node != null && node.Node != null)
            {
                w_locationBar.Node = node.Node;

                // The switch keeps at most one items page for the view type and always removes the
                // browser page; the checks after the switch decide whether the browser page comes
                // back.
                switch (ApplicationControlHelper.GetItemsViewGivenNode(w_locationBar.Node))
                {
                    case ItemsViewType.MetabaseItemsView:
                        if (!w_tabsMetabaseExplorer.Controls.Contains(w_tabPageMetabaseItemsView))
                        {
                            w_tabsMetabaseExplorer.Controls.Add(w_tabPageMetabaseItemsView);
                        }

                        if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageItemsView))
                        {
                            w_tabsMetabaseExplorer.Controls.Remove(w_tabPageItemsView);
                        }

                        if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageBrowser))
                        {
                            w_tabsMetabaseExplorer.Controls.Remove(w_tabPageBrowser);
                        }

                        break;

                    case ItemsViewType.ItemsView:
                        if (!w_tabsMetabaseExplorer.Controls.Contains(w_tabPageItemsView))
                        {
                            w_tabsMetabaseExplorer.Controls.Add(w_tabPageItemsView);
                        }

                        if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageMetabaseItemsView))
                        {
                            w_tabsMetabaseExplorer.Controls.Remove(w_tabPageMetabaseItemsView);
                        }

                        if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageBrowser))
                        {
                            w_tabsMetabaseExplorer.Controls.Remove(w_tabPageBrowser);
                        }

                        break;

                    case ItemsViewType.None:
                    default:
                        // Remove any items views
                        if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageMetabaseItemsView))
                        {
                            w_tabsMetabaseExplorer.Controls.Remove(w_tabPageMetabaseItemsView);
                        }

                        if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageItemsView))
                        {
                            w_tabsMetabaseExplorer.Controls.Remove(w_tabPageItemsView);
                        }

                        if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageBrowser))
                        {
                            w_tabsMetabaseExplorer.Controls.Remove(w_tabPageBrowser);
                        }
                        break;
                }

                // Always remove 'Items View' tab when the selected node is not a folder
                if (!(node.Node is Folder))
                {
                    // Runs after the switch and overrides it: a non-Folder never keeps either
                    // items page, even when its view type asked for one. A Folder of type
                    // ItemsView with no URL ends with Explorer View and Items View; a non-Folder
                    // with a displayable URL ends with Explorer View and Browser View.
                    if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageItemsView))
                    {
                        w_tabsMetabaseExplorer.Controls.Remove(w_tabPageItemsView);
                    }

                    if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageMetabaseItemsView))
                    {
                        w_tabsMetabaseExplorer.Controls.Remove(w_tabPageMetabaseItemsView);
                    }
                }

                // The browser page is added only for a non-empty URL whose extension
                // BrowserControl.IsFileTypeDisplayable accepts. Controls.Add on a TabControl
                // appends the tab, so it lands after any items page added by the switch.
                if (!string.IsNullOrEmpty(node.Node.LinkableUrl) && (!w_tabsMetabaseExplorer.Controls.Contains(w_tabPageBrowser)))
                {
                    string fileType = Path.GetExtension(node.Node.LinkableUrl);
                    if (BrowserControl.IsFileTypeDisplayable(fileType))
                    {
                        w_tabsMetabaseExplorer.Controls.Add(w_tabPageBrowser);
                    }
                }

                if (string.IsNullOrEmpty(node.Node.LinkableUrl))
                {
                    // Remove the 'Browser' tab
                    if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageBrowser))
                    {
                        w_tabsMetabaseExplorer.Controls.Remove(w_tabPageBrowser);
                    }
                }
            }
            else
            {
                // A null tree node, or one without a Node, clears the bar and leaves only the
                // explorer page.
                w_locationBar.Node = null;

                // Remove any items views
                if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageMetabaseItemsView))
                {
                    w_tabsMetabaseExplorer.Controls.Remove(w_tabPageMetabaseItemsView);
                }

                if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageItemsView))
                {
                    w_tabsMetabaseExplorer.Controls.Remove(w_tabPageItemsView);
                }

                // Remove the 'Browser' tab
                if (w_tabsMetabaseExplorer.Controls.Contains(w_tabPageBrowser))
                {
                    w_tabsMetabaseExplorer.Controls.Remove(w_tabPageBrowser);
                }
            }
        }

        /// <summary>
        /// Lets FillItemsView marshal itself onto the UI thread through Invoke.
        /// </summary>
        private delegate void FillItemsViewDelegate(ListItemCollection items, FieldCollection viewFields);

        /// <summary>
        /// Lets UpdateItemsListFromExplorerTreeNode invoke itself again on the thread that owns
        /// w_itemsViewControlMetabase.
        /// </summary>
        private delegate void UpdateItemsListDeletgate(ExplorerTreeNode node);

        /// <summary>
        /// Handler for when item(s) are selected in the 'Items View' control.
        /// </summary>
        protected void On_itemsViewControlMetabase_SelectedListItemsChanged(ListItemCollection items)
        {
            OnSelectedListItemsChanged(items);
        }

        /// <summary>
        /// Handler for when items are selected. Shows the first selected
        /// node in the location bar.
        /// </summary>
        /// <param name="items">The selected items collection.</param>
        protected virtual void OnSelectedListItemsChanged(ListItemCollection items)
        {
            // Unlike the child-items handler, an empty selection or a first item that is not a
            // Node leaves the bar unchanged rather than falling back to the tree node; with
            // several rows selected the first one wins.
            if (items != null && items.Count > 0)
            {
                Node node = items[0] as Node;

                if (node != null)
                {
                    w_locationBar.Node = node;
                }
            }
        }

        /// <summary>
        /// This method is responsible for posting an event that a selected node has changed in the explorer control
        /// </summary>
        private void Fire_SelectedNodeChanged()
        {
            if (this.SelectedNodeChanged != null)
            {
                // Reports the explorer's selection as it stands when the event is raised, so after
                // a pull-back listeners see the restored node, not the one that was clicked.
                this.SelectedNodeChanged(this.w_explorerControl.SelectedNodes);
            }
        }
        #endregion

        #region private methods and handlers

        /// <summary>
        /// This is the delegate to update the item list when a node is selected.
        /// </summary>
        protected void UpdateItemsListFromExplorerTreeNode(ExplorerTreeNode

node)
        {
            // This should make sure there are no backports on this method...why is it getting called so many times?
            // More importantly, why is 'MLTabcontol::OnDeselecting' calling back here?
            if (m_bUpdatingItemsList)
            {
                // Returns at once while an update is in progress, so nested calls made during an
                // update do nothing.
                return;
            }

            // Check to see if this method is running in a foreign thread, if so invoke it on this thread
            if (this.w_itemsViewControlMetabase.InvokeRequired == true)
            {
                // Invoke runs the update on the owning thread and blocks until it finishes; the
                // flag is not set until after this hop, so the marshalled call is not turned away
                // by the guard.
                this.w_itemsViewControlMetabase.Invoke(new UpdateItemsListDeletgate(UpdateItemsListFromExplorerTreeNode), new object[] { node });
                return;
            }

            m_bUpdatingItemsList = true;

            try
            {
                // Cleanup references to the previous node being watched.
                if (m_previousItemsListNode != null)
                {
                    // Only one node is watched at a time. The old subscription is removed before
                    // the new node is hooked, so selecting the same node again does not stack
                    // ChildrenChanged handlers.
                    m_previousItemsListNode.ChildrenChanged -= new NodeChildrenChangedHandler(this.On_explorerControlMetabase_SelectedNode_ChildrenChanged);
                    m_previousItemsListNode = null;
                }

                // Save a reference to the new node in which to listen to children changes on.
                m_previousItemsListNode = node.Node;
                // The subscription moves whichever tab is showing; the ChildrenChanged handler
                // itself decides whether to refresh.
                if (m_previousItemsListNode != null)
                {
                    m_previousItemsListNode.ChildrenChanged += new NodeChildrenChangedHandler(this.On_explorerControlMetabase_SelectedNode_ChildrenChanged);
                }

                // Make sure we are actually on the tab page we want to update.
                if ((this.w_tabsMetabaseExplorer.SelectedTab == this.w_tabPageItemsView) ||
                    (this.w_tabsMetabaseExplorer.SelectedTab == this.w_tabPageMetabaseItemsView))
                {
                    //set our listview to be dependent on the item that is selected in the tree
                    if (node.Node is List)
                    {
                        // A List shows its own items, a ListItem shows itself as a one-row
                        // collection, and any other node empties the metabase items view. This
                        // data source is set while either items tab is showing.
                        this.w_itemsViewControlMetabase.DataSource = ((List)node.Node).GetItems();
                    }
                    else if (node.Node is ListItem)
                    {
                        ListItem retVal = node.Node as ListItem;
                        this.w_itemsViewControlMetabase.DataSource = new ListItemCollection(null, null, new Node[] { retVal });
                    }
                    else
                    {
                        this.w_itemsViewControlMetabase.DataSource = null;
                    }
                }
            }
            catch (Exception exc)
            {
                this.w_itemsViewControlMetabase.DataSource = null;
                FlatXtraMessageBox.Show("Error fetching items: " + exc.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Cleared after the try, so an exception, such as one from GetItems, does not
            // leave later updates blocked by the guard.
            m_bUpdatingItemsList = false;
        }

        /// <summary>
        /// This is the handler for when the currently selected node has had it's children change between/during server fetches.
        /// </summary>
        private void On_explorerControlMetabase_SelectedNode_ChildrenChanged()
        {
            // ChildrenChanged may arrive from another thread; the handler invokes itself again on
            // the tree's thread.
            if (this.w_explorerControl.InvokeRequired == true)
            {
                this.w_explorerControl.Invoke(new NodeChildrenChangedHandler(On_explorerControlMetabase_SelectedNode_ChildrenChanged));
                return;
            }

            // Refreshes from the tree's current selection rather than from the watched node. With
            // nothing selected, or with another tab showing, the change is ignored until the next
            // tab switch reloads the view.
            ExplorerTreeNode selectedTreeNode = w_explorerControl.SelectedNode;
            if (selectedTreeNode == null)
            {
                return;
            }

            if (w_tabsMetabaseExplorer.SelectedTab == w_tabPageMetabaseItemsView)
            {
                UpdateItemsListFromExplorerTreeNode(selectedTreeNode);
            }
        }
        #endregion
        #region Component Designer generated code

        protected Brabefen.UI.WinForms.Widgets.LocationBar w_locationBar;
        protected System.Windows.Forms.SplitContainer w_splitContainerItemsViews;
        protected System.Windows.Forms.Panel w_plItemsView;
        /// <summary>
        /// The child-items view on the Items View tab, filled by FetchItems; it is separate from
        /// w_itemsViewControlMetabase, which shows the node's own items.
        /// </summary>
        protected Brabefen.UI.Standard.Explorer.STItemsViewControlFull w_itemsView;
        protected System.Windows.Forms.Panel panel2;
        protected System.Windows.Forms.Panel panel1;
        protected System.Windows.Forms.Label w_lblVersionHistory;
        /// <summary>
        /// Hosts the WebBrowser used by the browser tab; OnSelectedTabChanged consults GUIService
        /// before calling Navigate on it.
        /// </summary>
        protected Brabefen.UI.WinForms.Widgets.BrowserControl w_browserControl;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The explorer control.
        /// </summary>
        protected Brabefen.UI.WinForms.Widgets.ExplorerControlWithNavigation w_explorerControl;

        /// <summary>
        /// The tab control.
        /// </summary>
        protected Brabefen.UI.Standard.Explorer.MLTabControl w_tabsMetabaseExplorer;

        #region tabs

        /// <summary>
        /// The explorer view tab pages.
        /// </summary>
        protected System.Windows.Forms.TabPage w_tabPageExplorerView;

        /// <summary>
        /// The 'Metabase Items View' page - this aims to reproduce the functionality
        /// that is present on the top-level 'Explorer' control.
        /// </summary>
        protected System.Windows.Forms.TabPage w_tabPageMetabaseItemsView;

        /// <summary>
        /// The 'Items View' tab page.
        /// </summary>
        protected System.Windows.Forms.TabPage w_tabPageItemsView;

        /// <summary>
        /// The 'Browser' tab page.
        /// </summary>
        protected System.Windows.Forms.TabPage w_tabPageBrowser;

        #endregion

        /// <summary>
        /// The items view control of the metabase explorer which more closely resembles the 
        /// items view control in the top-level Explorer.
        /// </summary>
        protected MetabaseItemsViewControlFull w_itemsViewControlMetabase;

        // Control flow/Timing
        private bool m_bSelectingNode;
        /// <summary>
        /// This member always access during the same control flow pattern,
        /// so Locking is not necessary.
        /// </summary>
        protected bool m_bUpdatingItemsList = false;
        /// <summary>
        /// Location of the last tree node handled while exactly one node was selected; used to pull
        /// the tree back when its selection changes under a non-explorer tab.
        /// </summary>
        private Location m_locPrevious;

        /// <summary>
        /// Saves the reference to the last Node in which we are listening to the Node's
        /// 'Children Changed' event.
        /// </summary>
        private Node m_previousItemsListNode;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer's component container, then lets the base control dispose its
            // child controls.
            if (disposing)
            {
                if (m_previousItemsListNode != null)
                {
                    m_previousItemsListNode.ChildrenChanged -= new NodeChildrenChangedHandler(this.On_explorerControlMetabase_SelectedNode_ChildrenChanged);
                    m_previousItemsListNode = null;
                }

                if (w_explorerControl != null && w_explorerControl.DataSource != null)
                {
                    w_explorerControl.DataSource.OnCollectionChanged -= DataSource_OnCollectionChanged;
                }
            }

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the location bar is docked on top and the tab control fills the rest.
        /// All four pages are added up front, so the selection handlers later remove and re-add
        /// existing pages rather than create them. The split container's lower panel starts
        /// collapsed.
        /// </summary>
        private void InitializeComponent()
        {
            this.w_locationBar = new Brabefen.UI.WinForms.Widgets.LocationBar();
            this.w_tabsMetabaseExplorer = new Brabefen.UI.Standard.Explorer.MLTabControl();
            this.w_tabPageExplorerView = new System.Windows.Forms.TabPage();
            this.w_explorerControl = new Brabefen.UI.WinForms.Widgets.ExplorerControlWithNavigation();
            this.w_tabPageMetabaseItemsView = new System.Windows.Forms.TabPage();
            this.w_tabPageItemsView = new System.Windows.Forms.TabPage();
            this.w_splitContainerItemsViews = new System.Windows.Forms.SplitContainer();
            this.w_plItemsView = new System.Windows.Forms.Panel();
            this.w_itemsView = new Brabefen.UI.Standard.Explorer.STItemsViewControlFull();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.w_lblVersionHistory = new System.Windows.Forms.Label();
            this.w_tabPageBrowser = new System.Windows.Forms.TabPage();
            this.w_browserControl = new Brabefen.UI.WinForms.Widgets.BrowserControl();
            this.w_tabsMetabaseExplorer.SuspendLayout();
            this.w_tabPageExplorerView.SuspendLayout();
            this.w_tabPageItemsView.SuspendLayout();
            this.w_splitContainerItemsViews.Panel1.SuspendLayout();
            this.w_splitContainerItemsViews.Panel2.SuspendLayout();
            this.w_splitContainerItemsViews.SuspendLayout();
            this.w_plItemsView.SuspendLayout();
            this.panel1.SuspendLayout();
            this.w_tabPageBrowser.SuspendLayout();
            this.SuspendLayout();
            // 
            // w_locationBar
            // 
            this.w_locationBar.BackColor = System.Drawing.Color.Transparent;
            this.w_locationBar.Descriptor = "Location:";
            this.w_locationBar.Dock = System.Windows.Forms.DockStyle.Top;
            this.w_locationBar.Location = new System.Drawing.Point(0, 0);
            this.w_locationBar.Name = "w_locationBar";
            this.w_locationBar.Node = null;
            this.w_locationBar.Size = new System.Drawing.Size(820, 25);
            this.w_locationBar.TabIndex = 3;
            // 
            // w_tabsMetabaseExplorer
            // 
            this.w_tabsMetabaseExplorer.Controls.Add(this.w_tabPageExplorerView);
            this.w_tabsMetabaseExplorer.Controls.Add(this.w_tabPageMetabaseItemsView);
            this.w_tabsMetabaseExplorer.Controls.Add(this.w_tabPageItemsView);
            this.w_tabsMetabaseExplorer.Controls.Add(this.w_tabPageBrowser);
            this.w_tabsMetabaseExplorer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.w_tabsMetabaseExplorer.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            this.w_tabsMetabaseExplorer.Location = new System.Drawing.Point(0, 25);
            this.w_tabsMetabaseExplorer.Name = "w_tabsMetabaseExplorer";
            this.w_tabsMetabaseExplorer.SelectedIndex = 0;
            this.w_tabsMetabaseExplorer.Size = new System.Drawing.Size(820, 484);
            this.w_tabsMetabaseExplorer.TabIndex = 2;
            this.w_tabsMetabaseExplorer.SelectedIndexChanged += new System.EventHandler(this.On_tabsMetabaseExplorer_SelectedIndexChanged);
            this.w_tabsMetabaseExplorer.Deselecting += new System.Windows.Forms.TabControlCancelEventHandler(this.w_tabsMetabaseExplorer_Deselecting);
            // 
            // w_tabPageExplorerView
            // 
            this.w_tabPageExplorerView.BackColor = System.Drawing.Color.Transparent;
            this.w_tabPageExplorerView.Controls.Add(this.w_explorerControl);
            this.w_tabPageExplorerView.Location = new System.Drawing.Point(4, 25);
            this.w_tabPageExplorerView.Name = "w_tabPageExplorerView";
            this.w_tabPageExplorerView.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.w_tabPageExplorerView.Size = new System.Drawing.Size(812, 455);
            this.w_tabPageExplorerView.TabIndex = 0;
            this.w_tabPageExplorerView.Text = "Explorer View";
            // 
            // w_explorerControl
            // 
            this.w_explorerControl.Actions = new Brabefen.Actions.Action[0];
            this.w_explorerControl.BackColor = System.Drawing.Color.White;
            this.w_explorerControl.CheckBoxes = false;
            this.w_explorerControl.DataSource = null;
            this.w_explorerControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.w_explorerControl.Location = new System.Drawing.Point(0, 3);
            this.w_explorerControl.MultiSelectEnabled = false;
            this.w_explorerControl.MultiSelectLimitationMethod = null;
            this.w_explorerControl.Name = "w_explorerControl";
            this.w_explorerControl.Size = new System.Drawing.Size(812, 449);
            this.w_explorerControl.TabIndex = 0;
            this.w_explorerControl.SelectedNodeChanged += new Brabefen.UI.WinForms.Widgets.ExplorerControl.SelectedNodeChangedHandler(this.On_explorerControlMetabase_SelectedNodeChanged);
            // 
            // w_tabPageMetabaseItemsView
            // 
            this.w_tabPageMetabaseItemsView.BackColor = System.Drawing.Color.White;
            this.w_tabPageMetabaseItemsView.Location = new System.Drawing.Point(4, 25);
            this.w_tabPageMetabaseItemsView.Name = "w_tabPageMetabaseItemsView";
            this.w_tabPageMetabaseItemsView.Padding = new System.Windows.Forms.Padding(3);
            this.w_tabPageMetabaseItemsView.Size = new System.Drawing.Size(812, 455);
            this.w_tabPageMetabaseItemsView.TabIndex = 1;
            this.w_tabPageMetabaseItemsView.Text = "Items View";
            // 
            // w_tabPageItemsView
            // 
            this.w_tabPageItemsView.BackColor = System.Drawing.Color.Transparent;
            this.w_tabPageItemsView.Controls.Add(this.w_splitContainerItemsViews);
            this.w_tabPageItemsView.Location = new System.Drawing.Point(4, 25);
            this.w_tabPageItemsView.Name = "w_tabPageItemsView";
            this.w_tabPageItemsView.Padding = new System.Windows.Forms.Padding(3);
            this.w_tabPageItemsView.Size = new System.Drawing.Size(812, 455);
            this.w_tabPageItemsView.TabIndex = 2;
            this.w_tabPageItemsView.Text = "Items View";
            // 
            // w_splitContainerItemsViews
            // 
            this.w_splitContainerItemsViews.Dock = System.Windows.Forms.DockStyle.Fill;
            this.w_splitContainerItemsViews.Location = new System.Drawing.Point(3, 3);
            this.w_splitContainerItemsViews.Name = "w_splitContainerItemsViews";
            this.w_splitContainerItemsViews.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // w_splitContainerItemsViews.Panel1
            // 
            this.w_splitContainerItemsViews.Panel1.Controls.Add(this.w_plItemsView);
            // 
            // w_splitContainerItemsViews.Panel2
            // 
            this.w_splitContainerItemsViews.Panel2.Controls.Add(this.panel2);
            this.w_splitContainerItemsViews.Panel2.Controls.Add(this.panel1);
            this.w_splitContainerItemsViews.Panel2Collapsed = true;
            this.w_splitContainerItemsViews.Size = new System.Drawing.Size(806, 449);
            this.w_splitContainerItemsViews.SplitterDistance = 144;
            this.w_splitContainerItemsViews.TabIndex = 3;
            // 
            // w_plItemsView
            // 
            this.w_plItemsView.BackColor = System.Drawing.SystemColors.Window;
            this.w_plItemsView.Controls.Add(this.w_itemsView);
            this.w_plItemsView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.w_plItemsView.Location = new System.Drawing.Point(0, 0);
            this.w_plItemsView.Name = "w_plItemsView";
            this.w_plItemsView.Size = new System.Drawing.Size(806, 449);
            this.w_plItemsView.TabIndex = 4;
            // 
            // w_itemsView
            // 
            this.w_itemsView.BackColor = System.Drawing.SystemColors.Control;
            this.w_itemsView.DataConverter = null;
            this.w_itemsView.DataSource = null;
            this.w_itemsView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.w_itemsView.ItemsViewContextMenu = null;
            this.w_itemsView.Location = new System.Drawing.Point(0, 0);
            this.w_itemsView.Name = "w_itemsView";
            this.w_itemsView.Size = new System.Drawing.Size(806, 449);
            this.w_itemsView.TabIndex = 0;
            this.w_itemsView.ViewFields = null;
            // 
            // panel2
            // 
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 18);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(150, 28);
            this.panel2.TabIndex = 2;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.w_lblVersionHistory);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(150, 18);
            this.panel1.TabIndex = 1;
            // 
            // w_lblVersionHistory
            // 
            this.w_lblVersionHistory.AutoSize = true;
            this.w_lblVersionHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.w_lblVersionHistory.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.w_lblVersionHistory.Location = new System.Drawing.Point(0, 0);
            this.w_lblVersionHistory.Name = "w_lblVersionHistory";
            this.w_lblVersionHistory.Size = new System.Drawing.Size(77, 13);
            this.w_lblVersionHistory.TabIndex = 0;
            this.w_lblVersionHistory.Text = "Version History";
            // 
            // w_tabPageBrowser
            // 
            this.w_tabPageBrowser.BackColor = System.Drawing.Color.Transparent;
            this.w_tabPageBrowser.Controls.Add(this.w_browserControl);
            this.w_tabPageBrowser.Location = new System.Drawing.Point(4, 25);
            this.w_tabPageBrowser.Name = "w_tabPageBrowser";
            this.w_tabPageBrowser.Padding = new System.Windows.Forms.Padding(3);
            this.w_tabPageBrowser.Size = new System.Drawing.Size(812, 455);
            this.w_tabPageBrowser.TabIndex = 3;
            this.w_tabPageBrowser.Text = "Browser View";
            // 
            // w_browserControl
            // 
            this.w_browserControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.w_browserControl.Location = new System.Drawing.Point(3, 3);
            this.w_browserControl.Name = "w_browserControl";
            this.w_browserControl.Size = new System.Drawing.Size(806, 449);
            this.w_browserControl.TabIndex = 0;
            // 
            // MetabaseApplication
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.w_tabsMetabaseExplorer);
            this.Controls.Add(this.w_locationBar);
            this.Name = "MetabaseApplication";
            this.Size = new System.Drawing.Size(820, 509);
            this.w_tabsMetabaseExplorer.ResumeLayout(false);
            this.w_tabPageExplorerView.ResumeLayout(false);
            this.w_tabPageItemsView.ResumeLayout(false);
            this.w_splitContainerItemsViews.Panel1.ResumeLayout(false);
            this.w_splitContainerItemsViews.Panel2.ResumeLayout(false);
            this.w_splitContainerItemsViews.ResumeLayout(false);
            this.w_plItemsView.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.w_tabPageBrowser.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        #region delegates
        /// <summary>
        /// Handlers receive the browser about to navigate and an args object carrying the node and
        /// URL; FireBrowserNavigate returns the args' IsCanceled once every handler has run.
        /// </summary>
        public delegate void BrowserNavigateEventHandler(WebBrowser sender, BrowserNavigateEventArgs args);
        #endregion
    }
}
