/*
 * Shows the browsable properties of a record property list next to the selected view's column
 * settings, and lets the user add, edit, remove, show or hide them. The Properties and Views
 * setters each rebuild the list. The list stays empty until both are set and the view list has a
 * selected view. Each row carries its property descriptor in Tag, and the button handlers read it
 * back from there. Properties added here have no entry in the view, so a separate dictionary
 * tracks whether they are shown, while existing columns toggle IsDisplayed on their view property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Brabefen;

using Brabefen.Metabase;
using Brabefen.Metabase.Data;
using Brabefen.UI.Metabase.Data;
using Brabefen.Explorer;
using Brabefen.UI.WinForms;

namespace Brabefen.UI.Metabase.Widgets
{
    public class PropertyEditorDialog : Form
    {
        public PropertyEditorDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The designer container is disposed only on an explicit Dispose call, not when the
        /// finalizer runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertyEditorDialog));
			this.w_btnOk = new System.Windows.Forms.Button();
			this.w_panelEditor = new System.Windows.Forms.Panel();
			this.w_listView = new System.Windows.Forms.ListView();
			this.w_columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.w_columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.w_columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.w_columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.w_columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.w_columnHeader6 = new System.Windows.Forms.ColumnHeader();
			this.w_columnHeader7 = new System.Windows.Forms.ColumnHeader();
			this.w_panel = new System.Windows.Forms.Panel();
			this.w_btnShowHide = new System.Windows.Forms.Button();
			this.w_btnEdit = new System.Windows.Forms.Button();
			this.w_btnRemove = new System.Windows.Forms.Button();
			this.w_btnAdd = new System.Windows.Forms.Button();
			this.w_panelBottom = new System.Windows.Forms.Panel();
			this.w_panelEditor.SuspendLayout();
			this.w_panel.SuspendLayout();
			this.SuspendLayout();
			// 
			// w_btnOk
			// 
			resources.ApplyResources(this.w_btnOk, "w_btnOk");
			this.w_btnOk.Name = "w_btnOk";
			this.w_btnOk.Click += new System.EventHandler(this.On_btnOk_Click);
			// 
			// w_panelEditor
			// 
			this.w_panelEditor.Controls.Add(this.w_listView);
			this.w_panelEditor.Controls.Add(this.w_panel);
			resources.ApplyResources(this.w_panelEditor, "w_panelEditor");
			this.w_panelEditor.Name = "w_panelEditor";
			// 
			// w_listView
			// 
			this.w_listView.AllowColumnReorder = true;
			this.w_listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.w_columnHeader1,
            this.w_columnHeader2,
            this.w_columnHeader3,
            this.w_columnHeader4,
            this.w_columnHeader5,
            this.w_columnHeader6,
            this.w_columnHeader7});
			resources.ApplyResources(this.w_listView, "w_listView");
			this.w_listView.FullRowSelect = true;
			this.w_listView.HideSelection = false;
			this.w_listView.Name = "w_listView";
			this.w_listView.UseCompatibleStateImageBehavior = false;
			this.w_listView.View = System.Windows.Forms.View.Details;
			this.w_listView.SelectedIndexChanged += new System.EventHandler(this.On_listView_SelectedIndexChanged);
			this.w_listView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.On_ColumnHeaderClicked);
			this.w_listView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.On_listView_KeyDown);
			// 
			// w_columnHeader1
			// 
			resources.ApplyResources(this.w_columnHeader1, "w_columnHeader1");
			// 
			// w_columnHeader2
			// 
			resources.ApplyResources(this.w_columnHeader2, "w_columnHeader2");
			// 
			// w_columnHeader3
			// 
			resources.ApplyResources(this.w_columnHeader3, "w_columnHeader3");
			// 
			// w_columnHeader4
			// 
			resources.ApplyResources(this.w_columnHeader4, "w_columnHeader4");
			// 
			// w_columnHeader5
			// 
			resources.ApplyResources(this.w_columnHeader5, "w_columnHeader5");
			// 
			// w_columnHeader6
			// 
			resources.ApplyResources(this.w_columnHeader6, "w_columnHeader6");
			// 
			// w_columnHeader7
			// 
			resources.ApplyResources(this.w_columnHeader7, "w_columnHeader7");
			// 
			// w_panel
			// 
			this.w_panel.Controls.Add(this.w_btnOk);
			this.w_panel.Controls.Add(this.w_btnShowHide);
			this.w_panel.Controls.Add(this.w_btnEdit);
			this.w_panel.Controls.Add(this.w_btnRemove);
			this.w_panel.Controls.Add(this.w_btnAdd);
			resources.ApplyResources(this.w_panel, "w_panel");
			this.w_panel.Name = "w_panel";
			// 
			// w_btnShowHide
			// 
			resources.ApplyResources(this.w_btnShowHide, "w_btnShowHide");
			this.w_btnShowHide.Name = "w_btnShowHide";
			this.w_btnShowHide.UseVisualStyleBackColor = true;
			this.w_btnShowHide.Click += new System.EventHandler(this.On_btnShowHide_Click);
			// 
			// w_btnEdit
			// 
			resources.ApplyResources(this.w_btnEdit, "w_btnEdit");
			this.w_btnEdit.Name = "w_btnEdit";
			this.w_btnEdit.Click += new System.EventHandler(this.On_btnEdit_Click);
			// 
			// w_btnRemove
			// 
			resources.ApplyResources(this.w_btnRemove, "w_btnRemove");
			this.w_btnRemove.Name = "w_btnRemove";
			this.w_btnRemove.Click += new System.EventHandler(this.On_btnRemove_Click);
			// 
			// w_btnAdd
			// 
			resources.ApplyResources(this.w_btnAdd, "w_btnAdd");
			this.w_btnAdd.Name = "w_btnAdd";
			this.w_btnAdd.Click += new System.EventHandler(this.On_btnAdd_Click);
			// 
			// w_panelBottom
			// 
			resources.ApplyResources(this.w_panelBottom, "w_panelBottom");
			this.w_panelBottom.Name = "w_panelBottom";
			// 
			// PropertyEditorDialog
			// 
			this.AcceptButton = this.w_btnOk;
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.w_panelEditor);
			this.Controls.Add(this.w_panelBottom);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PropertyEditorDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.w_panelEditor.ResumeLayout(false);
			this.w_panel.ResumeLayout(false);
			this.ResumeLayout(false);

        }

        #region Properties
        /// <summary>
        /// Set by every completed add, edit, remove or show/hide action and never cleared here, so
        /// the caller can read it after the dialog closes to decide whether to save.
        /// </summary>
        public bool Dirty
        {
            get
            {
                return m_bDirty;
            }
        }

        /// <summary>
        /// Assigning this rebuilds the list at once, so assigning it again after an outside change
        /// refreshes the rows.
        /// </summary>
        public RecordPropertyDescriptorList Properties
        {
            get
            {
                return m_properties;
            }
            set
            {
                m_properties = value;

                UpdateList();
            }
        }

        /// <summary>
        /// Holds the properties added in this dialog, each mapped to whether it should be shown,
        /// because they have no ViewProperty in the selected view to hold that flag.
        /// </summary>
        public Dictionary<RecordPropertyDescriptor, bool> NewProperties
        {
            get
            {
                return m_newProperties;
            }
        }

        /// <summary>
        /// Also rebuilds the list, since row colouring and the show/hide state are read from the
        /// selected view.
        /// </summary>
        public ViewList Views
        {
            get
            {
                return m_views;
            }
            set
            {
                m_views = value;

                UpdateList();
            }
        }

        #endregion

        #region Private Methods

        private void UpdateList()
        {
            // Clearing comes before the null checks, so a missing property list, view list or
            // selected view leaves an empty list with no selection.
            w_listView.Items.Clear();

            if (this.m_properties == null || this.m_views == null ||
                this.m_views.SelectedView == null)
            {
                return;
            }

            ViewPropertyList viewProperties = m_views.SelectedView.ViewProperties;

            foreach (PropertyDescriptor pd in m_properties)
            {
                // Non-browsable properties get no row, so they can never be selected, edited or
                // toggled here.
                if (pd.IsBrowsable)
                {
                    ListViewItem lvi = new ListViewItem();
                    lvi.Text = pd.Name;
                    lvi.SubItems.Add(pd.DisplayName);
                    lvi.SubItems.Add(pd.Description);
                    lvi.SubItems.Add(pd.Category);
                    lvi.SubItems.Add(pd.PropertyType.ToString());
                    // Rows marked "Yes" hold record properties, the only kind the Edit and Remove
                    // buttons act on.
                    lvi.SubItems.Add(pd is RecordPropertyDescriptor ? "Yes" : "No");
                    lvi.SubItems.Add(pd.IsReadOnly ? "Yes" : "No");

                    ViewProperty view_property = viewProperties.Find(pd.Name);

                    // A row is greyed when the view has the property and marks it not
                    // displayed. Properties with no view entry are greyed when their flag in the
                    // new-properties dictionary is false.
                    RecordPropertyDescriptor new_pd = pd as RecordPropertyDescriptor;
                    bool new_shown;
                    if ((view_property != null && !view_property.IsDisplayed) ||
                        (view_property == null && new_pd != null &&
                         m_newProperties.TryGetValue(new_pd, out new_shown) && !new_shown))
                    {
                        lvi.ForeColor = System.Drawing.Color.Gray;
                    }

                    // Every handler recovers the descriptor from Tag, so the row text is display
                    // only.
                    lvi.Tag = pd;

                    w_listView.Items.Add(lvi);
                }
            }
        }

        /// <summary>
        /// Sets which buttons are enabled and labels the show/hide button, which later decides what
        /// a click on it does. With no selection only Add works, and the label falls back to
        /// "Show/Hide", which the click handler ignores.
        /// </summary>
        private void UpdateButtons()
        {
            if (w_listView.SelectedItems == null ||
                w_listView.SelectedItems.Count == 0)
            {
                w_btnAdd.Enabled = true;
                w_btnEdit.Enabled = false;
                w_btnRemove.Enabled = false;
                w_btnShowHide.Enabled = false;
                w_btnShowHide.Text = "Show/Hide";
            }
            else if (w_listView.SelectedItems.Count == 1)
            {
                PropertyDescriptor pd = (PropertyDescriptor)w_listView.SelectedItems[0].Tag;
                bool record = pd is RecordPropertyDescriptor;
                w_btnAdd.Enabled = true;
                w_btnEdit.Enabled = record;
                w_btnRemove.Enabled = record;
                w_btnShowHide.Enabled = true;

                ViewProperty view_property = m_views.SelectedView.ViewProperties.Find(pd.Name);

                if (view_property == null)
                {
                    // No view entry means the property was added in this dialog, so its flag in
                    // the new-properties dictionary decides the label. The cast assumes it is a
                    // record descriptor.
                    w_btnShowHide.Text = m_newProperties[(RecordPropertyDescriptor)pd] ? "Hide" : "Show";
                }
                else
                {
                    w_btnShowHide.Text = view_property.IsDisplayed ? "Hide" : "Show";
                }
            }
            else
            {
                // Starts as "Hide" and switches to "Show" as soon as any selected row is hidden.
                // For example, selecting a shown column and a column its view hides gives "Show",
                // so one click shows both.
                bool onlyRecord = true;
                w_btnShowHide.Enabled = true;
                w_btnShowHide.Text = "Hide";

                foreach (ListViewItem lvi in w_listView.SelectedItems)
                {
                    PropertyDescriptor pd = (PropertyDescriptor)lvi.Tag;
                    RecordPropertyDescriptor recorddescriptor = pd as RecordPropertyDescriptor;

                    if (recorddescriptor == null && onlyRecord)
                    {
                        onlyRecord = false;

                        // A non-record row with the label already "Show" settles both Remove and
                        // the label, so the scan stops early.
                        if (w_btnShowHide.Text == "Show")
                        {
                            break;
                        }
                    }

                    ViewProperty view_property = m_views.SelectedView.ViewProperties.Find(pd.Name);

                    if (view_property == null && !m_newProperties[recorddescriptor])
                    {
                        w_btnShowHide.Text = "Show";

                        // While every row seen so far is a record property, the scan continues so
                        // that a later non-record row can still disable Remove.
                        if (onlyRecord)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (view_property != null && !view_property.IsDisplayed &&
                        w_btnShowHide.Text == "Hide")
                    {
                        w_btnShowHide.Text = "Show";

                        if (!onlyRecord)
                        {
                            break;
                        }
                    }
                }

                w_btnAdd.Enabled = true;
                w_btnEdit.Enabled = false;
                // Edit works on one property at a time. Remove needs every selected row to be a
                // record property.
                w_btnRemove.Enabled = onlyRecord;
            }
        }

        #endregion

        #region Event Handling

        private void On_btnAdd_Click(object sender, EventArgs e)
        {
            try
            {
                using (PropertyEditDialog ped = new PropertyEditDialog(this.Properties))
                {
                    ped.Text = "Add Column";

                    if (ped.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    m_properties.Add(ped.Property);
                    // New columns start out shown. Dictionary.Add throws on a duplicate key, and the
                    // catch below turns that into a warning.
                    m_newProperties.Add(ped.Property, true);
                    UpdateList();
                    m_bDirty = true;
                }
            }
            catch (Exception ex)
            {
                FlatXtraMessageBox.Show(ex.Message, "Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void On_btnEdit_Click(object sender, EventArgs e)
        {
            try
            {
                if (w_listView.SelectedItems.Count == 0)
                {
                    return;
                }

                // Edit is enabled only for a single record-property selection, so the first
                // selected row is that property.
                RecordPropertyDescriptor pd = (RecordPropertyDescriptor)w_listView.SelectedItems[0].Tag;

                using (PropertyEditDialog ped = new PropertyEditDialog(m_properties))
                {
                    ped.Text = "Edit Column";
                    ped.Property = pd;
                    DialogResult result = ped.ShowDialog();

                    if (result != DialogResult.OK)
                    {
                        return;
                    }

                    // The edited values are copied onto the existing descriptor rather than replacing
                    // it, so the instance held by the property list and the new-properties dictionary
                    // stays the same.
                    pd.SetDisplayName(ped.Property.DisplayName);
                    pd.SetCategory(ped.Property.Category);
                    pd.SetDescription(ped.Property.Description);

                    RecordPropertyDescriptorConfiguration configuration = ped.Property.Configuration;

                    // The loop adds or overwrites keys. Keys found only in the existing configuration
                    // are left as they were.
                    foreach (string cu in configuration.Keys)
                    {
                        pd.Configuration[cu] = configuration[cu];
                    }

                    UpdateList();
                    m_bDirty = true;
                }
            }
            catch (Exception ex)
            {
                FlatXtraMessageBox.Show(ex.Message, "Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void On_btnRemove_Click(object sender, EventArgs e)
        {
            try
            {
                if (w_listView.SelectedItems.Count == 0)
                {
                    return;
                }

                DialogResult result = FlatXtraMessageBox.Show("Do you wish to remove selected properties? All data associated with these properties will be lost.",
                    "Confirm delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result != DialogResult.Yes)
                {
                    return;
                }

                // Non-record rows are skipped, so a mixed selection removes only its record
                // properties.
                foreach (ListViewItem item in w_listView.SelectedItems)
                {
                    RecordPropertyDescriptor rpd = item.Tag as RecordPropertyDescriptor;

                    if (rpd != null)
                    {
                        m_properties.Remove(rpd);
                        m_newProperties.Remove(rpd);
                    }
                }

                UpdateList();
                m_bDirty = true;
            }
            catch (Exception ex)
            {
                FlatXtraMessageBox.Show(ex.Message, "Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void On_btnShowHide_Click(object sender, EventArgs e)
        {
            if (w_listView.SelectedItems.Count == 0)
            {
                return;
            }

            // The mode comes from the label UpdateButtons set for the current selection. Any other
            // label, such as "Show/Hide", changes no rows.
            if (w_btnShowHide.Text == "Show")
            {
                foreach (ListViewItem lvi in w_listView.SelectedItems)
                {
                    PropertyDescriptor pd = (PropertyDescriptor)lvi.Tag;
                    RecordPropertyDescriptor recordPd = pd as RecordPropertyDescriptor;

                    ViewProperty view_property = m_views.SelectedView.ViewProperties.Find(pd.Name);

                    // A property with no view entry can only be one added here, so its dictionary
                    // flag is flipped instead of a view setting.
                    if (view_property == null && !m_newProperties[recordPd])
                    {
                        m_newProperties[recordPd] = true;
                        lvi.ForeColor = Color.Black;
                    }
                    else if (view_property != null && !view_property.IsDisplayed)
                    {
                        view_property.IsDisplayed = true;
                        lvi.ForeColor = Color.Black;
                    }
                }
            }
            else if (w_btnShowHide.Text == "Hide")
            {
                foreach (ListViewItem lvi in w_listView.SelectedItems)
                {
                    PropertyDescriptor pd = (PropertyDescriptor)lvi.Tag;
                    RecordPropertyDescriptor recordPd = pd as RecordPropertyDescriptor;

                    ViewProperty view_property = this.m_views.SelectedView.ViewProperties.Find(pd.Name);

                    if (view_property == null && m_newProperties[recordPd])
                    {
                        m_newProperties[recordPd] = false;
                        lvi.ForeColor = Color.Gray;
                    }
                    else if (view_property != null && view_property.IsDisplayed)
                    {
                        view_property.IsDisplayed = false;
                        lvi.ForeColor = Color.Gray;
                    }
                }
            }

            // Dirty is set even when no row changed state. UpdateButtons then relabels the button,
            // for example from "Show" to "Hide" once every selected row is shown.
            m_bDirty = true;

            UpdateButtons();
        }

        private void On_ColumnHeaderClicked(object sender, ColumnClickEventArgs e)
        {
            // Any other sorter type is replaced, so the cast below always succeeds.
            if (w_listView.ListViewItemSorter == null ||
                !(w_listView.ListViewItemSorter is ColumnSorter))
            {
                w_listView.ListViewItemSorter = new ColumnSorter();
            }
            ((ColumnSorter)w_listView.ListViewItemSorter).CurrentColumn = e.Column;

            // Wrapping the sort in BeginUpdate and EndUpdate repaints the list once instead of
            // once per moved row.
            w_listView.BeginUpdate();
            w_listView.Sort();
            w_listView.EndUpdate();
        }

        private void On_listView_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateButtons();
        }

        private void On_listView_KeyDown(object sender, KeyEventArgs e)
        {
            // Each Selected change raises SelectedIndexChanged, which refreshes the buttons for
            // the growing selection.
            if (e.Control && e.KeyCode == Keys.A)
            {
                foreach (ListViewItem i in w_listView.Items)
                {
                    i.Selected = true;
                }
            }
        }

        private void On_btnOk_Click(object sender, EventArgs e)
        {
            // Closes without setting a DialogResult. Changes have already been applied to the
            // shared objects, and the caller reads Dirty to find out whether anything changed.
            this.Close();
        }

        #endregion

        #region Designer Region

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private Button w_btnOk;
        private Panel w_panelEditor;
        private Container components = null;
        private ListView w_listView;
        private ColumnHeader w_columnHeader1;
        private ColumnHeader w_columnHeader2;
        private ColumnHeader w_columnHeader3;
        private ColumnHeader w_columnHeader4;
        private ColumnHeader w_columnHeader5;
        private ColumnHeader w_columnHeader6;
        private ColumnHeader w_columnHeader7;
        private Panel w_panel;
        private Button w_btnEdit;
        private Button w_btnRemove;
        private Button w_btnAdd;
        private Button w_btnShowHide;
        private Panel w_panelBottom;
        #endregion

        #region Member Variables
        private bool m_bDirty;
        private RecordPropertyDescriptorList m_properties;
        /// <summary>
        /// Keys are the very descriptor instances added to the property list, so lookups and
        /// removals depend on reference identity unless the type overrides equality.
        /// </summary>
        private Dictionary<RecordPropertyDescriptor, bool> m_newProperties =
            new Dictionary<RecordPropertyDescriptor, bool>();
        private ViewList m_views;
        #endregion
    }
}
