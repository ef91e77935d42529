/*
 * Shows a record set's browsable properties, plus extra properties not already listed, as rows in
 * a details list view, and lets the user add, edit, remove, show or hide them. Callers set
 * Properties, AdditionalProperties and ViewFields before the form loads. The Load handler builds
 * the columns first and then the rows, because the filter menu and group-by combo take their
 * entries from the columns. Each column's visibility is kept in the shared
 * MetabaseItemCollectionView.ColumnDisplayHash under a "workspaceID:propertyName" key;
 * NewProperties also holds the flag for columns added in this dialog. Any change sets Dirty, and
 * rows hidden by the text filter are set aside so a later filter can bring them back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using Brabefen;
using Brabefen.Metabase;
using Brabefen.UI.Metabase.Explorer;
using Brabefen.UI.WinForms;

namespace Brabefen.UI.Metabase.Widgets
{
    public partial class PropertyManagerDialog : Form
    {
        /// <summary>
        /// Assigned as the list view's item sorter in the constructor; the column-click handler
        /// changes its column and direction before calling Sort.
        /// </summary>
        private ListViewColumnSorter m_sorter;
        /// <summary>
        /// Rows taken out of the list view by the text filter, kept here so a later filter run can
        /// put them back.
        /// </summary>
        private List<PropertyDescriptorLVI> m_hiddenViewItems;
        /// <summary>
        /// Set by add, edit, remove, show and hide, and never cleared in this class; read through
        /// Dirty.
        /// </summary>
        private bool m_bDirty;
        PropertyDescriptorCollection m_otherProps;
        RecordPropertyDescriptorList m_properties;
        /// <summary>
        /// Maps each column added in this dialog to its displayed flag; Add stores true, and Remove
        /// drops the entry.
        /// </summary>
        Dictionary<RecordPropertyDescriptor, bool> m_newProperties;

        /// <summary>
        /// Turns Enter in the filter text box into a click on the filter button, and returns true
        /// so the form does no further handling of that key; all other keys go to the base
        /// handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (msg.Msg == 0x100 && keyData == Keys.Enter && w_toolStripTextBoxFilterText.Focused) //Keys.Return
            {
                this.w_toolStripButtonFilter.PerformClick();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        public PropertyManagerDialog()
        {
            InitializeComponent();
            this.m_hiddenViewItems = new List<PropertyDescriptorLVI>();
            this.m_newProperties = new Dictionary<RecordPropertyDescriptor, bool>();
            this.m_sorter = new ListViewColumnSorter();
            this.w_listView.ListViewItemSorter = m_sorter;
            // List view groups only appear when visual styles are rendered, so the group-by
            // controls are shown only in that case.
            this.w_toolStripLabelGroup.Visible = Application.RenderWithVisualStyles;
            this.w_toolStripComboBoxGroupBy.Visible = Application.RenderWithVisualStyles;
        }

        public bool Dirty
        {
            get { return m_bDirty; }
        }
        
        /// <summary>
        /// Only the field names are used, to set CanDisplay on additional-property rows in
        /// LoadList; when this is null, none of those rows can be displayed.
        /// </summary>
        public Brabefen.Explorer.FieldCollection ViewFields { get; set; }

        public PropertyDescriptorCollection AdditionalProperties
        {
            get { return m_otherProps; }
            set { m_otherProps = value; }
        }
        
        public RecordPropertyDescriptorList Properties
        {
            get { return m_properties; }
            set { m_properties = value; }
        }

        /// <summary>
        /// Returns the live dictionary, so callers see every entry added or removed while the
        /// dialog is open.
        /// </summary>
        public Dictionary<RecordPropertyDescriptor, bool> NewProperties
        {
            get { return m_newProperties; }
        }

        /// <summary>
        /// Columns must exist before rows are added, because each row fills one sub item per
        /// column. Any error goes to the global error handler, and the dialog still opens with
        /// whatever was built before the failure.
        /// </summary>
        private void PropertyManagerDialog_Load(object sender, EventArgs e)
        {
            try
            {
                LoadColumns();
                LoadList();
            }
            catch (Exception ex)
            {
                GlobalServices.ErrorHandler.HandleException(ex);
            }
        }

        private void LoadColumns()
        {
            // The first argument is the column's Name, which becomes the filter menu text and the
            // group-by entry.
            w_listView.Columns.Add("Name", "Name", 120);
            w_listView.Columns.Add("DisplayName", "Display Name", 120);
            w_listView.Columns.Add("Description", "Description", 120);
            w_listView.Columns.Add("Category", "Category", 120);
            w_listView.Columns.Add("Type", "Type", 120);
            w_listView.Columns.Add("IsUserDefined", "Is User Defined", 75);
            w_listView.Columns.Add("IsReadOnly", "Is Read Only", 75);
            w_listView.Columns.Add("IsDisplayed", "Is Displayed", 75);
            w_listView.Columns.Add("CanDisplay", "Can Display", 75);

            foreach (ColumnHeader c in w_listView.Columns)
            {
                ToolStripMenuItem mi = new ToolStripMenuItem(c.Name);
                mi.Name = c.Name;
                mi.DisplayStyle = ToolStripItemDisplayStyle.Text;
                mi.CheckOnClick = true;
                // Only the Name column starts checked, so by default the filter matches on
                // property names alone.
                mi.Checked = c.Index == 0;
                // The filter handler reads the header back from Tag to find which cell of each row
                // to search.
                mi.Tag = c;
                this.w_toolStripDropDownButtonFilter.DropDownItems.Add(mi);

                // Entries are added in column order, so the combo's SelectedIndex equals the
                // column's Index; the group-by handler passes that index to each row.
                this.w_toolStripComboBoxGroupBy.Items.Add(c.Name);
            }
        }

        /// <summary>
        /// Record properties come first, and their names are remembered. Additional properties are
        /// then skipped when their name is already listed, when they are not browsable, or when
        /// Properties already contains them. A remaining one is added only if its attributes match
        /// BrowsableAttribute.Yes or if ExplorerNode has no public property with that name.
        /// </summary>
        private void LoadList()
        {
            List<string> recordPropertyNames = new List<string>();
            PropertyDescriptorLVI pdLvi;
            if (null != Properties)
            {
                foreach (PropertyDescriptor property in Properties)
                {    
                    if (!property.IsBrowsable) { continue; }
                        
                    pdLvi = new PropertyDescriptorLVI(w_listView, property);
                    // IsDisplayed is only ever set to false here; a displayed property keeps the
                    // value the row starts with.
                    if (!PropertyIsDisplayed(property))
                    {
                        pdLvi.IsDisplayed = false;
                    }
                    w_listView.Items.Add(pdLvi);
                    recordPropertyNames.Add(property.Name);
                    
                }    
            }
            
            if (null != AdditionalProperties)
            {
                // Maps view field names to fields; on duplicate names the first field wins. It is
                // used only to decide CanDisplay below.
                Dictionary<string, Brabefen.Explorer.Field> hashFields = new Dictionary<string,Brabefen.Explorer.Field>();
                if (ViewFields != null)
                {
                    foreach (Brabefen.Explorer.Field f in ViewFields)
                    {
                        if (!hashFields.ContainsKey(f.Name))
                        {
                            hashFields.Add(f.Name, f);
                        }
                    }
                }
                
                foreach (PropertyDescriptor property in AdditionalProperties)
                {
                    if (recordPropertyNames.Contains(property.Name)) { continue; }
                    if (!property.IsBrowsable) { continue; }
                    if (Properties.Contains(property)) { continue; }
                                        
                    if (property.Attributes.Matches(BrowsableAttribute.Yes) || typeof(Brabefen.Explorer.ExplorerNode).GetProperty(property.Name) == null)
                    {
                        pdLvi = new PropertyDescriptorLVI(w_listView, property);
                        // CanDisplay is set only for additional properties. Record-property rows
                        // keep whatever value PropertyDescriptorLVI gives them.
                        pdLvi.CanDisplay = hashFields.ContainsKey(property.Name);
                        if (!PropertyIsDisplayed(property))
                        {
                            pdLvi.IsDisplayed = false;
                        }
                        w_listView.Items.Add(pdLvi);
                    }
                }
            }
        }

        /// <summary>
        /// Clicking the column already sorted on flips the direction; clicking another column sorts
        /// it ascending. For example, clicking column 2 twice sorts it ascending and then
        /// descending. A column of -1 is ignored.
        /// </summary>
        private void w_listView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column != -1)
            {
                if (e.Column == m_sorter.SortColumn)
                {
                    // Reverse the current sort direction for this column.
                    if (m_sorter.Order == SortOrder.Ascending)
                    {
                        m_sorter.Order = SortOrder.Descending;
                    }
                    else
                    {
                        m_sorter.Order = SortOrder.Ascending;
                    }
                }
                else
                {
                    // Set the column number that is to be sorted; default to ascending.
                    m_sorter.SortColumn = e.Column;
                    m_sorter.Order = SortOrder.Ascending;
                }

                // Perform the sort with these new sort options.
                this.w_listView.Sort();
            } 
        }

        /// <summary>
        /// Records a visibility choice under the key workspace ID + ":" + name, so workspace 7 and
        /// property "Owner" give "7:Owner". For a column added in this dialog, the flag also goes
        /// into NewProperties. An existing state has its Visible changed; otherwise a new state is
        /// made. The final block then stores the state under the key, adding or replacing. A null
        /// descriptor does nothing.
        /// </summary>
        private void SetPropertyDisplayed(PropertyDescriptor pd, bool bDisplayed)
        {
            if (pd == null) { return; }
            MetabaseItemCollectionView.ColumnDisplayState displayState;
            
            string key = m_properties.Workspace.ID + ":" + pd.Name;                        
            if (pd is RecordPropertyDescriptor && m_newProperties.ContainsKey((RecordPropertyDescriptor)pd))
            {
                m_newProperties[(RecordPropertyDescriptor)pd] = bDisplayed;
                displayState = new MetabaseItemCollectionView.ColumnDisplayState(-1, bDisplayed, -1);
            }
            else if (MetabaseItemCollectionView.ColumnDisplayHash.ContainsKey(key))
            {
                displayState = MetabaseItemCollectionView.ColumnDisplayHash[key];
                displayState.Visible = bDisplayed;
            }
            else
            {
                displayState = new MetabaseItemCollectionView.ColumnDisplayState(-1, bDisplayed, -1);
            }
     
            if (MetabaseItemCollectionView.ColumnDisplayHash.ContainsKey(key))
            {
                MetabaseItemCollectionView.ColumnDisplayHash[key] = displayState;
            }
            else
            {
                MetabaseItemCollectionView.ColumnDisplayHash.Add(key, displayState);
            }
      
        }

        /// <summary>
        /// Checks the shared hash first, then NewProperties; a property with no stored state counts
        /// as displayed. A null descriptor counts as hidden.
        /// </summary>
        private bool PropertyIsDisplayed(PropertyDescriptor pd)
        {
            if (pd == null) { return false; }
            string key = m_properties.Workspace.ID + ":" + pd.Name;
            if (MetabaseItemCollectionView.ColumnDisplayHash.ContainsKey(key))
            {
                return MetabaseItemCollectionView.ColumnDisplayHash[key].Visible;
            }
            RecordPropertyDescriptor rpd = pd as RecordPropertyDescriptor;
            if (rpd != null && m_newProperties.ContainsKey(rpd))
            {
                return m_newProperties[rpd];
            }
            return true;
        }

        /// <summary>
        /// Cancelling the edit dialog leaves everything unchanged. Any exception, including the
        /// name clash below, is shown as a warning, and nothing is added because the adds come
        /// after the check.
        /// </summary>
        private void On_btnAdd_Click(object sender, EventArgs e)
        {
            try
            {
                using (PropertyEditDialog dlg = new PropertyEditDialog(Properties))
                {
                    dlg.Text = "Add Column";
                    if (dlg.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    var newProperty = dlg.Property;
                    // Find ignores case, so "owner" clashes with "Owner". Only a
                    // NodePropertyDescriptor whose AppliesTo is Source is rejected; any other match
                    // with the same name is allowed.
                    var existingProperty = AdditionalProperties.Find(newProperty.Name, true);
                    var existingNodeProperty = existingProperty as Brabefen.Explorer.NodePropertyDescriptor;
                    if (existingProperty != null && existingNodeProperty != null && existingNodeProperty.AppliesTo == Brabefen.Explorer.MetabasePDTarget.Source)
                    {
                        throw new Exception("A system column with this name already exists.");
                    }

                    this.Properties.Add(dlg.Property);
                    // Marks the new column as displayed; PropertyIsDisplayed and SetPropertyDisplayed
                    // consult this entry.
                    this.NewProperties.Add(newProperty, true);
                    PropertyDescriptorLVI pdlvi = new PropertyDescriptorLVI(w_listView, newProperty);
                    w_listView.Items.Add(pdlvi);

                    m_bDirty = true;
                }
            }
            catch (Exception ex)
            {
                FlatXtraMessageBox.Show(ex.Message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void On_btnEdit_Click(object sender, EventArgs e)
        {
            try
            {
                // Only the first selected row is edited; the selection handler enables Edit only
                // when exactly one custom row is selected.
                if (w_listView.SelectedItems.Count == 0)
                {
                    return;
                }

                PropertyDescriptorLVI pdlvi = w_listView.SelectedItems[0] as PropertyDescriptorLVI;
                RecordPropertyDescriptor rpd = pdlvi.Tag as RecordPropertyDescriptor;

                using (PropertyEditDialog dialog = new PropertyEditDialog(m_properties))
                {
                    dialog.Text = "Edit Column";
                    dialog.Property = rpd;
                    DialogResult result = dialog.ShowDialog();
                    if (result != DialogResult.OK)
                    {
                        return;
                    }

                    // Copies the edited values onto the existing descriptor instead of replacing it,
                    // so Properties and the NewProperties keys still hold the same object. Refresh
                    // then updates the row's text.
                    rpd.SetDisplayName(dialog.Property.DisplayName);
                    rpd.SetCategory(dialog.Property.Category);
                    rpd.SetDescription(dialog.Property.Description);
                    pdlvi.Refresh();

                    m_bDirty = true;
                }
            }
            catch (Exception ex)
            {
                FlatXtraMessageBox.Show(ex.Message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void On_btnRemove_Click(object sender, EventArgs e)
        {
            try
            {
                if (w_listView.SelectedItems.Count == 0) { return; }
                DialogResult result = FlatXtraMessageBox.Show("Do you wish to remove selected properties? All data associated with these properties will be lost.",
                "Confirm delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result != DialogResult.Yes)
                {
                    return;
                }
                // Selected rows are copied into a queue first, because removing a row from the
                // list view changes SelectedItems.
                Queue<PropertyDescriptorLVI> vItems = new Queue<PropertyDescriptorLVI>();
                foreach (PropertyDescriptorLVI pdLvi in w_listView.SelectedItems)
                {
                    vItems.Enqueue(pdLvi);
                }
                while (vItems.Count > 0)
                {
                    PropertyDescriptorLVI pdLvi = vItems.Dequeue();
                    RecordPropertyDescriptor rpd = pdLvi.Tag as RecordPropertyDescriptor;
                    // Only record-property rows are taken out of Properties and NewProperties; any
                    // other row is only removed from the list. Entries in ColumnDisplayHash are
                    // left as they are.
                    if (null != rpd)
                    {
                        Properties.Remove(rpd);
                        NewProperties.Remove(rpd);
                    }
                    pdLvi.Remove();
                    m_bDirty = true;
                }
                m_bDirty = true;
            }            
            catch (Exception ex)
            {
                FlatXtraMessageBox.Show(ex.Message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Stores every selected row as visible, then swaps the buttons so Hide is offered,
        /// matching what the selection handler would show.
        /// </summary>
        private void On_btnShow_Click(object sender, EventArgs e)
        {
            if (w_listView.SelectedItems.Count == 0) { return; }
            foreach (PropertyDescriptorLVI pdLvi in w_listView.SelectedItems)
            {
                PropertyDescriptor pd = (PropertyDescriptor)pdLvi.Tag;
                SetPropertyDisplayed(pd, true);
                pdLvi.IsDisplayed = true;
            }
            m_bDirty = true;
            w_toolStripButtonShow.Visible = false;
            w_toolStripButtonHide.Visible = true;
        }

        /// <summary>
        /// Mirror of the Show handler: stores every selected row as hidden and offers Show.
        /// </summary>
        private void On_btnHide_Click(object sender, EventArgs e)
        {
            if (w_listView.SelectedItems.Count == 0) { return; }
            foreach (PropertyDescriptorLVI pdLvi in w_listView.SelectedItems)
            {
                PropertyDescriptor pd = (PropertyDescriptor)pdLvi.Tag;
                SetPropertyDisplayed(pd, false);
                pdLvi.IsDisplayed = false;
            }
            m_bDirty = true;
            w_toolStripButtonHide.Visible = false;
            w_toolStripButtonShow.Visible = true;
        }

        /// <summary>
        /// With nothing selected, Edit and Remove are disabled and both Show and Hide are hidden.
        /// Edit needs exactly one row. A row that cannot be displayed disables all four and stops
        /// the scan. A non-custom row disables Edit and Remove.
        /// </summary>
        private void On_listView_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (null == w_listView.SelectedItems || 0 == w_listView.SelectedItems.Count)
                {
                    w_toolStripButtonEdit.Enabled = false;
                    w_toolStripButtonRemove.Enabled = false;
                    w_toolStripButtonHide.Visible = false;
                    w_toolStripButtonShow.Visible = false;
                    return;
                }
                w_toolStripButtonEdit.Enabled = (w_listView.SelectedItems.Count == 1);
                w_toolStripButtonRemove.Enabled = true;
                w_toolStripButtonShow.Visible = true;
                w_toolStripButtonHide.Visible = false;
                foreach (PropertyDescriptorLVI pdLvi in w_listView.SelectedItems)
                {
                    if (!pdLvi.CanDisplay)
                    {
                        w_toolStripButtonEdit.Enabled = false;
                        w_toolStripButtonRemove.Enabled = false;
                        w_toolStripButtonShow.Visible = false;
                        w_toolStripButtonHide.Visible = false;
                        break;
                    }
                    if (!pdLvi.IsCustomProperty)
                    {
                        w_toolStripButtonRemove.Enabled = false;
                        w_toolStripButtonEdit.Enabled = false;
                    }
                    // Show or Hide follows the last row scanned: selecting a hidden row and then a
                    // displayed one leaves Hide visible.
                    PropertyDescriptor pd = pdLvi.Tag as PropertyDescriptor;
                    bool bDisplayed = PropertyIsDisplayed(pd);
                    if (!bDisplayed)
                    {
                        w_toolStripButtonShow.Visible = true;
                        w_toolStripButtonHide.Visible = false;
                    }
                    else
                    {
                        w_toolStripButtonShow.Visible = false;
                        w_toolStripButtonHide.Visible = true;
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalServices.ErrorHandler.HandleException(ex);
            }
        }
        private void On_listView_KeyDown(object sender, KeyEventArgs e)
        {
            // Selects only rows currently in the view; rows set aside by the filter stay
            // unselected.
            if (e.Control == true && e.KeyCode == Keys.A)
            {
                foreach (ListViewItem i in w_listView.Items)
                {
                    i.Selected = true;
                }                
            }
        }

        /// <summary>
        /// A row matches when the filter text appears, case-insensitively in the current culture,
        /// in any checked column's cell; empty filter text matches every row. For example, filter
        /// "date" with Name checked matches "UpdateDate". First, set-aside rows that match are put
        /// back. Then visible rows that fail are set aside and removed from the view.
        /// </summary>
        private void w_toolStripButtonFilter_Click(object sender, EventArgs e)
        {
            try
            {
                // The index advances only when a row stays set aside, because Remove shifts the
                // later rows down into the current slot.
                for (int i = 0; m_hiddenViewItems.Count != i; )
                {
                    PropertyDescriptorLVI item = m_hiddenViewItems[i];

                    bool bShow = false;
                    foreach (ToolStripMenuItem tssmi in w_toolStripDropDownButtonFilter.DropDownItems)
                    {
                        if (tssmi.Checked)
                        {
                            ColumnHeader ch = tssmi.Tag as ColumnHeader;
                            // The checked header's Index picks the sub item, so every row needs
                            // one sub item per column.
                            string sCellText = item.SubItems[ch.Index].Text;
                            if (sCellText == null) { sCellText = string.Empty; }
                            bShow = sCellText.IndexOf(w_toolStripTextBoxFilterText.Text, StringComparison.CurrentCultureIgnoreCase) >= 0;
                            if (bShow) { break; }
                        }
                    }
                    bShow = string.IsNullOrEmpty(w_toolStripTextBoxFilterText.Text) ? true : bShow;
                    if (bShow == true)
                    {
                        this.m_hiddenViewItems.Remove(item);
                        this.w_listView.Items.Add(item);
                    }
                    else
                    {
                        i++;
                    }
                }

                foreach (PropertyDescriptorLVI item in this.w_listView.Items)
                {
                    bool bShow = false;
                    foreach (ToolStripMenuItem tssmi in w_toolStripDropDownButtonFilter.DropDownItems)
                    {
                        if (tssmi.Checked)
                        {
                            ColumnHeader ch = tssmi.Tag as ColumnHeader;
                            string sCellText = item.SubItems[ch.Index].Text;
                            if (sCellText == null) { sCellText = string.Empty; }
                            bShow = sCellText.IndexOf(w_toolStripTextBoxFilterText.Text, StringComparison.CurrentCultureIgnoreCase) >= 0;
                            if (bShow) { break; }
                        }
                    }
                    bShow = string.IsNullOrEmpty(w_toolStripTextBoxFilterText.Text) ? true : bShow;
                    if (bShow == false && !this.m_hiddenViewItems.Contains(item))
                    {
                        this.m_hiddenViewItems.Add(item);
                    }
                }
                // Rows are removed from the view only after the scan above, so the Items
                // collection is not changed while it is being enumerated.
                foreach (PropertyDescriptorLVI item in m_hiddenViewItems)
                {
                    item.Remove();
                }
                // Drops any row still in the view from the set-aside list, so that list holds only
                // rows the view lacks.
                foreach (PropertyDescriptorLVI item in w_listView.Items)
                {
                    if (m_hiddenViewItems.Contains(item))
                    {
                        m_hiddenViewItems.Remove(item);
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalServices.ErrorHandler.HandleException(ex);
            }
        }

        private void w_toolStripComboBoxGroupBy_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With no column chosen or an empty list, groups are turned off. Rows set aside by the
            // filter are never regrouped here.
            if (w_toolStripComboBoxGroupBy.SelectedIndex == -1 || w_listView.Items.Count == 0)
            {
                w_listView.ShowGroups = false;
                return;
            }

            w_listView.ShowGroups = true;

            // Each row is passed the chosen column index, which equals the column's Index because
            // the combo was filled in column order.
            foreach (PropertyDescriptorLVI item in w_listView.Items)
            {
                item.GroupBy(w_toolStripComboBoxGroupBy.SelectedIndex);
            }
        }
    }
}
