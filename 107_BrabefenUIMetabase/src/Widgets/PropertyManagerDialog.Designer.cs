namespace Brabefen.UI.Metabase.Widgets
{
    partial class PropertyManagerDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertyManagerDialog));
            this.w_toolStripDisplay = new System.Windows.Forms.ToolStrip();
            this.w_toolStripDropDownButtonFilter = new System.Windows.Forms.ToolStripDropDownButton();
            this.w_toolStripTextBoxFilterText = new System.Windows.Forms.ToolStripTextBox();
            this.w_toolStripButtonFilter = new System.Windows.Forms.ToolStripButton();
            this.w_toolStripComboBoxGroupBy = new System.Windows.Forms.ToolStripComboBox();
            this.w_toolStripLabelGroup = new System.Windows.Forms.ToolStripLabel();
            this.w_listView = new System.Windows.Forms.ListView();
            this.w_tsControls = new System.Windows.Forms.ToolStrip();
            this.w_toolStripButtonAdd = new System.Windows.Forms.ToolStripButton();
            this.w_toolStripButtonRemove = new System.Windows.Forms.ToolStripButton();
            this.w_toolStripButtonEdit = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.w_toolStripButtonShow = new System.Windows.Forms.ToolStripButton();
            this.w_toolStripButtonHide = new System.Windows.Forms.ToolStripButton();
            this.w_toolStripDisplay.SuspendLayout();
            this.w_tsControls.SuspendLayout();
            this.SuspendLayout();
            // 
            // w_toolStripDisplay
            // 
            this.w_toolStripDisplay.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.w_toolStripDisplay.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_toolStripDropDownButtonFilter,
            this.w_toolStripTextBoxFilterText,
            this.w_toolStripButtonFilter,
            this.w_toolStripComboBoxGroupBy,
            this.w_toolStripLabelGroup});
            resources.ApplyResources(this.w_toolStripDisplay, "w_toolStripDisplay");
            this.w_toolStripDisplay.Name = "w_toolStripDisplay";
            // 
            // w_toolStripDropDownButtonFilter
            // 
            this.w_toolStripDropDownButtonFilter.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            resources.ApplyResources(this.w_toolStripDropDownButtonFilter, "w_toolStripDropDownButtonFilter");
            this.w_toolStripDropDownButtonFilter.Name = "w_toolStripDropDownButtonFilter";
            // 
            // w_toolStripTextBoxFilterText
            // 
            this.w_toolStripTextBoxFilterText.Name = "w_toolStripTextBoxFilterText";
            resources.ApplyResources(this.w_toolStripTextBoxFilterText, "w_toolStripTextBoxFilterText");
            // 
            // w_toolStripButtonFilter
            // 
            this.w_toolStripButtonFilter.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.w_toolStripButtonFilter, "w_toolStripButtonFilter");
            this.w_toolStripButtonFilter.Name = "w_toolStripButtonFilter";
            this.w_toolStripButtonFilter.Click += new System.EventHandler(this.w_toolStripButtonFilter_Click);
            // 
            // w_toolStripComboBoxGroupBy
            // 
            this.w_toolStripComboBoxGroupBy.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.w_toolStripComboBoxGroupBy.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.w_toolStripComboBoxGroupBy.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.w_toolStripComboBoxGroupBy.Name = "w_toolStripComboBoxGroupBy";
            resources.ApplyResources(this.w_toolStripComboBoxGroupBy, "w_toolStripComboBoxGroupBy");
            this.w_toolStripComboBoxGroupBy.SelectedIndexChanged += new System.EventHandler(this.w_toolStripComboBoxGroupBy_SelectedIndexChanged);
            // 
            // w_toolStripLabelGroup
            // 
            this.w_toolStripLabelGroup.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.w_toolStripLabelGroup.Name = "w_toolStripLabelGroup";
            resources.ApplyResources(this.w_toolStripLabelGroup, "w_toolStripLabelGroup");
            // 
            // w_listView
            // 
            resources.ApplyResources(this.w_listView, "w_listView");
            this.w_listView.FullRowSelect = true;
            this.w_listView.HideSelection = false;
            this.w_listView.Name = "w_listView";
            this.w_listView.ShowGroups = false;
            this.w_listView.UseCompatibleStateImageBehavior = false;
            this.w_listView.View = System.Windows.Forms.View.Details;
            this.w_listView.SelectedIndexChanged += new System.EventHandler(this.On_listView_SelectedIndexChanged);
            this.w_listView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.w_listView_ColumnClick);
            // 
            // w_tsControls
            // 
            resources.ApplyResources(this.w_tsControls, "w_tsControls");
            this.w_tsControls.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.w_tsControls.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_toolStripButtonAdd,
            this.w_toolStripButtonRemove,
            this.w_toolStripButtonEdit,
            this.toolStripSeparator1,
            this.w_toolStripButtonShow,
            this.w_toolStripButtonHide});
            this.w_tsControls.Name = "w_tsControls";
            // 
            // w_toolStripButtonAdd
            // 
            this.w_toolStripButtonAdd.Image = global::Brabefen.UI.Metabase.Properties.Resources.Property_New;
            resources.ApplyResources(this.w_toolStripButtonAdd, "w_toolStripButtonAdd");
            this.w_toolStripButtonAdd.Name = "w_toolStripButtonAdd";
            this.w_toolStripButtonAdd.Click += new System.EventHandler(this.On_btnAdd_Click);
            // 
            // w_toolStripButtonRemove
            // 
            resources.ApplyResources(this.w_toolStripButtonRemove, "w_toolStripButtonRemove");
            this.w_toolStripButtonRemove.Image = global::Brabefen.UI.Metabase.Properties.Resources.Delete_Black;
            this.w_toolStripButtonRemove.Name = "w_toolStripButtonRemove";
            this.w_toolStripButtonRemove.Click += new System.EventHandler(this.On_btnRemove_Click);
            // 
            // w_toolStripButtonEdit
            // 
            resources.ApplyResources(this.w_toolStripButtonEdit, "w_toolStripButtonEdit");
            this.w_toolStripButtonEdit.Image = global::Brabefen.UI.Metabase.Properties.Resources.Property_Edit;
            this.w_toolStripButtonEdit.Name = "w_toolStripButtonEdit";
            this.w_toolStripButtonEdit.Click += new System.EventHandler(this.On_btnEdit_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // w_toolStripButtonShow
            // 
            resources.ApplyResources(this.w_toolStripButtonShow, "w_toolStripButtonShow");
            this.w_toolStripButtonShow.Name = "w_toolStripButtonShow";
            this.w_toolStripButtonShow.Click += new System.EventHandler(this.On_btnShow_Click);
            // 
            // w_toolStripButtonHide
            // 
            resources.ApplyResources(this.w_toolStripButtonHide, "w_toolStripButtonHide");
            this.w_toolStripButtonHide.Name = "w_toolStripButtonHide";
            this.w_toolStripButtonHide.Click += new System.EventHandler(this.On_btnHide_Click);
            // 
            // PropertyManagerDialog
            // 
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.w_listView);
            this.Controls.Add(this.w_tsControls);
            this.Controls.Add(this.w_toolStripDisplay);
            this.Name = "PropertyManagerDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.PropertyManagerDialog_Load);
            this.w_toolStripDisplay.ResumeLayout(false);
            this.w_toolStripDisplay.PerformLayout();
            this.w_tsControls.ResumeLayout(false);
            this.w_tsControls.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ToolStrip w_toolStripDisplay;
        private System.Windows.Forms.ToolStripDropDownButton w_toolStripDropDownButtonFilter;
        private System.Windows.Forms.ToolStripTextBox w_toolStripTextBoxFilterText;
        private System.Windows.Forms.ListView w_listView;
        private System.Windows.Forms.ToolStripButton w_toolStripButtonFilter;
        private System.Windows.Forms.ToolStripComboBox w_toolStripComboBoxGroupBy;
        private System.Windows.Forms.ToolStripLabel w_toolStripLabelGroup;
        private System.Windows.Forms.ToolStrip w_tsControls;
        private System.Windows.Forms.ToolStripButton w_toolStripButtonAdd;
        private System.Windows.Forms.ToolStripButton w_toolStripButtonRemove;
        private System.Windows.Forms.ToolStripButton w_toolStripButtonEdit;
        private System.Windows.Forms.ToolStripButton w_toolStripButtonShow;
        private System.Windows.Forms.ToolStripButton w_toolStripButtonHide;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
    }
}
