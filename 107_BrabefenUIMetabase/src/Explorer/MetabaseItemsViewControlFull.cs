/*
 * A WinForms explorer panel that lists metabase items in a grid, with a collapsible
 * version-history pane, a toolbar for managing columns, finding and filtering, and a status line
 * with selected and displayed counts. Setting DataSource resets the view fields and the version
 * pane when the source changes, then UpdateUI rebuilds the grid on a background thread. That
 * worker comes back to the UI thread through Invoke to hide the marquee and refresh the toolbar
 * and counts. Column edits go through the workspace of the first node's record, are committed, and
 * DataSource is then reassigned to refresh the grid. The last find and filter settings are kept
 * between dialog openings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Metabase;
using Brabefen.Metabase.Data;
using Brabefen.UI.Metabase.Properties;
using Brabefen.UI.Metabase.Widgets;
using Brabefen.UI.Standard.Explorer;
using Brabefen.UI.WinForms;
using Brabefen.UI.WinForms.Actions;
using Brabefen.UI.WinForms.Components;
using Brabefen.UI.WinForms.Explorer;
using System.Drawing;
using System.Windows.Forms;

namespace Brabefen.UI.Metabase.Explorer
{
	/// <summary>
	/// Derives from ItemsViewControlFull and replaces whatever that base puts in the split
	/// container's first panel with a MetabaseItemCollectionView.
	/// </summary>
	public class MetabaseItemsViewControlFull : ItemsViewControlFull
	{
		/// <summary>
		/// Lets a worker thread re-enter UpdateGridViewCallback on the marquee bar's UI thread
		/// through Invoke.
		/// </summary>
		private delegate void UpdateGridViewCallbackDelegate();

		private delegate void UpdateGridViewWorkerDelegate();

		/// <summary>
		/// Used by UpdateItemCounts to marshal itself onto the control's thread.
		/// </summary>
		private delegate void UpdateItemCountsDelegate();

		/// <summary>
		/// Used by UpdateToolbarEnabling to marshal itself onto the control's thread.
		/// </summary>
		private delegate void UpdateToolbarEnablingDelegate();

		/// <summary>
		/// The main grid, created in the constructor. The MetabaseItemsView setter also stores it
		/// as base.ListItemControl.
		/// </summary>
		private MetabaseItemCollectionView m_metabaseItemsView;

		/// <summary>
		/// Holds the same instance as base.ListItemVersionControl, which InitializeComponent sets
		/// to w_VersionHistoryView.
		/// </summary>
		private STItemCollectionView versionHistoryView;

		/// <summary>
		/// Starts at -1, the same value FormatItemCollectionView gives the grid. The setter
		/// forwards any new value to the grid.
		/// </summary>
		private int m_autoRefreshInterval = -1;

		/// <summary>
		/// The one background grid refresh. UpdateGridViewAsync either leaves it running or
		/// replaces it, and Dispose aborts it if it is still alive.
		/// </summary>
		private Thread m_threadUpdateGridViewUI;

		/// <summary>
		/// Stays null until a find dialog returns settings. Find Next is disabled and does nothing
		/// while it is null.
		/// </summary>
		private FindDialog.FindSettings m_recentSearchSettings;

		/// <summary>
		/// Handed back to the next FilterDialog so it reopens with the last choices.
		/// </summary>
		private FilterDialog.FilterDialogSettings m_recentFilterSettings;

		private IContainer components;

		private System.Windows.Forms.ToolStrip w_toolStrip;

		private ToolStripSplitButton w_tssbManageColumns;

		private ToolStripMenuItem w_tsmiNewColumn;

		private ToolStripButton w_btnShowVersionHistory;

		private ToolStripButton w_btnShowPropertyGrids;

		private ToolStripSplitButton w_tssbFind;

		private ToolStripMenuItem w_tsmiFindNext;

		private ToolStripSplitButton w_tssbFilter;

		private ToolStripMenuItem w_tsmiRemoveFilter;

		private ToolStripMenuItem w_tsmiClearFilters;

		private STItemCollectionView w_VersionHistoryView;

		private StatusStrip w_statusStrip;

		private ToolStripStatusLabel w_tsslItemCount;

		private Brabefen.UI.WinForms.Components.MarqueeBar marqueeBar1;

		/// <summary>
		/// The setter keeps the field and base.ListItemControl on the same control, so base-class
		/// code works on the metabase grid.
		/// </summary>
		protected MetabaseItemCollectionView MetabaseItemsView
		{
			get
			{
				return this.m_metabaseItemsView;
			}
			set
			{
				this.m_metabaseItemsView = value;
				base.ListItemControl = value;
			}
		}

		/// <summary>
		/// The setter writes straight through to the grid, so the grid must already exist. The
		/// constructor creates it.
		/// </summary>
		public int AutoRefreshInterval
		{
			get
			{
				return this.m_autoRefreshInterval;
			}
			set
			{
				this.m_autoRefreshInterval = value;
				this.m_metabaseItemsView.AutoRefreshInterval = this.m_autoRefreshInterval;
			}
		}

		protected System.Windows.Forms.ToolStrip ToolStrip
		{
			get
			{
				return this.w_toolStrip;
			}
		}

		/// <summary>
		/// Setting the menu passes the same strip to both the item grid and the version view, so
		/// right-clicking either one shows it.
		/// </summary>
		public override ContextMenuStrip ContextMenuStrip
		{
			get
			{
				return base.ContextMenuStrip;
			}
			set
			{
				base.ContextMenuStrip = value;
				this.m_metabaseItemsView.ContextMenuStrip = value;
				this.versionHistoryView.ContextMenuStrip = value;
			}
		}

		/// <summary>
		/// Has no backing field. The value is the visibility of the Manage Columns split button.
		/// </summary>
		[Category("Behavior")]
		public bool AllowPropertyManagement
		{
			get
			{
				return this.w_tssbManageColumns.Visible;
			}
			set
			{
				this.w_tssbManageColumns.Visible = value;
			}
		}

		/// <summary>
		/// The reset runs only for null or when DataSourcesDiffer reports a change. Otherwise
		/// UpdateUI(false) just refreshes the grid, and a refresh thread that is still running is
		/// left alone.
		/// </summary>
		public override ListItemCollection DataSource
		{
			get
			{
				return this.m_metabaseItemsView.DataSource;
			}
			set
			{
				bool isInitialized = false;
				if (value == null || MetabaseApplication.DataSourcesDiffer(this.m_metabaseItemsView.DataSource, value))
				{
					isInitialized = true;
					// Clears any explicit columns, so the ViewFields getter falls back to the new
					// parent list's fields.
					this.ViewFields = null;
					this.versionHistoryView.DataSource = null;
					this.m_metabaseItemsView.DataSource = value;
					// The history button appears only for versioned lists. For any other list the
					// pane is also collapsed, so it cannot stay open showing old data.
					if (value != null && value.ParentList.EnableVersioning)
					{
						this.w_btnShowVersionHistory.Visible = true;
					}
					else
					{
						this.w_btnShowVersionHistory.Visible = false;
						this.ShowingVersionHistory = false;
					}
				}
				// A null source still gets the reset above, but no UI refresh.
				if (value != null)
				{
					this.UpdateUI(isInitialized);
				}
			}
		}

		/// <summary>
		/// The getter prefers explicitly set fields, then the parent list's fields, then null. The
		/// setter pushes one collection to both views.
		/// </summary>
		public override FieldCollection ViewFields
		{
			get
			{
				if (base.m_ViewFields != null)
				{
					return base.m_ViewFields;
				}
				if (this.DataSource != null && this.DataSource.ParentList != null)
				{
					return this.DataSource.ParentList.Fields;
				}
				return null;
			}
			set
			{
				base.m_ViewFields = value;
				this.m_metabaseItemsView.ViewFields = value;
				this.versionHistoryView.ViewFields = value;
			}
		}

		/// <summary>
		/// Until both the item and version controls exist, the setter does nothing, not even
		/// storing the value. The constructor therefore sets it only after both are assigned.
		/// </summary>
		protected virtual bool ShowingPropertyGrids
		{
			get
			{
				return base.m_bShowingPropertyGrids;
			}
			set
			{
				if (base.ListItemControl != null && base.ListItemVersionControl != null)
				{
					base.m_bShowingPropertyGrids = value;
					if (base.m_bShowingPropertyGrids)
					{
						this.w_btnShowPropertyGrids.Text = "Hide Properties";
						this.w_btnShowPropertyGrids.ToolTipText = "Hide Item Properties";
						base.ListItemControl.ShowPropertyGrid = true;
						base.ListItemVersionControl.ShowPropertyGrid = true;
						return;
					}
					this.w_btnShowPropertyGrids.Text = "Show Properties";
					this.w_btnShowPropertyGrids.ToolTipText = "Show Item Properties";
					base.ListItemControl.ShowPropertyGrid = false;
					base.ListItemVersionControl.ShowPropertyGrid = false;
				}
			}
		}

		/// <summary>
		/// Collapses or expands the split container's second panel. That panel also holds the
		/// status strip and marquee bar, so hiding history hides the item counts too.
		/// </summary>
		protected virtual bool ShowingVersionHistory
		{
			get
			{
				return base.m_bShowingVersionHistory;
			}
			set
			{
				base.m_bShowingVersionHistory = value;
				if (base.m_bShowingVersionHistory)
				{
					this.w_btnShowVersionHistory.Text = "Hide Version History";
					this.w_btnShowVersionHistory.ToolTipText = "Hide Item Version History";
					this.w_splitContainer.Panel2Collapsed = false;
					return;
				}
				this.w_btnShowVersionHistory.Text = "Show Version History";
				this.w_btnShowVersionHistory.ToolTipText = "Show Item Version History";
				this.w_splitContainer.Panel2Collapsed = true;
			}
		}

		/// <summary>
		/// Priority order: a focused selectable container first, then the item grid when history is
		/// hidden or the grid had focus last, and the version view otherwise.
		/// </summary>
		public override IXMLAbleList SelectedObjects
		{
			get
			{
				if (((HasSelectableObjects)this).FocusedSelectableContainer != null)
				{
					return ((HasSelectableObjects)this).FocusedSelectableContainer.SelectedObjects;
				}
				if (!this.m_bShowingVersionHistory || this.m_bItemsViewLastFocused)
				{
					return ((HasSelectableObjects)this.m_metabaseItemsView).SelectedObjects;
				}
				return ((HasSelectableObjects)this.versionHistoryView).SelectedObjects;
			}
		}

		/// <summary>
		/// InitializeComponent must run first. It creates the toolbar and sets
		/// ListItemVersionControl, which is read below into versionHistoryView.
		/// </summary>
		public MetabaseItemsViewControlFull()
		{
			this.InitializeComponent();
			base.SuspendLayout();
			MetabaseItemCollectionView metabaseItemCollectionViewIni = new MetabaseItemCollectionView();
			MetabaseItemsViewControlFull.FormatItemCollectionView(metabaseItemCollectionViewIni);
			metabaseItemCollectionViewIni.FiltersChanged += new EventHandler(this.w_listItemsGridView_FiltersChanged);
			metabaseItemCollectionViewIni.SelectedItemsChanged += new ItemCollectionView.SelectedItemsChangedHandler(this.On_ItemsViewSelectionChanged);
			metabaseItemCollectionViewIni.Enter += new EventHandler(this.On_ItemViewEntered);
			// Removes whatever the base placed in panel 1, so the metabase grid is the only
			// control there.
			this.w_splitContainer.Panel1.Controls.Clear();
			this.w_splitContainer.Panel1.Controls.Add(metabaseItemCollectionViewIni);
			// Events are wired before this assignment, so the grid is fully hooked up when the
			// base receives it.
			this.MetabaseItemsView = metabaseItemCollectionViewIni;
			base.ResumeLayout();
			this.versionHistoryView = base.ListItemVersionControl as STItemCollectionView;
			this.ShowingPropertyGrids = false;
			this.ShowingVersionHistory = false;
			// The history view is single-select, while FormatItemCollectionView makes the item
			// grid multi-select.
			this.versionHistoryView.MultiSelect = false;
			this.versionHistoryView.Enter += new EventHandler(this.On_ItemViewEntered);
		}

		/// <summary>
		/// Static and protected, so a subclass can give its own grid the same empty, docked,
		/// multi-select starting state. A null argument is ignored.
		/// </summary>
		protected static void FormatItemCollectionView(MetabaseItemCollectionView itemCollectionView)
		{
			if (itemCollectionView != null)
			{
				itemCollectionView.AutoRefreshInterval = -1;
				itemCollectionView.CurrentIndex = -1;
				itemCollectionView.DataConverter = null;
				itemCollectionView.DataSource = null;
				itemCollectionView.Dock = DockStyle.Fill;
				itemCollectionView.MultiSelect = true;
				itemCollectionView.Name = "w_listItemsGridView";
				itemCollectionView.SelectedRowIndices = new int[0];
				itemCollectionView.ShowPropertyGrid = false;
				itemCollectionView.TabIndex = 2;
				itemCollectionView.ViewFields = null;
			}
		}

		/// <summary>
		/// Columns are read from the first item alone, and only if it is a Record. A null source,
		/// an empty source or a non-Record first item gives an empty list.
		/// </summary>
		private List<PropertyDescriptor> GetProperties()
		{
			List<PropertyDescriptor> props = new List<PropertyDescriptor>();
			if (this.DataSource != null && this.DataSource.Count > 0 && this.DataSource[0] is Record)
			{
				Record firstItem = this.DataSource[0] as Record;
				PropertyDescriptorCollection propDescriptors = firstItem.GetProperties();
				foreach (PropertyDescriptor propDescriptor in propDescriptors)
				{
					props.Add(propDescriptor);
				}
			}
			return props;
		}

		/// <summary>
		/// Returns the first descriptor whose Name equals the grid's CurrentPropertyName, or null
		/// if none does. The null check keeps the first match when names repeat.
		/// </summary>
		private PropertyDescriptor GetSelectedProperty(List<PropertyDescriptor> properties)
		{
			string curPropName = this.m_metabaseItemsView.CurrentPropertyName;
			PropertyDescriptor selectedProperty = null;
			foreach (PropertyDescriptor property in properties)
			{
				if (selectedProperty == null && property.Name == curPropName)
				{
					selectedProperty = property;
				}
			}
			return selectedProperty;
		}

		/// <summary>
		/// The toolbar is updated right away from the current nodes, then again in the worker
		/// callback once the grid has been rebuilt.
		/// </summary>
		public void UpdateUI(bool bDataSourcesChanged)
		{
			this.w_tsmiFindNext.Enabled = (this.m_recentSearchSettings != null);
			this.UpdateGridViewAsync(bDataSourcesChanged);
			this.UpdateToolbarEnabling();
			this.UpdateFilterMenu();
		}

		/// <summary>
		/// Only one refresh runs at a time. For example, two quick UpdateUI(false) calls mean the
		/// second returns while the first is alive, whereas a changed source aborts the running
		/// thread and starts anew. The marquee is shown even on that early return, and the running
		/// worker's callback hides it.
		/// </summary>
		private void UpdateGridViewAsync(bool bDataSourceChanged)
		{
			this.w_marqueeBar.Visible = true;
			if (this.m_threadUpdateGridViewUI != null)
			{
				if (this.m_threadUpdateGridViewUI.IsAlive && !bDataSourceChanged)
				{
					return;
				}
				if (this.m_threadUpdateGridViewUI.IsAlive)
				{
					this.m_threadUpdateGridViewUI.Abort();
				}
				this.m_threadUpdateGridViewUI = null;
			}
			this.m_threadUpdateGridViewUI = new Thread(new ThreadStart(this.UpdateGridViewWorker));
			this.m_threadUpdateGridViewUI.Start();
		}

		/// <summary>
		/// Runs the grid's own UpdateUI on the background thread, then reports back.
		/// </summary>
		private void UpdateGridViewWorker()
		{
			this.m_metabaseItemsView.UpdateUI();
			this.UpdateGridViewCallback();
		}

		/// <summary>
		/// Invoke is synchronous, so the worker waits until the marquee, toolbar and counts are
		/// updated on the UI thread.
		/// </summary>
		private void UpdateGridViewCallback()
		{
			if (this.w_marqueeBar.InvokeRequired)
			{
				this.w_marqueeBar.Invoke(new MetabaseItemsViewControlFull.UpdateGridViewCallbackDelegate(this.UpdateGridViewCallback));
				return;
			}
			this.w_marqueeBar.Visible = false;
			this.UpdateToolbarEnabling();
			this.UpdateItemCounts();
		}

		/// <summary>
		/// With no nodes in the grid, Manage Columns, Find and Filter are all disabled.
		/// </summary>
		private void UpdateToolbarEnabling()
		{
			if (base.InvokeRequired)
			{
				base.Invoke(new MetabaseItemsViewControlFull.UpdateToolbarEnablingDelegate(this.UpdateToolbarEnabling));
				return;
			}
			bool enabled = (this.m_metabaseItemsView.Nodes != null && this.m_metabaseItemsView.Nodes.Count > 0);
			this.w_tssbManageColumns.Enabled = (this.w_tssbManageColumns.Enabled = (this.w_tssbFind.Enabled = (this.w_tssbFilter.Enabled = enabled)));
		}

		/// <summary>
		/// For example, 2 selected, 40 displayed and 50 nodes gives "2/40 Items Selected : 40/50
		/// Items Displayed". When nodes do not exceed displayed rows, only the first part is shown.
		/// </summary>
		private void UpdateItemCounts()
		{
			if (base.InvokeRequired)
			{
				base.Invoke(new MetabaseItemsViewControlFull.UpdateItemCountsDelegate(this.UpdateItemCounts));
				return;
			}
			this.w_tsslItemCount.Text = this.m_metabaseItemsView.RowsSelected + "/" + this.m_metabaseItemsView.RowsDisplayed + " Items Selected";
			int numberOfItems = (this.m_metabaseItemsView.Nodes != null) ? this.m_metabaseItemsView.Nodes.Count : 0;
			if (numberOfItems > this.m_metabaseItemsView.RowsDisplayed)
			{
				ToolStripStatusLabel itemCountLabel = this.w_tsslItemCount;
				itemCountLabel.Text = string.Concat(new object[]
				{
					itemCountLabel.Text,
					" : ",
					this.m_metabaseItemsView.RowsDisplayed,
					"/",
					numberOfItems,
					" Items Displayed"
				});
			}
		}

		/// <summary>
		/// Each call starts its own untracked thread, handing the selection to the base
		/// UpdateVersioning.
		/// </summary>
		protected override void UpdateVersioningAsync(ListItemCollection itemsSelected)
		{
			ParameterizedThreadStart threadMethod = 
                new ParameterizedThreadStart(this.UpdateVersioning);
			Thread thread = new Thread(threadMethod);
			thread.Start(itemsSelected);
		}

		protected virtual void On_btnShowPropertyGrids_Click(object sender, EventArgs e)
		{
			this.ShowingPropertyGrids = !this.ShowingPropertyGrids;
		}

		/// <summary>
		/// Selection changes load history only while the pane is open, so the current selection is
		/// loaded here just before opening it.
		/// </summary>
		protected virtual void On_btnShowVersionHistory_Click(object sender, EventArgs e)
		{
			if (!this.ShowingVersionHistory)
			{
				ListItemCollection selectedItem = ((HasSelectableObjects)base.ListItemControl).SelectedObjects as ListItemCollection;
				if (selectedItem != null)
				{
					this.UpdateVersioningAsync(selectedItem);
				}
			}
			this.ShowingVersionHistory = !this.ShowingVersionHistory;
		}

		/// <summary>
		/// Works through the workspace of the first node's record. Any exception, including the
		/// duplicate-name one thrown below, ends up in the catch and is shown as a warning, with no
		/// further steps taken.
		/// </summary>
		private void On_btnAddColumn_Click(object sender, EventArgs e)
		{
			if (this.m_metabaseItemsView.Nodes != null && this.m_metabaseItemsView.Nodes.Count > 0)
			{
				try
				{
					ExplorerNode firstNode = this.m_metabaseItemsView.Nodes[0] as ExplorerNode;
					if (firstNode != null && firstNode.Record != null)
					{
						Workspace workspace = firstNode.Record.ParentWorkspace;
						RecordPropertyDescriptorList properties = (RecordPropertyDescriptorList)workspace.GetProperties();
						using (PropertyEditDialog propertyEditDialog = new PropertyEditDialog(properties)
						{
							Text = "Add Column"
						})
						if (propertyEditDialog.ShowDialog() == DialogResult.OK)
						{
							ExplorerNode node = this.m_metabaseItemsView.Nodes[0] as ExplorerNode;
							string propertyName = propertyEditDialog.Property.Name;
							// Looks the name up on the node's own descriptors, which can include
							// platform-specific ones that are not workspace properties.
							PropertyDescriptor existingProperty = node.GetProperties().Find(propertyName, true);
							if (existingProperty != null && existingProperty is NodePropertyDescriptor && ((NodePropertyDescriptor)existingProperty).AppliesTo == MetabasePDTarget.PLATFORM_SPECIFIC)
							{
								throw new System.Exception("A system column with this name already exists.");
							}
							properties.Add(propertyEditDialog.Property);
							workspace.SetProperties(properties);
							ViewList workspaceViews = workspace.GetViews();
							// Marks the new column as displayed in the selected view when that
							// view lists it.
							ViewProperty viewProperty = workspaceViews.SelectedView.ViewProperties.Find(propertyEditDialog.Property.Name);
							if (viewProperty != null)
							{
								viewProperty.IsDisplayed = true;
								workspace.SetViews(workspaceViews);
							}
							workspace.CommitChanges();
							// Reassigning runs the DataSource setter, which triggers a UI refresh.
							this.DataSource = this.DataSource;
							return;
						}
					}
				}
				catch (System.Exception exception)
				{
					FlatXtraMessageBox.Show(exception.Message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
			}
		}

		/// <summary>
		/// Seeds the dialog with the current columns, the workspace properties and the first node's
		/// extra properties. Changes are saved only when the dialog reports Dirty.
		/// </summary>
		private void On_btnManageProperties_Click(object sender, EventArgs e)
		{
			PropertyManagerDialog propertyManager = new PropertyManagerDialog();
			ExplorerNode item = (this.m_metabaseItemsView.Nodes != null && this.m_metabaseItemsView.Nodes.Count != 0) ? this.m_metabaseItemsView.Nodes[0] as ExplorerNode : null;
			if (item != null && item.Record != null)
			{
				Workspace workspace = item.Record.ParentWorkspace;
				propertyManager.ViewFields = this.ViewFields;
				propertyManager.Properties = (RecordPropertyDescriptorList)workspace.GetProperties();
				propertyManager.AdditionalProperties = item.GetProperties();
				propertyManager.ShowDialog();
				if (propertyManager.Dirty)
				{
					workspace.SetProperties(propertyManager.Properties);
					if (propertyManager.NewProperties.Count > 0)
					{
						ViewList workspaceViews = workspace.GetViews();
						// Each new property's displayed flag comes from the bool the dialog paired
						// with it.
						foreach (KeyValuePair<RecordPropertyDescriptor, bool> pair in propertyManager.NewProperties)
						{
							ViewProperty viewProperty = workspaceViews.SelectedView.ViewProperties.Find(pair.Key.Name);
							if (viewProperty != null)
							{
								viewProperty.IsDisplayed = pair.Value;
							}
						}
						workspace.SetViews(workspaceViews);
					}
					workspace.CommitChanges();
					// The new column choice is applied before the DataSource reassignment that
					// refreshes the grid.
					this.ViewFields = propertyManager.ViewFields;
					this.DataSource = this.DataSource;
				}
			}
			propertyManager.Dispose();
		}

		/// <summary>
		/// Loads history only when the pane is visible, then raises the base selection event and
		/// updates the counts.
		/// </summary>
		protected void On_ItemsViewSelectionChanged(ListItemCollection selectedItems)
		{
			if (this.ShowingVersionHistory)
			{
				this.UpdateVersioningAsync(selectedItems);
			}
			base.FireSelectedListItemsChanged(selectedItems);
			this.UpdateItemCounts();
		}

		private void On_listItemsGridView_FiltersAdded(object sender, EventArgs e)
		{
			this.UpdateUI(true);
		}

		/// <summary>
		/// When the grid has both selected text and a current column, the dialog opens with them.
		/// The operand is kept from the last search, or ContainsSubstring on the first one.
		/// Otherwise the last settings are reused.
		/// </summary>
		private void w_tssbFind_ButtonClick(object sender, EventArgs e)
		{
			FindDialog.FindSettings settings = this.m_recentSearchSettings;
			string text = this.m_metabaseItemsView.SelectedText;
			string column = this.m_metabaseItemsView.CurrentPropertyName;
			PropertyFilterOperand operand = (this.m_recentSearchSettings == null) ? PropertyFilterOperand.ContainsSubstring : this.m_recentSearchSettings.Operand;
			if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(column))
			{
				settings = new FindDialog.FindSettings(text, column, operand);
			}
			FindDialog findDialog = new FindDialog();
			findDialog.DataSource = this.m_metabaseItemsView;
			findDialog.RecentSettings = settings;
			findDialog.ShowDialog();
			this.m_recentSearchSettings = findDialog.RecentSettings;
			findDialog.Dispose();
			this.w_tsmiFindNext.Enabled = (this.m_recentSearchSettings != null);
		}

		/// <summary>
		/// Searches again with the stored settings without showing the dialog.
		/// </summary>
		private void w_tsmiFindNext_Click(object sender, EventArgs e)
		{
			if (this.m_recentSearchSettings == null)
			{
				return;
			}
			FindDialog findDialog = new FindDialog();
			findDialog.DataSource = this.m_metabaseItemsView;
			findDialog.FindNext(this.m_recentSearchSettings);
		}

		private void w_tssbFilter_ButtonClick(object sender, EventArgs e)
		{
			FilterDialog filterDialog = new FilterDialog();
			filterDialog.DataSource = this.m_metabaseItemsView;
			filterDialog.RecentSettings = this.m_recentFilterSettings;
			filterDialog.ShowDialog();
			this.m_recentFilterSettings = filterDialog.RecentSettings;
			filterDialog.Dispose();
			this.UpdateFilterMenu();
		}

		private void clearFiltersToolStripMenuItem_Click(object sender, EventArgs e)
		{
			this.m_metabaseItemsView.ClearFilters();
			this.UpdateFilterMenu();
		}

		/// <summary>
		/// The menu is rebuilt from scratch on every call. Base filters are neither counted nor
		/// offered for removal, so two other filters give the label "Filter (2)". Each removal item
		/// carries its expression in Tag for exprItem_Click.
		/// </summary>
		private void UpdateFilterMenu()
		{
			this.w_tssbFilter.Text = "Filter";
			this.w_tsmiRemoveFilter.DropDownItems.Clear();
			this.w_tsmiRemoveFilter.Enabled = false;
			this.w_tsmiClearFilters.Enabled = false;
			if (this.m_metabaseItemsView == null || this.m_metabaseItemsView.Filters == null)
			{
				return;
			}
			int activeFilterCount = 0;
			foreach (FilterExpression expr in this.m_metabaseItemsView.Filters)
			{
				if (!expr.IsBaseFilter)
				{
					activeFilterCount++;
					ToolStripMenuItem exprItem = new ToolStripMenuItem(expr.ToString());
					exprItem.Tag = expr;
					exprItem.Click += new EventHandler(this.exprItem_Click);
					this.w_tsmiRemoveFilter.DropDownItems.Add(exprItem);
				}
			}
			if (activeFilterCount > 0)
			{
				ToolStripSplitButton filterButton = this.w_tssbFilter;
				filterButton.Text = filterButton.Text + " (" + activeFilterCount + ")";
				this.w_tsmiRemoveFilter.Enabled = true;
				this.w_tsmiClearFilters.Enabled = true;
			}
		}

		/// <summary>
		/// Ignores a sender that is not a menu item or whose Tag is not a FilterExpression.
		/// </summary>
		private void exprItem_Click(object sender, EventArgs e)
		{
			ToolStripMenuItem removeFilterMenuItem = sender as ToolStripMenuItem;
			if (removeFilterMenuItem == null)
			{
				return;
			}
			FilterExpression expr = removeFilterMenuItem.Tag as FilterExpression;
			if (expr == null)
			{
				return;
			}
			this.m_metabaseItemsView.RemoveFilter(expr);
			this.UpdateFilterMenu();
		}

		/// <summary>
		/// Refreshes the counts, since filtering changes how many rows are displayed.
		/// </summary>
		protected void w_listItemsGridView_FiltersChanged(object sender, EventArgs e)
		{
			this.UpdateItemCounts();
		}

		/// <summary>
		/// Stops a refresh worker that is still running before the components it updates are
		/// disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.m_threadUpdateGridViewUI != null && this.m_threadUpdateGridViewUI.IsAlive)
			{
				this.m_threadUpdateGridViewUI.Abort();
			}
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets up the designer layout. The split container starts at y 25, just below the 25-pixel
		/// toolbar. Panel 2 holds the version view, status strip and marquee bar.
		/// base.ListItemVersionControl is set here, and the constructor depends on it.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MetabaseItemsViewControlFull));
			this.w_toolStrip = new System.Windows.Forms.ToolStrip();
			this.w_tssbManageColumns = new System.Windows.Forms.ToolStripSplitButton();
			this.w_tsmiNewColumn = new System.Windows.Forms.ToolStripMenuItem();
			this.w_btnShowVersionHistory = new System.Windows.Forms.ToolStripButton();
			this.w_btnShowPropertyGrids = new System.Windows.Forms.ToolStripButton();
			this.w_tssbFind = new System.Windows.Forms.ToolStripSplitButton();
			this.w_tsmiFindNext = new System.Windows.Forms.ToolStripMenuItem();
			this.w_tssbFilter = new System.Windows.Forms.ToolStripSplitButton();
			this.w_tsmiRemoveFilter = new System.Windows.Forms.ToolStripMenuItem();
			this.w_tsmiClearFilters = new System.Windows.Forms.ToolStripMenuItem();
			this.w_VersionHistoryView = new Brabefen.UI.Standard.Explorer.STItemCollectionView();
			this.w_statusStrip = new System.Windows.Forms.StatusStrip();
			this.w_tsslItemCount = new System.Windows.Forms.ToolStripStatusLabel();
			this.marqueeBar1 = new MarqueeBar();
			this.w_toolStrip.SuspendLayout();
			this.w_statusStrip.SuspendLayout();
			base.SuspendLayout();
			this.w_splitContainer.BackColor = System.Drawing.Color.White;
			this.w_splitContainer.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.w_splitContainer.Location = new System.Drawing.Point(0, 25);
			this.w_splitContainer.Panel2.Controls.Add(this.marqueeBar1);
			this.w_splitContainer.Panel2.Controls.Add(this.w_statusStrip);
			this.w_splitContainer.Panel2.Controls.Add(this.w_VersionHistoryView);
			this.w_splitContainer.Size = new System.Drawing.Size(668, 430);
			this.w_splitContainer.SplitterDistance = 221;
			this.imageListQuickSearch.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListQuickSearch.ImageStream")));
			this.imageListQuickSearch.Images.SetKeyName(0, "QuickSearchCancel.ico");
			this.imageListQuickSearch.Images.SetKeyName(1, "QuickSearch.ico");
			this.w_toolStrip.BackColor = System.Drawing.Color.FromArgb(230, 230, 230);
			this.w_toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.w_toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tssbManageColumns,
            this.w_btnShowVersionHistory,
            this.w_btnShowPropertyGrids,
            this.w_tssbFind,
            this.w_tssbFilter});
			this.w_toolStrip.Location = new System.Drawing.Point(0, 0);
			this.w_toolStrip.Name = "w_toolStrip";
			this.w_toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this.w_toolStrip.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.w_toolStrip.Size = new System.Drawing.Size(668, 25);
			this.w_toolStrip.TabIndex = 3;
			this.w_toolStrip.Text = "toolStrip1";
			this.w_tssbManageColumns.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
			this.w_tssbManageColumns.BackColor = System.Drawing.Color.Transparent;
			this.w_tssbManageColumns.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tsmiNewColumn});
			this.w_tssbManageColumns.Image = global::Brabefen.UI.Metabase.Properties.Resources.Property_Edit;
			this.w_tssbManageColumns.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.w_tssbManageColumns.Name = "w_tssbManageColumns";
			this.w_tssbManageColumns.Size = new System.Drawing.Size(120, 22);
			this.w_tssbManageColumns.Text = "Manage Columns";
			this.w_tssbManageColumns.ButtonClick += new System.EventHandler(this.On_btnManageProperties_Click);
			this.w_tsmiNewColumn.Image = ((System.Drawing.Image)(resources.GetObject("w_tsmiNewColumn.Image")));
			this.w_tsmiNewColumn.Name = "w_tsmiNewColumn";
			this.w_tsmiNewColumn.Size = new System.Drawing.Size(133, 22);
			this.w_tsmiNewColumn.Text = "New Column";
			this.w_tsmiNewColumn.Click += new System.EventHandler(this.On_btnAddColumn_Click);
			this.w_btnShowVersionHistory.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
			this.w_btnShowVersionHistory.Image = ((System.Drawing.Image)(resources.GetObject("w_btnShowVersionHistory.Image")));
			this.w_btnShowVersionHistory.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.w_btnShowVersionHistory.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.w_btnShowVersionHistory.Name = "w_btnShowVersionHistory";
			this.w_btnShowVersionHistory.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.w_btnShowVersionHistory.Size = new System.Drawing.Size(128, 22);
			this.w_btnShowVersionHistory.Text = "Show Version History";
			this.w_btnShowVersionHistory.Click += new System.EventHandler(this.On_btnShowVersionHistory_Click);
			this.w_btnShowPropertyGrids.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
			this.w_btnShowPropertyGrids.Image = ((System.Drawing.Image)(resources.GetObject("w_btnShowPropertyGrids.Image")));
			this.w_btnShowPropertyGrids.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.w_btnShowPropertyGrids.Name = "w_btnShowPropertyGrids";
			this.w_btnShowPropertyGrids.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.w_btnShowPropertyGrids.Size = new System.Drawing.Size(105, 22);
			this.w_btnShowPropertyGrids.Text = "Show Properties";
			this.w_btnShowPropertyGrids.ToolTipText = "Show Property Grid";
			this.w_btnShowPropertyGrids.Click += new System.EventHandler(this.On_btnShowPropertyGrids_Click);
			this.w_tssbFind.BackColor = System.Drawing.Color.Transparent;
			this.w_tssbFind.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tsmiFindNext});
			this.w_tssbFind.Image = global::Brabefen.UI.Metabase.Properties.Resources.Find_binoculars;
			this.w_tssbFind.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.w_tssbFind.Name = "w_tssbFind";
			this.w_tssbFind.Size = new System.Drawing.Size(59, 22);
			this.w_tssbFind.Text = "Find";
			this.w_tssbFind.ButtonClick += new System.EventHandler(this.w_tssbFind_ButtonClick);
			this.w_tsmiFindNext.Name = "w_tsmiFindNext";
			this.w_tsmiFindNext.Size = new System.Drawing.Size(120, 22);
			this.w_tsmiFindNext.Text = "Find Next";
			this.w_tsmiFindNext.Click += new System.EventHandler(this.w_tsmiFindNext_Click);
			this.w_tssbFilter.BackColor = System.Drawing.Color.Transparent;
			this.w_tssbFilter.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tsmiRemoveFilter,
            this.w_tsmiClearFilters});
			this.w_tssbFilter.Image = global::Brabefen.UI.Metabase.Properties.Resources.Filter_Workspace;
			this.w_tssbFilter.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.w_tssbFilter.Name = "w_tssbFilter";
			this.w_tssbFilter.Size = new System.Drawing.Size(63, 22);
			this.w_tssbFilter.Text = "Filter";
			this.w_tssbFilter.ButtonClick += new System.EventHandler(this.w_tssbFilter_ButtonClick);
			this.w_tsmiRemoveFilter.Name = "w_tsmiRemoveFilter";
			this.w_tsmiRemoveFilter.Size = new System.Drawing.Size(140, 22);
			this.w_tsmiRemoveFilter.Text = "Remove Filter";
			this.w_tsmiClearFilters.Name = "w_tsmiClearFilters";
			this.w_tsmiClearFilters.Size = new System.Drawing.Size(140, 22);
			this.w_tsmiClearFilters.Text = "Clear Filters";
			this.w_tsmiClearFilters.Click += new System.EventHandler(this.clearFiltersToolStripMenuItem_Click);
			this.w_VersionHistoryView.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.w_VersionHistoryView.BackColor = System.Drawing.Color.White;
			this.w_VersionHistoryView.DataConverter = null;
			this.w_VersionHistoryView.DataSource = null;
			this.w_VersionHistoryView.Filter = null;
			this.w_VersionHistoryView.Location = new System.Drawing.Point(-2, -3);
			this.w_VersionHistoryView.MultiSelect = true;
			this.w_VersionHistoryView.Name = "w_VersionHistoryView";
			this.w_VersionHistoryView.ShowPropertyGrid = false;
			this.w_VersionHistoryView.Size = new System.Drawing.Size(666, 179);
			this.w_VersionHistoryView.TabIndex = 1;
			this.w_VersionHistoryView.ViewFields = null;
			this.w_statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tsslItemCount});
			this.w_statusStrip.Location = new System.Drawing.Point(0, 183);
			this.w_statusStrip.Name = "w_statusStrip";
			this.w_statusStrip.Size = new System.Drawing.Size(668, 22);
			this.w_statusStrip.SizingGrip = false;
			this.w_statusStrip.TabIndex = 4;
			this.w_statusStrip.Text = "StatusStrip";
			this.w_tsslItemCount.Name = "w_tsslItemCount";
			this.w_tsslItemCount.Size = new System.Drawing.Size(92, 17);
			this.w_tsslItemCount.Text = "0 Items Displayed";
			this.marqueeBar1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.marqueeBar1.Location = new System.Drawing.Point(586, 182);
			this.marqueeBar1.Name = "marqueeBar1";
			this.marqueeBar1.Size = new System.Drawing.Size(75, 14);
			this.marqueeBar1.TabIndex = 5;
			this.marqueeBar1.Text = "Loading";
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			base.Controls.Add(this.w_toolStrip);
			base.ListItemVersionControl = this.w_VersionHistoryView;
			base.Name = "MetabaseItemsViewControlFull";
			base.Controls.SetChildIndex(this.w_toolStrip, 0);
			base.Controls.SetChildIndex(this.w_splitContainer, 0);
			this.w_splitContainer.Panel2.PerformLayout();
			this.w_toolStrip.ResumeLayout(false);
			this.w_toolStrip.PerformLayout();
			this.w_statusStrip.ResumeLayout(false);
			this.w_statusStrip.PerformLayout();
			base.ResumeLayout(false);
			base.PerformLayout();
		}
	}
}
