/*
 * Edits a SharePointBcsValue inside a DataGridView cell through an autocomplete text box whose
 * suggestions are the external items of the value's content type. Items load only when the text
 * box gains focus: w_tbValue_Enter calls LoadBcsData, which fetches once per content type, display
 * field and finder combination and keeps the result in a static cache shared by all instances.
 * Reading Value writes the selected suggestion back into the edited value, and the grid receives a
 * clone through EditingControlFormattedValue. Text changes, commits and leaving the box mark the
 * cell dirty unless the control is disabled.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Brabefen.DataStructures.Generic;
using Brabefen.Metabase;
using Brabefen.SharePoint;
using Brabefen.SharePoint.BCS;
using Brabefen.UI.Metabase.Widgets;
using Brabefen.UI.WinForms;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    /// <summary>
    /// Hosted by the grid while a cell is in edit mode, through the editing-control members below.
    /// </summary>
    public class SharePointBcsValueEditControl : UserControl, IDataGridViewEditingControl
    {
        #region Fields (3)

        private Guid m_instanceGuid;
        /// <summary>
        /// The value being edited; its content type, display property and finder operation drive
        /// loading, and its Value is overwritten from the text box selection whenever Value is
        /// read.
        /// </summary>
        private SharePointBcsValue m_value;
        private DataGridView m_dataGridView;
        /// <summary>
        /// Row of the cell being edited, set by the grid; GetCurrentRecord uses it to reach the
        /// bound Record.
        /// </summary>
        private int m_iRowIndex;
        /// <summary>
        /// Set by NotifyValueChanged and reported to the grid through EditingControlValueChanged.
        /// </summary>
        private bool m_bValueChanged;

        private System.ComponentModel.IContainer components;
        private AutoCompleteTextBox w_tbValue;

        /// <summary>
        /// Shared by every instance and keyed by BuildCacheId; a filled key is reused until
        /// ClearCache replaces the whole dictionary, so newer external items are not seen before
        /// then.
        /// </summary>
        private static Dictionary<String, IAutoCompleteSuggestion[]> s_externalItemCache = new Dictionary<String, IAutoCompleteSuggestion[]>();

        #endregion Fields

        #region Constructors (1)

        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointBcsValueEditControl"/> class.
        /// </summary>
        public SharePointBcsValueEditControl()
        {
            this.InitializeComponent();

            m_instanceGuid = Guid.NewGuid();

            // Enter and Leave are wired in InitializeComponent; together with these two events
            // they are every trigger that marks the cell dirty.
            w_tbValue.TextChanged += w_tbValue_TextChanged;
            w_tbValue.ValueCommited += w_tbValue_ValueCommited;
            // Single-selection mode, matching the Value getter, which only takes the first
            // selected suggestion.
            w_tbValue.MultipleValues = false;
        }

        private void w_tbValue_TextChanged(object sender, EventArgs e)
        {
            NotifyValueChanged();
        }
        #endregion Constructors

        /// <summary>
        /// This instance's suggestions, either copied from the cache or built freshly by
        /// LoadBcsData.
        /// </summary>
        private List<IAutoCompleteSuggestion> m_bcsExternalItems = new List<IAutoCompleteSuggestion>();

        /// <summary>
        /// Gets or sets the value that is being edited.
        /// </summary>
        /// <value>The value.</value>
        public SharePointBcsValue Value
        {
            get
            {
                // With no value there is nothing to write the selection into, so null is returned.
                if (m_value == null)
                {
                    return null;
                }
                
                // The selection is copied into the existing value object, so every read returns
                // the same instance; callers that need an independent copy must clone it.
                IAutoCompleteSuggestion[] selectedSuggestions = w_tbValue.SelectedValues;
                if (selectedSuggestions.Length == 0)
                {
                    m_value.Value = null;
                }
                else
                {
                    m_value.Value = (SPExternalItem)selectedSuggestions[0].BoundObject;
                }

                return m_value;
            }
            set
            {
                m_value = value;
                if (m_value != null)
                {
                    this.Enabled = true;
                }

                // While disabled the value is stored but the text box is left untouched.
                if (!this.Enabled)
                {
                    return;
                }

                if ((m_value == null) || (m_value.Value == null))
                {
                    w_tbValue.SelectedValues = new IAutoCompleteSuggestion[]{};
                }
                else
                {
                    // The current item is shown as a single suggestion built with the value's
                    // display property, without loading the full item list.
                    BcsExternalItemSuggestion suggestion = new BcsExternalItemSuggestion(m_value.Value, m_value.DisplayProperty);
                    w_tbValue.SelectedValues = new IAutoCompleteSuggestion[]{suggestion};
                }
            }
        }

        internal static void ClearCache()
        {
            // After this the next LoadBcsData call for any key fetches the items again.
            s_externalItemCache = new Dictionary<String, IAutoCompleteSuggestion[]>();
        }

        private String BuildCacheId(SPExternalContentType ect, String sDisplayFieldName, String sFinderOperation)
        {
            // Null and empty finder names share one key; for example namespace N, name Customer,
            // field Title and no finder give "N;Customer;Title;[DEFAULT]".
            if (String.IsNullOrEmpty(sFinderOperation))
            {
                sFinderOperation = "[DEFAULT]";
            }

            return String.Format("{0};{1};{2};{3}", ect.Namespace, ect.Name, sDisplayFieldName, sFinderOperation);
        }

        private void LoadBcsData(SPExternalContentType externalContentType, String sDisplayFieldName, String sFinderOperation)
        {
            if (externalContentType == null)
            {
                throw new ArgumentNullException("externalContentType");
            }

            if (s_externalItemCache.ContainsKey(BuildCacheId(externalContentType, sDisplayFieldName, sFinderOperation)))
            {
                // A cache hit copies the cached array into a new list, so later Clear and Add
                // calls on this instance's list never change the cached array.
                m_bcsExternalItems = new List<IAutoCompleteSuggestion>(s_externalItemCache[BuildCacheId(externalContentType, sDisplayFieldName, sFinderOperation)]);
            }
            else
            {
                try
                {
                    // Cleared before the fetch so the list holds only this content type's items.
                    m_bcsExternalItems.Clear();
                    if (m_dataGridView != null)
                    {
                        // The grid shows a wait cursor during the fetch and the finally block sets
                        // it to Default even if the fetch throws; in that case nothing is cached
                        // and the exception propagates before the suggestions are replaced.
                        m_dataGridView.Cursor = Cursors.WaitCursor;
                    }

                    SPExternalItemCollection items = externalContentType.GetExternalItems(sFinderOperation);
                    foreach (SPExternalItem item in items)
                    {
                        // m_value must be non-null here; w_tbValue_Enter only calls this after
                        // checking it and passes m_value.DisplayProperty as sDisplayFieldName, so
                        // the labels match the cache key.
                        BcsExternalItemSuggestion suggestion = new BcsExternalItemSuggestion(item, m_value.DisplayProperty);
                        m_bcsExternalItems.Add(suggestion);
                    }

                    // Sorted with the suggestion type's default comparison before caching, so hits
                    // and misses yield the same order.
                    m_bcsExternalItems.Sort();

                    // The key is rebuilt from the same arguments, so it equals the one tested
                    // above.
                    s_externalItemCache.Add(BuildCacheId(externalContentType, sDisplayFieldName, sFinderOperation), m_bcsExternalItems.ToArray());
                }
                finally
                {
                    if (m_dataGridView != null)
                    {
                        m_dataGridView.Cursor = Cursors.Default;
                    }
                }
            }

            // The text box's suggestions are replaced, not merged, on every load.
            w_tbValue.ClearSuggestions();
            w_tbValue.AddSuggestions(m_bcsExternalItems.ToArray());
        }

        private Record GetCurrentRecord()
        {
            // Returns null when there is no grid, when the row index lies outside the grid's rows,
            // or when the row is not bound to a Record.
            if (m_dataGridView == null)
            {
                return null;
            }

            if ((m_iRowIndex < 0) || (m_iRowIndex >= m_dataGridView.Rows.Count))
            {
                return null;
            }

            DataGridViewRow row = m_dataGridView.Rows[m_iRowIndex];
            return row.DataBoundItem as Record;
        }

        private void w_tbValue_Enter(object sender, EventArgs e)
        {
            // Without a value the whole control is disabled, which also makes NotifyValueChanged
            // do nothing and EditingControlFormattedValue return null.
            if (m_value == null)
            {
                this.Enabled = false;
                return;
            }

            if (m_value.ExternalContentType != null)
            {
                // Runs on every focus, but repeated entries for the same key are served from the
                // static cache.
                LoadBcsData(m_value.ExternalContentType, m_value.DisplayProperty, m_value.FinderOperation);
                w_tbValue.Enabled = true;
            }
            else
            {
                // Without a content type the box is locked and the user is told the data could not
                // be loaded.
                w_tbValue.Enabled = false;
                FlatXtraMessageBox.Show("Unable to connect to BCS Data.");
            }
        }

        #region IDataGridViewEditingControl Members

        /// <summary>
        /// Converts the specified data grid view style into the appropriate style for a DataGridView cell that has been placed into edit mode.
        /// </summary>
        /// <param name="dataGridViewCellStyle">A <see cref="T:System.Windows.Forms.DataGridViewCellStyle"/> that represents the style of the cell that is being edited.</param>
        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            // Only font and colours are taken from the cell style.
            w_tbValue.Font = dataGridViewCellStyle.Font;
            w_tbValue.ForeColor = dataGridViewCellStyle.ForeColor;
            w_tbValue.BackColor = dataGridViewCellStyle.BackColor;
        }

        /// <summary>
        /// Gets or sets the <see cref="T:System.Windows.Forms.DataGridView"/> that contains the cell.
        /// </summary>
        /// <value></value>
        /// <returns>The <see cref="T:System.Windows.Forms.DataGridView"/> that contains the cell.
        /// 	</returns>
        public DataGridView EditingControlDataGridView
        {
            get { return m_dataGridView; }
            set { m_dataGridView = value; }
        }

        /// <summary>
        /// Gets or sets the formatted value of the associated DataGridViewCell.
        /// </summary>
        /// <value></value>
        /// <returns>An <see cref="T:System.Object"/> that represents the formatted version of the cell contents.
        /// 	</returns>
        public Object EditingControlFormattedValue
        {
            get
            {
                if (this.Enabled)
                {
                    // A clone is returned because the Value getter hands out the control's own
                    // instance; a disabled control gives the cell null.
                    return this.Value == null ? null : Value.Clone();
                }
                return null;
            }
            set
            {
                // Anything that is not a SharePointBcsValue, null included, clears the value.
                if (value is SharePointBcsValue)
                {
                    Value = (SharePointBcsValue)value;
                    return;
                }

                Value = null;
            }
        }

        /// <summary>
        /// Gets or sets the index of the row that contains the cell.
        /// </summary>
        /// <value></value>
        /// <returns>The zero-based index of the row that contains the cell. The default is -1.
        /// 	</returns>
        public int EditingControlRowIndex
        {
            get { return m_iRowIndex; }
            set { m_iRowIndex = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the value of the editing control has changed.
        /// </summary>
        /// <value></value>
        /// <returns>true if the value of the control has changed; otherwise, false.
        /// 	</returns>
        public Boolean EditingControlValueChanged
        {
            get { return m_bValueChanged; }
            set { m_bValueChanged = value; }
        }

        /// <summary>
        /// Determines whether the specified key is a regular input key that the editing control should process or a special key that the <see cref="T:System.Windows.Forms.DataGridView"/> should process instead.
        /// </summary>
        /// <returns>
        /// true if the specified key is a regular input key that should be handled by the editing control; otherwise, false.
        /// </returns>
        /// <param name="keyData">A <see cref="T:System.Windows.Forms.Keys"/> that represents the key that was pressed.</param>
        /// <param name="dataGridViewWantsInputKey">true when the <see cref="T:System.Windows.Forms.DataGridView"/> wants to process the <see cref="T:System.Windows.Forms.Keys"/> in keyData; otherwise, false.</param>
        public Boolean EditingControlWantsInputKey(Keys keyData, Boolean dataGridViewWantsInputKey)
        {
            // The text box gets the key if it asks for it or if the grid does not; for example a
            // key the box declines but the grid wants returns false, and the grid handles it.
            return w_tbValue.WantsInputKey(keyData) || (!dataGridViewWantsInputKey);
        }

        /// <summary>
        /// Gets the cursor used when the mouse pointer is over the <see cref="P:System.Windows.Forms.DataGridViewTextBoxEditingControl.EditingPanelCursor"/> property.
        /// </summary>
        /// <value></value>
        /// <returns>A <see cref="T:System.Windows.Forms.Cursor"/>.
        /// 	</returns>
        public Cursor EditingPanelCursor
        {
            get { return this.Cursor; }
        }

        /// <summary>
        /// Returns the formatted value of the cell that contains the editing control.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Object"/> that represents the cell's contents.
        /// </returns>
        /// <param name="context">One of the <see cref="T:System.Windows.Forms.DataGridViewDataErrorContexts"/> values.</param>
        public Object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
        {
            return this.EditingControlFormattedValue;
        }

        /// <summary>
        /// Prepares the currently selected cell for editing.
        /// </summary>
        /// <param name="selectAll">true to select all the cell content; otherwise, false.</param>
        public void PrepareEditingControlForEdit(Boolean selectAll)
        {
            // Focusing the box raises Enter, which loads the suggestions; selectAll is not used.
            w_tbValue.Focus();
        }

        /// <summary>
        /// Gets a value indicating whether changes to the value of the associated <see cref="T:System.Windows.Forms.DataGridViewCell"/> should cause the control to reposition itself within the cell using the most recent value.
        /// </summary>
        /// <value>count</value>
        /// <returns>true if the control should reposition itself when the value changes; otherwise, false.
        /// 	</returns>
        public Boolean RepositionEditingControlOnValueChange
        {
            // The control keeps its position in the cell when the value changes.
            get { return false; }
        }

        #endregion

        private void w_tbValue_ValueCommited(object sender, EventArgs e)
        {
            this.NotifyValueChanged();
        }

        private void w_tbValue_Leave(object sender, EventArgs e)
        {
            this.NotifyValueChanged();
        }

        private void NotifyValueChanged()
        {
            // A disabled control never marks the cell dirty, so a cell without a value is not
            // flagged as changed from here.
            if (!this.Enabled)
            {
                return;
            }

            m_bValueChanged = true;
            if (this.EditingControlDataGridView != null)
            {
                // Tells the grid the current cell has uncommitted changes so it reads the
                // formatted value back when committing.
                this.EditingControlDataGridView.NotifyCurrentCellDirty(true);
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by the control and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(Boolean disposing)
        {
            // Only the designer container is disposed here; the static cache outlives every
            // instance.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.w_tbValue = new Brabefen.UI.Metabase.Widgets.AutoCompleteTextBox();
            this.SuspendLayout();
            // 
            // w_tbValue
            // 
            this.w_tbValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_tbValue.Location = new System.Drawing.Point(0, 0);
            this.w_tbValue.Name = "w_tbValue";
            this.w_tbValue.Size = new System.Drawing.Size(255, 20);
            this.w_tbValue.TabIndex = 2;
            this.w_tbValue.TabStop = false;
            this.w_tbValue.Leave += new System.EventHandler(this.w_tbValue_Leave);
            this.w_tbValue.Enter += new System.EventHandler(this.w_tbValue_Enter);
            // 
            // SharePointBcsValueEditControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.w_tbValue);
            this.Name = "SharePointTaxonomyValueEditControl";
            this.Size = new System.Drawing.Size(255, 20);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
