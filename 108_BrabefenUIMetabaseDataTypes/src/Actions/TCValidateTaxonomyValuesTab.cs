/*
 * A tab holding one check box, whose checked state is read and written through the validation
 * options object.
 */
using System.Windows.Forms;
using Brabefen.UI.WinForms.Components;
using Brabefen.Actions;
using DevExpress.XtraEditors;

namespace Brabefen.UI.Metabase.DataTypes.Actions
{
    [UsesGroupBox(true)]
    [ControlName("Taxonomy Validation")]
    [ControlImage("Brabefen.UI.Metabase.DataTypes.Icons.DataValidation_32.ico")]
    public class TCValidateTaxonomyValuesTab : TabbableControl
    {
        public TCValidateTaxonomyValuesTab()
        {
            InitializeComponent();
        }

        public ValidateTaxonomyValuesOptions Options
        {
            get
            {
                // Each read builds a new options object, so changing its flag later does not
                // update the check box unless it is assigned back.
                return new ValidateTaxonomyValuesOptions
                {
                    RemoveMissingTerms = w_cbRemoveMissing.Checked
                };
            }
            set
            {
                // Assigning null leaves the check box unchanged.
                if (null == value)
                    return;
                w_cbRemoveMissing.Checked = value.RemoveMissingTerms;
            }
        }


        public override bool SaveUI()
        {
            return base.SaveUI();
        }

        private void InitializeComponent()
        {
            this.w_cbRemoveMissing = new DevExpress.XtraEditors.CheckEdit();
            ((System.ComponentModel.ISupportInitialize)(this.w_cbRemoveMissing.Properties)).BeginInit();
            this.SuspendLayout();

            // w_cbRemoveMissing
            this.w_cbRemoveMissing.Location = new System.Drawing.Point(3, 3);
            this.w_cbRemoveMissing.Name = "w_cbRemoveMissing";
            this.w_cbRemoveMissing.Properties.AutoWidth = true;
            this.w_cbRemoveMissing.Properties.Caption = "Remove missing terms";
            this.w_cbRemoveMissing.Size = new System.Drawing.Size(129, 19);
            this.w_cbRemoveMissing.TabIndex = 0;  
            
            // TCValidateTaxonomyValuesTab
            this.Controls.Add(this.w_cbRemoveMissing);
            this.Name = "TCValidateTaxonomyValuesTab";
            this.Size = new System.Drawing.Size(288, 145);
            ((System.ComponentModel.ISupportInitialize)(this.w_cbRemoveMissing.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private CheckEdit w_cbRemoveMissing;
    }
}
