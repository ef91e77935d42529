namespace Web_Tester
{
    partial class MultiTestWindow
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.w_ssStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.w_tbStatusLog = new System.Windows.Forms.TextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label5 = new System.Windows.Forms.Label();
            this.w_mtbPassword = new System.Windows.Forms.MaskedTextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.w_tbUserName = new System.Windows.Forms.TextBox();
            this.w_rbLoginAs = new System.Windows.Forms.RadioButton();
            this.w_rbUseDefault = new System.Windows.Forms.RadioButton();
            this.w_bSave = new System.Windows.Forms.Button();
            this.w_bRun = new System.Windows.Forms.Button();
            this.w_bSettings = new System.Windows.Forms.Button();
            this.w_cbTest = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.w_tbAddress = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.statusStrip1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_ssStatus});
            this.statusStrip1.Location = new System.Drawing.Point(0, 364);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(725, 22);
            this.statusStrip1.TabIndex = 0;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // w_ssStatus
            // 
            this.w_ssStatus.Name = "w_ssStatus";
            this.w_ssStatus.Size = new System.Drawing.Size(39, 17);
            this.w_ssStatus.Text = "Ready";
            // 
            // w_tbStatusLog
            // 
            this.w_tbStatusLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_tbStatusLog.Location = new System.Drawing.Point(282, 12);
            this.w_tbStatusLog.Multiline = true;
            this.w_tbStatusLog.Name = "w_tbStatusLog";
            this.w_tbStatusLog.ReadOnly = true;
            this.w_tbStatusLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.w_tbStatusLog.Size = new System.Drawing.Size(431, 349);
            this.w_tbStatusLog.TabIndex = 1;
            this.w_tbStatusLog.KeyDown += new System.Windows.Forms.KeyEventHandler(this.w_tbStatusLog_KeyDown);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.w_mtbPassword);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.w_tbUserName);
            this.groupBox1.Controls.Add(this.w_rbLoginAs);
            this.groupBox1.Controls.Add(this.w_rbUseDefault);
            this.groupBox1.Controls.Add(this.w_bSave);
            this.groupBox1.Controls.Add(this.w_bRun);
            this.groupBox1.Controls.Add(this.w_bSettings);
            this.groupBox1.Controls.Add(this.w_cbTest);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.w_tbAddress);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(264, 349);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(13, 65);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(62, 13);
            this.label5.TabIndex = 14;
            this.label5.Text = "Credentials:";
            // 
            // w_mtbPassword
            // 
            this.w_mtbPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_mtbPassword.Location = new System.Drawing.Point(96, 152);
            this.w_mtbPassword.Name = "w_mtbPassword";
            this.w_mtbPassword.PasswordChar = '*';
            this.w_mtbPassword.Size = new System.Drawing.Size(162, 20);
            this.w_mtbPassword.TabIndex = 13;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(34, 155);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(56, 13);
            this.label4.TabIndex = 12;
            this.label4.Text = "Password:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(27, 124);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(63, 13);
            this.label3.TabIndex = 11;
            this.label3.Text = "User Name:";
            // 
            // w_tbUserName
            // 
            this.w_tbUserName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_tbUserName.Location = new System.Drawing.Point(96, 121);
            this.w_tbUserName.Name = "w_tbUserName";
            this.w_tbUserName.Size = new System.Drawing.Size(162, 20);
            this.w_tbUserName.TabIndex = 10;
            // 
            // w_rbLoginAs
            // 
            this.w_rbLoginAs.AutoSize = true;
            this.w_rbLoginAs.Location = new System.Drawing.Point(6, 104);
            this.w_rbLoginAs.Name = "w_rbLoginAs";
            this.w_rbLoginAs.Size = new System.Drawing.Size(69, 17);
            this.w_rbLoginAs.TabIndex = 9;
            this.w_rbLoginAs.TabStop = true;
            this.w_rbLoginAs.Text = "Login As:";
            this.w_rbLoginAs.UseVisualStyleBackColor = true;
            this.w_rbLoginAs.CheckedChanged += new System.EventHandler(this.w_rbLoginAs_CheckedChanged);
            // 
            // w_rbUseDefault
            // 
            this.w_rbUseDefault.AutoSize = true;
            this.w_rbUseDefault.Location = new System.Drawing.Point(6, 81);
            this.w_rbUseDefault.Name = "w_rbUseDefault";
            this.w_rbUseDefault.Size = new System.Drawing.Size(84, 17);
            this.w_rbUseDefault.TabIndex = 8;
            this.w_rbUseDefault.TabStop = true;
            this.w_rbUseDefault.Text = "Use Default:";
            this.w_rbUseDefault.UseVisualStyleBackColor = true;
            // 
            // w_bSave
            // 
            this.w_bSave.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.w_bSave.Location = new System.Drawing.Point(73, 236);
            this.w_bSave.Name = "w_bSave";
            this.w_bSave.Size = new System.Drawing.Size(118, 23);
            this.w_bSave.TabIndex = 7;
            this.w_bSave.Text = "Save Report";
            this.w_bSave.UseVisualStyleBackColor = true;
            this.w_bSave.Click += new System.EventHandler(this.w_bSave_Click);
            // 
            // w_bRun
            // 
            this.w_bRun.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.w_bRun.Location = new System.Drawing.Point(73, 207);
            this.w_bRun.Name = "w_bRun";
            this.w_bRun.Size = new System.Drawing.Size(118, 23);
            this.w_bRun.TabIndex = 6;
            this.w_bRun.Text = "Run Test";
            this.w_bRun.UseVisualStyleBackColor = true;
            this.w_bRun.Click += new System.EventHandler(this.w_bRun_Click);
            // 
            // w_bSettings
            // 
            this.w_bSettings.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.w_bSettings.Location = new System.Drawing.Point(73, 178);
            this.w_bSettings.Name = "w_bSettings";
            this.w_bSettings.Size = new System.Drawing.Size(118, 23);
            this.w_bSettings.TabIndex = 5;
            this.w_bSettings.Text = "Configure Test";
            this.w_bSettings.UseVisualStyleBackColor = true;
            this.w_bSettings.Click += new System.EventHandler(this.w_bSettings_Click);
            // 
            // w_cbTest
            // 
            this.w_cbTest.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cbTest.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cbTest.FormattingEnabled = true;
            this.w_cbTest.Location = new System.Drawing.Point(86, 39);
            this.w_cbTest.Name = "w_cbTest";
            this.w_cbTest.Size = new System.Drawing.Size(172, 21);
            this.w_cbTest.TabIndex = 3;
            this.w_cbTest.SelectedIndexChanged += new System.EventHandler(this.w_cbTest_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(14, 42);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(66, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Test to Run:";
            // 
            // w_tbAddress
            // 
            this.w_tbAddress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_tbAddress.Location = new System.Drawing.Point(86, 13);
            this.w_tbAddress.Name = "w_tbAddress";
            this.w_tbAddress.Size = new System.Drawing.Size(172, 20);
            this.w_tbAddress.TabIndex = 1;
            this.w_tbAddress.Text = "http://localhost";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(74, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Web Address:";
            // 
            // MultiTestWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(725, 386);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.w_tbStatusLog);
            this.Controls.Add(this.statusStrip1);
            this.Name = "MultiTestWindow";
            this.Text = "Web Tester";
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel w_ssStatus;
        private System.Windows.Forms.TextBox w_tbStatusLog;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox w_tbAddress;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox w_cbTest;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button w_bSave;
        private System.Windows.Forms.Button w_bRun;
        private System.Windows.Forms.Button w_bSettings;
        private System.Windows.Forms.RadioButton w_rbUseDefault;
        private System.Windows.Forms.RadioButton w_rbLoginAs;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox w_tbUserName;
        private System.Windows.Forms.MaskedTextBox w_mtbPassword;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
    }
}
