namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    partial class SharePointTaxonomyValueConnectionDialog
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
            this.w_cmbSPConnection = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.w_bOk = new System.Windows.Forms.Button();
            this.w_bCancel = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.w_cmbTermStore = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.w_cmbGroup = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.w_cmbTermSet = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.w_cbMultiValue = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // w_cmbSPConnection
            // 
            this.w_cmbSPConnection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbSPConnection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbSPConnection.FormattingEnabled = true;
            this.w_cmbSPConnection.Location = new System.Drawing.Point(134, 38);
            this.w_cmbSPConnection.Name = "w_cmbSPConnection";
            this.w_cmbSPConnection.Size = new System.Drawing.Size(388, 21);
            this.w_cmbSPConnection.TabIndex = 2;
            this.w_cmbSPConnection.SelectedIndexChanged += new System.EventHandler(this.w_cmbSPConnection_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 41);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(116, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "SharePoint Connection";
            // 
            // w_bOk
            // 
            this.w_bOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.w_bOk.Enabled = false;
            this.w_bOk.Location = new System.Drawing.Point(366, 177);
            this.w_bOk.Name = "w_bOk";
            this.w_bOk.Size = new System.Drawing.Size(75, 23);
            this.w_bOk.TabIndex = 10;
            this.w_bOk.Text = "OK";
            this.w_bOk.UseVisualStyleBackColor = true;
            // 
            // w_bCancel
            // 
            this.w_bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.w_bCancel.Location = new System.Drawing.Point(447, 177);
            this.w_bCancel.Name = "w_bCancel";
            this.w_bCancel.Size = new System.Drawing.Size(75, 23);
            this.w_bCancel.TabIndex = 11;
            this.w_bCancel.Text = "Cancel";
            this.w_bCancel.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(291, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Select a SharePoint Connection to load taxonomy data from.";
            // 
            // w_cmbTermStore
            // 
            this.w_cmbTermStore.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbTermStore.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbTermStore.Enabled = false;
            this.w_cmbTermStore.FormattingEnabled = true;
            this.w_cmbTermStore.Location = new System.Drawing.Point(134, 65);
            this.w_cmbTermStore.Name = "w_cmbTermStore";
            this.w_cmbTermStore.Size = new System.Drawing.Size(388, 21);
            this.w_cmbTermStore.TabIndex = 4;
            this.w_cmbTermStore.SelectedIndexChanged += new System.EventHandler(this.w_cmbTermStore_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 68);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(59, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Term Store";
            // 
            // w_cmbGroup
            // 
            this.w_cmbGroup.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbGroup.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbGroup.Enabled = false;
            this.w_cmbGroup.FormattingEnabled = true;
            this.w_cmbGroup.Location = new System.Drawing.Point(134, 92);
            this.w_cmbGroup.Name = "w_cmbGroup";
            this.w_cmbGroup.Size = new System.Drawing.Size(388, 21);
            this.w_cmbGroup.TabIndex = 6;
            this.w_cmbGroup.SelectedIndexChanged += new System.EventHandler(this.w_cmbGroup_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 95);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(36, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Group";
            // 
            // w_cmbTermSet
            // 
            this.w_cmbTermSet.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbTermSet.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbTermSet.Enabled = false;
            this.w_cmbTermSet.FormattingEnabled = true;
            this.w_cmbTermSet.Location = new System.Drawing.Point(134, 119);
            this.w_cmbTermSet.Name = "w_cmbTermSet";
            this.w_cmbTermSet.Size = new System.Drawing.Size(388, 21);
            this.w_cmbTermSet.TabIndex = 8;
            this.w_cmbTermSet.SelectedIndexChanged += new System.EventHandler(this.w_cmbTermSet_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 122);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(50, 13);
            this.label5.TabIndex = 7;
            this.label5.Text = "Term Set";
            // 
            // w_cbMultiValue
            // 
            this.w_cbMultiValue.AutoSize = true;
            this.w_cbMultiValue.Location = new System.Drawing.Point(133, 146);
            this.w_cbMultiValue.Name = "w_cbMultiValue";
            this.w_cbMultiValue.Size = new System.Drawing.Size(123, 17);
            this.w_cbMultiValue.TabIndex = 9;
            this.w_cbMultiValue.Text = "Allow multiple values";
            this.w_cbMultiValue.UseVisualStyleBackColor = true;
            // 
            // SharePointTaxonomyValueConnectionDialog
            // 
            this.AcceptButton = this.w_bOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.w_bCancel;
            this.ClientSize = new System.Drawing.Size(534, 212);
            this.Controls.Add(this.w_cbMultiValue);
            this.Controls.Add(this.w_cmbTermSet);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.w_cmbGroup);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.w_cmbTermStore);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.w_bCancel);
            this.Controls.Add(this.w_bOk);
            this.Controls.Add(this.w_cmbSPConnection);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SharePointTaxonomyValueConnectionDialog";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Configure SharePoint Taxonomy Column";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ComboBox w_cmbSPConnection;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button w_bOk;
        private System.Windows.Forms.Button w_bCancel;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox w_cmbTermStore;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox w_cmbGroup;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox w_cmbTermSet;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.CheckBox w_cbMultiValue;

    }
}
