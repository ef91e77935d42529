namespace TestSystem.Credentials
{
    partial class CredentialsDialog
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
            this.w_ccCredentials = new TestSystem.Credentials.CredentialsControl();
            this.w_bOkay = new System.Windows.Forms.Button();
            this.w_bCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // w_ccCredentials
            // 
            this.w_ccCredentials.Location = new System.Drawing.Point(12, 12);
            this.w_ccCredentials.Name = "w_ccCredentials";
            this.w_ccCredentials.Size = new System.Drawing.Size(288, 98);
            this.w_ccCredentials.TabIndex = 0;
            // 
            // w_bOkay
            // 
            this.w_bOkay.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bOkay.Location = new System.Drawing.Point(144, 116);
            this.w_bOkay.Name = "w_bOkay";
            this.w_bOkay.Size = new System.Drawing.Size(75, 23);
            this.w_bOkay.TabIndex = 1;
            this.w_bOkay.Text = "OK";
            this.w_bOkay.UseVisualStyleBackColor = true;
            this.w_bOkay.Click += new System.EventHandler(this.w_bOkay_Click);
            // 
            // w_bCancel
            // 
            this.w_bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.w_bCancel.Location = new System.Drawing.Point(225, 116);
            this.w_bCancel.Name = "w_bCancel";
            this.w_bCancel.Size = new System.Drawing.Size(75, 23);
            this.w_bCancel.TabIndex = 2;
            this.w_bCancel.Text = "Cancel";
            this.w_bCancel.UseVisualStyleBackColor = true;
            // 
            // CredentialsDialog
            // 
            this.AcceptButton = this.w_bOkay;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.w_bCancel;
            this.ClientSize = new System.Drawing.Size(312, 151);
            this.Controls.Add(this.w_bCancel);
            this.Controls.Add(this.w_bOkay);
            this.Controls.Add(this.w_ccCredentials);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "CredentialsDialog";
            this.Text = "Login As";
            this.ResumeLayout(false);

        }

        #endregion

        private CredentialsControl w_ccCredentials;
        private System.Windows.Forms.Button w_bOkay;
        private System.Windows.Forms.Button w_bCancel;
    }
}
