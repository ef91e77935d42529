/*
 * A DevExpress tab for editing an ExtractContentOptions object. It covers the search expression
 * and its history, the source property to search, the search logic (XPath, regular expression or
 * text), how results are returned, the flags and the target property that receives the result.
 * Assigning Options fills the controls through LoadUI. Assigning SourceProperties or
 * TargetProperties fills the matching dropdown and selects the entry whose name the options store,
 * so Options must be set before those two properties. SaveUI validates the controls and writes
 * them back into the same options object, returning false on the first blank field.
 */
namespace Brabefen.UI.Metabase.Widgets
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Forms;

    using DevExpress.XtraEditors;
    using DevExpress.XtraEditors.Controls;

    using global::Brabefen.Metabase;
    using global::Brabefen.Metabase.DataTypes;
    using global::Brabefen.Metabase.Options;
    using global::Brabefen.UI.WinForms;
    using global::Brabefen.UI.WinForms.Components;
    using global::Brabefen.UI.WinForms.Metabase;
    using global::Brabefen.UI.Metabase.Widgets;

    public class ExtractContentTab : TabbableControl
	{
        /// <summary>
        /// Stays null until Options is assigned; SaveUI creates a fresh instance if it is still
        /// null when saving succeeds.
        /// </summary>
        private ExtractContentOptions m_options = null;
        private Workspace m_workspace = null;
        private PropertyDescriptorCollection m_sourceProperties = null;
        private PropertyDescriptorCollection m_targetProperties = null;

        /// <summary>
        /// Designer container, released in Dispose.
        /// </summary>
        private IContainer components = null;
        private LabelControl label1;
        private ExtractXPathControl w_extractControl;
        private SimpleButton w_btnNewColumn;
        private GroupControl w_groupBoxSearchLogic;
        private CheckEdit w_checkBoxMultiline;
        private CheckEdit w_radioLogicXPath;
        private CheckEdit w_radioLogicRegEx;
        private CheckEdit w_radioLogicText;
        private CheckEdit w_checkBoxMatchCase;
        private LabelControl w_lblSearchIn;
        private LabelControl w_lblFind;
        private CheckEdit w_checkBoxRecursive;
        private ComboBoxEdit w_comboField;
        private ComboBoxEdit w_comboSourceFile;
        private ComboBoxEdit w_comboFindValue;

        public ExtractContentTab()
        {
            InitializeComponent();

            // The Recursive option is hidden by default; callers that support it show it through
            // SetRecursiveCheckboxVisible.
            w_checkBoxRecursive.Visible = false;
        }

		public ExtractContentOptions Options
        {
            get
            {
                return m_options;
            }
            set
            {
                m_options = value;
                // The controls are refreshed as soon as new options arrive.
                LoadUI();
            }
        }

        public Workspace Workspace
        {
            get
            {
                return m_workspace;
            }
            set
            {
                m_workspace = value;
            }
        }

        public PropertyDescriptorCollection SourceProperties
        {
            get
            {
                return m_sourceProperties;
            }
            set
            {
                m_sourceProperties = value;
                // Rebuilds the source dropdown and reselects the entry named by
                // m_options.SourceProperty.
                PopulateSourceDropDown();
            }
        }

        public PropertyDescriptorCollection TargetProperties
        {
            get
            {
                return m_targetProperties;
            }
            set
            {
                m_targetProperties = value;
                PopulateTargetDropDown();
            }
        }

        public void SetRecursiveCheckboxVisible(bool visible)
        {
            w_checkBoxRecursive.Visible = visible;
        }

        /// <summary>
        /// Copies every option value into its control and does nothing when no options have been
        /// assigned.
        /// </summary>
        private void LoadUI()
        {
            if (m_options == null)
            {
                return;
            }

            // Each history entry is appended to the find combo, and the entry equal to the current
            // SearchExpression becomes the selection.
            foreach (string history in m_options.SearchHistory)
            {
                int itemIndex = w_comboFindValue.Properties.Items.Add(history);

                if (history == m_options.SearchExpression)
                {
                    w_comboFindValue.SelectedIndex = itemIndex;
                }
            }

            w_extractControl.ReturnDetail = m_options.Detail;
            w_extractControl.ReturnFormat = m_options.Format;

            // If Logic matches none of the three cases, no radio is changed and the designer
            // default, XPath, stays checked.
            switch (m_options.Logic)
            {
                case ExtractContentOptions.SearchLogic.XPath:
                    w_radioLogicXPath.Checked = true;
                    break;
                case ExtractContentOptions.SearchLogic.RegularExpression:
                    w_radioLogicRegEx.Checked = true;
                    break;
                case ExtractContentOptions.SearchLogic.Textual:
                    w_radioLogicText.Checked = true;
                    break;
            }

            w_extractControl.Separator = m_options.Separator;
            w_checkBoxMatchCase.Checked = m_options.MatchCase;
            w_checkBoxMultiline.Checked = m_options.Multiline;
            w_checkBoxRecursive.Checked = m_options.Recursive;

            // Called explicitly because setting an already-checked radio raises no CheckedChanged,
            // which would leave the enabling out of step with the logic.
            UpdateSearchLogicEnabling();
        }

		/// <summary>
		/// Validates the search expression, then the source, then the target. The first blank one
		/// shows a warning, takes focus and returns false before any option is touched.
		/// </summary>
		public override bool SaveUI()
        {
            if (string.IsNullOrEmpty(w_comboFindValue.Text.Trim()))
            {
                FlatXtraMessageBox.Show("Search expression cannot be blank", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                w_comboFindValue.Focus();
                return false;
            }
            if (w_comboSourceFile.Text == null || string.IsNullOrEmpty(w_comboSourceFile.Text.Trim()))
            {
                FlatXtraMessageBox.Show("A search location must be supplied", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                w_comboSourceFile.Focus();
                return false;
            }
            if (w_comboField.SelectedItem == null)
            {
                FlatXtraMessageBox.Show("Target column cannot be blank", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                w_comboField.Focus();
                return false;
            }
            // A new expression goes to the front of the history, so the most recent search is
            // listed first.
            if (!w_comboFindValue.Properties.Items.Contains(w_comboFindValue.Text))
            {
                w_comboFindValue.Properties.Items.Insert(0, w_comboFindValue.Text);
            }

            if (m_options == null)
            {
                m_options = new ExtractContentOptions();
            }

            m_options.SearchExpression = w_comboFindValue.Text;

            // History is capped at ten entries, and the loop runs to the list's capacity. With 12
            // items in the combo, capacity is 10 and items 0 to 9 are kept. With 3 items, all 3
            // are kept.
            List<string> sh = new List<string>(Math.Min(w_comboFindValue.Properties.Items.Count, 10));
            for (int i = 0; i < sh.Capacity; i++)
            {
                sh.Add(w_comboFindValue.Properties.Items[i].ToString());
            }
            m_options.SearchHistory = sh;
            // The selected combo item is a PropertyDescriptor, so only its Name is stored.
            m_options.SourceProperty = ((PropertyDescriptor)w_comboSourceFile.SelectedItem).Name;
            m_options.Detail = w_extractControl.ReturnDetail;
            m_options.Format = w_extractControl.ReturnFormat;

            // The radios share one group, so exactly one is expected to be checked. Anything other
            // than XPath or regex is saved as Textual.
            if (w_radioLogicXPath.Checked)
            {
                m_options.Logic = ExtractContentOptions.SearchLogic.XPath;
            }
            else if (w_radioLogicRegEx.Checked)
            {
                m_options.Logic = ExtractContentOptions.SearchLogic.RegularExpression;
            }
            else
            {
                m_options.Logic = ExtractContentOptions.SearchLogic.Textual;
            }

            m_options.Separator = w_extractControl.Separator;
            m_options.MatchCase = w_checkBoxMatchCase.Checked;
            m_options.Multiline = w_checkBoxMultiline.Checked;
            m_options.Recursive = w_checkBoxRecursive.Checked;
            m_options.TargetProperty = ((PropertyDescriptor)w_comboField.SelectedItem).Name;
            
            return true;
        }

        /// <summary>
        /// Each option is enabled only for the logic it applies to. The return format applies to
        /// XPath, Multiline to regex and Match case to text search.
        /// </summary>
        private void UpdateSearchLogicEnabling()
        {
            w_extractControl.FormatEnabled = w_radioLogicXPath.Checked;
            w_checkBoxMultiline.Enabled = w_radioLogicRegEx.Checked;
            w_checkBoxMatchCase.Enabled = w_radioLogicText.Checked;
        }

        /// <summary>
        /// Clears and refills the source combo from SourceProperties and returns without change
        /// when the collection is null.
        /// </summary>
        private void PopulateSourceDropDown()
        {
            if (SourceProperties == null)
            {
                return;
            }

            w_comboSourceFile.Properties.Items.Clear();
            SourceProperties.Sort();

            foreach (PropertyDescriptor prop in SourceProperties)
            {
                w_comboSourceFile.Properties.Items.Add(prop);

                // Reselects the previously saved source by name. If several properties share that
                // name, the last one wins.
                if (prop.Name == m_options.SourceProperty)
                {
                    w_comboSourceFile.SelectedItem = prop;
                }
            }
        }

        /// <summary>
        /// Mirrors PopulateSourceDropDown for the target column combo and m_options.TargetProperty.
        /// </summary>
        private void PopulateTargetDropDown()
        {
            if (TargetProperties == null)
            {
                return;
            }

            w_comboField.Properties.Items.Clear();
            TargetProperties.Sort();

            foreach (PropertyDescriptor prop in TargetProperties)
            {
                w_comboField.Properties.Items.Add(prop);

                if (prop.Name == m_options.TargetProperty)
                {
                    w_comboField.SelectedItem = prop;
                }
            }
        }

        /// <summary>
        /// Shared by all three logic radios so the enabled state follows whichever one changes.
        /// </summary>
        private void On_radioLogic_CheckedChanged(object sender, EventArgs e)
        {
            UpdateSearchLogicEnabling();
        }

        /// <summary>
        /// Opens a dialog prefilled with a text-typed property in the "Extracted Content" category.
        /// On OK it adds that property to the workspace, then appends it to the target combo and
        /// selects it. Cancelling or a null result from AddProperty leaves the combo unchanged.
        /// </summary>
        private void On_btnNewColumn_Click(object sender, EventArgs e)
        {
            try
            {
                // Throws InvalidCastException if the workspace returns another list type; the
                // catch below routes it to the global handler.
                RecordPropertyDescriptorList p =
                    (RecordPropertyDescriptorList)
                    Workspace.GetProperties();

                using (PropertyCreateDialog dialog = new PropertyCreateDialog(p))
                {
                    dialog.PropertyName = string.Empty;
                    dialog.PropertyType = typeof(TextMoniker);
                    dialog.Category = "Extracted Content";

                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    PropertyDescriptor newProp =
                        Workspace.AddProperty(
                        dialog.PropertyName,
                        dialog.PropertyType,
                        dialog.Category,
                        dialog.PropertyName,
                        string.Empty,
                        true,
                        false,
                        true);

                    if (newProp == null)
                    {
                        return;
                    }

                    w_comboField.Properties.Items.Add(newProp);
                    w_comboField.SelectedItem = newProp;
                }
            }
            catch (Exception ex)
            {
                // Any failure while creating the column is reported through the application's
                // error handler instead of escaping the click event.
                GlobalServices.ErrorHandler.HandleException(ex);
            }
        }

        /// <summary>
        /// Disposes designer-owned components only on explicit disposal, then lets the base class
        /// release the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The three logic CheckEdits use radio style with RadioGroupIndex 1,
        /// which makes them mutually exclusive, and XPath starts checked. The source and target
        /// combos disable typing, so their values come only from the list.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new LabelControl();
            this.w_extractControl = new ExtractXPathControl();
            this.w_btnNewColumn = new SimpleButton();
            this.w_groupBoxSearchLogic = new GroupControl();
            this.w_checkBoxRecursive = new CheckEdit();
            this.w_checkBoxMultiline = new CheckEdit();
            this.w_radioLogicXPath = new CheckEdit();
            this.w_radioLogicRegEx = new CheckEdit();
            this.w_radioLogicText = new CheckEdit();
            this.w_checkBoxMatchCase = new CheckEdit();
            this.w_lblSearchIn = new LabelControl();
            this.w_lblFind = new LabelControl();
            this.w_comboField = new ComboBoxEdit();
            this.w_comboSourceFile = new ComboBoxEdit();
            this.w_comboFindValue = new ComboBoxEdit();
            ((ISupportInitialize)(this.w_groupBoxSearchLogic)).BeginInit();
            this.w_groupBoxSearchLogic.SuspendLayout();
            ((ISupportInitialize)(this.w_checkBoxRecursive.Properties)).BeginInit();
            ((ISupportInitialize)(this.w_checkBoxMultiline.Properties)).BeginInit();
            ((ISupportInitialize)(this.w_radioLogicXPath.Properties)).BeginInit();
            ((ISupportInitialize)(this.w_radioLogicRegEx.Properties)).BeginInit();
            ((ISupportInitialize)(this.w_radioLogicText.Properties)).BeginInit();
            ((ISupportInitialize)(this.w_checkBoxMatchCase.Properties)).BeginInit();
            ((ISupportInitialize)(this.w_comboField.Properties)).BeginInit();
            ((ISupportInitialize)(this.w_comboSourceFile.Properties)).BeginInit();
            ((ISupportInitialize)(this.w_comboFindValue.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.ImeMode = ImeMode.NoControl;
            this.label1.Location = new System.Drawing.Point(12, 188);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(84, 13);
            this.label1.TabIndex = 6;
            this.label1.Text = "Extract to column";
            // 
            // w_extractControl
            // 
            this.w_extractControl.BackColor = System.Drawing.Color.White;
            this.w_extractControl.FormatEnabled = true;
            this.w_extractControl.Location = new System.Drawing.Point(237, 59);
            this.w_extractControl.Name = "w_extractControl";
            this.w_extractControl.ReturnDetail = default(ExtractContentOptions.ReturnDetail);
            this.w_extractControl.ReturnFormat = default(ExtractContentOptions.ReturnFormat);
            this.w_extractControl.Separator = "";
            this.w_extractControl.Size = new System.Drawing.Size(245, 117);
            this.w_extractControl.TabIndex = 5;
            // 
            // w_btnNewColumn
            // 
            this.w_btnNewColumn.ImeMode = ImeMode.NoControl;
            this.w_btnNewColumn.Location = new System.Drawing.Point(428, 182);
            this.w_btnNewColumn.Name = "w_btnNewColumn";
            this.w_btnNewColumn.Size = new System.Drawing.Size(48, 24);
            this.w_btnNewColumn.TabIndex = 8;
            this.w_btnNewColumn.Text = "New...";
            this.w_btnNewColumn.Click += new EventHandler(this.On_btnNewColumn_Click);
            // 
            // w_groupBoxSearchLogic
            // 
            this.w_groupBoxSearchLogic.Controls.Add(this.w_checkBoxRecursive);
            this.w_groupBoxSearchLogic.Controls.Add(this.w_checkBoxMultiline);
            this.w_groupBoxSearchLogic.Controls.Add(this.w_radioLogicXPath);
            this.w_groupBoxSearchLogic.Controls.Add(this.w_radioLogicRegEx);
            this.w_groupBoxSearchLogic.Controls.Add(this.w_radioLogicText);
            this.w_groupBoxSearchLogic.Controls.Add(this.w_checkBoxMatchCase);
            this.w_groupBoxSearchLogic.Location = new System.Drawing.Point(12, 62);
            this.w_groupBoxSearchLogic.Name = "w_groupBoxSearchLogic";
            this.w_groupBoxSearchLogic.Size = new System.Drawing.Size(219, 109);
            this.w_groupBoxSearchLogic.TabIndex = 4;
            this.w_groupBoxSearchLogic.Text = "Search Logic";
            // 
            // w_checkBoxRecursive
            // 
            this.w_checkBoxRecursive.ImeMode = ImeMode.NoControl;
            this.w_checkBoxRecursive.Location = new System.Drawing.Point(130, 72);
            this.w_checkBoxRecursive.Name = "w_checkBoxRecursive";
            this.w_checkBoxRecursive.Properties.AutoWidth = true;
            this.w_checkBoxRecursive.Properties.Caption = "Recursive";
            this.w_checkBoxRecursive.Size = new System.Drawing.Size(70, 19);
            this.w_checkBoxRecursive.TabIndex = 5;
            // 
            // w_checkBoxMultiline
            // 
            this.w_checkBoxMultiline.ImeMode = ImeMode.NoControl;
            this.w_checkBoxMultiline.Location = new System.Drawing.Point(130, 29);
            this.w_checkBoxMultiline.Name = "w_checkBoxMultiline";
            this.w_checkBoxMultiline.Properties.AutoWidth = true;
            this.w_checkBoxMultiline.Properties.Caption = "Multiline";
            this.w_checkBoxMultiline.Size = new System.Drawing.Size(61, 19);
            this.w_checkBoxMultiline.TabIndex = 3;
            // 
            // w_radioLogicXPath
            // 
            this.w_radioLogicXPath.EditValue = true;
            this.w_radioLogicXPath.ImeMode = ImeMode.NoControl;
            this.w_radioLogicXPath.Location = new System.Drawing.Point(8, 29);
            this.w_radioLogicXPath.Name = "w_radioLogicXPath";
            this.w_radioLogicXPath.Properties.AutoWidth = true;
            this.w_radioLogicXPath.Properties.Caption = "XPath Query";
            this.w_radioLogicXPath.Properties.CheckStyle = CheckStyles.Radio;
            this.w_radioLogicXPath.Properties.RadioGroupIndex = 1;
            this.w_radioLogicXPath.Size = new System.Drawing.Size(84, 19);
            this.w_radioLogicXPath.TabIndex = 0;
            this.w_radioLogicXPath.CheckedChanged += new EventHandler(this.On_radioLogic_CheckedChanged);
            // 
            // w_radioLogicRegEx
            // 
            this.w_radioLogicRegEx.ImeMode = ImeMode.NoControl;
            this.w_radioLogicRegEx.Location = new System.Drawing.Point(8, 50);
            this.w_radioLogicRegEx.Name = "w_radioLogicRegEx";
            this.w_radioLogicRegEx.Properties.AutoWidth = true;
            this.w_radioLogicRegEx.Properties.Caption = "Regular Expression";
            this.w_radioLogicRegEx.Properties.CheckStyle = CheckStyles.Radio;
            this.w_radioLogicRegEx.Properties.RadioGroupIndex = 1;
            this.w_radioLogicRegEx.Size = new System.Drawing.Size(115, 19);
            this.w_radioLogicRegEx.TabIndex = 1;
            this.w_radioLogicRegEx.TabStop = false;
            this.w_radioLogicRegEx.CheckedChanged += new EventHandler(this.On_radioLogic_CheckedChanged);
            // 
            // w_radioLogicText
            // 
            this.w_radioLogicText.ImeMode = ImeMode.NoControl;
            this.w_radioLogicText.Location = new System.Drawing.Point(8, 72);
            this.w_radioLogicText.Name = "w_radioLogicText";
            this.w_radioLogicText.Properties.AutoWidth = true;
            this.w_radioLogicText.Properties.Caption = "Text Search";
            this.w_radioLogicText.Properties.CheckStyle = CheckStyles.Radio;
            this.w_radioLogicText.Properties.RadioGroupIndex = 1;
            this.w_radioLogicText.Size = new System.Drawing.Size(81, 19);
            this.w_radioLogicText.TabIndex = 2;
            this.w_radioLogicText.TabStop = false;
            this.w_radioLogicText.CheckedChanged += new EventHandler(this.On_radioLogic_CheckedChanged);
            // 
            // w_checkBoxMatchCase
            // 
            this.w_checkBoxMatchCase.ImeMode = ImeMode.NoControl;
            this.w_checkBoxMatchCase.Location = new System.Drawing.Point(130, 50);
            this.w_checkBoxMatchCase.Name = "w_checkBoxMatchCase";
            this.w_checkBoxMatchCase.Properties.AutoWidth = true;
            this.w_checkBoxMatchCase.Properties.Caption = "Match case";
            this.w_checkBoxMatchCase.Size = new System.Drawing.Size(77, 19);
            this.w_checkBoxMatchCase.TabIndex = 4;
            // 
            // w_lblSearchIn
            // 
            this.w_lblSearchIn.ImeMode = ImeMode.NoControl;
            this.w_lblSearchIn.Location = new System.Drawing.Point(12, 38);
            this.w_lblSearchIn.Name = "w_lblSearchIn";
            this.w_lblSearchIn.Size = new System.Drawing.Size(33, 13);
            this.w_lblSearchIn.TabIndex = 2;
            this.w_lblSearchIn.Text = "Search";
            // 
            // w_lblFind
            // 
            this.w_lblFind.ImeMode = ImeMode.NoControl;
            this.w_lblFind.Location = new System.Drawing.Point(12, 12);
            this.w_lblFind.Name = "w_lblFind";
            this.w_lblFind.Size = new System.Drawing.Size(20, 13);
            this.w_lblFind.TabIndex = 0;
            this.w_lblFind.Text = "Find";
            // 
            // w_comboField
            // 
            this.w_comboField.Location = new System.Drawing.Point(103, 185);
            this.w_comboField.Name = "w_comboField";
            this.w_comboField.Properties.Buttons.AddRange(new EditorButton[] {
                new EditorButton(ButtonPredefines.Combo)});
            this.w_comboField.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            this.w_comboField.Size = new System.Drawing.Size(319, 20);
            this.w_comboField.TabIndex = 7;
            // 
            // w_comboSourceFile
            // 
            this.w_comboSourceFile.Location = new System.Drawing.Point(51, 35);
            this.w_comboSourceFile.Name = "w_comboSourceFile";
            this.w_comboSourceFile.Properties.Buttons.AddRange(new EditorButton[] {
                new EditorButton(ButtonPredefines.Combo)});
            this.w_comboSourceFile.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            this.w_comboSourceFile.Size = new System.Drawing.Size(425, 20);
            this.w_comboSourceFile.TabIndex = 3;
            // 
            // w_comboFindValue
            // 
            this.w_comboFindValue.Location = new System.Drawing.Point(51, 9);
            this.w_comboFindValue.Name = "w_comboFindValue";
            this.w_comboFindValue.Properties.Buttons.AddRange(new EditorButton[] {
                new EditorButton(ButtonPredefines.Combo)});
            this.w_comboFindValue.Size = new System.Drawing.Size(425, 20);
            this.w_comboFindValue.TabIndex = 1;
            // 
            // ExtractContentTab
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.w_comboFindValue);
            this.Controls.Add(this.w_comboSourceFile);
            this.Controls.Add(this.w_comboField);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.w_extractControl);
            this.Controls.Add(this.w_btnNewColumn);
            this.Controls.Add(this.w_groupBoxSearchLogic);
            this.Controls.Add(this.w_lblSearchIn);
            this.Controls.Add(this.w_lblFind);
            this.Name = "ExtractContentTab";
            this.Size = new System.Drawing.Size(485, 218);
            ((ISupportInitialize)(this.w_groupBoxSearchLogic)).EndInit();
            this.w_groupBoxSearchLogic.ResumeLayout(false);
            this.w_groupBoxSearchLogic.PerformLayout();
            ((ISupportInitialize)(this.w_checkBoxRecursive.Properties)).EndInit();
            ((ISupportInitialize)(this.w_checkBoxMultiline.Properties)).EndInit();
            ((ISupportInitialize)(this.w_radioLogicXPath.Properties)).EndInit();
            ((ISupportInitialize)(this.w_radioLogicRegEx.Properties)).EndInit();
            ((ISupportInitialize)(this.w_radioLogicText.Properties)).EndInit();
            ((ISupportInitialize)(this.w_checkBoxMatchCase.Properties)).EndInit();
            ((ISupportInitialize)(this.w_comboField.Properties)).EndInit();
            ((ISupportInitialize)(this.w_comboSourceFile.Properties)).EndInit();
            ((ISupportInitialize)(this.w_comboFindValue.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
