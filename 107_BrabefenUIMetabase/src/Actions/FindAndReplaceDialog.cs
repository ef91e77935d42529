/*
 * Edits a FindAndReplaceOptions object in place. Setting Options fills the controls from the saved
 * values and their history. OK checks the search text and the chosen field, puts new entries at
 * the top of both history lists, and writes every control back to that same object. Properties
 * should be set before Options, because LoadUI looks up the saved field in the list that
 * Properties builds. The match-type list is built once in the constructor.
 */
namespace Brabefen.UI.Metabase.Actions
{
	using Brabefen;
	using Brabefen.Metabase;
	using Brabefen.Metabase.Actions;
	using Brabefen.Metabase.Data;
	using Brabefen.Metabase.DataTypes;
	using Brabefen.Metabase.Options;
	using Brabefen.UI.WinForms;
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Resources;
	using System.Windows.Forms;

	public class FindAndReplaceDialog : Form
	{
		private Button w_btnCancel;

		private Button w_btnOk;

		private CheckBox w_cbMatchCase;

		private ComboBox w_cmbOperand;

		private ComboBox w_comboField;

		private Label w_lblReplace;

		private Label w_lblMatch;

		private Label w_lblLookin;

		private Label w_lblFind;

		private ComboBox w_cmbFindValue;

		private ComboBox w_cmbReplaceValue;

		private CheckBox w_cbMultiLine;

		private System.ComponentModel.Container components;

		/// <summary>
		/// SaveUI writes into this instance, so the caller reads the results from the object it
		/// passed in.
		/// </summary>
		private FindAndReplaceOptions m_options;

		private PropertyDescriptorCollection m_properties;

		public FindAndReplaceOptions Options
		{
			get
			{
				return this.m_options;
			}
			set
			{
				this.m_options = value;
				this.LoadUI();
			}
		}

		public PropertyDescriptorCollection Properties
		{
			get
			{
				return this.m_properties;
			}
			set
			{
				if (value == null)
				{
					return;
				}
				// The list is sorted by display name but shows each property's Name. Read-only
				// properties appear only when their type implements ITextMoniker.
				this.m_properties = value.Sort(new PropertyDescriptorComparer(PropertyDescriptorCompareMethod.DisplayName));
				this.w_comboField.Items.Clear();
				foreach (PropertyDescriptor mProperty in this.m_properties)
				{
					if (!mProperty.IsReadOnly || typeof(ITextMoniker).IsAssignableFrom(mProperty.PropertyType))
					{
						this.w_comboField.Items.Add(mProperty.Name);
					}
				}
			}
		}

