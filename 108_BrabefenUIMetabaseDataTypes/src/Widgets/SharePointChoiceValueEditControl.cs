/*
 * A grid cell editor that lets the user pick one or more values of a choice column through an
 * auto-complete text box. When the text box gets focus, the editor checks the field's connection,
 * connects if needed, and loads the allowed choices as suggestions, either from a static per-field
 * cache or from the field itself. Setting Value pushes the stored selections, the multi-value mode
 * and any fill-in text into the box. Reading Value rebuilds the selections and fill-in text from
 * the box and writes them back into the same object. Text, commit and leave events mark the owning
 * grid's current cell dirty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Brabefen.SharePoint;
using Brabefen.UI.Metabase.Widgets;
using Brabefen.UI.WinForms;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
	public class SharePointChoiceValueEditControl : UserControl, IDataGridViewEditingControl
	{
		#region fields

		/// <summary>
		/// Shared by every editor instance and keyed by field ID, so each field's choices are
		/// fetched once. It is only emptied as a whole, through ClearCache.
		/// </summary>
		private static Dictionary<Guid, IAutoCompleteSuggestion[]> s_choiceValueCache =
			new Dictionary<Guid, IAutoCompleteSuggestion[]>();

		/// <summary>
		/// Holds the choices for the current field. A cache hit replaces it with a new list built
		/// from the cached array, so the list can change without altering the cached entry.
		/// </summary>
		private List<IAutoCompleteSuggestion> _choices = new List<IAutoCompleteSuggestion>();
		private SharePointChoiceValue _value;
		private DataGridView m_dataGridView;
		private int _iRowIndex;
		private bool _bValueChanged;
		private IContainer components;
		private AutoCompleteTextBox w_tbValue;

		#endregion

		#region properties

		public SharePointChoiceValue Value
		{
			get { return GetSharePointChoiceValue(); }
			set { SetSharePointChoiceValue(value); }
		}
		#endregion

		#region methods

		internal static void ClearCache()
		{
			s_choiceValueCache = new Dictionary<Guid, IAutoCompleteSuggestion[]>();
		}

		/// <summary>
		/// On a cache miss, a failing GetAllChoices leaves nothing cached, so the next call tries
		/// again. The finally block restores the grid cursor whether or not the fetch fails. Both
		/// paths end by replacing the box's suggestions with _choices.
		/// </summary>
		private void LoadSpFieldChoiceData(SharePointChoiceValue spChoiceValue)
		{
			
			if (spChoiceValue == null)
			{
				throw new ArgumentNullException("spChoiceValue");
			}
			if (s_choiceValueCache.ContainsKey(spChoiceValue.SpField.ID))
			{

				_choices = new List<IAutoCompleteSuggestion>(s_choiceValueCache[spChoiceValue.SpField.ID]);
			}
			else
			{
				try
				{
					_choices.Clear();
					if (m_dataGridView != null)
						m_dataGridView.Cursor = Cursors.WaitCursor;
					foreach (string sChoice in spChoiceValue.GetAllChoices())
					{
						ChoiceValueSuggestion suggestion = new ChoiceValueSuggestion(sChoice);
						_choices.Add(suggestion);
					}
					// The list is sorted before it is cached, so later cache hits get the same
					// order without sorting again.
					_choices.Sort();
					s_choiceValueCache.Add(spChoiceValue.SpField.ID, _choices.ToArray());
				}
				finally
				{
					if (m_dataGridView != null)
						m_dataGridView.Cursor = Cursors.Default;
				}
			}
			w_tbValue.ClearSuggestions();
			w_tbValue.AddSuggestions(_choices.ToArray());
			
		}

		private void w_tbValue_Enter(object sender, EventArgs e)
		{
			ConnectAndLoadChoiceData();
		}

		/// <summary>
		/// If the connection reports a refresh, the whole cache is dropped so stale choices are not
		/// reused. Connect is tried only while the field is unresolved and its status is Checking
		/// or Unchecked. The second SpField check then shows whether connecting resolved the
		/// field.
		/// </summary>
		private void ConnectAndLoadChoiceData()
		{
			if (_value == null)
			{
				w_tbValue.Enabled = false;
				return;
			}

			Guid fieldID = _value.FieldId;
			SPFieldConnection connection = SPFieldConnectionManager.Instance.GetConnection(fieldID);

			if (connection.IsRefreshed())
				ClearCache();

			if (_value.SpField == null)
			{
				SharePointResourceConnectionStatus oStatus = SPFieldConnectionManager.Instance.GetSPFieldStatus(fieldID);
				if (oStatus == SharePointResourceConnectionStatus.Checking
					|| oStatus == SharePointResourceConnectionStatus.Unchecked)
				{
					connection.Connect(false);
				}
			}
			if (_value.SpField != null)
			{
				LoadSpFieldChoiceData(_value);
				w_tbValue.Enabled = true;
			}
			else
			{
				FlatXtraMessageBox.Show("Unable to connect to Choice Column.");
				w_tbValue.Enabled = false;
			}
		}

		/// <summary>
		/// The editor's own _value is changed in place and returned. Only ChoiceValueSuggestion
		/// selections count as values.
		/// </summary>
		private SharePointChoiceValue GetSharePointChoiceValue()
		{
			if (_value == null)
			{
				return null;
			}
			IAutoCompleteSuggestion[] selectedValues = w_tbValue.SelectedValues;
			List<string> valueList = new List<string>();
			for (int i = 0; i < selectedValues.Length; i++)
			{
				if (selectedValues[i] is ChoiceValueSuggestion)
				{
					valueList.Add((string) (selectedValues[i].BoundObject));
				}
			}

			if (_value.FillInAllowed)
			{
				/**
				 *  Clear all fill in values to work properly in case
				 *  they are deleted or converted to a valid choice
				 * **/
				_value.FillInValue = String.Empty;
				// Example: ExitValue "Red; Other;;" with a "Red" choice splits into "Red" and "
				// Other". After trimming, "Red" matches a choice name, so FillInValue becomes
				// "Other".
				string[] values = w_tbValue.ExitValue.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
				foreach (string val in values)
				{
					string sValue = val.Trim();
					if (sValue == String.Empty)
					{
						continue;
					}
					bool bAdded = _choices.Exists(delegate(IAutoCompleteSuggestion choice) { return choice.Name == sValue; });
					if (!bAdded)
					{
						if (_value.FillInValue != String.Empty)
							_value.FillInValue += "; ";
						_value.FillInValue += sValue;
					}
				}
			}
			// A required column with nothing selected gets its default value, so it never returns
			// an empty array.
			if (_value.Required && valueList.Count == 0)
			{
				valueList.Add(_value.DefaultValue);
			}
			_value.Value = valueList.ToArray();
			return _value;
		}

		/// <summary>
		/// The value is stored even while the control is disabled, but the box is only updated when
		/// it is enabled. Suggestions and MultipleValues are set before the entry text and the
		/// selections are assigned.
		/// </summary>
		private void SetSharePointChoiceValue(SharePointChoiceValue value)
		{
			_value = value;
			if (!Enabled)
			{
				return;
			}
			if (_value == null)
			{
				w_tbValue.SelectedValues = new IAutoCompleteSuggestion[0];
				return;
			}
			w_tbValue.Enabled = true;
			List<IAutoCompleteSuggestion> selectedValues = new List<IAutoCompleteSuggestion>();
			if (_value.Value != null)
			{
				for (int i = 0; i < _value.Value.Length; i++)
				{
					selectedValues.Add(new ChoiceValueSuggestion(value.Value[i]));
				}
			}
			if (_value.SpField != null)
			{
				LoadSpFieldChoiceData(_value);
			}
			if (w_tbValue.MultipleValues != _value.MultiValue)
			{
				w_tbValue.MultipleValues = _value.MultiValue;
			}
			if (_value.FillInAllowed && !string.IsNullOrEmpty(_value.FillInValue))
			{
				w_tbValue.EntryValue = _value.ToString();
			}
			// The default is shown only when nothing is selected and no fill-in text was placed in
			// the box.
			if (_value.Required && selectedValues.Count == 0 && w_tbValue.EntryValue == string.Empty)
			{
				w_tbValue.EntryValue = _value.DefaultValue;
			}
			w_tbValue.SelectedValues = selectedValues.ToArray();
		}

		#endregion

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
				if (!Enabled)
				{
					return null;
				}
				// Each read of Value rebuilds the value from the box, so this getter rebuilds it
				// twice. The grid receives the result of Clone, not the instance the editor keeps
				// changing.
				if (Value != null)
				{
					return Value.Clone();
				}
				return null;
			}
			set
			{
				// Any other object, including null, clears the editor.
				if (value is SharePointChoiceValue)
				{
					Value = (SharePointChoiceValue) value;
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
			// The key stays with the editor if the text box wants it or if the grid does not.
			return w_tbValue.WantsInputKey(keyData) || !dataGridViewWantsInputKey;
		}

		public Cursor EditingPanelCursor
		{
			get { return Cursor; }
		}

		public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
		{
			return EditingControlFormattedValue;
		}

		public void PrepareEditingControlForEdit(bool selectAll)
		{
			w_tbValue.Focus();
		}

		public bool RepositionEditingControlOnValueChange
		{
			get { return false; }
		}

		#endregion

		#region events

		/// <summary>
		/// All three handlers ignore events while the control is disabled, so a disabled editor
		/// never marks the cell dirty.
		/// </summary>
		private void w_tbValue_TextChanged(object sender, EventArgs e)
		{
			if (!Enabled)
				return;
			_bValueChanged = true;
			NotifyValueChanged();
		}

		private void w_tbValue_ValueCommited(object sender, EventArgs e)
		{
			if (!Enabled)
				return;
			_bValueChanged = true;
			NotifyValueChanged();
		}

		private void w_tbValue_Leave(object sender, EventArgs e)
		{
			if (!Enabled)
				return;
			_bValueChanged = true;
			NotifyValueChanged();
		}

		private void NotifyValueChanged()
		{
			if (EditingControlDataGridView != null)
			{
				EditingControlDataGridView.NotifyCurrentCellDirty(true);
			}
		}

		#endregion

		#region Constructors

		public SharePointChoiceValueEditControl()
		{
			InitializeComponent();
			// Enter and Leave are wired in InitializeComponent. TextChanged and ValueCommited are
			// wired here.
			w_tbValue.TextChanged += new EventHandler(w_tbValue_TextChanged);
			w_tbValue.ValueCommited += new EventHandler(w_tbValue_ValueCommited);
		}
		#endregion

		#region Component Designer generated code

		protected override void Dispose(bool disposing)
		{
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
			// 
			// w_tbValue
			// 
			w_tbValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			w_tbValue.Location = new Point(0, 0);
			w_tbValue.Name = "w_tbValue";
			w_tbValue.Size = new Size(255, 20);
			w_tbValue.TabIndex = 2;
			w_tbValue.TabStop = false;
			w_tbValue.Leave += new EventHandler(w_tbValue_Leave);
			w_tbValue.Enter += new EventHandler(w_tbValue_Enter);
			// 
			// SharePointChoiceValueEditControl
			// 
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			Controls.Add(w_tbValue);
			Name = "SharePointChoiceValueEditControl";
			Size = new Size(255, 20);
			ResumeLayout(false);
			PerformLayout();
		}

		#endregion
	}
}
