/*
 * Collects the search text, a field (or any field) and a match mode, and turns each Find Next
 * press into a FindNextClicked event; the dialog does no searching itself. The constructor copies
 * the field list, fills both combos through UpdateDropDowns, then restores the caller's previous
 * field and operand choices. FireFindNextClicked maps the combo selections back into a
 * PropertyDescriptor, which is null for any field, and a PropertyFilterOperand. The display
 * strings below serve both as the shown items and as the keys for that mapping, so the constructor
 * and FireFindNextClicked must stay in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Brabefen.Metabase.Data;

namespace Brabefen.UI.Website.Widgets
{
    public class ItemsViewFindDialog : Form
    {
        #region | Constants |
        /// <summary>
        /// Always placed at index 0 of the field combo; because it is a string rather than a
        /// PropertyDescriptor, choosing it makes the event carry a null property.
        /// </summary>
        private static string TEXT_FIELD_ANY = "Any Field";

        /// <summary>
        /// The constructor and FireFindNextClicked compare combo items against these same fields to
        /// translate to and from PropertyFilterOperand, so editing a text changes both ends
        /// together.
        /// </summary>
        private static string TEXT_MATCH_ANYWHERE = "Anywhere in Field";
        private static string TEXT_MATCH_WHOLE = "Whole Field";
        private static string TEXT_MATCH_START = "Start of Field";
        private static string TEXT_MATCH_END = "End of Field";
        #endregion

        #region | Events |
        /// <summary>
        /// Raised only when a handler is attached; otherwise Find Next does nothing.
        /// </summary>
        public event FindNextClickedHandler FindNextClicked;
        #endregion

        #region | Members |
        /// <summary>
        /// The dialog's own copy of the caller's list; it feeds the field combo and resolves the
        /// selected descriptor when firing.
        /// </summary>
        private List<PropertyDescriptor> m_properties = new List<PropertyDescriptor>();

        private IContainer components;
        private Label w_lFindText;
        private TextBox w_tbFindText;
        private ComboBox w_cmbProperty;
        private Label w_lProperty;
        private Label w_lMatchType;
        private ComboBox w_cmbMatchType;
        private Button w_bFind;
        private Button w_bClose;
        private Label label1;
        #endregion

        #region | Delegates |
        /// <summary>
        /// A null pdProperty means search every field.
        /// </summary>
        public delegate void FindNextClickedHandler(String sSearchText, PropertyDescriptor pdProperty, PropertyFilterOperand matchType);
        #endregion

        #region | Constructors |
        /// <summary>
        /// The previous field is matched by Name, so a different descriptor instance with the same
        /// name still gets selected. If no name matches, the "Any Field" item that UpdateDropDowns
        /// already selected stays selected.
        /// </summary>
        public ItemsViewFindDialog(List<PropertyDescriptor> properties, String sFindText, PropertyDescriptor pdSelectedProperty, PropertyFilterOperand matchTypeSelected)
        {
            InitializeComponent();

            this.w_tbFindText.Text = sFindText;
            this.m_properties.AddRange(properties);

            // Must run after m_properties is filled, or the field combo would hold only "Any
            // Field".
            UpdateDropDowns();

            if (pdSelectedProperty != null)
            {
                for (int i = 0; i < this.w_cmbProperty.Items.Count; i++)
                {
                    PropertyDescriptor pdCurrent = this.w_cmbProperty.Items[i] as PropertyDescriptor;

                    if (pdCurrent != null && pdCurrent.Name == pdSelectedProperty.Name)
                    {
                        this.w_cmbProperty.SelectedIndex = i;
                        break;
                    }
                }
            }
            else
            {
                this.w_cmbProperty.SelectedIndex = 0;
            }
            
            
            // An operand other than the four listed leaves "Anywhere in Field", chosen by
            // UpdateDropDowns, selected.
            for (int i = 0; i < this.w_cmbMatchType.Items.Count; i++)
            {
                if ((matchTypeSelected == PropertyFilterOperand.Contains && this.w_cmbMatchType.Items[i] as String == TEXT_MATCH_ANYWHERE) ||
                    (matchTypeSelected == PropertyFilterOperand.Equals && this.w_cmbMatchType.Items[i] as String == TEXT_MATCH_WHOLE) ||
                    (matchTypeSelected == PropertyFilterOperand.StartsWith && this.w_cmbMatchType.Items[i] as String == TEXT_MATCH_START) ||
                    (matchTypeSelected == PropertyFilterOperand.EndsWith && this.w_cmbMatchType.Items[i] as String == TEXT_MATCH_END))
                {
                    this.w_cmbMatchType.SelectedIndex = i;
                    break;
                }
            }
            // With a null or empty sFindText the Find button starts disabled.
            UpdateEnabling();
        }
        #endregion

        #region | Helpers |
        /// <summary>
        /// Rebuilds both combos and reselects the former items by reference. On a first call
        /// nothing is selected yet, so both fall back to index 0.
        /// </summary>
        private void UpdateDropDowns()
        {
            Object oSelectedProperty = this.w_cmbProperty.SelectedItem;
            this.w_cmbProperty.Items.Clear();
            this.w_cmbProperty.Items.Add(TEXT_FIELD_ANY);
            // Descriptors display their DisplayName; the "Any Field" string has no such property
            // and is shown as itself.
            this.w_cmbProperty.DisplayMember = "DisplayName";
            this.w_cmbProperty.Items.AddRange(this.m_properties.ToArray());

            if (oSelectedProperty != null)
            {
                for (int i = 0; i < this.w_cmbProperty.Items.Count; i++)
                {
                    PropertyDescriptor pdCurrent = this.w_cmbProperty.Items[i] as PropertyDescriptor;

                    if (pdCurrent != null && pdCurrent == oSelectedProperty)
                    {
                        this.w_cmbProperty.SelectedIndex = i;
                        break;
                    }
                }
            }
            else if (this.w_cmbProperty.Items.Count > 0)
            {
                this.w_cmbProperty.SelectedIndex = 0;
            }


            Object oSelectedMatchType = this.w_cmbMatchType.SelectedItem;
            this.w_cmbMatchType.Items.Clear();
            this.w_cmbMatchType.Items.AddRange(new String[] { TEXT_MATCH_ANYWHERE, TEXT_MATCH_WHOLE, TEXT_MATCH_START, TEXT_MATCH_END });

            if (oSelectedMatchType != null)
            {
                for (int i = 0; i < this.w_cmbMatchType.Items.Count; i++)
                {
                    // This is a reference comparison on objects, which works because the same
                    // static string instances are added back each time.
                    if (w_cmbMatchType.Items[i] == oSelectedMatchType)
                    {
                        this.w_cmbMatchType.SelectedIndex = i;
                        break;
                    }
                }
            }
            else if (this.w_cmbMatchType.Items.Count > 0)
            {
                this.w_cmbMatchType.SelectedIndex = 0;
            }
        }

        private void UpdateEnabling()
        {
            this.w_bFind.Enabled = !String.IsNullOrEmpty(this.w_tbFindText.Text);
        } 
        #endregion

        #region | Event Handling |
        private void On_bFind_Click(object sender, EventArgs e)
        {
            this.FireFindNextClicked();
        }
        private void FireFindNextClicked()
        {
            if (this.FindNextClicked != null)
            {
                PropertyDescriptor pdProperty = null;

                // The "Any Field" string fails this test, so pdProperty stays null.
                if (this.w_cmbProperty.SelectedItem is PropertyDescriptor)
                {
                    // Looks up the selected descriptor by reference and passes on that same
                    // instance from m_properties.
                    foreach (PropertyDescriptor aDescriptor in this.m_properties)
                    {
                        if (aDescriptor == this.w_cmbProperty.SelectedItem)
                        {
                            pdProperty = aDescriptor;
                            break;
                        }
                    }
                }

                // Contains is the fallback when no match-type item is selected.
                PropertyFilterOperand matchType = PropertyFilterOperand.Contains;

                if (this.w_cmbMatchType.SelectedItem as String == TEXT_MATCH_ANYWHERE)
                    matchType = PropertyFilterOperand.Contains;
                else if (this.w_cmbMatchType.SelectedItem as String == TEXT_MATCH_WHOLE)
                    matchType = PropertyFilterOperand.Equals;
                else if (this.w_cmbMatchType.SelectedItem as String == TEXT_MATCH_START)
                    matchType = PropertyFilterOperand.StartsWith;
                else if (this.w_cmbMatchType.SelectedItem as String == TEXT_MATCH_END)
                    matchType = PropertyFilterOperand.EndsWith;

                // The dialog stays open, so each press asks the list view for the next match with
                // the current choices. The text is sent exactly as typed.
                this.FindNextClicked(this.w_tbFindText.Text, pdProperty, matchType);
            }
        }

        private void On_tbFindText_TextChanged(object sender, EventArgs e)
        {
            this.UpdateEnabling();
        }

        private void On_bClose_Click(object sender, EventArgs e)
        {
            // Setting DialogResult already closes a modal form; Close also covers a form opened
            // with Show.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
        #endregion

        #region | Designer |
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Enter triggers Find Next through AcceptButton, and Escape triggers Close through
        /// CancelButton. The form is TopMost and hidden from the taskbar, so it stays above the
        /// list view during a search.
        /// </summary>
        private void InitializeComponent()
        {
            this.w_lFindText = new Label();
            this.w_tbFindText = new TextBox();
            this.w_cmbProperty = new ComboBox();
            this.w_lProperty = new Label();
            this.w_lMatchType = new Label();
            this.w_cmbMatchType = new ComboBox();
            this.w_bFind = new Button();
            this.w_bClose = new Button();
            this.label1 = new Label();
            this.SuspendLayout();
            // 
            // w_lFindText
            // 
            this.w_lFindText.AutoSize = true;
            this.w_lFindText.Location = new Point(12, 15);
            this.w_lFindText.Name = "w_lFindText";
            this.w_lFindText.Size = new Size(56, 13);
            this.w_lFindText.TabIndex = 0;
            this.w_lFindText.Text = "Find what:";
            // 
            // w_tbFindText
            // 
            this.w_tbFindText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.w_tbFindText.Location = new Point(74, 12);
            this.w_tbFindText.Name = "w_tbFindText";
            this.w_tbFindText.Size = new Size(255, 20);
            this.w_tbFindText.TabIndex = 1;
            this.w_tbFindText.TextChanged += new EventHandler(this.On_tbFindText_TextChanged);
            // 
            // w_cmbProperty
            // 
            this.w_cmbProperty.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.w_cmbProperty.DropDownStyle = ComboBoxStyle.DropDownList;
            this.w_cmbProperty.FormattingEnabled = true;
            this.w_cmbProperty.Location = new Point(74, 61);
            this.w_cmbProperty.Name = "w_cmbProperty";
            this.w_cmbProperty.Size = new Size(255, 21);
            this.w_cmbProperty.TabIndex = 4;
            // 
            // w_lProperty
            // 
            this.w_lProperty.AutoSize = true;
            this.w_lProperty.Location = new Point(12, 64);
            this.w_lProperty.Name = "w_lProperty";
            this.w_lProperty.Size = new Size(45, 13);
            this.w_lProperty.TabIndex = 3;
            this.w_lProperty.Text = "Look in:";
            // 
            // w_lMatchType
            // 
            this.w_lMatchType.AutoSize = true;
            this.w_lMatchType.Location = new Point(12, 91);
            this.w_lMatchType.Name = "w_lMatchType";
            this.w_lMatchType.Size = new Size(40, 13);
            this.w_lMatchType.TabIndex = 5;
            this.w_lMatchType.Text = "Match:";
            // 
            // w_cmbMatchType
            // 
            this.w_cmbMatchType.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.w_cmbMatchType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.w_cmbMatchType.FormattingEnabled = true;
            this.w_cmbMatchType.Location = new Point(74, 88);
            this.w_cmbMatchType.Name = "w_cmbMatchType";
            this.w_cmbMatchType.Size = new Size(255, 21);
            this.w_cmbMatchType.TabIndex = 6;
            // 
            // w_bFind
            // 
            this.w_bFind.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.w_bFind.Location = new Point(173, 115);
            this.w_bFind.Name = "w_bFind";
            this.w_bFind.Size = new Size(75, 23);
            this.w_bFind.TabIndex = 7;
            this.w_bFind.Text = "Find Next";
            this.w_bFind.UseVisualStyleBackColor = true;
            this.w_bFind.Click += new EventHandler(this.On_bFind_Click);
            // 
            // w_bClose
            // 
            this.w_bClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.w_bClose.DialogResult = DialogResult.Cancel;
            this.w_bClose.Location = new Point(254, 115);
            this.w_bClose.Name = "w_bClose";
            this.w_bClose.Size = new Size(75, 23);
            this.w_bClose.TabIndex = 8;
            this.w_bClose.Text = "Close";
            this.w_bClose.UseVisualStyleBackColor = true;
            this.w_bClose.Click += new EventHandler(this.On_bClose_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.ForeColor = SystemColors.ControlDarkDark;
            this.label1.Location = new Point(71, 35);
            this.label1.Name = "label1";
            this.label1.Size = new Size(218, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Use \"True\" and \"False\" for boolean columns";
            // 
            // ItemsViewFindDialog
            // 
            this.AcceptButton = this.w_bFind;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.w_bClose;
            this.ClientSize = new Size(341, 150);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.w_bClose);
            this.Controls.Add(this.w_bFind);
            this.Controls.Add(this.w_cmbMatchType);
            this.Controls.Add(this.w_lMatchType);
            this.Controls.Add(this.w_lProperty);
            this.Controls.Add(this.w_cmbProperty);
            this.Controls.Add(this.w_tbFindText);
            this.Controls.Add(this.w_lFindText);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "ItemsViewFindDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Find Item";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
