namespace TestSystem.Credentials
{
    partial class CredentialsControl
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
            this.w_rbDefault = new System.Windows.Forms.RadioButton();
            this.w_rbCustom = new System.Windows.Forms.RadioButton();
            this.w_lbName = new System.Windows.Forms.Label();
            this.w_lbPassword = new System.Windows.Forms.Label();
            this.w_tbUserName = new System.Windows.Forms.TextBox();
            this.w_mtbPassword = new System.Windows.Forms.MaskedTextBox();
            this.SuspendLayout();
            // 
            // w_rbDefault
            // 
            this.w_rbDefault.AutoSize = true;
            this.w_rbDefault.Checked = true;
            this.w_rbDefault.Location = new System.Drawing.Point(3, 3);
            this.w_rbDefault.Name = "w_rbDefault";
            this.w_rbDefault.Size = new System.Drawing.Size(87, 17);
            this.w_rbDefault.TabIndex = 0;
            this.w_rbDefault.TabStop = true;
            this.w_rbDefault.Text = "Use Default: ";
            this.w_rbDefault.UseVisualStyleBackColor = true;
            // 
            // w_rbCustom
            // 
            this.w_rbCustom.AutoSize = true;
            this.w_rbCustom.Location = new System.Drawing.Point(3, 26);
            this.w_rbCustom.Name = "w_rbCustom";
            this.w_rbCustom.Size = new System.Drawing.Size(69, 17);
            this.w_rbCustom.TabIndex = 1;
            this.w_rbCustom.Text = "Login As:";
            this.w_rbCustom.UseVisualStyleBackColor = true;
            this.w_rbCustom.CheckedChanged += new System.EventHandler(this.w_rbCustom_CheckedChanged);
            // 
            // w_lbName
            // 
            this.w_lbName.AutoSize = true;
            this.w_lbName.Location = new System.Drawing.Point(27, 52);
            this.w_lbName.Name = "w_lbName";
            this.w_lbName.Size = new System.Drawing.Size(63, 13);
            this.w_lbName.TabIndex = 2;
            this.w_lbName.Text = "User Name:";
            // 
            // w_lbPassword
            // 
            this.w_lbPassword.AutoSize = true;
            this.w_lbPassword.Location = new System.Drawing.Point(34, 78);
            this.w_lbPassword.Name = "w_lbPassword";
            this.w_lbPassword.Size = new System.Drawing.Size(56, 13);
            this.w_lbPassword.TabIndex = 3;
            this.w_lbPassword.Text = "Password:";
            // 
            // w_tbUserName
            // 
            this.w_tbUserName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.w_tbUserName.Enabled = false;
            this.w_tbUserName.Location = new System.Drawing.Point(96, 49);
            this.w_tbUserName.Name = "w_tbUserName";
            this.w_tbUserName.Size = new System.Drawing.Size(189, 20);
            this.w_tbUserName.TabIndex = 4;
            // 
            // w_mtbPassword
            // 
            this.w_mtbPassword.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.w_mtbPassword.Enabled = false;
            this.w_mtbPassword.Location = new System.Drawing.Point(96, 75);
            this.w_mtbPassword.Name = "w_mtbPassword";
            this.w_mtbPassword.PasswordChar = '*';
            this.w_mtbPassword.Size = new System.Drawing.Size(189, 20);
            this.w_mtbPassword.TabIndex = 5;
            // 
            // CredentialsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.w_mtbPassword);
            this.Controls.Add(this.w_tbUserName);
            this.Controls.Add(this.w_lbPassword);
            this.Controls.Add(this.w_lbName);
            this.Controls.Add(this.w_rbCustom);
            this.Controls.Add(this.w_rbDefault);
            this.Name = "CredentialsControl";
            this.Size = new System.Drawing.Size(288, 98);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.RadioButton w_rbDefault;
        private System.Windows.Forms.RadioButton w_rbCustom;
        private System.Windows.Forms.Label w_lbName;
        private System.Windows.Forms.Label w_lbPassword;
        private System.Windows.Forms.TextBox w_tbUserName;
        private System.Windows.Forms.MaskedTextBox w_mtbPassword;
    }
}
