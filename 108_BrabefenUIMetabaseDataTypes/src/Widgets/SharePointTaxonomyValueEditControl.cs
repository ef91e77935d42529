/*
 * Lets a DataGridView cell edit a SharePointTaxonomyValue through an autocomplete text box that
 * can hold one or several terms. The grid passes the value in through
 * EditingControlFormattedValue, and the Value setter then loads that term set's suggestions and
 * preselects the current terms. Reading Value builds the term array from the box's selections and
 * writes it back onto the same value object. Entering the box connects to the term set if needed,
 * and suggestions come from a static cache keyed by term set id. Text changes, commits and leaving
 * the box all mark the cell dirty, but only while the control is enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

using Brabefen.Metabase;
using Brabefen.SharePoint.Taxonomy;
using Brabefen.UI.WinForms;
using Brabefen.UI.Metabase.Widgets;


namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    /// <summary>
    /// Edit control hosted by a data grid providing the edit logic for taxonomy values.
    /// </summary>
    public class SharePointTaxonomyValueEditControl : UserControl, IDataGridViewEditingControl
    {
        private Guid m_instanceGuid;

        private SharePointTaxonomyValue m_value;
        private DataGridView m_dataGridView;
        private int m_iRowIndex;
        /// <summary>
        /// Set to true by NotifyValueChanged, and set back only when the grid writes
        /// EditingControlValueChanged.
        /// </summary>
        private bool m_bValueChanged;

        /// <summary>
        /// Suggestions for the current term set. On a cache hit this is a fresh copy, so clearing
        /// it later never changes the cached array.
        /// </summary>
        private List<IAutoCompleteSuggestion> m_taxonomyTerms = new List<IAutoCompleteSuggestion>();

        /// <summary>
        /// Shared by every instance and keyed by term set Id. Entries stay until ClearCache
        /// replaces the whole dictionary.
        /// </summary>
        private static Dictionary<Guid, IAutoCompleteSuggestion[]> s_termCache = new Dictionary<Guid, IAutoCompleteSuggestion[]>();


        private IContainer components;
        private AutoCompleteTextBox w_tbValue;

        public SharePointTaxonomyValueEditControl()
        {
            this.InitializeComponent();
            m_instanceGuid = Guid.NewGuid();

            this.w_tbValue.TextChanged += new EventHandler(this.w_tbValue_TextChanged);
            this.w_tbValue.ValueCommited += new EventHandler(this.w_tbValue_ValueCommited);
        }

        private void w_tbValue_TextChanged(object sender, EventArgs e)
        {
            NotifyValueChanged();
        }

        public SharePointTaxonomyValue Value
        {
            get
            {
                if (m_value == null)
                {
                    return null;
                }

                // Only TaxonomyTermSuggestion entries become terms. If the box holds one term
                // suggestion and one other suggestion, the result has one term.
                IAutoCompleteSuggestion[] values = this.w_tbValue.SelectedValues;
                List<SPTerm> terms = new List<SPTerm>();

                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] is TaxonomyTermSuggestion)
                    {
                        terms.Add((SPTerm)values[i].BoundObject);
                    }
                }

                // Writes onto the held object rather than a new one, so the caller gets the same
                // instance the editor keeps changing.
                m_value.Value = terms.ToArray();
                return m_value;
            }
            set
            {
                m_value = value;
                if (m_value != null)
                {
                    this.Enabled = true;
                }

                // When disabled, the value is stored but the box keeps its current selections.
                if (!Enabled)
                {
                    return;
                }

                if (m_value == null)
                {
                    this.w_tbValue.SelectedValues = new IAutoCompleteSuggestion[0];
                    return;
                }

                List<IAutoCompleteSuggestion> selectedValues = new List<IAutoCompleteSuggestion>();

                if (m_value.Value != null)
                {
                    for (int i = 0; i < m_value.Value.Length; i++)
                    {
                        selectedValues.Add(new TaxonomyTermSuggestion(value.Value[i]));
                    }
                }

                // Suggestions load here only when the term set is already resolved. Otherwise the
                // Enter handler tries to connect.
                if (m_value.TermSet != null)
                {
                    this.LoadTaxonomyData(m_value.TermSet);
                }

                // The single or multiple mode is set before SelectedValues is assigned, so the
                // selections are applied under the value's own mode.
                if (this.w_tbValue.MultipleValues != m_value.MultiValue)
                {
                    this.w_tbValue.MultipleValues = m_value.MultiValue;
                }

                this.w_tbValue.SelectedValues = selectedValues.ToArray();
            }
        }

        internal static void ClearCache()
        {
            // Instances that already copied a cached list keep their copy. Only later loads fetch
            // again.
            s_termCache = new Dictionary<Guid, IAutoCompleteSuggestion[]>();
        }

        private void LoadTaxonomyData(SPTermSet termSet)
        {
            if (termSet == null)
            {
                throw new ArgumentNullException("termSet");
            }

            if (s_termCache.ContainsKey(termSet.Id))
            {
                m_taxonomyTerms = new List<IAutoCompleteSuggestion>(s_termCache[termSet.Id]);
            }
            else
            {
                try
                {
                    // If GetAllTerms throws, the list is left empty, nothing is cached, and the
                    // finally block still restores the cursor.
                    this.m_taxonomyTerms.Clear();

                    if (m_dataGridView != null)
                    {
                        m_dataGridView.Cursor = Cursors.WaitCursor;
                    }

                    SPTermCollection allTerms = termSet.GetAllTerms();

                    foreach (SPTerm term in allTerms)
                    {
                        TaxonomyTermSuggestion taxTermValue = new TaxonomyTermSuggestion(term);
                        this.m_taxonomyTerms.Add(taxTermValue);
                    }

                    // Sorting happens once, before caching, so cache hits come back already in
                    // order.
                    m_taxonomyTerms.Sort();

                    // The entry is added only after a complete load, so a partial list is never
                    // cached.
                    s_termCache.Add(termSet.Id, this.m_taxonomyTerms.ToArray());
                }
                finally
                {
                    if (m_dataGridView != null)
                    {
                        m_dataGridView.Cursor = Cursors.Default;
                    }
                }
            }

            // Clears the box's suggestions first so they are replaced, not appended.
            this.w_tbValue.ClearSuggestions();
            this.w_tbValue.AddSuggestions(m_taxonomyTerms.ToArray());
        }

        private Record GetCurrentRecord()
        {
            if (m_dataGridView == null)
            {
                return null;
            }

            // Returns null when there is no grid, the row index is out of range, or the row's
            // bound item is not a Record.
            if (m_iRowIndex < 0 || m_iRowIndex >= m_dataGridView.Rows.Count)
            {
                return null;
            }

            DataGridViewRow row = m_dataGridView.Rows[m_iRowIndex];


            return row.DataBoundItem as Record;
        }

        private void w_tbValue_Enter(object sender, EventArgs e)
        {
            // With no value to edit, the whole control is disabled. The formatted value then reads
            // as null and NotifyValueChanged does nothing.
            if (m_value == null)
            {
                this.Enabled = false;
                return;
            }

            if (m_value.TermSet == null)
            {
                Guid termSetId = m_value.TermSetID;
                SharePointResourceConnectionStatus status = SPTermSetConnectionManager.Instance.GetTermSetStatus(termSetId);
                // A connection is attempted only while the status is Checking or Unchecked. TermSet
                // is checked again afterwards to see whether connecting resolved it.
                if (status == SharePointResourceConnectionStatus.Checking ||
                    status == SharePointResourceConnectionStatus.Unchecked)
                {
                    SPTermSetConnection spTermSetConnection = SPTermSetConnectionManager.Instance.GetConnection(termSetId);
                    spTermSetConnection.Connect(false);
                }
            }

            if (m_value.TermSet != null)
            {
                this.LoadTaxonomyData(m_value.TermSet);
                this.w_tbValue.Enabled = true;
            }
            else
            {
                // Only the inner box is disabled here, so the control stays enabled and can still
                // report its value.
                FlatXtraMessageBox.Show("Unable to connect to remote TermSet.");
                this.w_tbValue.Enabled = false;
            }
        }

        #region IDataGridViewEditingControl Members

        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            w_tbValue.Font = dataGridViewCellStyle.Font;
            w_tbValue.ForeColor = dataGridViewCellStyle.ForeColor;
            w_tbValue.BackColor = dataGridViewCellStyle.BackColor;
        }

        public DataGridView EditingControlDataGridView
        {
            get
            {
                return m_dataGridView;
            }
            set
            {
                m_dataGridView = value;
            }
        }

        public Object EditingControlFormattedValue
        {
            get
            {
                // A disabled control always reports null, whatever value it holds.
                if (!Enabled)
                {
                    return null;
                }

                if (Value != null)
                {
                    // Each read of Value rebuilds the terms from the box. The clone gives the grid
                    // its own copy, apart from the object the editor keeps changing.
                    return Value.Clone();
                }
                else
                {
                    return null;
                }
            }
            set
            {
                // Any value that is not a SharePointTaxonomyValue, null included, clears the
                // editor.
                if (value is SharePointTaxonomyValue)
                {
                    Value = (SharePointTaxonomyValue)value;
                }
                else
                {
                    Value = null;
                }
            }
        }

        public int EditingControlRowIndex
        {
            get
            {
                return m_iRowIndex;
            }
            set
            {
                m_iRowIndex = value;
            }
        }

        public bool EditingControlValueChanged
        {
            get
            {
                return m_bValueChanged;
            }
            set
            {
                m_bValueChanged = value;
            }
        }

        public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
        {
            // A key goes to the editor when the box wants it, or when the grid itself does not.
            return w_tbValue.WantsInputKey(keyData) || !dataGridViewWantsInputKey;
        }

        public Cursor EditingPanelCursor
        {
            get
            {
                return this.Cursor;
            }
        }

        public Object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
        {
            return EditingControlFormattedValue;
        }

        public void PrepareEditingControlForEdit(bool selectAll)
        {
            // selectAll is not used. The box only takes focus.
            w_tbValue.Focus();
        }

        public bool RepositionEditingControlOnValueChange
        {
            get
            {
                return false;
            }
        }
        #endregion

        private void w_tbValue_ValueCommited(object sender, EventArgs e)
        {
            NotifyValueChanged();
        }

        private void w_tbValue_Leave(object sender, EventArgs e)
        {
            NotifyValueChanged();
        }

        private void NotifyValueChanged()
        {
            // While disabled, no change ever marks the cell dirty.
            if (!this.Enabled)
            {
                return;
            }

            m_bValueChanged = true;

            if (EditingControlDataGridView != null)
            {
                // Marks the current cell dirty, so the grid treats its value as changed but not
                // yet committed.
                EditingControlDataGridView.NotifyCurrentCellDirty(true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The box is anchored to stretch across the cell's width. Enter and Leave are wired here,
        /// while TextChanged and ValueCommited are wired in the constructor.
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
            // SharePointTaxonomyValueEditControl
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
