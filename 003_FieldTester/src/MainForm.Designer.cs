namespace FieldTester
{
  partial class MainForm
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
      this.tbSourceSite = new System.Windows.Forms.TextBox();
      this.cbSourceAdapter = new System.Windows.Forms.ComboBox();
      this.bConnectSourceSite = new System.Windows.Forms.Button();
      this.cbSourceList = new System.Windows.Forms.ComboBox();
      this.cbSourceItem = new System.Windows.Forms.ComboBox();
      this.cbTargetAdapter = new System.Windows.Forms.ComboBox();
      this.tbTargetSite = new System.Windows.Forms.TextBox();
      this.cbTargetList = new System.Windows.Forms.ComboBox();
      this.bMigrate = new System.Windows.Forms.Button();
      this.bConnectTargetSite = new System.Windows.Forms.Button();
      this.w_lbSourceSite = new System.Windows.Forms.Label();
      this.w_lbSourceList = new System.Windows.Forms.Label();
      this.w_lbSourceItem = new System.Windows.Forms.Label();
      this.w_lbTargetSite = new System.Windows.Forms.Label();
      this.w_lbTargetList = new System.Windows.Forms.Label();
      this.rtbResults = new System.Windows.Forms.RichTextBox();
      this.w_ssStatus = new System.Windows.Forms.StatusStrip();
      this.w_tsslStatus = new System.Windows.Forms.ToolStripStatusLabel();
      this.w_ssStatus.SuspendLayout();
      this.SuspendLayout();
      // 
      // tbSourceSite
      // 
      this.tbSourceSite.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
      this.tbSourceSite.Location = new System.Drawing.Point(85, 14);
      this.tbSourceSite.Name = "tbSourceSite";
      this.tbSourceSite.Size = new System.Drawing.Size(413, 20);
      this.tbSourceSite.TabIndex = 0;
      // 
      // cbSourceAdapter
      // 
      this.cbSourceAdapter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.cbSourceAdapter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbSourceAdapter.FormattingEnabled = true;
      this.cbSourceAdapter.Items.AddRange(new object[] {
            "OM",
            "WS",
            "NW"});
      this.cbSourceAdapter.Location = new System.Drawing.Point(504, 14);
      this.cbSourceAdapter.Name = "cbSourceAdapter";
      this.cbSourceAdapter.Size = new System.Drawing.Size(62, 21);
      this.cbSourceAdapter.TabIndex = 1;
      // 
      // bConnectSourceSite
      // 
      this.bConnectSourceSite.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.bConnectSourceSite.Location = new System.Drawing.Point(572, 12);
      this.bConnectSourceSite.Name = "bConnectSourceSite";
      this.bConnectSourceSite.Size = new System.Drawing.Size(75, 23);
      this.bConnectSourceSite.TabIndex = 2;
      this.bConnectSourceSite.Text = "Connect";
      this.bConnectSourceSite.UseVisualStyleBackColor = true;
      this.bConnectSourceSite.Click += new System.EventHandler(this.bConnectSourceSite_Click);
      // 
      // cbSourceList
      // 
      this.cbSourceList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.cbSourceList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbSourceList.FormattingEnabled = true;
      this.cbSourceList.Location = new System.Drawing.Point(85, 41);
      this.cbSourceList.Name = "cbSourceList";
      this.cbSourceList.Size = new System.Drawing.Size(481, 21);
      this.cbSourceList.TabIndex = 3;
      this.cbSourceList.SelectedIndexChanged += new System.EventHandler(this.cbSourceList_SelectedIndexChanged);
      // 
      // cbSourceItem
      // 
      this.cbSourceItem.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.cbSourceItem.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbSourceItem.FormattingEnabled = true;
      this.cbSourceItem.Location = new System.Drawing.Point(85, 68);
      this.cbSourceItem.Name = "cbSourceItem";
      this.cbSourceItem.Size = new System.Drawing.Size(481, 21);
      this.cbSourceItem.TabIndex = 4;
      // 
      // cbTargetAdapter
      // 
      this.cbTargetAdapter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.cbTargetAdapter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbTargetAdapter.FormattingEnabled = true;
      this.cbTargetAdapter.Items.AddRange(new object[] {
            "OM",
            "WS",
            "NW"});
      this.cbTargetAdapter.Location = new System.Drawing.Point(504, 94);
      this.cbTargetAdapter.Name = "cbTargetAdapter";
      this.cbTargetAdapter.Size = new System.Drawing.Size(62, 21);
      this.cbTargetAdapter.TabIndex = 5;
      // 
      // tbTargetSite
      // 
      this.tbTargetSite.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.tbTargetSite.Location = new System.Drawing.Point(85, 95);
      this.tbTargetSite.Name = "tbTargetSite";
      this.tbTargetSite.Size = new System.Drawing.Size(413, 20);
      this.tbTargetSite.TabIndex = 6;
      // 
      // cbTargetList
      // 
      this.cbTargetList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.cbTargetList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbTargetList.FormattingEnabled = true;
      this.cbTargetList.Location = new System.Drawing.Point(85, 122);
      this.cbTargetList.Name = "cbTargetList";
      this.cbTargetList.Size = new System.Drawing.Size(481, 21);
      this.cbTargetList.TabIndex = 7;
      // 
      // bMigrate
      // 
      this.bMigrate.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top));
      this.bMigrate.Location = new System.Drawing.Point(235, 149);
      this.bMigrate.Name = "bMigrate";
      this.bMigrate.Size = new System.Drawing.Size(189, 23);
      this.bMigrate.TabIndex = 8;
      this.bMigrate.Text = "Test Field Addition";
      this.bMigrate.UseVisualStyleBackColor = true;
      this.bMigrate.Click += new System.EventHandler(this.bMigrate_Click);
      // 
      // bConnectTargetSite
      // 
      this.bConnectTargetSite.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.bConnectTargetSite.Location = new System.Drawing.Point(572, 93);
      this.bConnectTargetSite.Name = "bConnectTargetSite";
      this.bConnectTargetSite.Size = new System.Drawing.Size(75, 23);
      this.bConnectTargetSite.TabIndex = 11;
      this.bConnectTargetSite.Text = "Connect";
      this.bConnectTargetSite.UseVisualStyleBackColor = true;
      this.bConnectTargetSite.Click += new System.EventHandler(this.bConnectTargetSite_Click);
      // 
      // w_lbSourceSite
      // 
      this.w_lbSourceSite.AutoSize = true;
      this.w_lbSourceSite.Location = new System.Drawing.Point(12, 17);
      this.w_lbSourceSite.Name = "w_lbSourceSite";
      this.w_lbSourceSite.Size = new System.Drawing.Size(65, 13);
      this.w_lbSourceSite.TabIndex = 12;
      this.w_lbSourceSite.Text = "Source Site:";
      // 
      // w_lbSourceList
      // 
      this.w_lbSourceList.AutoSize = true;
      this.w_lbSourceList.Location = new System.Drawing.Point(12, 44);
      this.w_lbSourceList.Name = "w_lbSourceList";
      this.w_lbSourceList.Size = new System.Drawing.Size(63, 13);
      this.w_lbSourceList.TabIndex = 13;
      this.w_lbSourceList.Text = "Source List:";
      // 
      // w_lbSourceItem
      // 
      this.w_lbSourceItem.AutoSize = true;
      this.w_lbSourceItem.Location = new System.Drawing.Point(12, 71);
      this.w_lbSourceItem.Name = "w_lbSourceItem";
      this.w_lbSourceItem.Size = new System.Drawing.Size(67, 13);
      this.w_lbSourceItem.TabIndex = 14;
      this.w_lbSourceItem.Text = "Source Item:";
      // 
      // w_lbTargetSite
      // 
      this.w_lbTargetSite.AutoSize = true;
      this.w_lbTargetSite.Location = new System.Drawing.Point(12, 97);
      this.w_lbTargetSite.Name = "w_lbTargetSite";
      this.w_lbTargetSite.Size = new System.Drawing.Size(62, 13);
      this.w_lbTargetSite.TabIndex = 15;
      this.w_lbTargetSite.Text = "Target Site:";
      // 
      // w_lbTargetList
      // 
      this.w_lbTargetList.AutoSize = true;
      this.w_lbTargetList.Location = new System.Drawing.Point(12, 125);
      this.w_lbTargetList.Name = "w_lbTargetList";
      this.w_lbTargetList.Size = new System.Drawing.Size(60, 13);
      this.w_lbTargetList.TabIndex = 16;
      this.w_lbTargetList.Text = "Target List:";
      // 
      // rtbResults
      // 
      this.rtbResults.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.rtbResults.Location = new System.Drawing.Point(15, 178);
      this.rtbResults.Name = "rtbResults";
      this.rtbResults.ReadOnly = true;
      this.rtbResults.Size = new System.Drawing.Size(632, 288);
      this.rtbResults.TabIndex = 17;
      this.rtbResults.Text = "";
      // 
      // w_ssStatus
      // 
      this.w_ssStatus.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tsslStatus});
      this.w_ssStatus.Location = new System.Drawing.Point(0, 479);
      this.w_ssStatus.Name = "w_ssStatus";
      this.w_ssStatus.Size = new System.Drawing.Size(659, 22);
      this.w_ssStatus.TabIndex = 18;
      this.w_ssStatus.Text = "statusStrip1";
      // 
      // w_tsslStatus
      // 
      this.w_tsslStatus.Name = "w_tsslStatus";
      this.w_tsslStatus.Size = new System.Drawing.Size(39, 17);
      this.w_tsslStatus.Text = "Ready";
      // 
      // MainForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(659, 501);
      this.Controls.Add(this.w_ssStatus);
      this.Controls.Add(this.rtbResults);
      this.Controls.Add(this.w_lbTargetList);
      this.Controls.Add(this.w_lbTargetSite);
      this.Controls.Add(this.w_lbSourceItem);
      this.Controls.Add(this.w_lbSourceList);
      this.Controls.Add(this.w_lbSourceSite);
      this.Controls.Add(this.bConnectTargetSite);
      this.Controls.Add(this.bMigrate);
      this.Controls.Add(this.cbTargetList);
      this.Controls.Add(this.tbTargetSite);
      this.Controls.Add(this.cbTargetAdapter);
      this.Controls.Add(this.cbSourceItem);
      this.Controls.Add(this.cbSourceList);
      this.Controls.Add(this.bConnectSourceSite);
      this.Controls.Add(this.cbSourceAdapter);
      this.Controls.Add(this.tbSourceSite);
      this.MinimumSize = new System.Drawing.Size(276, 246);
      this.Name = "MainForm";
      this.ShowIcon = false;
      this.Text = "Field Tester";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
      this.w_ssStatus.ResumeLayout(false);
      this.w_ssStatus.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.TextBox tbSourceSite;
    private System.Windows.Forms.ComboBox cbSourceAdapter;
    private System.Windows.Forms.Button bConnectSourceSite;
    private System.Windows.Forms.ComboBox cbSourceList;
    private System.Windows.Forms.ComboBox cbSourceItem;
    private System.Windows.Forms.ComboBox cbTargetAdapter;
    private System.Windows.Forms.TextBox tbTargetSite;
    private System.Windows.Forms.ComboBox cbTargetList;
    private System.Windows.Forms.Button bMigrate;
    private System.Windows.Forms.Button bConnectTargetSite;
    private System.Windows.Forms.Label w_lbSourceSite;
    private System.Windows.Forms.Label w_lbSourceList;
    private System.Windows.Forms.Label w_lbSourceItem;
    private System.Windows.Forms.Label w_lbTargetSite;
    private System.Windows.Forms.Label w_lbTargetList;
    private System.Windows.Forms.RichTextBox rtbResults;
    private System.Windows.Forms.StatusStrip w_ssStatus;
    private System.Windows.Forms.ToolStripStatusLabel w_tsslStatus;

  }
}
