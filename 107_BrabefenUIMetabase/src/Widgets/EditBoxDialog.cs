/*
 * A modal form that collects one line of text: the caller configures it through properties that
 * read and write the inner controls directly, then shows it. The OK button carries
 * DialogResult.OK, so a click closes the form unless the click handler sets the result back to
 * None. Pressing Enter or Escape acts as OK or Cancel.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Brabefen.UI.Metabase.Widgets
{
    /// <summary>The dialog for <c>EditBoxOption</c>.</summary>
    public class EditBoxDialog : System.Windows.Forms.Form
    {
        /// <summary>The OK button.</summary>
        private System.Windows.Forms.Button w_btnOk;

        /// <summary>The cancel button.</summary>
        private System.Windows.Forms.Button w_btnCancel;

        /// <summary>The textbox.</summary>
        private System.Windows.Forms.TextBox w_txtName;

        /// <summary>The label for the textbox.</summary>
        private System.Windows.Forms.Label w_lblName;

        /// <summary>The container for the components.</summary>
        private System.ComponentModel.Container components;

        /// <summary>Whether or not to check for illegal XML characters.</summary>
        private bool m_bCheckForValidXML = true;

        /// <summary>Constructor.</summary>
        public EditBoxDialog()
        {
            // Must run first, because every property below dereferences a control that only exists
            // once this call has created it.
            InitializeComponent();
        }


        /// <summary>Disposes of the resources, if any.</summary>
        /// <param name="disposing">Whether or not to also dispose of the managed resources.</param>
        protected override void Dispose(bool disposing)
        {
            // When disposing is false the call comes from the finalizer, so managed components are
            // left alone and only the base class cleans up.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }


        /// <summary>Creates the controls.</summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources =
                new System.ComponentModel.ComponentResourceManager(typeof(EditBoxDialog));
            this.w_btnOk = new System.Windows.Forms.Button();
            this.w_btnCancel = new System.Windows.Forms.Button();
            this.w_txtName = new System.Windows.Forms.TextBox();
            this.w_lblName = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // w_btnOk
            // 
            resources.ApplyResources(this.w_btnOk, "w_btnOk");
            this.w_btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.w_btnOk.Name = "w_btnOk";
            this.w_btnOk.Click += new System.EventHandler(this.On_btnOk_Click);
            // 
            // w_btnCancel
            // 
            resources.ApplyResources(this.w_btnCancel, "w_btnCancel");
            this.w_btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.w_btnCancel.Name = "w_btnCancel";
            // 
            // w_txtName
            // 
            resources.ApplyResources(this.w_txtName, "w_txtName");
            this.w_txtName.Name = "w_txtName";
            // 
            // w_lblName
            // 
            resources.ApplyResources(this.w_lblName, "w_lblName");
            this.w_lblName.Name = "w_lblName";
            // 
            // EditBoxDialog
            // 
            this.AcceptButton = this.w_btnOk;
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.w_btnCancel;
            this.Controls.Add(this.w_lblName);
            this.Controls.Add(this.w_txtName);
            this.Controls.Add(this.w_btnCancel);
            this.Controls.Add(this.w_btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditBoxDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        /// <summary>The string in the textbox</summary>
        public string TextBoxValue
        {
            get { return w_txtName.Text; }
            set { w_txtName.Text = value; }
        }

        /// <summary>The dialog title.</summary>
        public string DialogTitle
        {
            get { return this.Text; }
            set { this.Text = value; }
        }

        /// <summary>The text of the label above the textbox.</summary>
        public string LabelCaption
        {
            get { return w_lblName.Text; }
            set { w_lblName.Text = value; }
        }


        public bool CheckForValidXML
        {
            get { return m_bCheckForValidXML; }
            set { m_bCheckForValidXML = value; }

        }

        /// <summary>The maximum length of the textbox.</summary>
        public int MaxTextLength
        {
            // MaxLength only limits what the user types; text assigned through TextBoxValue is not
            // cut to this length.
            get { return w_txtName.MaxLength; }
            set { w_txtName.MaxLength = value; }
        }


        /// <summary>Raised when you click OK, 
        /// checks to make sure the name isn't empty.</summary>
        /// <param name="sender">The object raising the event.</param>
        /// <param name="e">Arguments for the event.</param>
        private void On_btnOk_Click(object sender, System.EventArgs e)
        {
            // Only the length is tested, so a value of a single space (length 1) passes and the
            // dialog closes.
            if (w_txtName.Text.Length == 0)
            {
                // The message starts with the label caption, so a caption of "Name" produces "Name
                // " followed by the resource text.
                Brabefen.UI.WinForms.FlatXtraMessageBox.Show(this.w_lblName.Text + " " +
                    Brabefen.UI.Metabase.Properties.Resources.cannot_be_blank,
                    Brabefen.UI.Metabase.Properties.Resources.Invalid_Name,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Exclamation);

                w_txtName.Focus();
                // Resetting to None cancels the close that the button's own DialogResult would
                // trigger, keeping the dialog open for correction.
                this.DialogResult = DialogResult.None;
            }
            else if (m_bCheckForValidXML)
            {
                try
                {
                    System.Xml.XmlConvert.VerifyXmlChars(w_txtName.Text);
                }
                catch (System.Xml.XmlException ex)
                {
                    Brabefen.UI.WinForms.FlatXtraMessageBox.Show(ex.Message,
                        Brabefen.UI.Metabase.Properties.Resources.Invalid_Name,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Exclamation);

                    w_txtName.Focus();
                    this.DialogResult = DialogResult.None;
                }
            }
        }


    }
}
