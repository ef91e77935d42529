/*
 * Collects the definition of a new property from a modal form: its name, a data type from a fixed
 * list, category, display name, description, and whether to add it to the current view. The
 * constructor fills the type list and derives category suggestions from the supplied list of
 * existing properties. On OK, that same list is used to reject a name already used in the chosen
 * category. OK closes with DialogResult.OK only after VerifySettings passes, so callers should
 * read the properties only for that result. Cancel closes with DialogResult.Cancel and runs no
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;

using Brabefen.Metabase;
using Brabefen.Metabase.DataTypes;
using Brabefen.UI.WinForms;

namespace Brabefen.UI.Metabase.Widgets
{
    public class PropertyCreateDialog : Form
    {
        // ---------------------------------------------------------------------
        // Member Variables
        // ---------------------------------------------------------------------
        private RecordPropertyDescriptorList m_listProperties;

        // ---------------------------------------------------------------------
        // Construction
        // ---------------------------------------------------------------------
        public PropertyCreateDialog(RecordPropertyDescriptorList listProperties)
        {
            // The controls must exist before the type and category boxes are filled.
            InitializeComponent();
            m_listProperties = listProperties;
            LoadPropertyTypes();
            UpdateCategories();
        }

        // ---------------------------------------------------------------------
        // Properties
        // ---------------------------------------------------------------------
        public string PropertyName
        {
            get { return w_tbPropertyName.Text; }
            set {
                // Null and empty are both stored as an empty text box. The getter returns the raw
                // text without trimming.
                if (string.IsNullOrEmpty(value))
                {
                    w_tbPropertyName.Text = string.Empty;
                    return;
                }

                w_tbPropertyName.Text = value;
            }
        }

        public string DisplayName
        {
            get { return w_tbDisplayName.Text; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    w_tbDisplayName.Text = string.Empty;
                    return;
                }

                w_tbDisplayName.Text = value;
            }
        }

        public string Description
        {
            get { return w_tbDescription.Text; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    w_tbDescription.Text = string.Empty;
                    return;
                }
                w_tbDescription.Text = value;
            }
        }

        public string Category
        {
            // Returns whatever is typed, so a new category that is not among the suggestions is
            // accepted.
            get { return w_cmbCategory.Text; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    w_cmbCategory.Text = string.Empty;
                    return;
                }
                w_cmbCategory.Text = value;
            }
        }

        public Type PropertyType
        {
            get
            {
                // Falls back to string when no TypeListItem is selected, which matches the first
                // entry that LoadPropertyTypes selects by default.
                if (w_cmbType.SelectedItem is TypeListItem)
                    return ((TypeListItem)w_cmbType.SelectedItem).Type;

                return typeof(string);
            }
            set {
                // Matches on the wrapped Type with ==. A type that is not in the list leaves the
                // current selection unchanged.
                for (int i = 0; i < w_cmbType.Items.Count; ++i)
                {
                    if (w_cmbType.Items[i] is TypeListItem &&
                        ((TypeListItem)w_cmbType.Items[i]).Type == value)
                    {
                        w_cmbType.SelectedIndex = i;
                        return;
                    }
                }
                return;
            }
        }

        public bool AddToView
        {
            get { return w_cbAddToView.Checked; }
            set { w_cbAddToView.Checked = value; }
        }

        /// <summary>
        /// Gathers each distinct category of the existing properties once, case-sensitively, sorts
        /// them, and offers them as suggestions in the category box.
        /// </summary>
        private void UpdateCategories()
        {
            w_cmbCategory.Items.Clear();
            List<string> lCategories = new List<string>();
            foreach (System.ComponentModel.PropertyDescriptor propertyDescriptor in (PropertyDescriptorCollection)m_listProperties)
            {
                if (!lCategories.Contains(propertyDescriptor.Category))
                    lCategories.Add(propertyDescriptor.Category);
            }

            lCategories.Sort();

            foreach (string sCategory in lCategories)
                w_cmbCategory.Items.Add(sCategory);
        }

        // ---------------------------------------------------------------------
        // Helper Methods 
        // ---------------------------------------------------------------------
        private void LoadPropertyTypes()
        {
            // Entries appear in this order. Index 0 (String) is the initial selection and the type
            // the PropertyType getter falls back to.
            w_cmbType.Items.Clear();
            w_cmbType.Items.Add(new TypeListItem("String", typeof(string)));
            w_cmbType.Items.Add(new TypeListItem("Long String (> 256 characters)", typeof(TextMoniker)));
            w_cmbType.Items.Add(new TypeListItem("Integer", typeof(int)));
            w_cmbType.Items.Add(new TypeListItem("Decimal", typeof(decimal)));
            w_cmbType.Items.Add(new TypeListItem("Boolean", typeof(bool)));
            w_cmbType.Items.Add(new TypeListItem("Date/Time", typeof(DateTime)));
            w_cmbType.Items.Add(new TypeListItem("Url", typeof(Url)));
            w_cmbType.SelectedIndex = 0;

        }

        /// <summary>
        /// Runs its checks in order and stops at the first failure, showing a message and focusing
        /// the offending control: an empty name, a name already used in the chosen category, or no
        /// type selected. On success it fills an empty display name from the property name.
        /// </summary>
        private bool VerifySettings()
        {
            if (string.IsNullOrEmpty(w_tbPropertyName.Text))
            {
                FlatXtraMessageBox.Show("A property name must be provided", "Property Name", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                w_tbPropertyName.Focus();

                return false;
            }

            foreach (PropertyDescriptor descriptor in (PropertyDescriptorCollection)m_listProperties)
            {
                // The name comparison ignores case, but the category comparison is exact. With an
                // existing "Size" in "Layout", entering "size" in "Layout" is rejected, while
                // "size" in "layout" passes.
                if (descriptor.Name.Equals(w_tbPropertyName.Text, StringComparison.InvariantCultureIgnoreCase) &&
                    descriptor.Category.Equals(w_cmbCategory.Text))
                {
                    FlatXtraMessageBox.Show("A property with that name and category already exists.", "Property Name", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    w_tbPropertyName.Focus();

                    return false;
                }
            }

            if (w_cmbType.SelectedItem == null)
            {
                FlatXtraMessageBox.Show("You must select a property type", "Property Type", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                w_cmbType.Focus();

                return false;
            }

            // Repeats the Leave handler's defaulting for the case where the name box never lost
            // focus, such as pressing Enter to trigger the accept button.
            if (string.IsNullOrEmpty(w_tbDisplayName.Text))
            {
                w_tbDisplayName.Text = w_tbPropertyName.Text;
            }

            return true;
        }

        // ---------------------------------------------------------------------
        // Component Event Handlers
        // ---------------------------------------------------------------------
        private void On_tbPropertyName_Leave(object sender, EventArgs e)
        {
            // Copies the name only while the display name is empty, so a display name the user has
            // typed is never overwritten.
            if (string.IsNullOrEmpty(w_tbDisplayName.Text))
            {
                w_tbDisplayName.Text = w_tbPropertyName.Text;
            }
        }

        private void On_bOK_Click(object sender, EventArgs e)
        {
            if (!VerifySettings())
                return;

            // The OK button has no DialogResult of its own, so the result is set here, only after
            // validation passes.
            DialogResult = DialogResult.OK;
            Close();
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label w_lPropertyName;
        private System.Windows.Forms.TextBox w_tbPropertyName;
        private System.Windows.Forms.Label w_lType;
        private System.Windows.Forms.ComboBox w_cmbType;
        private System.Windows.Forms.TextBox w_tbDisplayName;
        private System.Windows.Forms.Label w_lDisplayName;
        private System.Windows.Forms.ComboBox w_cmbCategory;
        private System.Windows.Forms.Label w_lCategory;
        private System.Windows.Forms.TextBox w_tbDescription;
        private System.Windows.Forms.Label w_lDescription;
        private System.Windows.Forms.Button w_bCancel;
        private System.Windows.Forms.CheckBox w_cbAddToView;
        private System.Windows.Forms.Button w_bOK;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.w_lPropertyName = new System.Windows.Forms.Label();
            this.w_tbPropertyName = new System.Windows.Forms.TextBox();
            this.w_lType = new System.Windows.Forms.Label();
            this.w_cmbType = new System.Windows.Forms.ComboBox();
            this.w_tbDisplayName = new System.Windows.Forms.TextBox();
            this.w_lDisplayName = new System.Windows.Forms.Label();
            this.w_cmbCategory = new System.Windows.Forms.ComboBox();
            this.w_lCategory = new System.Windows.Forms.Label();
            this.w_tbDescription = new System.Windows.Forms.TextBox();
            this.w_lDescription = new System.Windows.Forms.Label();
            this.w_bCancel = new System.Windows.Forms.Button();
            this.w_cbAddToView = new System.Windows.Forms.CheckBox();
            this.w_bOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // w_lPropertyName
            // 
            this.w_lPropertyName.AutoSize = true;
            this.w_lPropertyName.Location = new System.Drawing.Point(12, 15);
            this.w_lPropertyName.Name = "w_lPropertyName";
            this.w_lPropertyName.Size = new System.Drawing.Size(77, 13);
            this.w_lPropertyName.TabIndex = 0;
            this.w_lPropertyName.Text = "Property Name";
            // 
            // w_tbPropertyName
            // 
            this.w_tbPropertyName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_tbPropertyName.Location = new System.Drawing.Point(95, 12);
            this.w_tbPropertyName.Name = "w_tbPropertyName";
            this.w_tbPropertyName.Size = new System.Drawing.Size(271, 20);
            this.w_tbPropertyName.TabIndex = 1;
            this.w_tbPropertyName.Leave += new System.EventHandler(this.On_tbPropertyName_Leave);
            // 
            // w_lType
            // 
            this.w_lType.AutoSize = true;
            this.w_lType.Location = new System.Drawing.Point(12, 41);
            this.w_lType.Name = "w_lType";
            this.w_lType.Size = new System.Drawing.Size(31, 13);
            this.w_lType.TabIndex = 2;
            this.w_lType.Text = "Type";
            // 
            // w_cmbType
            // 
            this.w_cmbType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbType.FormattingEnabled = true;
            this.w_cmbType.Location = new System.Drawing.Point(95, 38);
            this.w_cmbType.Name = "w_cmbType";
            this.w_cmbType.Size = new System.Drawing.Size(271, 21);
            this.w_cmbType.TabIndex = 3;
            // 
            // w_tbDisplayName
            // 
            this.w_tbDisplayName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_tbDisplayName.Location = new System.Drawing.Point(95, 92);
            this.w_tbDisplayName.Name = "w_tbDisplayName";
            this.w_tbDisplayName.Size = new System.Drawing.Size(271, 20);
            this.w_tbDisplayName.TabIndex = 7;
            // 
            // w_lDisplayName
            // 
            this.w_lDisplayName.AutoSize = true;
            this.w_lDisplayName.Location = new System.Drawing.Point(12, 95);
            this.w_lDisplayName.Name = "w_lDisplayName";
            this.w_lDisplayName.Size = new System.Drawing.Size(72, 13);
            this.w_lDisplayName.TabIndex = 5;
            this.w_lDisplayName.Text = "Display Name";
            // 
            // w_cmbCategory
            // 
            this.w_cmbCategory.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbCategory.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.w_cmbCategory.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.w_cmbCategory.FormattingEnabled = true;
            this.w_cmbCategory.Location = new System.Drawing.Point(95, 65);
            this.w_cmbCategory.Name = "w_cmbCategory";
            this.w_cmbCategory.Size = new System.Drawing.Size(271, 21);
            this.w_cmbCategory.TabIndex = 6;
            // 
            // w_lCategory
            // 
            this.w_lCategory.AutoSize = true;
            this.w_lCategory.Location = new System.Drawing.Point(12, 68);
            this.w_lCategory.Name = "w_lCategory";
            this.w_lCategory.Size = new System.Drawing.Size(49, 13);
            this.w_lCategory.TabIndex = 7;
            this.w_lCategory.Text = "Category";
            // 
            // w_tbDescription
            // 
            this.w_tbDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_tbDescription.Location = new System.Drawing.Point(95, 118);
            this.w_tbDescription.Name = "w_tbDescription";
            this.w_tbDescription.Size = new System.Drawing.Size(271, 20);
            this.w_tbDescription.TabIndex = 8;
            // 
            // w_lDescription
            // 
            this.w_lDescription.AutoSize = true;
            this.w_lDescription.Location = new System.Drawing.Point(12, 121);
            this.w_lDescription.Name = "w_lDescription";
            this.w_lDescription.Size = new System.Drawing.Size(60, 13);
            this.w_lDescription.TabIndex = 9;
            this.w_lDescription.Text = "Description";
            // 
            // w_bCancel
            // 
            this.w_bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.w_bCancel.Location = new System.Drawing.Point(291, 167);
            this.w_bCancel.Name = "w_bCancel";
            this.w_bCancel.Size = new System.Drawing.Size(75, 23);
            this.w_bCancel.TabIndex = 13;
            this.w_bCancel.Text = "Cancel";
            this.w_bCancel.UseVisualStyleBackColor = true;
            // 
            // w_cbAddToView
            // 
            this.w_cbAddToView.AutoSize = true;
            this.w_cbAddToView.Checked = true;
            this.w_cbAddToView.CheckState = System.Windows.Forms.CheckState.Checked;
            this.w_cbAddToView.Location = new System.Drawing.Point(95, 144);
            this.w_cbAddToView.Name = "w_cbAddToView";
            this.w_cbAddToView.Size = new System.Drawing.Size(120, 17);
            this.w_cbAddToView.TabIndex = 11;
            this.w_cbAddToView.Text = "Add to Current View";
            this.w_cbAddToView.UseVisualStyleBackColor = true;
            // 
            // w_bOK
            // 
            this.w_bOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bOK.Location = new System.Drawing.Point(210, 167);
            this.w_bOK.Name = "w_bOK";
            this.w_bOK.Size = new System.Drawing.Size(75, 23);
            this.w_bOK.TabIndex = 12;
            this.w_bOK.Text = "OK";
            this.w_bOK.UseVisualStyleBackColor = true;
            this.w_bOK.Click += new System.EventHandler(this.On_bOK_Click);
            // 
            // PropertyCreateDialog
            // 
            this.AcceptButton = this.w_bOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.w_bCancel;
            this.ClientSize = new System.Drawing.Size(378, 202);
            this.Controls.Add(this.w_bOK);
            this.Controls.Add(this.w_cbAddToView);
            this.Controls.Add(this.w_bCancel);
            this.Controls.Add(this.w_lDescription);
            this.Controls.Add(this.w_tbDescription);
            this.Controls.Add(this.w_lCategory);
            this.Controls.Add(this.w_cmbCategory);
            this.Controls.Add(this.w_lDisplayName);
            this.Controls.Add(this.w_tbDisplayName);
            this.Controls.Add(this.w_cmbType);
            this.Controls.Add(this.w_lType);
            this.Controls.Add(this.w_tbPropertyName);
            this.Controls.Add(this.w_lPropertyName);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "PropertyCreateDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Create New Property";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region Helper Classes

        /// <summary>
        /// Combo box entry that pairs a label with the Type it selects. ToString supplies the text
        /// the box shows, and equality and hashing use the Type alone, so two entries with the same
        /// Type but different labels compare equal.
        /// </summary>
        private class TypeListItem : IEquatable<TypeListItem>, IEquatable<Type>
        {
            private readonly string m_sDisplayName;
            private readonly Type m_type;

            public TypeListItem(string sDisplayName, Type type)
            {
                m_sDisplayName = sDisplayName;
                m_type = type;
            }

            public Type Type
            {
                get { return m_type; }
            }

            public bool Equals(TypeListItem other)
            {
                return m_type == other.m_type;
            }

            public bool Equals(Type other)
            {
                return m_type == other;
            }

            public override string ToString()
            {
                return m_sDisplayName;
            }

            public override int GetHashCode()
            {
                return m_type.GetHashCode();
            }
        }

        #endregion
    }
}