		public FindAndReplaceDialog()
		{
			this.InitializeComponent();
			// Keys appear in the dictionary's own order, and "XPath" is always last, so Items[0]
			// is the first legal operand whenever any exist.
			string[] operandKeys = new string[FindAndReplaceAction.LegalOperands.Count];
			FindAndReplaceAction.LegalOperands.Keys.CopyTo(operandKeys, 0);
			this.w_cmbOperand.Items.AddRange(operandKeys);
			this.w_cmbOperand.Items.Add("XPath");
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(FindAndReplaceDialog));
			this.w_btnCancel = new Button();
			this.w_btnOk = new Button();
			this.w_lblReplace = new Label();
			this.w_cbMatchCase = new CheckBox();
			this.w_lblMatch = new Label();
			this.w_cmbOperand = new ComboBox();
			this.w_lblLookin = new Label();
			this.w_comboField = new ComboBox();
			this.w_lblFind = new Label();
			this.w_cmbFindValue = new ComboBox();
			this.w_cmbReplaceValue = new ComboBox();
			this.w_cbMultiLine = new CheckBox();
			base.SuspendLayout();
			componentResourceManager.ApplyResources(this.w_btnCancel, "w_btnCancel");
			this.w_btnCancel.DialogResult = DialogResult.Cancel;
			this.w_btnCancel.Name = "w_btnCancel";
			componentResourceManager.ApplyResources(this.w_btnOk, "w_btnOk");
			this.w_btnOk.Name = "w_btnOk";
			this.w_btnOk.Click += new EventHandler(this.On_btnOK_Click);
			componentResourceManager.ApplyResources(this.w_lblReplace, "w_lblReplace");
			this.w_lblReplace.Name = "w_lblReplace";
			componentResourceManager.ApplyResources(this.w_cbMatchCase, "w_cbMatchCase");
			this.w_cbMatchCase.Name = "w_cbMatchCase";
			componentResourceManager.ApplyResources(this.w_lblMatch, "w_lblMatch");
			this.w_lblMatch.Name = "w_lblMatch";
			this.w_cmbOperand.DropDownStyle = ComboBoxStyle.DropDownList;
			componentResourceManager.ApplyResources(this.w_cmbOperand, "w_cmbOperand");
			this.w_cmbOperand.Name = "w_cmbOperand";
			this.w_cmbOperand.SelectedIndexChanged += new EventHandler(this.On_cmbOperand_SelectedIndexChanged);
			componentResourceManager.ApplyResources(this.w_lblLookin, "w_lblLookin");
			this.w_lblLookin.Name = "w_lblLookin";
			this.w_comboField.DropDownStyle = ComboBoxStyle.DropDownList;
			componentResourceManager.ApplyResources(this.w_comboField, "w_comboField");
			this.w_comboField.Name = "w_comboField";
			componentResourceManager.ApplyResources(this.w_lblFind, "w_lblFind");
			this.w_lblFind.Name = "w_lblFind";
			this.w_cmbFindValue.FormattingEnabled = true;
			componentResourceManager.ApplyResources(this.w_cmbFindValue, "w_cmbFindValue");
			this.w_cmbFindValue.Name = "w_cmbFindValue";
			this.w_cmbReplaceValue.FormattingEnabled = true;
			componentResourceManager.ApplyResources(this.w_cmbReplaceValue, "w_cmbReplaceValue");
			this.w_cmbReplaceValue.Name = "w_cmbReplaceValue";
			componentResourceManager.ApplyResources(this.w_cbMultiLine, "w_cbMultiLine");
			this.w_cbMultiLine.Name = "w_cbMultiLine";
			this.w_cbMultiLine.UseVisualStyleBackColor = true;
			componentResourceManager.ApplyResources(this, "$this");
			base.CancelButton = this.w_btnCancel;
			base.Controls.Add(this.w_cbMultiLine);
			base.Controls.Add(this.w_cmbReplaceValue);
			base.Controls.Add(this.w_cmbFindValue);
			base.Controls.Add(this.w_cbMatchCase);
			base.Controls.Add(this.w_lblMatch);
			base.Controls.Add(this.w_cmbOperand);
			base.Controls.Add(this.w_lblLookin);
			base.Controls.Add(this.w_comboField);
			base.Controls.Add(this.w_lblFind);
			base.Controls.Add(this.w_lblReplace);
			base.Controls.Add(this.w_btnCancel);
			base.Controls.Add(this.w_btnOk);
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "FindAndReplaceDialog";
			base.ShowIcon = false;
			base.ShowInTaskbar = false;
			base.SizeGripStyle = SizeGripStyle.Hide;
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		private void LoadUI()
		{
			if (this.m_options == null)
			{
				return;
			}
			if (this.m_options.FindHistory != null)
			{
				foreach (object findHistory in this.m_options.FindHistory)
				{
					this.w_cmbFindValue.Items.Add(findHistory.ToString());
					// If several history entries match the saved FindValue, the last one stays
					// selected.
					if (findHistory.ToString() != this.m_options.FindValue)
					{
						continue;
					}
					this.w_cmbFindValue.SelectedItem = findHistory;
				}
			}
			if (this.m_options.ReplaceHistory != null)
			{
				foreach (object replaceHistory in this.m_options.ReplaceHistory)
				{
					this.w_cmbReplaceValue.Items.Add(replaceHistory.ToString());
					if (replaceHistory.ToString() != this.m_options.ReplaceValue)
					{
						continue;
					}
					this.w_cmbReplaceValue.SelectedItem = replaceHistory;
				}
			}
			this.w_cbMatchCase.Checked = this.m_options.MatchCase;
			this.w_cbMultiLine.Checked = this.m_options.MultiLine;
			// The saved property must match a listed name exactly. If it doesn't, or the list is
			// still empty, no field is selected.
			int fieldIndex = (this.m_options.Property != null ? this.w_comboField.Items.IndexOf(this.m_options.Property) : -1);
			if (fieldIndex != -1)
			{
				this.w_comboField.SelectedIndex = fieldIndex;
			}
			// XPath returns early, so the saved FilterOperand is not used here.
			if (this.m_options.IsXPathQuery)
			{
				this.w_cmbOperand.SelectedItem = "XPath";
				return;
			}
			string operandKey = null;
			foreach (KeyValuePair<string, PropertyFilterOperand> legalOperand in FindAndReplaceAction.LegalOperands)
			{
				if (legalOperand.Value != this.m_options.FilterOperand)
				{
					continue;
				}
				operandKey = legalOperand.Key;
				break;
			}
			// An operand not found in LegalOperands falls back to the first item. Setting
			// SelectedItem raises SelectedIndexChanged, which runs UpdateEnabling.
			this.w_cmbOperand.SelectedItem = (operandKey == null ? this.w_cmbOperand.Items[0] : operandKey);
		}

