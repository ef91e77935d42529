namespace Brabefen.UI.Metabase.Widgets
{
    partial class PropertyFilterControl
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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.w_cbCaseSensitive = new System.Windows.Forms.CheckBox();
            this.w_lMatch = new System.Windows.Forms.Label();
            this.w_cmbMatch = new System.Windows.Forms.ComboBox();
            this.w_cmbProperty = new System.Windows.Forms.ComboBox();
            this.w_lProperty = new System.Windows.Forms.Label();
            this.w_tbSearchTerm = new System.Windows.Forms.TextBox();
            this.w_lSearchTerm = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label1.Location = new System.Drawing.Point(73, 56);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(218, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "Use \"True\" and \"False\" for boolean columns";
            // 
            // w_cbCaseSensitive
            // 
            this.w_cbCaseSensitive.AutoSize = true;
            this.w_cbCaseSensitive.Location = new System.Drawing.Point(73, 32);
            this.w_cbCaseSensitive.Name = "w_cbCaseSensitive";
            this.w_cbCaseSensitive.Size = new System.Drawing.Size(94, 17);
            this.w_cbCaseSensitive.TabIndex = 2;
            this.w_cbCaseSensitive.Text = "Case-sensitive";
            this.w_cbCaseSensitive.UseVisualStyleBackColor = true;
            // 
            // w_lMatch
            // 
            this.w_lMatch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_lMatch.AutoSize = true;
            this.w_lMatch.Location = new System.Drawing.Point(3, 111);
            this.w_lMatch.Name = "w_lMatch";
            this.w_lMatch.Size = new System.Drawing.Size(37, 13);
            this.w_lMatch.TabIndex = 6;
            this.w_lMatch.Text = "Match";
            // 
            // w_cmbMatch
            // 
            this.w_cmbMatch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbMatch.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbMatch.FormattingEnabled = true;
            this.w_cmbMatch.Items.AddRange(new object[] {
            "Contains",
            "Does not contain",
            "Exact",
            "Starts with",
            "Ends with"});
            this.w_cmbMatch.Location = new System.Drawing.Point(73, 108);
            this.w_cmbMatch.Name = "w_cmbMatch";
            this.w_cmbMatch.Size = new System.Drawing.Size(258, 21);
            this.w_cmbMatch.TabIndex = 7;
            // 
            // w_cmbProperty
            // 
            this.w_cmbProperty.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbProperty.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbProperty.FormattingEnabled = true;
            this.w_cmbProperty.Location = new System.Drawing.Point(73, 81);
            this.w_cmbProperty.Name = "w_cmbProperty";
            this.w_cmbProperty.Size = new System.Drawing.Size(258, 21);
            this.w_cmbProperty.TabIndex = 5;
            // 
            // w_lProperty
            // 
            this.w_lProperty.AutoSize = true;
            this.w_lProperty.Location = new System.Drawing.Point(3, 84);
            this.w_lProperty.Name = "w_lProperty";
            this.w_lProperty.Size = new System.Drawing.Size(46, 13);
            this.w_lProperty.TabIndex = 4;
            this.w_lProperty.Text = "Property";
            // 
            // w_tbSearchTerm
            // 
            this.w_tbSearchTerm.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_tbSearchTerm.Location = new System.Drawing.Point(73, 6);
            this.w_tbSearchTerm.Name = "w_tbSearchTerm";
            this.w_tbSearchTerm.Size = new System.Drawing.Size(258, 20);
            this.w_tbSearchTerm.TabIndex = 1;
            // 
            // w_lSearchTerm
            // 
            this.w_lSearchTerm.AutoSize = true;
            this.w_lSearchTerm.Location = new System.Drawing.Point(3, 9);
            this.w_lSearchTerm.Name = "w_lSearchTerm";
            this.w_lSearchTerm.Size = new System.Drawing.Size(64, 13);
            this.w_lSearchTerm.TabIndex = 0;
            this.w_lSearchTerm.Text = "Search term";
            // 
            // PropertyFilterControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.w_cbCaseSensitive);
            this.Controls.Add(this.w_lMatch);
            this.Controls.Add(this.w_cmbMatch);
            this.Controls.Add(this.w_cmbProperty);
            this.Controls.Add(this.w_lProperty);
            this.Controls.Add(this.w_tbSearchTerm);
            this.Controls.Add(this.w_lSearchTerm);
            this.Name = "PropertyFilterControl";
            this.Size = new System.Drawing.Size(337, 140);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox w_cbCaseSensitive;
        private System.Windows.Forms.Label w_lMatch;
        private System.Windows.Forms.ComboBox w_cmbMatch;
        private System.Windows.Forms.ComboBox w_cmbProperty;
        private System.Windows.Forms.Label w_lProperty;
        private System.Windows.Forms.TextBox w_tbSearchTerm;
        private System.Windows.Forms.Label w_lSearchTerm;

    }
}
