/*
 * A panel that Main shows in place of the browser when a topic cannot be displayed. Its
 * description is built from a resource format string and the application name, and its button
 * raises ShowHelp, which Main handles by opening the local CHM help.
 */
using System;

namespace Melretro.WebHelp
{
    using System;
    using System.ComponentModel; 
    using System.Windows.Forms;

    /// <summary>
    /// Panel shown when a help topic cannot be displayed.
    /// </summary>
    internal class NavigationError : System.Windows.Forms.UserControl
    {
        private GradientPanel panelBackground;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lblDescription;
        private System.Windows.Forms.PictureBox pictureInfoBox;
        private System.Windows.Forms.Button btnShowChmHelp;

        private System.ComponentModel.Container components = null;

        /// <summary>
        /// This is raised with EventArgs.Empty when the button is clicked.
        /// </summary>
        public event EventHandler ShowHelp;

        public NavigationError()
        {

            InitializeComponent();
        }

        private void btnShowChmHelp_Click(object sender, EventArgs e)
        {
            OnShowHelp();
        }

        private void OnShowHelp()
        {
            // With no subscriber, a click does nothing.
            if (ShowHelp != null)
                ShowHelp(this, EventArgs.Empty);
        }



        internal void SetApplicationName(string name)
        {
            // This replaces the designer's placeholder text; the application name fills the
            // resource's {0} slot.
            lblDescription.Text = string.Format(Melretro.WebHelp.Properties.Resources.Error_Nav, name);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panelBackground = new Melretro.WebHelp.GradientPanel();
            this.btnShowChmHelp = new System.Windows.Forms.Button();
            this.pictureInfoBox = new System.Windows.Forms.PictureBox();
            this.lblDescription = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.panelBackground.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureInfoBox)).BeginInit();
            this.SuspendLayout();
            // 
            // panelBackground
            // 
            this.panelBackground.BackColor = System.Drawing.Color.White;
            this.panelBackground.Controls.Add(this.btnShowChmHelp);
            this.panelBackground.Controls.Add(this.pictureInfoBox);
            this.panelBackground.Controls.Add(this.lblDescription);
            this.panelBackground.Controls.Add(this.label2);
            this.panelBackground.Controls.Add(this.label1);
            this.panelBackground.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelBackground.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.panelBackground.GradientColor = System.Drawing.Color.FromArgb(((int)(((byte)(232)))), ((int)(((byte)(234)))), ((int)(((byte)(239)))));
            this.panelBackground.Location = new System.Drawing.Point(0, 0);
            this.panelBackground.Name = "panelBackground";
            this.panelBackground.Rotation = 45F;
            this.panelBackground.Size = new System.Drawing.Size(620, 308);
            this.panelBackground.TabIndex = 0;
            // 
            // btnShowChmHelp
            // 
            this.btnShowChmHelp.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.btnShowChmHelp.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnShowChmHelp.Location = new System.Drawing.Point(100, 146);
            this.btnShowChmHelp.Name = "btnShowChmHelp";
            this.btnShowChmHelp.Size = new System.Drawing.Size(146, 25);
            this.btnShowChmHelp.TabIndex = 15;
            this.btnShowChmHelp.Text = "Access Help Locally";
            this.btnShowChmHelp.UseVisualStyleBackColor = true;
            this.btnShowChmHelp.Click += new System.EventHandler(this.btnShowChmHelp_Click);
            // 
            // pictureInfoBox
            // 
            this.pictureInfoBox.BackColor = System.Drawing.Color.Transparent;
            this.pictureInfoBox.BackgroundImage = global::Melretro.WebHelp.Properties.Resources.error;
            this.pictureInfoBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.pictureInfoBox.Location = new System.Drawing.Point(20, 20);
            this.pictureInfoBox.Name = "pictureInfoBox";
            this.pictureInfoBox.Size = new System.Drawing.Size(48, 48);
            this.pictureInfoBox.TabIndex = 13;
            this.pictureInfoBox.TabStop = false;
            // 
            // lblDescription
            // 
            this.lblDescription.AutoEllipsis = true;
            this.lblDescription.AutoSize = true;
            this.lblDescription.BackColor = System.Drawing.Color.Transparent;
            this.lblDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDescription.Location = new System.Drawing.Point(80, 84);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(453, 48);
            this.lblDescription.TabIndex = 12;
            this.lblDescription.Text = "Web Help could not access the specified help topic for Brabefen {application}.  " +
                "\r\n\r\nWhat you can try:";
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(182)))), ((int)(((byte)(188)))), ((int)(((byte)(198)))));
            this.label2.Location = new System.Drawing.Point(83, 67);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(517, 1);
            this.label2.TabIndex = 11;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.label1.Location = new System.Drawing.Point(80, 31);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(338, 22);
            this.label1.TabIndex = 10;
            this.label1.Text = "Web Help cannot display the help topic";
            // 
            // NavigationError
            // 
            this.Controls.Add(this.panelBackground);
            this.Name = "NavigationError";
            this.Size = new System.Drawing.Size(620, 308);
            this.panelBackground.ResumeLayout(false);
            this.panelBackground.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureInfoBox)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
