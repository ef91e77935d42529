/*
 * Collects a filter from the user: search text, one property from a supplied list and one of five
 * match kinds. Each match kind is shown as a fixed caption that maps to a PropertyFilterOperand.
 * The constructor copies the property list and fills both drop-downs through UpdateDropDowns, then
 * preselects the given property by name and the given operand by its caption. Pressing Filter
 * reports the choice through FindNextClicked, turning the caption back into an operand, and closes
 * the dialog. The Filter button stays disabled while the search text is empty.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using Brabefen.Metabase.Data;

namespace Brabefen.UI.Website.Widgets
{
    public class ItemsViewFilterDialog : Form
    {
        #region Constants

        /// <summary>
        /// These captions are also the keys of the operand mapping. The constructor and
        /// FireFindNextClicked compare combo items against these exact strings.
        /// </summary>
        private const string TEXT_MATCH_ANYWHERE = "Anywhere in Field";
        private const string TEXT_MATCH_WHOLE = "Whole Field";
        private const string TEXT_MATCH_START = "Start of Field";
        private const string TEXT_MATCH_END = "End of Field";
        private const string TEXT_MATCH_NOWHERE = "Nowhere in Field";

        #endregion

        #region Instance Variables

        /// <summary>
        /// Holds its own copy of the caller's list, so later changes to that list do not alter the
        /// drop-down or the lookup in FireFindNextClicked.
        /// </summary>
        private List<PropertyDescriptor> m_properties = new List<PropertyDescriptor>();

        //Symbols
        public delegate void FilterClickedHandler(string sSearchText, PropertyDescriptor pdProperty, PropertyFilterOperand matchType);

        #endregion

        #region Events

        public event FilterClickedHandler FindNextClicked;

        private System.Windows.Forms.Label w_lFindText;
        private System.Windows.Forms.TextBox w_tbFindText;
        private System.Windows.Forms.ComboBox w_cmbProperty;
        private System.Windows.Forms.Label w_lProperty;
        private System.Windows.Forms.Label w_lMatchType;
        private System.Windows.Forms.ComboBox w_cmbMatchType;
        private System.Windows.Forms.Button w_bFind;
        private System.Windows.Forms.Button w_bClose;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #endregion

        public ItemsViewFilterDialog(List<PropertyDescriptor> properties, string sFindText, PropertyDescriptor pdSelectedProperty, PropertyFilterOperand matchTypeSelected)
        {
            InitializeComponent();

            w_tbFindText.Text = sFindText;

            m_properties.AddRange(properties);

            // This must run after the list is copied, because UpdateDropDowns fills the property
            // combo from m_properties. It also selects the first entry of each combo as a starting
            // point.
            UpdateDropDowns();

            if (pdSelectedProperty != null)
            {
                for (int iIndex = 0; iIndex < w_cmbProperty.Items.Count; iIndex++)
                {
                    PropertyDescriptor pdProperty = w_cmbProperty.Items[iIndex] as PropertyDescriptor;

                    // Matching is by Name rather than by reference, so a different descriptor
                    // instance with the same name still selects its entry. If nothing matches, the
                    // first entry chosen by UpdateDropDowns stays selected.
                    if (pdProperty != null && pdProperty.Name == pdSelectedProperty.Name)
                    {
                        w_cmbProperty.SelectedIndex = iIndex;
                        break;
                    }
                }
            }
            else if (w_cmbProperty.Items.Count > 0)
                w_cmbProperty.SelectedIndex = 0;

            // Pairs the requested operand with its caption. For example, BeginsWith selects "Start
            // of Field" at index 2. An operand with no caption leaves "Anywhere in Field"
            // selected.
            for (int iIndex = 0; iIndex < w_cmbMatchType.Items.Count; iIndex++)
            {
                if (matchTypeSelected == PropertyFilterOperand.Contains && (string)w_cmbMatchType.Items[iIndex] == TEXT_MATCH_ANYWHERE
                    || matchTypeSelected == PropertyFilterOperand.Equals && (string)w_cmbMatchType.Items[iIndex] == TEXT_MATCH_WHOLE
                    || matchTypeSelected == PropertyFilterOperand.BeginsWith && (string)w_cmbMatchType.Items[iIndex] == TEXT_MATCH_START
                    || matchTypeSelected == PropertyFilterOperand.EndsWith && (string)w_cmbMatchType.Items[iIndex] == TEXT_MATCH_END
                    || matchTypeSelected == PropertyFilterOperand.DoesNotContain && (string)w_cmbMatchType.Items[iIndex] == TEXT_MATCH_NOWHERE)
                {
                    w_cmbMatchType.SelectedIndex = iIndex;
                    break;
                }
            }

            // Called explicitly so the Filter button matches the initial text even when setting
            // Text raised no TextChanged.
            UpdateEnabling();
        }

        private void UpdateDropDowns()
        {
            // Remembers the current selections by reference so a refill can restore them. On the
            // first call from the constructor nothing is selected yet, so index 0 is chosen when
            // items exist.
            Object selectedProperty = w_cmbProperty.SelectedItem;

            w_cmbProperty.Items.Clear();
            // The items are PropertyDescriptor objects. DisplayMember makes the list show their
            // DisplayName, while SelectedItem still returns the descriptor itself.
            w_cmbProperty.DisplayMember = "DisplayName";
            w_cmbProperty.Items.AddRange(m_properties.ToArray());

            if (selectedProperty != null)
            {
                    for (int iIndex = 0; iIndex < w_cmbProperty.Items.Count; iIndex++)
                    {
                        if (w_cmbProperty.Items[iIndex] == selectedProperty)
                        {
                            w_cmbProperty.SelectedIndex = iIndex;
                            break;
                        }
                    }
                }
            else if(w_cmbProperty.Items.Count > 0)
            {
                w_cmbProperty.SelectedIndex = 0;
            }

            Object selectedMatchType = w_cmbMatchType.SelectedItem;
            w_cmbMatchType.Items.Clear();
            w_cmbMatchType.Items.AddRange(new string[] { TEXT_MATCH_ANYWHERE, TEXT_MATCH_WHOLE, TEXT_MATCH_START, TEXT_MATCH_END, TEXT_MATCH_NOWHERE });

            if (selectedMatchType != null)
            {
                for (int iIndex = 0; iIndex < w_cmbMatchType.Items.Count; iIndex++)
                {
                    if (w_cmbMatchType.Items[iIndex] == selectedMatchType)
                    {
                        w_cmbMatchType.SelectedIndex = iIndex;
                        break;
                    }
                }
            }
            else if(w_cmbMatchType.Items.Count > 0)
            {
                w_cmbMatchType.SelectedIndex = 0;
            }
        }

        private void UpdateEnabling()
        {
            // Only emptiness is checked, so text made only of spaces still enables Filter.
            w_bFind.Enabled = !String.IsNullOrEmpty(w_tbFindText.Text);
        }

        /// <summary>
        /// Causes the FilterClickedHandler event to be fired.
        /// </summary>
        private void FireFindNextClicked()
        {
            if (FindNextClicked != null)
            {
                PropertyDescriptor pdSelectedProperty = null;

                // Finds the selected combo item in m_properties by reference. If nothing is
                // selected, the handler receives a null property.
                foreach (PropertyDescriptor pdProperty in m_properties)
                {
                    if (pdProperty == w_cmbProperty.SelectedItem)
                    {
                        pdSelectedProperty = pdProperty;
                        break;
                    }
                }

                // Contains is the fallback when no match caption is selected.
                PropertyFilterOperand matchFilter = PropertyFilterOperand.Contains;
                switch(w_cmbMatchType.SelectedItem as string)
                {
                    case TEXT_MATCH_ANYWHERE: matchFilter = PropertyFilterOperand.Contains; break;
                    case TEXT_MATCH_WHOLE: matchFilter = PropertyFilterOperand.Equals; break;
                    case TEXT_MATCH_START: matchFilter = PropertyFilterOperand.BeginsWith; break;
                    case TEXT_MATCH_END: matchFilter = PropertyFilterOperand.EndsWith; break;
                    case TEXT_MATCH_NOWHERE: matchFilter = PropertyFilterOperand.DoesNotContain; break;
                }

                FindNextClicked(w_tbFindText.Text, pdSelectedProperty, matchFilter);
            }
        }

        private void On_bFind_Click(object sender, EventArgs e)
        {
            FireFindNextClicked();
            this.Close();
        }

        private void On_tbFindText_TextChanged(object sender, EventArgs e)
        {
            UpdateEnabling();
        }

        private void On_bClose_Click(object sender, EventArgs e)
        {
            // Marks the dialog as cancelled for a ShowDialog caller. FindNextClicked is not raised
            // on this path.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        #region Component Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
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
            this.w_lFindText = new System.Windows.Forms.Label();
            this.w_tbFindText = new System.Windows.Forms.TextBox();
            this.w_cmbProperty = new System.Windows.Forms.ComboBox();
            this.w_lProperty = new System.Windows.Forms.Label();
            this.w_lMatchType = new System.Windows.Forms.Label();
            this.w_cmbMatchType = new System.Windows.Forms.ComboBox();
            this.w_bFind = new System.Windows.Forms.Button();
            this.w_bClose = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // w_lFindText
            // 
            this.w_lFindText.AutoSize = true;
            this.w_lFindText.Location = new System.Drawing.Point(12, 15);
            this.w_lFindText.Name = "w_lFindText";
            this.w_lFindText.Size = new System.Drawing.Size(56, 13);
            this.w_lFindText.TabIndex = 0;
            this.w_lFindText.Text = "Find what:";
            // 
            // w_tbFindText
            // 
            this.w_tbFindText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_tbFindText.Location = new System.Drawing.Point(74, 12);
            this.w_tbFindText.Name = "w_tbFindText";
            this.w_tbFindText.Size = new System.Drawing.Size(255, 20);
            this.w_tbFindText.TabIndex = 1;
            this.w_tbFindText.TextChanged += new System.EventHandler(this.On_tbFindText_TextChanged);
            // 
            // w_cmbProperty
            // 
            this.w_cmbProperty.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbProperty.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbProperty.FormattingEnabled = true;
            this.w_cmbProperty.Location = new System.Drawing.Point(74, 60);
            this.w_cmbProperty.Name = "w_cmbProperty";
            this.w_cmbProperty.Size = new System.Drawing.Size(255, 21);
            this.w_cmbProperty.TabIndex = 4;
            // 
            // w_lProperty
            // 
            this.w_lProperty.AutoSize = true;
            this.w_lProperty.Location = new System.Drawing.Point(12, 63);
            this.w_lProperty.Name = "w_lProperty";
            this.w_lProperty.Size = new System.Drawing.Size(45, 13);
            this.w_lProperty.TabIndex = 3;
            this.w_lProperty.Text = "Look in:";
            // 
            // w_lMatchType
            // 
            this.w_lMatchType.AutoSize = true;
            this.w_lMatchType.Location = new System.Drawing.Point(12, 90);
            this.w_lMatchType.Name = "w_lMatchType";
            this.w_lMatchType.Size = new System.Drawing.Size(40, 13);
            this.w_lMatchType.TabIndex = 5;
            this.w_lMatchType.Text = "Match:";
            // 
            // w_cmbMatchType
            // 
            this.w_cmbMatchType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbMatchType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbMatchType.FormattingEnabled = true;
            this.w_cmbMatchType.Location = new System.Drawing.Point(74, 87);
            this.w_cmbMatchType.Name = "w_cmbMatchType";
            this.w_cmbMatchType.Size = new System.Drawing.Size(255, 21);
            this.w_cmbMatchType.TabIndex = 6;
            // 
            // w_bFind
            // 
            this.w_bFind.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bFind.Location = new System.Drawing.Point(173, 114);
            this.w_bFind.Name = "w_bFind";
            this.w_bFind.Size = new System.Drawing.Size(75, 23);
            this.w_bFind.TabIndex = 7;
            this.w_bFind.Text = "Filter";
            this.w_bFind.UseVisualStyleBackColor = true;
            this.w_bFind.Click += new System.EventHandler(this.On_bFind_Click);
            // 
            // w_bClose
            // 
            this.w_bClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.w_bClose.Location = new System.Drawing.Point(254, 114);
            this.w_bClose.Name = "w_bClose";
            this.w_bClose.Size = new System.Drawing.Size(75, 23);
            this.w_bClose.TabIndex = 8;
            this.w_bClose.Text = "Close";
            this.w_bClose.UseVisualStyleBackColor = true;
            this.w_bClose.Click += new System.EventHandler(this.On_bClose_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label1.Location = new System.Drawing.Point(71, 35);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(218, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Use \"True\" and \"False\" for boolean columns";
            // 
            // ItemsViewFilterDialog
            // 
            this.AcceptButton = this.w_bFind;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.w_bClose;
            this.ClientSize = new System.Drawing.Size(341, 149);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.w_bClose);
            this.Controls.Add(this.w_bFind);
            this.Controls.Add(this.w_cmbMatchType);
            this.Controls.Add(this.w_lMatchType);
            this.Controls.Add(this.w_lProperty);
            this.Controls.Add(this.w_cmbProperty);
            this.Controls.Add(this.w_tbFindText);
            this.Controls.Add(this.w_lFindText);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "ItemsViewFilterDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Add Filter";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
