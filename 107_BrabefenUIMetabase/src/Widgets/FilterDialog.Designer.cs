namespace Brabefen.UI.Metabase.Widgets
{
    partial class FilterDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button w_bFilter;
        private System.Windows.Forms.Button w_bClose;
        private System.Windows.Forms.ComboBox w_cmbFilterType;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel w_panelFilterSettings;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
            // After the form's own controls, so the filter control shown in the panel has
            // already been disposed with it; the others are kept only as combo box items.
            if (disposing)
            {
                foreach (FilterControl control in w_cmbFilterType.Items)
                {
                    if (control != null && !control.IsDisposed)
                    {
                        control.Dispose();
                    }
                }
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.w_bFilter = new System.Windows.Forms.Button();
            this.w_bClose = new System.Windows.Forms.Button();
            this.w_cmbFilterType = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.w_panelFilterSettings = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // w_bFilter
            // 
            this.w_bFilter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bFilter.Location = new System.Drawing.Point(219, 195);
            this.w_bFilter.Name = "w_bFilter";
            this.w_bFilter.Size = new System.Drawing.Size(75, 23);
            this.w_bFilter.TabIndex = 3;
            this.w_bFilter.Text = "Filter";
            this.w_bFilter.UseVisualStyleBackColor = true;
            this.w_bFilter.Click += new System.EventHandler(this.w_bFilter_Click);
            // 
            // w_bClose
            // 
            this.w_bClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.w_bClose.Location = new System.Drawing.Point(300, 195);
            this.w_bClose.Name = "w_bClose";
            this.w_bClose.Size = new System.Drawing.Size(75, 23);
            this.w_bClose.TabIndex = 4;
            this.w_bClose.Text = "Cancel";
            this.w_bClose.UseVisualStyleBackColor = true;
            // 
            // w_cmbFilterType
            // 
            this.w_cmbFilterType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbFilterType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbFilterType.FormattingEnabled = true;
            this.w_cmbFilterType.Location = new System.Drawing.Point(74, 12);
            this.w_cmbFilterType.Name = "w_cmbFilterType";
            this.w_cmbFilterType.Size = new System.Drawing.Size(301, 21);
            this.w_cmbFilterType.TabIndex = 1;
            this.w_cmbFilterType.SelectedIndexChanged += new System.EventHandler(this.w_cmbFilterType_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Filter Type";
            // 
            // w_panelFilterSettings
            // 
            this.w_panelFilterSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_panelFilterSettings.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.w_panelFilterSettings.Location = new System.Drawing.Point(12, 39);
            this.w_panelFilterSettings.Name = "w_panelFilterSettings";
            this.w_panelFilterSettings.Size = new System.Drawing.Size(363, 150);
            this.w_panelFilterSettings.TabIndex = 2;
            // 
            // FilterDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(387, 230);
            this.Controls.Add(this.w_panelFilterSettings);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.w_cmbFilterType);
            this.Controls.Add(this.w_bFilter);
            this.Controls.Add(this.w_bClose);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FilterDialog";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Filter";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
