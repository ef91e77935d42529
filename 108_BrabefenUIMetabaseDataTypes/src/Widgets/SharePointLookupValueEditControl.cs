/*
 * Edits a SharePointLookupValue inside a DataGridView cell by offering the column's lookup items
 * as suggestions in an AutoCompleteTextBox, then turning the selected suggestions back into the
 * value's string array. The grid sets the value through EditingControlFormattedValue, which copies
 * the stored strings in as selections and loads suggestions if the field is already connected.
 * Entering the text box connects the field if needed and loads the suggestions again. Loaded
 * suggestions are kept in a static cache keyed by field ID and shared by every instance until
 * ClearCache replaces it. Text changes, commits and leaving the box all mark the grid's cell
 * dirty, but only while the control is enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;

using Brabefen.Explorer;
using Brabefen.UI.Metabase.Widgets;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{	
	public class SharePointLookupValueEditControl : UserControl, IDataGridViewEditingControl
	{
		private SharePointLookupValue _value;
		/// <summary>
		/// The cache only ever holds arrays copied from this list, and a cache hit copies the array
		/// back into a new list, so clearing or refilling this list never alters a cached entry.
		/// </summary>
		private List<IAutoCompleteSuggestion> _lookups = new List<IAutoCompleteSuggestion>();
        //Store lookup values at class level so they don't get re-loaded for each cell.
	    static private Dictionary<Guid, IAutoCompleteSuggestion[]> s_lookupValueCache = new Dictionary<Guid, IAutoCompleteSuggestion[]>();
        
	    private DataGridView m_dataGridView;
		private int _iRowIndex;
		/// <summary>
		/// Set by every change handler and read or reset by the grid through
		/// EditingControlValueChanged.
		/// </summary>
		private bool _bValueChanged;

		private IContainer components;
		private AutoCompleteTextBox w_tbValue;

		public SharePointLookupValueEditControl()
		{
			InitializeComponent();

			w_tbValue.TextChanged += w_tbValue_TextChanged;
			w_tbValue.ValueCommited += w_tbValue_ValueCommited;
		}

        private void w_tbValue_TextChanged(object sender, EventArgs e)
        {
            // A disabled control has no value to edit, so its text changes do not flag the cell.
            if (!Enabled)
            {
                return;
            }
            _bValueChanged = true;
            NotifyValueChanged();
        }

		public SharePointLookupValue Value
		{
			get
			{
				// Reading Value also writes the current selections into _value.Value, so every
				// read updates the held object.
				return GetSharePointLookupValue();
			}
			set
			{
				SetSharePointLookupValue(value);
			}
		}

        /// <summary>
        /// Clears out the cached lookup data.
        /// </summary>
	    internal static void ClearCache()
	    {
	        // Replaces the dictionary rather than clearing it; instances keep their copied
	        // suggestion lists until their next load.
	        s_lookupValueCache = new Dictionary<Guid, IAutoCompleteSuggestion[]>();
	    }

		private void LoadSpFieldLookupData(SharePointLookupValue spLookupValue)
		{
			if (spLookupValue == null)
			{
				throw new ArgumentNullException("spLookupValue");
			}

            // Keyed by SpField.ID, so callers only call this after checking that SpField is not
            // null.
            if(s_lookupValueCache.ContainsKey(spLookupValue.SpField.ID))
            {
                _lookups = new List<IAutoCompleteSuggestion>(s_lookupValueCache[spLookupValue.SpField.ID]);
            }
            else
            {
                try
                {
                    _lookups.Clear();

                    if (m_dataGridView != null)
                    {
                        // The grid shows a wait cursor while GetAllLookupItems runs. If loading
                        // throws, finally still restores the default cursor and nothing is cached,
                        // so the next load tries again.
                        m_dataGridView.Cursor = Cursors.WaitCursor;
                    }

                    foreach (string sLookupItem in spLookupValue.GetAllLookupItems())
                    {
                        LookupValueSuggestion lookupSuggestion = new LookupValueSuggestion(sLookupItem);
                        _lookups.Add(lookupSuggestion);
                    }

                    // Sorted once before caching, so cache hits reuse the order without sorting
                    // again.
                    _lookups.Sort();
                    s_lookupValueCache.Add(spLookupValue.SpField.ID, _lookups.ToArray());
                }
                finally
                {
                    if (m_dataGridView != null)
                    {
                        m_dataGridView.Cursor = Cursors.Default;
                    }
                }
            }

		    // Suggestions are replaced on both a cache hit and a miss.
		    w_tbValue.ClearSuggestions();
			w_tbValue.AddSuggestions(_lookups.ToArray());
		}

        private void w_tbValue_Enter(object sender, EventArgs e)
        {
            ConnectAndLoadLookupData();
        }

		private void ConnectAndLoadLookupData()
		{
            // Disabling the control makes the change handlers and the formatted-value getter
            // return early, and makes SetSharePointLookupValue skip its updates.
            if (_value == null)
            {
                Enabled = false;
                return;
            }

			if (_value.SpField == null)
			{
				Guid gFieldId = _value.FieldId;
				SharePointResourceConnectionStatus spStatus = SPFieldConnectionManager.Instance.GetSPFieldStatus(gFieldId);
				// Connect is only attempted while the status is Checking or Unchecked; any other
				// status goes straight to the SpField check below.
				if (spStatus == SharePointResourceConnectionStatus.Checking || spStatus == SharePointResourceConnectionStatus.Unchecked)
				{
					SPFieldConnection gConnection = SPFieldConnectionManager.Instance.GetConnection(gFieldId);
					gConnection.Connect(false);
				}
			}

			// SpField is checked again after the connect attempt; if it is still null, the user
			// sees a message and the text box is disabled.
			if (_value.SpField != null)
			{
			    LoadSpFieldLookupData(_value);
                w_tbValue.Enabled = true;
			}
			else
			{
				Brabefen.UI.WinForms.FlatXtraMessageBox.Show("Unable to connect to Lookup Column.");
                w_tbValue.Enabled = false;
			}
		}

		private SharePointLookupValue GetSharePointLookupValue()
		{
			if (_value == null)
			{
				return null;
			}
			else
			{
				// Only LookupValueSuggestion selections count, with BoundObject cast to string.
				// For example, a selection bound to "Red" plus a suggestion of another kind gives
				// Value = ["Red"].
				IAutoCompleteSuggestion[] selectedLookupObjects = w_tbValue.SelectedValues;
				List<string> selectedItems = new List<string>();

				for (int iCount = 0; iCount < selectedLookupObjects.Length; iCount++)
				{
					if (selectedLookupObjects[iCount] is LookupValueSuggestion)
					{
						selectedItems.Add((string)selectedLookupObjects[iCount].BoundObject);
					}
				}
				_value.Value = selectedItems.ToArray();
				return _value;
			}
		}

		private void SetSharePointLookupValue(SharePointLookupValue value)
		{
			_value = value;
            // A non-null value enables the control again for the new cell.
            if (_value != null)
            {
                Enabled = true;
            }
            // While disabled, only the reference is stored and the text box keeps its previous
            // selections.
            if (!Enabled)
            {
                return;
            }

			if (_value == null)
			{
				w_tbValue.SelectedValues = new IAutoCompleteSuggestion[0];
				return;
			}

			List<IAutoCompleteSuggestion> items = new List<IAutoCompleteSuggestion>();
			if (_value.Value != null)
			{
				for (int iCount = 0; iCount < _value.Value.Length; iCount++)
				{
					// Each stored string becomes a new suggestion; value and _value are the same
					// object here.
					items.Add(new LookupValueSuggestion(value.Value[iCount]));
				}
			}

			if (_value.SpField != null)
			{
				LoadSpFieldLookupData(_value);
			}

			// The selection mode follows MultiValue and is switched before the selections below
			// are assigned.
			if (w_tbValue.MultipleValues != _value.MultiValue)
			{
				w_tbValue.MultipleValues = _value.MultiValue;
			}

			w_tbValue.SelectedValues = items.ToArray();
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
            get { return m_dataGridView; }
            set { m_dataGridView = value; }
        }

        public object EditingControlFormattedValue
        {
            get
            {
                // A disabled control hands the grid null.
                if (!Enabled)
                {
                    return null;
                }
                if (Value != null)
                {
                    // Returns Value.Clone() rather than the held object. Each read of Value here
                    // syncs the selections into _value again.
                    return Value.Clone();
                }
                return null;
            }
            set
            {
                // Anything that is not a SharePointLookupValue, including null, clears the value.
                if (value is SharePointLookupValue)
                {
                    Value = (SharePointLookupValue)value;
                }
                else
                {
                    Value = null;
                }
            }
        }

        public int EditingControlRowIndex
        {
            get { return _iRowIndex; }
            set { _iRowIndex = value; }
        }

        public bool EditingControlValueChanged
        {
            get { return _bValueChanged; }
            set { _bValueChanged = value; }
        }

        public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
        {
            // The text box gets any key it asks for, plus every key the grid itself does not want.
            return w_tbValue.WantsInputKey(keyData) || (!dataGridViewWantsInputKey);
        }

        public Cursor EditingPanelCursor
        {
            get { return base.Cursor; }
        }

        public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
        {
            return EditingControlFormattedValue;
        }

        public void PrepareEditingControlForEdit(bool selectAll)
        {
            // selectAll is ignored; moving focus can raise Enter and so trigger
            // ConnectAndLoadLookupData.
            w_tbValue.Focus();
        }

        public bool RepositionEditingControlOnValueChange
        {
            get { return false; }
        }

        private void w_tbValue_ValueCommited(object sender, EventArgs e)
        {
            if (!Enabled)
            {
                return;
            }
            _bValueChanged = true;
            NotifyValueChanged();
        }

        private void w_tbValue_Leave(object sender, EventArgs e)
        {
            if (!Enabled)
            {
                return;
            }
            // Leaving the box flags a change even when nothing was edited.
            _bValueChanged = true;
            NotifyValueChanged();
        }

	    private void NotifyValueChanged()
	    {
	        if(EditingControlDataGridView != null)
            {
                // Tells the grid the current cell has uncommitted changes, so it will read the
                // formatted value when committing.
                EditingControlDataGridView.NotifyCurrentCellDirty(true);
            }
	    }
        #endregion

		protected override void Dispose(bool disposing)
		{
			// Only components needs explicit disposal here; w_tbValue is in Controls and goes with
			// the base dispose.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			w_tbValue = new AutoCompleteTextBox();
			SuspendLayout();

			w_tbValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			w_tbValue.Location = new Point(0, 0);
			w_tbValue.Name = "w_tbValue";
			w_tbValue.Size = new Size(255, 20);
			w_tbValue.TabIndex = 2;
			w_tbValue.TabStop = false;
			w_tbValue.Leave += w_tbValue_Leave;
			w_tbValue.Enter += w_tbValue_Enter;

			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			Controls.Add(w_tbValue);
			Name = "SharePointLookupValueEditControl";
			Size = new Size(255, 20);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
