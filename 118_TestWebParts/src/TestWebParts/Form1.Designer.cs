namespace TestWebParts
{
    partial class Form1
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
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.tb_address = new System.Windows.Forms.TextBox();
            this.b_getXml = new System.Windows.Forms.Button();
            this.output = new System.Windows.Forms.TextBox();
            this.w_cmsOptions = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.w_tsSave = new System.Windows.Forms.ToolStripMenuItem();
            this.w_csLoad = new System.Windows.Forms.ToolStripMenuItem();
            this.w_csSeparate = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.status = new System.Windows.Forms.Label();
            this.w_bEditCredentials = new System.Windows.Forms.Button();
            this.w_cmsOptions.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(48, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Address:";
            // 
            // tb_address
            // 
            this.tb_address.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.tb_address.Location = new System.Drawing.Point(66, 6);
            this.tb_address.Name = "tb_address";
            this.tb_address.Size = new System.Drawing.Size(530, 20);
            this.tb_address.TabIndex = 1;
            // 
            // b_getXml
            // 
            this.b_getXml.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.b_getXml.Location = new System.Drawing.Point(705, 4);
            this.b_getXml.Name = "b_getXml";
            this.b_getXml.Size = new System.Drawing.Size(75, 23);
            this.b_getXml.TabIndex = 2;
            this.b_getXml.Text = "Fetch Xml";
            this.b_getXml.UseVisualStyleBackColor = true;
            this.b_getXml.Click += new System.EventHandler(this.b_getXml_Click);
            // 
            // output
            // 
            this.output.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.output.ContextMenuStrip = this.w_cmsOptions;
            this.output.Location = new System.Drawing.Point(12, 32);
            this.output.Multiline = true;
            this.output.Name = "output";
            this.output.ReadOnly = true;
            this.output.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.output.Size = new System.Drawing.Size(768, 349);
            this.output.TabIndex = 4;
            // 
            // w_cmsOptions
            // 
            this.w_cmsOptions.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tsSave,
            this.w_csLoad,
            this.w_csSeparate});
            this.w_cmsOptions.Name = "w_cmsOptions";
            this.w_cmsOptions.Size = new System.Drawing.Size(176, 70);
            // 
            // w_tsSave
            // 
            this.w_tsSave.Name = "w_tsSave";
            this.w_tsSave.Size = new System.Drawing.Size(175, 22);
            this.w_tsSave.Text = "Save";
            this.w_tsSave.Click += new System.EventHandler(this.w_tsSave_Click);
            // 
            // w_csLoad
            // 
            this.w_csLoad.Name = "w_csLoad";
            this.w_csLoad.Size = new System.Drawing.Size(175, 22);
            this.w_csLoad.Text = "Load";
            this.w_csLoad.Click += new System.EventHandler(this.w_csLoad_Click);
            // 
            // w_csSeparate
            // 
            this.w_csSeparate.Name = "w_csSeparate";
            this.w_csSeparate.Size = new System.Drawing.Size(175, 22);
            this.w_csSeparate.Text = "Separate Web Parts";
            this.w_csSeparate.Click += new System.EventHandler(this.w_csSeparate_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.status);
            this.groupBox1.Location = new System.Drawing.Point(15, 387);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(768, 42);
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Status";
            // 
            // status
            // 
            this.status.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.status.Location = new System.Drawing.Point(6, 16);
            this.status.Name = "status";
            this.status.Size = new System.Drawing.Size(756, 23);
            this.status.TabIndex = 0;
            this.status.Text = "Ready";
            // 
            // w_bEditCredentials
            // 
            this.w_bEditCredentials.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bEditCredentials.Location = new System.Drawing.Point(602, 4);
            this.w_bEditCredentials.Name = "w_bEditCredentials";
            this.w_bEditCredentials.Size = new System.Drawing.Size(97, 23);
            this.w_bEditCredentials.TabIndex = 6;
            this.w_bEditCredentials.Text = "Edit Credentials";
            this.w_bEditCredentials.UseVisualStyleBackColor = true;
            this.w_bEditCredentials.Click += new System.EventHandler(this.w_bEditCredentials_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(792, 441);
            this.Controls.Add(this.w_bEditCredentials);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.output);
            this.Controls.Add(this.b_getXml);
            this.Controls.Add(this.tb_address);
            this.Controls.Add(this.label1);
            this.Name = "Form1";
            this.Text = "WebPart Fetcher";
            this.w_cmsOptions.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tb_address;
        private System.Windows.Forms.Button b_getXml;
        private System.Windows.Forms.TextBox output;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label status;
        private System.Windows.Forms.ContextMenuStrip w_cmsOptions;
        private System.Windows.Forms.ToolStripMenuItem w_tsSave;
        private System.Windows.Forms.ToolStripMenuItem w_csLoad;
        private System.Windows.Forms.ToolStripMenuItem w_csSeparate;
        private System.Windows.Forms.Button w_bEditCredentials;
    }
}
