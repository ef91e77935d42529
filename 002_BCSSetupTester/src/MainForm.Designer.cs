namespace BCSSetupTester
{
    partial class MainForm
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
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.comboBoxSiteCollection = new System.Windows.Forms.ComboBox();
            this.comboBoxExternalContentType = new System.Windows.Forms.ComboBox();
            this.buttonTest = new System.Windows.Forms.Button();
            this.textBoxOutput = new System.Windows.Forms.TextBox();
            this.buttonCopy = new System.Windows.Forms.Button();
            this.buttonPause = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxValueID = new System.Windows.Forms.TextBox();
            this.timerOutput = new System.Windows.Forms.Timer(this.components);
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 31);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(99, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Site Collection URL";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 62);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(112, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "External Content Type";
            // 
            // comboBoxSiteCollection
            // 
            this.comboBoxSiteCollection.Cursor = System.Windows.Forms.Cursors.Default;
            this.comboBoxSiteCollection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSiteCollection.FormattingEnabled = true;
            this.comboBoxSiteCollection.Location = new System.Drawing.Point(136, 28);
            this.comboBoxSiteCollection.Name = "comboBoxSiteCollection";
            this.comboBoxSiteCollection.Size = new System.Drawing.Size(341, 21);
            this.comboBoxSiteCollection.TabIndex = 2;
            this.comboBoxSiteCollection.SelectedIndexChanged += new System.EventHandler(this.comboBoxSiteCollection_SelectedIndexChanged);
            // 
            // comboBoxExternalContentType
            // 
            this.comboBoxExternalContentType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxExternalContentType.FormattingEnabled = true;
            this.comboBoxExternalContentType.Location = new System.Drawing.Point(136, 59);
            this.comboBoxExternalContentType.Name = "comboBoxExternalContentType";
            this.comboBoxExternalContentType.Size = new System.Drawing.Size(341, 21);
            this.comboBoxExternalContentType.TabIndex = 3;
            this.comboBoxExternalContentType.SelectedIndexChanged += new System.EventHandler(this.comboBoxExternalContentType_SelectedIndexChanged);
            // 
            // buttonTest
            // 
            this.buttonTest.Location = new System.Drawing.Point(402, 112);
            this.buttonTest.Name = "buttonTest";
            this.buttonTest.Size = new System.Drawing.Size(75, 23);
            this.buttonTest.TabIndex = 4;
            this.buttonTest.Text = "Test";
            this.buttonTest.UseVisualStyleBackColor = true;
            this.buttonTest.Click += new System.EventHandler(this.buttonTest_Click);
            // 
            // textBoxOutput
            // 
            this.textBoxOutput.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.textBoxOutput.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.textBoxOutput.Location = new System.Drawing.Point(15, 141);
            this.textBoxOutput.Multiline = true;
            this.textBoxOutput.Name = "textBoxOutput";
            this.textBoxOutput.ReadOnly = true;
            this.textBoxOutput.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxOutput.Size = new System.Drawing.Size(821, 301);
            this.textBoxOutput.TabIndex = 5;
            this.textBoxOutput.WordWrap = false;
            // 
            // buttonCopy
            // 
            this.buttonCopy.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.buttonCopy.Location = new System.Drawing.Point(761, 448);
            this.buttonCopy.Name = "buttonCopy";
            this.buttonCopy.Size = new System.Drawing.Size(75, 23);
            this.buttonCopy.TabIndex = 6;
            this.buttonCopy.Text = "Copy";
            this.buttonCopy.UseVisualStyleBackColor = true;
            this.buttonCopy.Click += new System.EventHandler(this.buttonCopy_Click);
            // 
            // buttonPause
            // 
            this.buttonPause.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.buttonPause.Location = new System.Drawing.Point(373, 448);
            this.buttonPause.Name = "buttonPause";
            this.buttonPause.Size = new System.Drawing.Size(120, 23);
            this.buttonPause.TabIndex = 7;
            this.buttonPause.Text = "Pause/Resume";
            this.buttonPause.UseVisualStyleBackColor = true;
            this.buttonPause.Visible = false;
            this.buttonPause.Click += new System.EventHandler(this.buttonPause_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 89);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(118, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Test Value ID (optional)";
            // 
            // textBoxValueID
            // 
            this.textBoxValueID.Location = new System.Drawing.Point(136, 86);
            this.textBoxValueID.Name = "textBoxValueID";
            this.textBoxValueID.Size = new System.Drawing.Size(341, 20);
            this.textBoxValueID.TabIndex = 9;
            // 
            // timerOutput
            // 
            this.timerOutput.Interval = 1000;
            this.timerOutput.Tick += new System.EventHandler(this.timerOutput_Tick);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(483, 112);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(353, 23);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 10;
            this.progressBar1.Value = 1;
            this.progressBar1.Visible = false;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(848, 483);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.textBoxValueID);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.buttonPause);
            this.Controls.Add(this.buttonCopy);
            this.Controls.Add(this.textBoxOutput);
            this.Controls.Add(this.buttonTest);
            this.Controls.Add(this.comboBoxExternalContentType);
            this.Controls.Add(this.comboBoxSiteCollection);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Name = "MainForm";
            this.Text = "Brabefen BDC Checker";
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox comboBoxSiteCollection;
        private System.Windows.Forms.ComboBox comboBoxExternalContentType;
        private System.Windows.Forms.Button buttonTest;
        private System.Windows.Forms.TextBox textBoxOutput;
        private System.Windows.Forms.Button buttonCopy;
        private System.Windows.Forms.Button buttonPause;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textBoxValueID;
        private System.Windows.Forms.Timer timerOutput;
        private System.Windows.Forms.ProgressBar progressBar1;
    }
}
