namespace Brabefen.UI.Metabase.Widgets
{
    partial class FindDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label w_lSearchTerm;
        private System.Windows.Forms.TextBox w_tbSearchTerm;
        private System.Windows.Forms.Label w_lProperty;
        private System.Windows.Forms.ComboBox w_cmbProperty;
        private System.Windows.Forms.Button w_bClose;
        private System.Windows.Forms.Button w_bFindNext;
        private System.Windows.Forms.ComboBox w_cmbMatch;
        private System.Windows.Forms.Label w_lMatch;
        private System.Windows.Forms.Label label1;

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
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.w_lSearchTerm = new System.Windows.Forms.Label();
            this.w_tbSearchTerm = new System.Windows.Forms.TextBox();
            this.w_lProperty = new System.Windows.Forms.Label();
            this.w_cmbProperty = new System.Windows.Forms.ComboBox();
            this.w_bClose = new System.Windows.Forms.Button();
            this.w_bFindNext = new System.Windows.Forms.Button();
            this.w_cmbMatch = new System.Windows.Forms.ComboBox();
            this.w_lMatch = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // w_lSearchTerm
            // 
            this.w_lSearchTerm.AutoSize = true;
            this.w_lSearchTerm.Location = new System.Drawing.Point(12, 15);
            this.w_lSearchTerm.Name = "w_lSearchTerm";
            this.w_lSearchTerm.Size = new System.Drawing.Size(64, 13);
            this.w_lSearchTerm.TabIndex = 0;
            this.w_lSearchTerm.Text = "Search term";
            // 
            // w_tbSearchTerm
            // 
            this.w_tbSearchTerm.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_tbSearchTerm.Location = new System.Drawing.Point(82, 12);
            this.w_tbSearchTerm.Name = "w_tbSearchTerm";
            this.w_tbSearchTerm.Size = new System.Drawing.Size(254, 20);
            this.w_tbSearchTerm.TabIndex = 1;
            // 
            // w_lProperty
            // 
            this.w_lProperty.AutoSize = true;
            this.w_lProperty.Location = new System.Drawing.Point(12, 64);
            this.w_lProperty.Name = "w_lProperty";
            this.w_lProperty.Size = new System.Drawing.Size(46, 13);
            this.w_lProperty.TabIndex = 3;
            this.w_lProperty.Text = "Property";
            // 
            // w_cmbProperty
            // 
            this.w_cmbProperty.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbProperty.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbProperty.FormattingEnabled = true;
            this.w_cmbProperty.Location = new System.Drawing.Point(82, 61);
            this.w_cmbProperty.Name = "w_cmbProperty";
            this.w_cmbProperty.Size = new System.Drawing.Size(254, 21);
            this.w_cmbProperty.TabIndex = 4;
            // 
            // w_bClose
            // 
            this.w_bClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.w_bClose.Location = new System.Drawing.Point(261, 118);
            this.w_bClose.Name = "w_bClose";
            this.w_bClose.Size = new System.Drawing.Size(75, 23);
            this.w_bClose.TabIndex = 8;
            this.w_bClose.Text = "Close";
            this.w_bClose.UseVisualStyleBackColor = true;
            // 
            // w_bFindNext
            // 
            this.w_bFindNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bFindNext.Location = new System.Drawing.Point(180, 118);
            this.w_bFindNext.Name = "w_bFindNext";
            this.w_bFindNext.Size = new System.Drawing.Size(75, 23);
            this.w_bFindNext.TabIndex = 7;
            this.w_bFindNext.Text = "Find Next";
            this.w_bFindNext.UseVisualStyleBackColor = true;
            this.w_bFindNext.Click += new System.EventHandler(this.w_bFindNext_Click);
            // 
            // w_cmbMatch
            // 
            this.w_cmbMatch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbMatch.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbMatch.FormattingEnabled = true;
            this.w_cmbMatch.Items.AddRange(new object[] {
            "Contains",
            "Exact",
            "Starts With",
            "Ends With"});
            this.w_cmbMatch.Location = new System.Drawing.Point(82, 88);
            this.w_cmbMatch.Name = "w_cmbMatch";
            this.w_cmbMatch.Size = new System.Drawing.Size(254, 21);
            this.w_cmbMatch.TabIndex = 6;
            // 
            // w_lMatch
            // 
            this.w_lMatch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_lMatch.AutoSize = true;
            this.w_lMatch.Location = new System.Drawing.Point(12, 91);
            this.w_lMatch.Name = "w_lMatch";
            this.w_lMatch.Size = new System.Drawing.Size(37, 13);
            this.w_lMatch.TabIndex = 5;
            this.w_lMatch.Text = "Match";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label1.Location = new System.Drawing.Point(79, 35);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(218, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Use \"True\" and \"False\" for boolean columns";
            // 
            // FindDialog
            // 
            this.AcceptButton = this.w_bFindNext;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.w_bClose;
            this.ClientSize = new System.Drawing.Size(348, 155);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.w_lMatch);
            this.Controls.Add(this.w_cmbMatch);
            this.Controls.Add(this.w_bFindNext);
            this.Controls.Add(this.w_bClose);
            this.Controls.Add(this.w_cmbProperty);
            this.Controls.Add(this.w_lProperty);
            this.Controls.Add(this.w_tbSearchTerm);
            this.Controls.Add(this.w_lSearchTerm);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(600, 200);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(331, 165);
            this.Name = "FindDialog";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Find";
            this.Load += new System.EventHandler(this.FindDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
