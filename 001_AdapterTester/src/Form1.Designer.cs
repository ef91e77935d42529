namespace AdapterTester
{
  partial class Form1
  {
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.Button w_btnCreateConnection;
    private System.Windows.Forms.Button w_btnCreateDBConnection;
    private System.Windows.Forms.Label w_lblCurrent;
    private System.Windows.Forms.TextBox w_tbConnection;
    private System.Windows.Forms.Label w_lblAdapterMethod;
    private System.Windows.Forms.ComboBox w_cbTests;
    private System.Windows.Forms.Button w_btnRun;
    private System.Windows.Forms.SplitContainer w_scContainer;
    private System.Windows.Forms.RichTextBox w_rtbOutput;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.w_btnCreateConnection = new System.Windows.Forms.Button();
      this.w_btnCreateDBConnection = new System.Windows.Forms.Button();
      this.w_lblCurrent = new System.Windows.Forms.Label();
      this.w_tbConnection = new System.Windows.Forms.TextBox();
      this.w_lblAdapterMethod = new System.Windows.Forms.Label();
      this.w_cbTests = new System.Windows.Forms.ComboBox();
      this.w_btnRun = new System.Windows.Forms.Button();
      this.w_scContainer = new System.Windows.Forms.SplitContainer();
      this.w_rtbOutput = new System.Windows.Forms.RichTextBox();
      this.w_scContainer.Panel1.SuspendLayout();
      this.w_scContainer.Panel2.SuspendLayout();
      this.w_scContainer.SuspendLayout();
      this.SuspendLayout();
      // 
      // w_btnCreateConnection
      // 
      this.w_btnCreateConnection.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
      this.w_btnCreateConnection.Location = new System.Drawing.Point(3, 54);
      this.w_btnCreateConnection.Name = "w_btnCreateConnection";
      this.w_btnCreateConnection.Size = new System.Drawing.Size(190, 23);
      this.w_btnCreateConnection.TabIndex = 0;
      this.w_btnCreateConnection.Text = "Create SharePoint Connection...";
      this.w_btnCreateConnection.UseVisualStyleBackColor = true;
      this.w_btnCreateConnection.Click += new System.EventHandler(this.w_btnCreateConnection_Click);
      // 
      // w_btnCreateDBConnection
      // 
      this.w_btnCreateDBConnection.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
      this.w_btnCreateDBConnection.Location = new System.Drawing.Point(3, 83);
      this.w_btnCreateDBConnection.Name = "w_btnCreateDBConnection";
      this.w_btnCreateDBConnection.Size = new System.Drawing.Size(190, 23);
      this.w_btnCreateDBConnection.TabIndex = 1;
      this.w_btnCreateDBConnection.Text = "Create Database Connection...";
      this.w_btnCreateDBConnection.UseVisualStyleBackColor = true;
      this.w_btnCreateDBConnection.Click += new System.EventHandler(this.w_btnCreateDBConnection_Click);
      // 
      // w_lblCurrent
      // 
      this.w_lblCurrent.AutoSize = true;
      this.w_lblCurrent.Location = new System.Drawing.Point(3, 12);
      this.w_lblCurrent.Name = "w_lblCurrent";
      this.w_lblCurrent.Size = new System.Drawing.Size(66, 13);
      this.w_lblCurrent.TabIndex = 2;
      this.w_lblCurrent.Text = "Current URL";
      // 
      // w_tbConnection
      // 
      this.w_tbConnection.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
      this.w_tbConnection.Location = new System.Drawing.Point(3, 28);
      this.w_tbConnection.Name = "w_tbConnection";
      this.w_tbConnection.ReadOnly = true;
      this.w_tbConnection.Size = new System.Drawing.Size(190, 20);
      this.w_tbConnection.TabIndex = 3;
      // 
      // w_lblAdapterMethod
      // 
      this.w_lblAdapterMethod.AutoSize = true;
      this.w_lblAdapterMethod.Location = new System.Drawing.Point(3, 134);
      this.w_lblAdapterMethod.Name = "w_lblAdapterMethod";
      this.w_lblAdapterMethod.Size = new System.Drawing.Size(83, 13);
      this.w_lblAdapterMethod.TabIndex = 4;
      this.w_lblAdapterMethod.Text = "Adapter Method";
      // 
      // w_cbTests
      // 
      this.w_cbTests.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
      this.w_cbTests.FormattingEnabled = true;
      this.w_cbTests.Location = new System.Drawing.Point(3, 150);
      this.w_cbTests.Name = "w_cbTests";
      this.w_cbTests.Size = new System.Drawing.Size(190, 21);
      this.w_cbTests.TabIndex = 5;
      this.w_cbTests.SelectedIndexChanged += new System.EventHandler(this.On_Test_Changed);
      // 
      // w_btnRun
      // 
      this.w_btnRun.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
      this.w_btnRun.Enabled = false;
      this.w_btnRun.Location = new System.Drawing.Point(3, 177);
      this.w_btnRun.Name = "w_btnRun";
      this.w_btnRun.Size = new System.Drawing.Size(190, 23);
      this.w_btnRun.TabIndex = 6;
      this.w_btnRun.Text = "Run Adapter Test";
      this.w_btnRun.UseVisualStyleBackColor = true;
      this.w_btnRun.Click += new System.EventHandler(this.w_btnRun_Click);
      // 
      // w_scContainer
      // 
      this.w_scContainer.Dock = System.Windows.Forms.DockStyle.Fill;
      this.w_scContainer.Location = new System.Drawing.Point(0, 0);
      this.w_scContainer.Name = "w_scContainer";
      this.w_scContainer.Size = new System.Drawing.Size(507, 373);
      // 
      // w_scContainer.Panel1
      // 
      this.w_scContainer.Panel1.Controls.Add(this.w_btnCreateConnection);
      this.w_scContainer.Panel1.Controls.Add(this.w_btnRun);
      this.w_scContainer.Panel1.Controls.Add(this.w_btnCreateDBConnection);
      this.w_scContainer.Panel1.Controls.Add(this.w_cbTests);
      this.w_scContainer.Panel1.Controls.Add(this.w_lblCurrent);
      this.w_scContainer.Panel1.Controls.Add(this.w_lblAdapterMethod);
      this.w_scContainer.Panel1.Controls.Add(this.w_tbConnection);
      this.w_scContainer.Panel1MinSize = 200;
      // 
      // w_scContainer.Panel2
      // 
      this.w_scContainer.Panel2.Controls.Add(this.w_rtbOutput);
      this.w_scContainer.Panel2MinSize = 300;
      this.w_scContainer.SplitterDistance = 200;
      this.w_scContainer.TabIndex = 7;
      // 
      // w_rtbOutput
      // 
      this.w_rtbOutput.Dock = System.Windows.Forms.DockStyle.Fill;
      this.w_rtbOutput.Location = new System.Drawing.Point(0, 0);
      this.w_rtbOutput.Name = "w_rtbOutput";
      this.w_rtbOutput.ReadOnly = true;
      this.w_rtbOutput.Size = new System.Drawing.Size(303, 373);
      this.w_rtbOutput.TabIndex = 0;
      this.w_rtbOutput.Text = "";
      // 
      // Form1
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(507, 373);
      this.Controls.Add(this.w_scContainer);
      this.MinimumSize = new System.Drawing.Size(515, 400);
      this.Name = "Form1";
      this.Text = "Read-Side Adapter Tests";
      this.w_scContainer.Panel1.ResumeLayout(false);
      this.w_scContainer.Panel1.PerformLayout();
      this.w_scContainer.Panel2.ResumeLayout(false);
      this.w_scContainer.ResumeLayout(false);
      this.ResumeLayout(false);
    }
  }
}
