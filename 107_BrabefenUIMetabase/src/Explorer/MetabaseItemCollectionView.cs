/*
 * Shows a collection of list items as rows of a data grid, with the columns built from the
 * properties of the first item's workspace plus the view's fields. Width, visibility and order of
 * each column are kept per workspace in a static dictionary shared by every instance. That
 * dictionary is read from an XML file in the application path when the first data source is
 * assigned, and written back when the control is disposed. Assigning DataSource hooks the
 * collection and workspace change events, which lead to UpdateUI. UpdateUI rebinds the rows,
 * restores the scroll position, applies the stored column states and hides rows that fail the
 * combined filters. Most grid access goes through Invoke when the caller is not on the grid's
 * thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Xml;

using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Metabase;
using Brabefen.Metabase.DataTypes;
using Brabefen.Metabase.Data;
using Brabefen.UI.WinForms.Explorer;
using Brabefen.UI.Metabase.DataTypes;
using Brabefen.UI.Metabase.Widgets;
using DataGridViewTextBoxEditingControl = System.Windows.Forms.DataGridViewTextBoxEditingControl;



namespace Brabefen.UI.Metabase.Explorer
{
    /// <summary>
    /// Specific implementation of ItemCollectionView for Metabase Records.
    /// </summary>
    public class MetabaseItemCollectionView : ItemCollectionView
    {
        /// <summary>
        /// Structure to store column information in the settings file.
        /// </summary>
        public struct ColumnDisplayState
        {
            /// <summary>
            /// Width of this column.
            /// </summary>
            public int Width;
            /// <summary>
            /// Position of this column in the overall column ordering.
            /// </summary>
            public int Ordinal;
            /// <summary>
            /// Is this column visible.
            /// </summary>
            public bool Visible;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="iWidth">Column width.</param>
            /// <param name="bVisible">Column visibility.</param>
            /// <param name="iOrdinal">Index/position of column.</param>
            public ColumnDisplayState(int iWidth, bool bVisible, int iOrdinal)
            {
                // A negative width or ordinal can be stored. UpdateColumns skips applying either
                // value when it is below zero, so the column keeps its current width or display
                // position.
                Width = iWidth;
                Visible = bVisible;
                Ordinal = iOrdinal;
            }
        }

        /// <summary>
        /// Constant for the name of the settings file.
        /// </summary>
        private static readonly string SETTINGS_FILE_NAME = "GridViewStateSettings.xml";
        /// <summary>
        /// Returns the full path and filename of the settings file.
        /// </summary>
        private static string SettingsFile { get { return Path.Combine(ApplicationData.ApplicationPath, SETTINGS_FILE_NAME); } }

        /// <summary>
        /// Dictionary to store information about columns in this application (Sticky ones or otherwise).
        /// </summary>
        public static Dictionary<string, ColumnDisplayState> ColumnDisplayHash { get { return m_columnDisplayHash; } }

        /// <summary>
        /// All the XML node and attribute names used in the settings file.
        /// </summary>
        private struct XmlNames
        {
            /// <summary />
            public const string SETTINGS = "RecordCollectionGridViewSettings";
            /// <summary />
            public const string COLUMN_STATES = "ColumnStates";
            /// <summary />
            public const string COLUMN = "Column";
            /// <summary />
            public const string KEY = "Key";
            /// <summary />
            public const string WIDTH = "Width";
            /// <summary />
            public const string VISIBLE = "Visible";
            /// <summary />
            public const string ORDINAL = "Ordinal";
        }

        /// <summary>
        /// An in-memory cache for column settings; like an in-memory copy of the settings file.
        /// </summary>
        private static Dictionary<string, ColumnDisplayState> m_columnDisplayHash = new Dictionary<string, ColumnDisplayState>();

        /// <summary>
        /// Handler for Workspace properties changed events.
        /// </summary>
        private Workspace.PropertiesChangedHandler m_handlerWorkspacePropertiesChanged;        
        /// <summary>
        /// Flags to check if column widths are being changed in code.
        /// </summary>
        private bool                       m_bUpdatingColumnWidths;                      
        /// <summary>
        /// A flag to track if the data source has changed (cleared or added to) since the last UpdateView operation.
        /// </summary>
        protected bool                     m_bDataSourceChanged; 
        /// <summary>
        /// The index of the currently active column header.
        /// </summary>
        private int                        m_iColumnHeader;   
        /// <summary>
        /// Set to true once we load our settings the first time.
        /// </summary>
        private bool                       m_bSettingsLoaded;     
        /// <summary>
        /// Set of all filter expressions we are currently applying to our data source.  These filters are active and will be changed by the UI.  Setting this
        /// value of a MetabaseItemCollectionView instance explicitly rather than adding filters via AddFilter is fairly dangerous and shouldn't be done
        /// by most clients.
        /// </summary>
        private List<FilterExpression>     m_activeFilters = new List<FilterExpression>();
        /// <summary>
        /// The workspace of the displayed records.
        /// </summary>
        private Brabefen.Metabase.Workspace m_activeWorkspace;
        /// <summary>
        /// Milliseconds between grid repaints. It is read only in this_Load, so the default of -1,
        /// or any value of zero or less, means no refresh timer is created.
        /// </summary>
        private int m_autoRefreshInterval = -1;
        /// <summary>
        /// Created and started in this_Load only when AutoRefreshInterval is positive. It is
        /// stopped and disposed in Dispose.
        /// </summary>
        private Timer m_dataGridRefreshTimer;
        /// <summary>
        /// Built on the first right-click of a column header, with a single Hide Column item, and
        /// reused after that.
        /// </summary>
        private ContextMenuStrip m_columnHeaderMenu;
        private IContainer components;
        /// <summary>
        /// The grid that shows the rows, created in InitializeComponent and docked into the second
        /// panel of the split container.
        /// </summary>
        private SafeDataGridView w_dataGridView;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public MetabaseItemCollectionView()
        {
            // Must run before any use of w_dataGridView, because the grid is created here.
            InitializeComponent();                        

            this.w_dataGridView.EditingControlShowing += new DataGridViewEditingControlShowingEventHandler(w_dataGridView_EditingControlShowing);
        }

        private void w_dataGridView_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
        }        

        /// <summary>
        /// Takes effect only if set before the control's Load event. Changing it later does not
        /// create, restart or retime the timer.
        /// </summary>
        public int AutoRefreshInterval
        {
            get { return m_autoRefreshInterval; } 
            set { m_autoRefreshInterval = value; }
        }

        #region Object Properties

        /// <summary>
        /// The collection of list items that is bound to this view.
        /// </summary>
        public override ListItemCollection DataSource
        {
            get { return m_dataSource; }
            // The steps run in this order: detach from the old source, store the new one, mark it
            // for rebinding, clear the property grid and the bound nodes, load settings once,
            // attach the handlers, then copy the read-only flag onto the grid.
            set 
            {
                // Unhooks the old collection so it no longer triggers UpdateUI on this control.
                // The old workspace is unhooked only inside this branch, that is, when there was a
                // previous source.
                if (m_dataSource != null)
                {
                    m_dataSource.OnNodeCollectionChanged -= m_handlerCollectionChanged;
                    m_handlerCollectionChanged = null;

                    if (m_activeWorkspace != null)
                    {
                        m_activeWorkspace.PropertiesChanged -= m_handlerWorkspacePropertiesChanged;
                        m_handlerWorkspacePropertiesChanged = null;
                        // Clearing the cached workspace makes ActiveWorkspace look it up again
                        // from the new source's first node.
                        m_activeWorkspace = null;
                    }
                }
                m_dataSource = value;
                // UpdateUI rebuilds the grid rows only while this flag is true, and it clears the
                // flag when it does so.
                m_bDataSourceChanged = true;
                w_propertyGrid.DataSource = null;

                // Nodes is the grid's current binding cast to IList<Node>, so it is null when the
                // grid is unbound or bound to something else.
                if (Nodes != null)
                {
                    //DataBinding considerations require us to clear the list directly.
                    Nodes.Clear();
                }
                
                if (m_dataSource != null)
                {                    
                    // LoadSettings sets m_bSettingsLoaded only after it parses the file. If the
                    // file is missing or unreadable, it returns early, and the load is tried again
                    // on every later non-null assignment.
                    if (!m_bSettingsLoaded)
                    {
                        LoadSettings();
                    }
                    
                    m_handlerCollectionChanged = new NodeCollectionChangedHandler(On_dataSource_CollectionChanged);
                    m_dataSource.OnNodeCollectionChanged += m_handlerCollectionChanged;

                    // ActiveWorkspace was cleared above, so this call builds a NodeBindingList
                    // from the new source and takes the workspace of its first record. An empty
                    // source yields null, and no workspace handler is attached.
                    if (ActiveWorkspace != null)
                    {
                        m_handlerWorkspacePropertiesChanged = new Workspace.PropertiesChangedHandler(On_ParentWorkspace_PropertiesChanged);
                        ActiveWorkspace.PropertiesChanged += m_handlerWorkspacePropertiesChanged;
                    }

                    // GetSelectedObjects reads this flag to decide whether the selection is
                    // wrapped in a ListItemVersionCollection.
                    this.m_bDataSourceIsVersionCollection = m_dataSource is ListItemVersionCollection;
                }

                if (value != null)
                {
                    // Assigning null leaves the grid's previous ReadOnly setting in place.
                    w_dataGridView.ReadOnly = value.IsReadOnly;
                }
            }
        }

        /// <summary>
        /// Returns the active workspace.
        /// </summary>
        private Workspace ActiveWorkspace
        {
            get
            {
                // The lookup is cached once found. While the source has no nodes, it stays null
                // and is tried again on every access.
                if (m_activeWorkspace == null)
                {
                    // A complete NodeBindingList is built from the data source each time this
                    // runs, even though only the first node is read.
                    NodeBindingList nodes = GetNodeBindingList();
                    if (nodes.Count > 0)
                    {
                        m_activeWorkspace = nodes[0].Record.ParentList.ParentWorkspace;
                    }
                }

                return m_activeWorkspace;
            }
        }

        /// <summary>
        /// The current index of the item we are currently pointing at in the data source collection.
        /// </summary>
        public int CurrentIndex
        {
            // Returns -1 when no cell is current.
            get { return w_dataGridView.CurrentCell == null ? -1 : w_dataGridView.CurrentCell.RowIndex; }
            set
            {
                // The row moves but the current column is kept. For example, with the current cell
                // at row 2, column 3, setting 5 makes row 5, column 3 current. When no cell is
                // current, column 0 is used.
                int columnIndex = w_dataGridView.CurrentCell == null ? -1 : w_dataGridView.CurrentCell.ColumnIndex;
                int rowIndex = value;

                if (columnIndex == -1)
                {
                    columnIndex = 0;
                }

                // Setting -1, setting a row at or beyond the row count, or a grid with no columns
                // clears the current cell instead of moving it.
                if (rowIndex == -1 ||
                    rowIndex >= w_dataGridView.Rows.Count ||
                    columnIndex >= w_dataGridView.Columns.Count)
                {
                    w_dataGridView.CurrentCell = null;
                }
                else
                {
                    w_dataGridView.CurrentCell = w_dataGridView.Rows[rowIndex].Cells[columnIndex];
                }
            }
        }

        /// <summary>
        /// The indices of all currenty selected rows in the view.
        /// </summary>
        public int[] SelectedRowIndices
        {
            get
            {
                // The result follows the enumeration order of SelectedRows, not the order of the
                // row indices.
                int[] iaIndices = new int[w_dataGridView.SelectedRows.Count];                
                int i = 0;

                foreach (DataGridViewRow row in w_dataGridView.SelectedRows)
                {
                    iaIndices[i++] = row.Index;
                }

                return iaIndices;
            }
            set
            {
                // A mask is built first and then every row is assigned from it, so rows not listed
                // become deselected. For example, with 4 rows and value {1, 3}, rows 1 and 3 are
                // selected and rows 0 and 2 are deselected. Duplicate indices have no extra
                // effect. An index outside 0 to Rows.Count-1 throws IndexOutOfRangeException
                // before any row is changed.
                bool[] selected = new bool[w_dataGridView.Rows.Count];

                for (int i = 0; i < value.Length; i++)
                {
                    selected[value[i]] = true;
                }

                for (int i = 0; i < w_dataGridView.Rows.Count; i++)
                {
                    w_dataGridView.Rows[i].Selected = selected[i];
                }
            }
        }

        /// <summary>
        /// The name of the datafield for the currently active column, if there is one.
        /// </summary>
        public string CurrentPropertyName
        {
            get
            {
                // With no current cell, the result is null. Otherwise it is the DataPropertyName
                // of the current cell's column.
                int currentColumnIndex = w_dataGridView.CurrentCell == null ? -1 : w_dataGridView.CurrentCell.ColumnIndex;
                if (currentColumnIndex == -1)
                {
                    return null;
                }
                else
                {
                    return w_dataGridView.Columns[currentColumnIndex].DataPropertyName;
                }
            }
        }

        /// <summary>
        /// If the editing control on the cell is a text box, this property returns the selected text of that text box.  Otherwise it returns null.
        /// </summary>
        public string SelectedText
        {
            get
            {
                // The as-cast gives null when no cell is being edited or when the editor is not a
                // text box.
                DataGridViewTextBoxEditingControl oTextBox = w_dataGridView.EditingControl as DataGridViewTextBoxEditingControl;
                return oTextBox == null ? null : oTextBox.SelectedText;
            }
        }        

        /// <summary>
        /// Provides a programatic way of accessing an element in the grid.
        /// </summary>
        /// <param name="index">The index of the object to retrieve from the grid.</param>
        /// <returns>The obejct at the index denotedy by <see paramref="index" />.</returns>
        public ListItem GetItem(int index)
        {
            object oNode = w_dataGridView.Rows[index].DataBoundItem;
            // Returns null for rows whose bound item is not a ListItem.
            return oNode is ListItem ? oNode as ListItem : null;
        }       
        #endregion       
       
        /// <summary>
        /// Returns a reference to the grid view's column collection.
        /// </summary>
        public DataGridViewColumnCollection Columns { get { return w_dataGridView.Columns; } }

        /// <summary>
        /// Get or set if the grid allows for multiple selection.  If true, multiselect in enabled.  Else disabled.
        /// </summary>
        public bool MultiSelect
        {
            get { return w_dataGridView.MultiSelect; }
            set { w_dataGridView.MultiSelect = value; }
        }

        /// <summary>
        /// Get a list of all filters that are currently applied.
        /// </summary>
        public FilterExpression[] Filters
        {
            get
            {
                List<FilterExpression> oaResults = new List<FilterExpression>();

                // The base filters come from the list view of the first item's parent list, and
                // only when that item is a Record. For an empty or null source, only the active
                // filters are returned.
                if (DataSource != null && DataSource.Count > 0)
                {
                    // Add base filters from ourselves
                    if (DataSource[0] is Record)
                    {
                        oaResults.AddRange((DataSource[0] as Record).ParentList.ListView.Filters);
                    }
                }

                // Add active filters
                oaResults.AddRange(m_activeFilters);

                return oaResults.ToArray();
            }
        }                

        /// <summary>
        /// Returns the number of visible rows (rows filtered out are not counted)
        /// </summary>
        public int RowsDisplayed
        {
            get
            {
                int rowsDisplayed = 0;

                // Counts rows whose state includes Visible, meaning rows not hidden by
                // UpdateFilters. Rows that are merely scrolled out of view are still counted.
                for (int i = 0; i < w_dataGridView.Rows.Count; i++)
                {
                    if ((w_dataGridView.Rows.GetRowState(i) & DataGridViewElementStates.Visible) > 0)
                        rowsDisplayed++;
                }

                return rowsDisplayed;
            }
        }

        /// <summary>
        /// Returns the number of selected rows
        /// </summary>
        public int RowsSelected
        {
            // Each access to SelectedObjects builds a new collection, so this getter builds one
            // twice. The count is that of whatever GetSelectedObjects returns, which with no
            // visible selected row can be a one-folder list rather than an empty collection.
            get { return SelectedObjects == null ? 0 : SelectedObjects.Count; }
        }

        /// <summary>
        /// Returns the zero-based position of the oRecord in the GridView.
        /// </summary>
        /// <param name="oRecord">A metabase record that is contained in the grid view.</param>
        /// <returns>Returns the zero-based position of the specified Record in GridView.  Returns -1 if the oRecord is not in the view.</returns>
        private int IndexOf(object oRecord)
        {
            for (int i = 0; i < w_dataGridView.Rows.Count; i++)
            {
                if (w_dataGridView.Rows[i].DataBoundItem == oRecord)
                {
                    return i;
                }
            }

            return -1;
        }        

        /// <summary>
        /// Updates the User Interface
        /// </summary>
        public void UpdateUI()
        {
            // Don't update if not visible
            if (!Visible) return;

            // The visibility check above returns without clearing m_bDataSourceChanged, so a
            // source change made while the control is hidden is rebound by the first UpdateUI call
            // after it becomes visible. While this flag is true, the column width and order
            // handlers do not record changes that the grid makes during the rebind.
            m_bUpdatingColumnWidths = true;

            // The scroll positions are captured before the grid is unbound, because unbinding
            // loses them. They are restored after the rows and columns are rebuilt.
            int iFirstScrollRowIndex = ThreadSafeGetDataGridViewFirstDisplayedScrollingRowIndex();
            int iFirstScrollColumnIndex = ThreadSafeGetDataGridViewFirstDisplayedScrollingColumnIndex();

            // Update Data grid view
            if (m_bDataSourceChanged)
            {
                // Unbind the data source while we update, this is an optimization since we may have 100,000 rows
                // We will lose any filters because of this, so we reapply them below.
                ThreadSafeSetDataGridViewDataSource(null);
                // The flag is cleared before rebinding because the rebinding itself calls UpdateUI
                // again.
                m_bDataSourceChanged = false;
                if (ThreadSafeGetDataSource() != null)
                {
                    // UpdateRows assigns a new list to the grid. That raises its DataSourceChanged
                    // event, whose handler calls UpdateUI again while this call is still in
                    // progress.
                    UpdateRows();
                    // The row scroll position is restored only when the rows were rebound.
                    // Otherwise the grid keeps its own position.
                    SetFirstScrollRowIndex(iFirstScrollRowIndex);
                }
            }

            // The flag is cleared before UpdateColumns. Width and order changes applied there
            // therefore reach the change handlers and are stored in ColumnDisplayHash.
            m_bUpdatingColumnWidths = false;

            // Columns and filters are refreshed on every visible call, even when the rows were not
            // rebound, such as after a collection change that leaves m_bDataSourceChanged false.
            if (ThreadSafeGetDataSource() != null)
            {
                UpdateColumns();
                SetFirstScrollColumnIndex(iFirstScrollColumnIndex);
            }

            // Runs even with a null source. In that case there are no rows to evaluate.
            UpdateFilters();
        }

        /// <summary>
        /// Like the other ThreadSafe methods, when called off the grid's thread it re-enters itself
        /// through a synchronous Invoke, and the assignment then runs in the else branch on the
        /// grid's thread.
        /// </summary>
        private void ThreadSafeSetDataGridViewDataSource(object oDataSource)
        {
            if (w_dataGridView.InvokeRequired)
            {
                this.w_dataGridView.Invoke(new UpdateDataGridViewDataSourceDelegate(ThreadSafeSetDataGridViewDataSource), new object[] { oDataSource });
            }
            else
            {
                w_dataGridView.DataSource = oDataSource;
            }
        }

        /// <summary>
        /// An in-range, visible row becomes the first displayed row, and an in-range hidden row
        /// changes nothing. An index past the end scrolls to the last row if that row is visible: a
        /// saved index of 120 with only 50 rows scrolls to row 49. An index of -1 does nothing.
        /// </summary>
        private void SetFirstScrollRowIndex(int iFirstScrollRowIndex)
        {
            if (w_dataGridView.InvokeRequired)
            {
                this.w_dataGridView.Invoke(new SetFirstScrollRowIndexDelegate(SetFirstScrollRowIndex), new object[] { iFirstScrollRowIndex });
            }
            else
            {
                if (iFirstScrollRowIndex >= 0 && iFirstScrollRowIndex < w_dataGridView.Rows.Count)
                {
                    if (w_dataGridView.Rows[iFirstScrollRowIndex].Visible)
                    {
                        w_dataGridView.FirstDisplayedScrollingRowIndex = iFirstScrollRowIndex;
                    }
                }
                else if (iFirstScrollRowIndex >= 0 &&
                w_dataGridView.Rows.Count > 0 &&
                w_dataGridView.Rows[w_dataGridView.Rows.Count - 1].Visible)
                {
                    w_dataGridView.FirstDisplayedScrollingRowIndex = w_dataGridView.Rows.Count - 1;
                }
            }
        }

        /// <summary>
        /// An in-range visible column is used directly. Otherwise the loop steps back to the
        /// nearest earlier column that exists and is visible. For example, with 8 columns, saved
        /// index 5, and columns 4 and 5 hidden, the loop stops at 3. If none qualifies, the index
        /// reaches -1 and nothing is set.
        /// </summary>
        private void SetFirstScrollColumnIndex(int iFirstScrollColumnIndex)
        {
            if (w_dataGridView.InvokeRequired)
            {
                this.w_dataGridView.Invoke(new SetFirstScrollColumnIndexDelegate(SetFirstScrollColumnIndex), new object[] { iFirstScrollColumnIndex });
            }
            else
            {
                if (iFirstScrollColumnIndex >= 0 && w_dataGridView.ColumnCount > 0)
                {
                    if (iFirstScrollColumnIndex < w_dataGridView.Columns.Count &&
                    w_dataGridView.Columns[iFirstScrollColumnIndex].Visible)
                    {
                        w_dataGridView.FirstDisplayedScrollingColumnIndex = iFirstScrollColumnIndex;
                        return;
                    }

                    //if this column doesn't exist or is hidden, see if we can find an earlier one that is good
                    do
                    {
                        iFirstScrollColumnIndex--;
                    }
                    while (iFirstScrollColumnIndex >= 0 &&
                    (iFirstScrollColumnIndex >= w_dataGridView.Columns.Count || !w_dataGridView.Columns[iFirstScrollColumnIndex].Visible));

                    if (iFirstScrollColumnIndex >= 0 && iFirstScrollColumnIndex < w_dataGridView.Columns.Count)
                    {
                        w_dataGridView.FirstDisplayedScrollingColumnIndex = iFirstScrollColumnIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the control's own Invoke rather than the grid's, and casts the marshalled result
        /// back to ListItemCollection.
        /// </summary>
        private ListItemCollection ThreadSafeGetDataSource()
        {
            if (InvokeRequired)
            {
                return Invoke(new GetDataSourceDelegate(ThreadSafeGetDataSource)) as ListItemCollection;
            }
            else
            {
                return DataSource;
            }
        }

        /// <summary>
        /// DataGridView reports -1 here when no row is displayed, which SetFirstScrollRowIndex
        /// treats as nothing to restore.
        /// </summary>
        private int ThreadSafeGetDataGridViewFirstDisplayedScrollingRowIndex()
        {
            if (w_dataGridView.InvokeRequired)
            {
                return (int)w_dataGridView.Invoke(new GetDataGridViewFirstDisplayedScrollingRowIndexDelegate(ThreadSafeGetDataGridViewFirstDisplayedScrollingRowIndex));
            }
            else
            {
                return w_dataGridView.FirstDisplayedScrollingRowIndex;
            } 
        }

        /// <summary>
        /// Returns -1 when no column is displayed, which SetFirstScrollColumnIndex then ignores.
        /// </summary>
        private int ThreadSafeGetDataGridViewFirstDisplayedScrollingColumnIndex()
        {
            if (w_dataGridView.InvokeRequired)
            {
                return (int)w_dataGridView.Invoke(new GetDataGridViewFirstDisplayedScrollingColumnIndexDelegate(ThreadSafeGetDataGridViewFirstDisplayedScrollingColumnIndex));
            }
            else
            {
                return w_dataGridView.FirstDisplayedScrollingColumnIndex;
            }
        }

        /// <summary>
        /// Updates the selected Item.
        /// </summary>
        private void UpdateSelected()
        {
            // When the selection is not a ListItemCollection, such as the folder list
            // GetSelectedObjects can return, the property grid is left unchanged and listeners
            // receive null.
            ListItemCollection selected = SelectedObjects as ListItemCollection;
            
            if (selected != null)
            {
                // The property grid is bound to the selection even when it is empty. Listeners
                // receive the selection only when it has at least one item, and null otherwise.
                w_propertyGrid.DataSource = selected;
                if (selected.Count > 0)
                {
                    FireSelectedItemChangedEvent(selected);
                }
                else
                {
                    FireSelectedItemChangedEvent(null);
                }
            }
            else
            {
                FireSelectedItemChangedEvent(null);
            }
        }

        /// <summary>
        /// Updates the columns in the view.
        /// </summary>
        private void UpdateColumns()
        {
            // Re-enters itself on the grid's thread and returns, so the rest of the method always
            // runs on the grid's thread.
            if (w_dataGridView.InvokeRequired)
            {
                w_dataGridView.Invoke(new UpdateColumnsDelegate(UpdateColumns));
                return;
            }

            // The column set is taken from the first row's workspace. With no rows, the existing
            // columns are left exactly as they are.
            if (w_dataGridView.Rows == null || w_dataGridView.Rows.Count == 0) return;

            Dictionary<string, Field> oaViewColumns = new Dictionary<string, Field>();

            DataGridViewRow oRow = w_dataGridView.Rows[0];
            ExplorerNode oNode = oRow.DataBoundItem as ExplorerNode;
            Workspace parentWorkspace = oNode.Record.ParentWorkspace;
            // Workspace property names are entered with a null Field. That null later marks a
            // column as coming from the workspace, not from the view.
            RecordPropertyDescriptorList oaWorkspaceCols = (RecordPropertyDescriptorList)parentWorkspace.GetProperties();

            //create a view from our properties
            foreach (PropertyDescriptor oPropertyDescriptor in oaWorkspaceCols)
            {
                if (!oaViewColumns.ContainsKey(oPropertyDescriptor.Name))
                {
                    oaViewColumns.Add(oPropertyDescriptor.Name, null);
                }
            }            

            //add the remaining fields of the view
            foreach (Field oValueField in ViewFields)
            {
                if (!oaViewColumns.ContainsKey(oValueField.Name))
                {
                    oaViewColumns.Add(oValueField.Name, oValueField);
                }
            }

            //Delete anything deleted from the source.
            Queue<DataGridViewColumn> oDeleteList = new Queue<DataGridViewColumn>();

            //delete anything that is no longer there.
            List<string> colNames = new List<string>();
            // A column whose name was already seen is queued, so only the first column with each
            // name is kept. A read-only column is queued when its name is in neither the workspace
            // properties nor the view fields. Columns that are not read-only are never removed
            // here.
            foreach (DataGridViewColumn column in w_dataGridView.Columns)
            {
                if (colNames.Contains(column.Name))
                {
                    oDeleteList.Enqueue(column);
                }
                else
                    colNames.Add(column.Name);
                if (column.ReadOnly &&                      //maintain filter columns
                    !oaViewColumns.ContainsKey(column.Name))
                {
                    oDeleteList.Enqueue(column);
                    continue;
                }
                else if (column.ReadOnly)                   //filter columns
                {
                    // Only read-only columns backed by a view field get a new header: the field's
                    // DisplayName, or its Name when DisplayName is null.
                    Field f = oaViewColumns[column.Name];
                    if (f != null)
                    {
                        //update filter columns
                        column.HeaderText = (f.DisplayName == null) ? f.Name : f.DisplayName;
                    }
                }
            }
            while (oDeleteList.Count != 0)
            {
                DataGridViewColumn oColumn = oDeleteList.Dequeue();
                w_dataGridView.Columns.Remove(oColumn);
            }
              
            //Update column widths, types, and display order
            for (int i = 0; i < w_dataGridView.Columns.Count; i++)
            {
                DataGridViewColumn oColumn = w_dataGridView.Columns[i];
                Type fieldType = oColumn.ValueType;    //ValueType set explicitly

                if (typeof(ISmartDataType).IsAssignableFrom(fieldType))
                {
                    // The template is replaced only when SmartDataTypeUtils supplies a cell of a
                    // different type than the current template. The column is removed and
                    // reinserted at the same index i, so the loop carries on with the next column.
                    DataGridViewCell cell = SmartDataTypeUtils.GetDataGridViewCell(fieldType);
                    if (cell != null && (oColumn.CellTemplate != null && !oColumn.CellTemplate.GetType().Equals(cell.GetType())))
                    {
                        oColumn.CellTemplate = cell;
                        //Need to reinsert the column to cause the framework to recreate column type.
                        w_dataGridView.Columns.Remove(oColumn);
                        w_dataGridView.Columns.Insert(i, oColumn);
                    }
                }

                // Keys combine the workspace id and the column name with a colon. For example, a
                // workspace with id W1 and a column named Title use the key W1:Title, so the same
                // column name keeps separate settings in each workspace.
                string sColumnID = GetActiveWorkspaceId() + ":" + oColumn.Name;
                if (ColumnDisplayHash.ContainsKey(sColumnID))
                {
                    ColumnDisplayState oDisplayState = ColumnDisplayHash[sColumnID];

                    if (oDisplayState.Width >= 0)
                    {
                        oColumn.Width = oDisplayState.Width;
                    }

                    oColumn.Visible = oDisplayState.Visible;
                    if (oDisplayState.Ordinal >= 0)
                    {
                        // Make sure this is in range.
                        if (oDisplayState.Ordinal >= w_dataGridView.Columns.Count)
                        {
                            oColumn.DisplayIndex = w_dataGridView.Columns.Count - 1;
                        }
                        else
                        {
                            oColumn.DisplayIndex = oDisplayState.Ordinal;
                        }
                    }
                }
                else
                {
                    // With no stored state, the column is sized to fit its header and shown. If
                    // the width changes, the ColumnWidthChanged handler stores a new entry for
                    // this key, because m_bUpdatingColumnWidths is already false here.
                    oColumn.Width = oColumn.GetPreferredWidth(DataGridViewAutoSizeColumnMode.ColumnHeader, true);
                    oColumn.Visible = true;
                }

                // This runs after the read-only header update above. When the first node has a
                // NodePropertyDescriptor for the column's DataPropertyName, its DisplayName
                // replaces that header.
                if (w_dataGridView.DataSource is NodeBindingList && ((NodeBindingList)w_dataGridView.DataSource).Count > 0)
                {
                    NodePropertyDescriptor oNodePropertyDescriptor = ((ExplorerNode)((NodeBindingList)w_dataGridView.DataSource)[0]).GetProperties()[oColumn.DataPropertyName] as NodePropertyDescriptor;
                    if (oNodePropertyDescriptor != null)
                    {
                        string sDisplayName = oNodePropertyDescriptor.DisplayName;

                        // The header is assigned only when it differs.
                        if (oColumn.HeaderText != sDisplayName)
                        {
                            oColumn.HeaderText = sDisplayName;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// This method is used to generate the unique workspace id for keeping column settings
        /// </summary>
        /// <returns>A string representing the workspace id</returns>
        private string GetActiveWorkspaceId()
        {
            // A non-empty source yields the workspace ID of its first item when that item is an
            // ExplorerNode; otherwise the id stays string.Empty. A null or empty source yields
            // "default". It reads m_dataSource directly, without Invoke.
            string sWorkspaceId = string.Empty;
            
            if (m_dataSource != null && m_dataSource.Count > 0)
            {
                ExplorerNode node = m_dataSource[0] as ExplorerNode;
                if (node != null)
                {
                    sWorkspaceId = node.Record.ParentWorkspace.ID;
                }
            }
            else
            {
                sWorkspaceId = "default";
            }
           
            return sWorkspaceId;
        }

        /// <summary>
        /// Updates the active filters on the records in the view.
        /// </summary>
        private void UpdateFilters()
        {
            // Re-enters itself on the grid's thread and returns, the same as UpdateColumns.
            if (w_dataGridView.InvokeRequired)
            {
                w_dataGridView.Invoke(new UpdateFiltersDelegate(UpdateFilters));
                return;
            }
            
            try
            {
                // The combined filters from Filters are built once per call and evaluated against
                // every row.
                FilterExpressionList oFilterExpressionCollection = new FilterExpressionList(Filters);

                foreach (DataGridViewRow dataGridViewRow in w_dataGridView.Rows)
                {
                    // Each row has its own try, so an exception on one row is swallowed and the
                    // remaining rows are still processed.
                    try
                    {
                        // Rows with no Node bound are hidden.
                        Node oBoundNode = dataGridViewRow.DataBoundItem as Node;

                        if (null == oBoundNode)
                        {
                            // The node may not be bound yet.

                            // m_dataGridView will throw an exception if the current row is not visible.
                            if (w_dataGridView.CurrentRow == dataGridViewRow)
                            {
                                w_dataGridView.CurrentCell = null;
                            }

                            dataGridViewRow.Visible = false;
                        }
                        else
                        {
                            // With no filters, every bound row is shown. Otherwise a row is shown
                            // only if EvaluateAll accepts its node.
                            bool bVisible = oFilterExpressionCollection.Count == 0 || oFilterExpressionCollection.EvaluateAll(oBoundNode);

                            // m_dataGridView will throw an exception if the current row is not visible.
                            if (!bVisible && w_dataGridView.CurrentRow == dataGridViewRow)
                            {
                                w_dataGridView.CurrentCell = null;
                            }

                            // m_dataGridView will throw an exception if the current row is not visible.
                            if (!bVisible && w_dataGridView.CurrentRow == dataGridViewRow)
                            {
                                w_dataGridView.CurrentCell = null;
                            }

                            // Hiding a row is done after the current cell has been cleared from
                            // it, as the comments above require.
                            dataGridViewRow.Visible = bVisible;
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { } // Eliminate the big red X
        }

        /// <summary>
        /// Updates the rows in the view.
        /// </summary>
        private void UpdateRows()
        {
            // Each call produces a new list, so the grid always receives a different DataSource
            // object and raises DataSourceChanged.
            NodeBindingList nodes = GetNodeBindingList();
            ThreadSafeSetDataGridViewDataSource(nodes);
        }

        /// <summary>
        /// Gets the node binding list from the list items in the data source
        /// </summary>
        /// <returns></returns>
        private NodeBindingList GetNodeBindingList()
        {
            NodeBindingList nodes = new NodeBindingList();
            ListItemCollection items = ThreadSafeGetDataSource();

            if (items != null)
            {
                // Without a parent folder, the collection's own nodes are used. With one, the rows
                // come from GetNodes on that folder instead. A parent folder that is not a Node
                // gives null to GetNodes, which returns no nodes, so the grid is left empty.
                if (items.ParentFolder == null)
                {
                    foreach (Node node in items)
                    {
                        nodes.Add(node);
                    }
                }
                else
                {
                    Node[] nodeList = GetNodes(items.ParentFolder as Node);
                    foreach (Node node in nodeList)
                    {
                        nodes.Add(node);
                    }
                }
            }

            return nodes;
        }

        /// <summary>
        /// Returns the collection of nodes that are bound to the datagridview.  Accessing this property is a convenient alternative
        /// to accessing the DataSource directly.  Note that accessing this property assumes that the DataSource property of datagridview is an IList
        /// of Node objects.
        /// </summary>
        public IList<Node> Nodes
        {
            get
            {                
                // Null when the grid is unbound or bound to something that is not an IList<Node>.
                return w_dataGridView.DataSource as IList<Node>;                
            }
        }

        /// <summary>
        /// Gets the nodes visible to us (those not filtered out.)
        /// </summary>
        public IList<Node> DisplayedNodes
        {
            get
            {
                // DisplayedRowCount(false) counts only rows fully shown on screen. The bound list
                // is returned directly only when every row fits on screen. For example, with 500
                // rows and 20 on screen, a new list of all rows whose Visible flag is set is
                // built, including rows scrolled out of view.
                if (w_dataGridView.DisplayedRowCount(false) == ((IList<Node>)w_dataGridView.DataSource).Count)
                {
                    return w_dataGridView.DataSource as IList<Node>;
                }
                else
                {
                    List<Node> toReturn = new List<Node>();
                    foreach (DataGridViewRow row in w_dataGridView.Rows)
                    {
                        if (row.Visible)
                        {
                            Node oItem = row.DataBoundItem as Node;
                            if (oItem != null)
                            {
                                toReturn.Add(oItem);
                            }
                        }
                    }
                    return toReturn;
                }
            }
        }

        /// <summary>
        /// virtual method that returns the nodes for a given node
        /// </summary>
        /// <param name="listNode">the ListNode</param>
        /// <returns>the list of nodes</returns>
        protected virtual Node[] GetNodes(Node listNode)
        {
            // A null node gives an empty array. Only List nodes contribute items, and null entries
            // among them are skipped. Any other node type also gives an empty array.
            if (listNode == null) return new Node[0];

            List<Node> toReturn = new List<Node>();

            if (listNode is List)
            {
                ListItemCollection lc = ((List)listNode).GetItems();
                foreach (Node node in lc)
                {
                    if (node != null)
                    {
                        toReturn.Add(node);
                    }
                }
            }

            return toReturn.ToArray();
        }
        #region Event Handlers
        
        /// <summary>
        /// Event handler for the properties changed event of the parent workspace.
        /// </summary>
        private void On_ParentWorkspace_PropertiesChanged()
        {
            // A workspace property change forces a full rebind, so rows and columns pick up the
            // new properties.
            m_bDataSourceChanged = true;
            UpdateUI();
        }        

        /// <summary>
        /// Proccesses keyboard commands.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While a cell is being edited, every key except Ctrl+F returns false here, so the
            // command keys of the base class do not act during editing. Ctrl+F still goes to the
            // base class.
            if (w_dataGridView.IsCurrentCellInEditMode && keyData != (Keys.Control | Keys.F))
            {
                return false;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void On_dataSource_CollectionChanged(NodeCollectionChangeType changeType, Node changedNode)
        {
            // Every change type leads to UpdateUI. This handler does not set m_bDataSourceChanged,
            // so unless another path has set it, the call refreshes columns and filters over the
            // existing binding without rebuilding the rows.
            UpdateUI();
        }

        // Triggered when the width of a column changes
        private void On_dataGridView_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            // Ignored while UpdateUI is rebinding. An existing entry has only its Width updated. A
            // new entry takes the column's current width, visibility and display index.
            if (!m_bUpdatingColumnWidths)
            {
                ColumnDisplayState oDisplayState;

                string sColumnID = GetActiveWorkspaceId() + ":" + e.Column.Name;
                if (ColumnDisplayHash.ContainsKey(sColumnID))
                {
                    oDisplayState = ColumnDisplayHash[sColumnID];
                    oDisplayState.Width = e.Column.Width;
                }
                else
                {
                    oDisplayState = new ColumnDisplayState(
                        e.Column.Width,
                        e.Column.Visible,
                        e.Column.DisplayIndex
                        );
                }

                // ColumnDisplayState is a struct, so the changed copy has to be written back into
                // the dictionary for the change to persist.
                if (ColumnDisplayHash.ContainsKey(sColumnID))
                {
                    ColumnDisplayHash[sColumnID] = oDisplayState;
                }
                else
                {
                    ColumnDisplayHash.Add(sColumnID, oDisplayState);
                }
            }
        }
        
        private void On_dataGridView_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // This will block the exception from going up, which eliminates a red X in the column header.
            // This prevents the bug where if we insert a column that the user can view, and the
            // value is selected and the window is sorted.  Since the record is hidden, there is no
            // record that matches the value, hense it doesn't know what to set the value to be.
        }

        /// <summary>
        /// Triggered when the user double clicks on a cell in the grid.
        /// </summary>
        private void On_dataGridView_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header and row-header double-clicks have index -1 and are rejected here, along with
            // any index past the end.
            if (e.ColumnIndex < 0 || e.ColumnIndex >= w_dataGridView.Columns.Count ||
                e.RowIndex < 0 || e.RowIndex >= w_dataGridView.Rows.Count)
            {
                return;
            }

            DataGridViewColumn oCurrentColumn = w_dataGridView.Columns[e.ColumnIndex];
            if (oCurrentColumn == null) return;

            // Only columns whose ValueType is TextMoniker react to a double-click. Every other
            // column does nothing.
            if (oCurrentColumn.ValueType == typeof(TextMoniker) && e.RowIndex >= 0)
            {
                DataGridViewRow oCurrentRow = w_dataGridView.Rows[e.RowIndex];
                if (oCurrentRow == null) return;

                DataGridViewCell oCurrentCell = oCurrentRow.Cells[e.ColumnIndex];
                TextMoniker oTextMoniker = oCurrentCell.Value as TextMoniker;
                if (oTextMoniker == null) return;
                
                // The editor is found from the EditorAttribute on the TextMoniker type itself, not
                // on the column or the cell.
                AttributeCollection oPropertyAttributes = TypeDescriptor.GetAttributes(typeof(TextMoniker));
                EditorAttribute oEditorAttribute = (EditorAttribute)oPropertyAttributes[typeof(EditorAttribute)];

                if (oEditorAttribute != null)
                {
                    // Type.GetType returns null when the name cannot be resolved, and then nothing
                    // happens.
                    Type oDataTypeEditorType = Type.GetType(oEditorAttribute.EditorTypeName);

                    if (oDataTypeEditorType != null)
                    {
                        System.Drawing.Design.UITypeEditor oDataTypeEditor = (System.Drawing.Design.UITypeEditor)Activator.CreateInstance(oDataTypeEditorType);
                        // EditValue is called with no context or service provider, and its return
                        // value is not stored back in the cell. Any edit must therefore be made to
                        // the existing TextMoniker object.
                        oDataTypeEditor.EditValue(null, null, oTextMoniker);
                    }
                }
            }
        }

        private void On_ItemCollectionGridView_VisibleChanged(object sender, EventArgs e)
        {            
        }

        /// <summary>
        /// Updates the context menu whenever a user clicks on a column header.
        /// </summary>
        private void On_dataGridView_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Re-enters itself on the grid's thread with the same arguments and returns.
            if (w_dataGridView.InvokeRequired)
            {
                w_dataGridView.Invoke(new DataGridViewCellMouseEventHandler(On_dataGridView_ColumnHeaderMouseClick), new object[] { sender, e });
                return;
            }
            switch (e.Button)
            {
                case MouseButtons.Right:
                    // e.X is relative to the clicked header cell, so the widths of the displayed
                    // columns with a lower index are added to it. For example, a click at X=15 on
                    // column 2, with columns 0 and 1 displayed at widths 100 and 80, places the
                    // menu at 195.
                    int iWidth = e.X;
                    for (int i = 0; i < e.ColumnIndex; i++)
                    {
                        DataGridViewColumn column = w_dataGridView.Columns[i];
                        if (column.Displayed)
                        {
                            iWidth += column.Width;
                        }
                    }

                    // Remembered so that On_ColumnHeaderHide_Clicked knows which column the menu
                    // was opened on.
                    m_iColumnHeader = e.ColumnIndex;
                    if (m_columnHeaderMenu == null)
                    {
                        m_columnHeaderMenu = new ContextMenuStrip();
                        m_columnHeaderMenu.Items.Add("Hide Column", null, On_ColumnHeaderHide_Clicked);
                    }
                    m_columnHeaderMenu.Show((Control)sender, iWidth, e.Y);
                    break;

                case MouseButtons.Left:
                    break;

                default:
                    break;
            }
        }       
 
        /// <summary>
        /// Triggers when the user clicks to hide a column.
        /// </summary>
        private void On_ColumnHeaderHide_Clicked(object sender, EventArgs e)
        {
            // The grid column is not hidden directly. The matching view property in the
            // workspace's selected view is marked as not displayed, the views are stored, and the
            // workspace commits the change.
            if (DataSource != null && DataSource.Count > 0)
            {
                string sFieldId = w_dataGridView.Columns[m_iColumnHeader].Name;
                Workspace oWorkspace = ((Record)DataSource[0]).ParentWorkspace;

                ViewList oViewList = oWorkspace.GetViews();
                // The view property is looked up by the grid column's Name.
                ViewProperty oViewProperty = oViewList.SelectedView.ViewProperties.Find(sFieldId);
                oViewProperty.IsDisplayed = false;

                oWorkspace.SetViews(oViewList);
                oWorkspace.CommitChanges();
            }
        }

        private IXMLAbleList GetSelectedObjects()
        {
            if (InvokeRequired)
            {
                ItemCollectionView.GetSelectedObjectsDelegate oDelegate = new ItemCollectionView.GetSelectedObjectsDelegate(GetSelectedObjects);
                return Invoke(oDelegate) as IXMLAbleList;
            }
            else
            {
                // Only selected rows that are visible are collected. The list is then reversed, so
                // the result is in the opposite order to the enumeration of SelectedRows.
                List<Node> nodes = new List<Node>();
                foreach (DataGridViewRow row in w_dataGridView.SelectedRows)
                {
                    if (row.Visible)
                    {
                        nodes.Add((Node)row.DataBoundItem);
                    }
                }
                nodes.Reverse();
                List ns = null;
                Folder parent = null;

                // The parent list comes from the first selected node's Parent when that is a List.
                // Otherwise that Parent is kept as the folder, if it is a Folder.
                if (nodes.Count > 0)
                {
                    ns = nodes[0].Parent as List;
                    
                    if (ns == null)
                    {
                        parent = nodes[0].Parent as Folder;
                    }
                }   
                else if (DataSource != null && DataSource.ParentFolder is Node && !this.m_bDataSourceIsVersionCollection)
                {
                    return new ItemViewFolderList(new ItemViewFolder[] { new ItemViewFolder(DataSource.ParentFolder) });
                }

                // When no parent List was found from the selection, the data source's ParentList
                // is used.
                if (DataSource != null && ns == null)
                {
                    ns = DataSource.ParentList;
                }

                ListItemCollection items;
                // A version collection keeps the ParentItem of the current source, so the
                // selection stays a version collection.
                if (this.m_bDataSourceIsVersionCollection)
                {
                    items = new ListItemVersionCollection(((ListItemVersionCollection)this.DataSource).ParentItem, ns, parent, nodes.ToArray());
                }
                else
                {
                    items = new ListItemCollection(ns, parent, (ICollection<Node>)nodes.ToArray());
                }

                // The built collection goes through GetDataSourceTypedItemCollection before it is
                // returned.
                return GetDataSourceTypedItemCollection(items);
            }
        }

        /// <summary>
        /// Each read builds a new collection, marshalled to the UI thread when needed.
        /// </summary>
        public override IXMLAbleList SelectedObjects
        {
            get
            {
                return GetSelectedObjects();
            }
        }

        #endregion

        private void w_dataGridView_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Read-only columns are drawn in gray text and all others in black.
            if (w_dataGridView.Columns[e.ColumnIndex].ReadOnly == true)
            {
                e.CellStyle.ForeColor = System.Drawing.Color.Gray;
            }
            else
            {
                e.CellStyle.ForeColor = System.Drawing.Color.Black;
            }
        }
        /// <summary>
        /// Every selection change refreshes the property grid and raises the selected-item event
        /// through UpdateSelected.
        /// </summary>
        private void w_dataGridView_SelectionChanged(object sender, EventArgs e)
        {
            UpdateSelected();
        }
        /// <summary>
        /// Ignored while UpdateUI is rebinding. An existing entry has only its Ordinal updated. A
        /// new entry stores the header-fitting preferred width rather than the current width.
        /// </summary>
        private void w_dataGridView_ColumnDisplayIndexChanged(object sender, DataGridViewColumnEventArgs e)
        {
            if (!m_bUpdatingColumnWidths)
            {
                ColumnDisplayState oDisplayState;
                string sColumnID = GetActiveWorkspaceId() + ":" + e.Column.Name;
                if (ColumnDisplayHash.ContainsKey(sColumnID))
                {
                    oDisplayState = ColumnDisplayHash[sColumnID];
                    oDisplayState.Ordinal = e.Column.DisplayIndex;
                }
                else
                {
                    oDisplayState = new ColumnDisplayState(
                        e.Column.GetPreferredWidth(DataGridViewAutoSizeColumnMode.ColumnHeader, true),
                        e.Column.Visible,
                        e.Column.DisplayIndex
                        );
                }

                if (!ColumnDisplayHash.ContainsKey(sColumnID))
                {
                    ColumnDisplayHash.Add(sColumnID, oDisplayState);
                }
                else
                {
                    ColumnDisplayHash[sColumnID] = oDisplayState;
                }                
            }
        }
        #region Delegates
        private delegate void UpdateUIDelegate();
        /// <summary>
        /// These delegate types let Invoke re-enter the matching method on the grid's or the
        /// control's thread.
        /// </summary>
        private delegate void UpdateDataGridViewDataSourceDelegate(object oDataSource);
        private delegate void SetFirstScrollRowIndexDelegate(int iFirstScrollRowIndex);
        private delegate void SetFirstScrollColumnIndexDelegate(int iFirstScrollColumnIndex); 
        private delegate int GetDataGridViewFirstDisplayedScrollingRowIndexDelegate();
        private delegate int GetDataGridViewFirstDisplayedScrollingColumnIndexDelegate();
        private delegate ListItemCollection GetDataSourceDelegate();
        private delegate void UpdateFiltersDelegate();
        private delegate void UpdateColumnsDelegate();
        #endregion

        #region Filter Methods

        /// <summary>
        /// Adds a filter to the active filter expression set.
        /// </summary>
        /// <param name="filter"></param>
        public void AddFilter(FilterExpression filter)
        {
            // A null filter is ignored. The same filter can be added more than once, and each copy
            // stays in the list.
            if (filter == null) return;

            m_activeFilters.Add(filter);
            UpdateFilters();
            FireFiltersChanged();
        }

        /// <summary>
        /// Clears all active filter expressions from the view.
        /// </summary>
        public void ClearFilters()
        {
            // Base filters survive the clear, and the list is replaced by a new instance. Filters
            // from the list view are not stored here, so they keep applying through the Filters
            // property.
            List<FilterExpression> revisedFilters = new List<FilterExpression>();
            foreach (FilterExpression filter in m_activeFilters)
            {
                if (filter.IsBaseFilter)
                {
                    revisedFilters.Add(filter);
                }
            }
            m_activeFilters = revisedFilters;
            UpdateFilters();
            FireFiltersChanged();
        }

        /// <summary>
        /// Removes a particular filter expression from the view.  The filter expression must be contained in the view's set
        /// of filter expressions.
        /// </summary>
        /// <param name="filter"></param>
        public void RemoveFilter(FilterExpression filter)
        {
            // List.Remove drops only the first occurrence, so a filter added twice stays active
            // once. Filters are re-applied and FiltersChanged is raised even when the filter was
            // not found.
            if (filter == null) return;

            if (m_activeFilters.Contains(filter))
            {
                m_activeFilters.Remove(filter);
            }

            UpdateFilters();
            FireFiltersChanged();
        }
        #endregion

        #region Events

        /// <summary>
        /// Event raised when the set of active filters changes.
        /// </summary>
        public event EventHandler FiltersChanged;

        #endregion
        /// <summary>
        /// Raises FiltersChanged with empty arguments when there is at least one subscriber.
        /// </summary>
        private void FireFiltersChanged()
        {
            if (FiltersChanged != null)
            {
                FiltersChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Writes every entry of the static dictionary, including entries from other instances and
        /// workspaces, as Column elements under ColumnStates inside the settings root. The
        /// XmlTextWriter creates or overwrites the file.
        /// </summary>
        private void ToXml()
        {
            XmlTextWriter oWriter = new XmlTextWriter(SettingsFile, System.Text.Encoding.UTF8);
            try
            {
            // Passing true writes a standalone declaration.
            oWriter.WriteStartDocument(true);
            oWriter.WriteStartElement(XmlNames.SETTINGS);

            oWriter.WriteStartElement(XmlNames.COLUMN_STATES);
            foreach (string key in ColumnDisplayHash.Keys)
            {
                ColumnDisplayState oDisplayState = ColumnDisplayHash[key];

                oWriter.WriteStartElement(XmlNames.COLUMN);
                oWriter.WriteAttributeString(XmlNames.KEY, key);
                oWriter.WriteAttributeString(XmlNames.WIDTH, oDisplayState.Width.ToString());
                // bool.ToString writes True or False, which bool.TryParse in LoadSettings reads
                // back.
                oWriter.WriteAttributeString(XmlNames.VISIBLE, oDisplayState.Visible.ToString());
                oWriter.WriteAttributeString(XmlNames.ORDINAL, oDisplayState.Ordinal.ToString());
                oWriter.WriteEndElement();
            }
            oWriter.WriteEndElement();

            oWriter.WriteEndElement();
            oWriter.Flush();
            }
            finally
            {
                // The writer is closed even when a write fails. The exception still reaches
                // Dispose, which ignores only I/O and access errors.
                oWriter.Close();
            }
        }

        /// <summary>
        /// A missing or unparseable file returns without setting m_bSettingsLoaded, so the load is
        /// tried again on the next source assignment.
        /// </summary>
        private void LoadSettings()
        {
            if (!File.Exists(SettingsFile))
            {
                return;
            }

            XmlDocument oDocument = new XmlDocument();
            // Setting no resolver keeps the document load from fetching any external resources it
            // refers to.
            oDocument.XmlResolver = null;
            try
            {
                oDocument.Load(SettingsFile);
            }
            catch
            {
                return;
            }

            // The settings element is searched anywhere in the document, not only at the root.
            XmlNode oSettingsNode = oDocument.SelectSingleNode("//" + XmlNames.SETTINGS);

            if (oSettingsNode == null) { return; }

            XmlNode oColumnStates = oSettingsNode.SelectSingleNode("./" + XmlNames.COLUMN_STATES);

            if (oColumnStates != null)
            {
                foreach (XmlNode oColumn in oColumnStates.SelectNodes("./" + XmlNames.COLUMN))
                {
                    XmlAttribute oKeyAttribute = oColumn.Attributes[XmlNames.KEY];
                    int iLength;
                    bool bVisible;
                    int iOrdinal;
                    // An entry is used only if it has a Key and Width, Visible and Ordinal all
                    // parse. Other entries are skipped.
                    if (oKeyAttribute != null &&
                       int.TryParse(oColumn.Attributes[XmlNames.WIDTH].Value, out iLength) &&
                       bool.TryParse(oColumn.Attributes[XmlNames.VISIBLE].Value, out bVisible) &&
                       int.TryParse(oColumn.Attributes[XmlNames.ORDINAL].Value, out iOrdinal))
                    {
                        ColumnDisplayState oDisplayState = new ColumnDisplayState(iLength, bVisible, iOrdinal);
                        string WorkspaceIDColumn = oKeyAttribute.Value;
                        // File values replace any in-memory entry with the same key, so they win
                        // over width or order changes already recorded in this process.
                        if (ColumnDisplayHash.ContainsKey(WorkspaceIDColumn))
                        {
                            ColumnDisplayHash[WorkspaceIDColumn] = oDisplayState;
                        }
                        else
                        {
                            ColumnDisplayHash.Add(WorkspaceIDColumn, oDisplayState);
                        }
                    }
                }
            }

            m_bSettingsLoaded = true;
        }

        /// <summary>
        /// The timer is created only here, once per load, using the interval at the time of Load.
        /// </summary>
        private void this_Load(object sender, EventArgs e)
        {
            if (AutoRefreshInterval > 0)
            {
                m_dataGridRefreshTimer = new Timer();
                m_dataGridRefreshTimer.Interval = AutoRefreshInterval;
                m_dataGridRefreshTimer.Tick += new EventHandler(m_dataGridRefreshTimer_Tick);
                m_dataGridRefreshTimer.Start();
            }
        }

        /// <summary>
        /// Each tick only repaints the grid. No data is reloaded and no filter is re-evaluated.
        /// </summary>
        void m_dataGridRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (w_dataGridView == null)
                return; //object disposed

            if (w_dataGridView.InvokeRequired)
            {
                this.w_dataGridView.Invoke(new EventHandler(m_dataGridRefreshTimer_Tick));
                return;
            }

            w_dataGridView.Invalidate();
        }

        /// <summary>
        /// Any change to the grid's binding, including the ones UpdateRows makes, leads to another
        /// UpdateUI.
        /// </summary>
        private void w_dataGridView_DataSourceChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The settings are written on every Dispose call, whether or not disposing is
                // true. I/O and access errors are ignored, so a failed save does not stop
                // disposal.
                ToXml();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // The timer is stopped before disposal so no further ticks reach the grid.
            if (disposing && m_dataGridRefreshTimer != null)
            {
                m_dataGridRefreshTimer.Stop();
                m_dataGridRefreshTimer.Dispose();
            }

            if (disposing && m_columnHeaderMenu != null)
            {
                m_columnHeaderMenu.Dispose();
            }

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the grid, places it in the second panel of the split container, sets its styles,
        /// and wires the grid and control events used above.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MetabaseItemCollectionView));
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            this.w_dataGridView = new SafeDataGridView();
            ((ISupportInitialize)(this.w_dataGridView)).BeginInit();
            base.SuspendLayout();
            this.w_splitContainer.BackColor = System.Drawing.Color.White;
            this.w_splitContainer.Panel2.Controls.Add(this.w_dataGridView);
            this.w_imageFileTypes.ImageStream = ((ImageListStreamer)(resources.GetObject("w_imageFileTypes.ImageStream")));
            this.w_imageFileTypes.Images.SetKeyName(0, "Desc.ico");
            this.w_imageFileTypes.Images.SetKeyName(1, "Asc.ico");
            this.w_dataGridView.AllowUserToOrderColumns = true;
            this.w_dataGridView.BackgroundColor = System.Drawing.Color.White;
            this.w_dataGridView.BorderStyle = BorderStyle.None;
            dataGridViewCellStyle1.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = DataGridViewTriState.False;
            this.w_dataGridView.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.w_dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.w_dataGridView.Dock = DockStyle.Fill;
            this.w_dataGridView.Location = new System.Drawing.Point(0, 0);
            this.w_dataGridView.Name = "w_dataGridView";
            dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = DataGridViewTriState.True;
            this.w_dataGridView.RowHeadersDefaultCellStyle = dataGridViewCellStyle2;
            this.w_dataGridView.RowHeadersWidth = 20;
            this.w_dataGridView.RowTemplate.Height = 18;
            this.w_dataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.w_dataGridView.Size = new System.Drawing.Size(319, 312);
            this.w_dataGridView.TabIndex = 0;
            this.w_dataGridView.DataSourceChanged += new EventHandler(this.w_dataGridView_DataSourceChanged);
            this.w_dataGridView.CellDoubleClick += new DataGridViewCellEventHandler(this.On_dataGridView_CellDoubleClick);
            this.w_dataGridView.CellFormatting += new DataGridViewCellFormattingEventHandler(this.w_dataGridView_CellFormatting);
            this.w_dataGridView.ColumnDisplayIndexChanged += new DataGridViewColumnEventHandler(this.w_dataGridView_ColumnDisplayIndexChanged);
            this.w_dataGridView.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(this.On_dataGridView_ColumnHeaderMouseClick);
            this.w_dataGridView.ColumnWidthChanged += new DataGridViewColumnEventHandler(this.On_dataGridView_ColumnWidthChanged);
            this.w_dataGridView.DataError += new DataGridViewDataErrorEventHandler(this.On_dataGridView_DataError);
            this.w_dataGridView.SelectionChanged += new EventHandler(this.w_dataGridView_SelectionChanged);
            base.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            base.Name = "MetabaseItemCollectionView";
            this.Load += new EventHandler(this.this_Load);
            this.VisibleChanged += new EventHandler(this.On_ItemCollectionGridView_VisibleChanged);
            ((ISupportInitialize)(this.w_dataGridView)).EndInit();
            base.ResumeLayout(false);
        }
    }
}