		private void On_btnOK_Click(object sender, EventArgs e)
		{
			if (string.IsNullOrEmpty(this.w_cmbFindValue.Text))
			{
				FlatXtraMessageBox.Show("Invalid search string", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				this.w_cmbFindValue.Focus();
				return;
			}
			// The search is case-insensitive by Name, so an empty selection fails here.
			if (this.m_properties.Find(this.w_comboField.Text, true) == null)
			{
				FlatXtraMessageBox.Show("Please select a Workspace property to be searched", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				this.w_comboField.Focus();
				return;
			}
			// Only new text goes in at index 0, so the newest search is listed first and entries
			// already present keep their place.
			if (!this.w_cmbFindValue.Items.Contains(this.w_cmbFindValue.Text))
			{
				this.w_cmbFindValue.Items.Insert(0, this.w_cmbFindValue.Text);
			}
			if (!this.w_cmbReplaceValue.Items.Contains(this.w_cmbReplaceValue.Text))
			{
				this.w_cmbReplaceValue.Items.Insert(0, this.w_cmbReplaceValue.Text);
			}
			this.SaveUI();
			base.DialogResult = DialogResult.OK;
		}

		private void On_cmbOperand_SelectedIndexChanged(object sender, EventArgs e)
		{
			this.UpdateEnabling();
		}

		private void SaveUI()
		{
			this.m_options.FindValue = this.w_cmbFindValue.Text;
			// This stores the control's own item collection, including the entry just added in
			// On_btnOK_Click.
			this.m_options.FindHistory = this.w_cmbFindValue.Items;
			this.m_options.ReplaceValue = this.w_cmbReplaceValue.Text;
			this.m_options.ReplaceHistory = this.w_cmbReplaceValue.Items;
			this.m_options.MatchCase = this.w_cbMatchCase.Checked;
			this.m_options.MultiLine = this.w_cbMultiLine.Checked;
			this.m_options.Property = this.w_comboField.Text;
			if (!(this.w_cmbOperand.SelectedItem.ToString() == "XPath"))
			{
				this.m_options.IsXPathQuery = false;
				// The display key maps back to its PropertyFilterOperand. Choosing XPath leaves
				// the earlier FilterOperand untouched.
				this.m_options.FilterOperand = FindAndReplaceAction.LegalOperands[this.w_cmbOperand.SelectedItem.ToString()];
				return;
			}
			this.m_options.IsXPathQuery = true;
		}

		private void UpdateEnabling()
		{
			string operandKey = this.w_cmbOperand.SelectedItem.ToString();
			this.w_cbMatchCase.Enabled = operandKey != "XPath";
			// "XPath" is not a key, so multi-line is enabled only for the operand that maps to
			// Contains.
			PropertyFilterOperand operand;
			this.w_cbMultiLine.Enabled = FindAndReplaceAction.LegalOperands.TryGetValue(operandKey, out operand) && operand == PropertyFilterOperand.Contains;
		}
	}
}
