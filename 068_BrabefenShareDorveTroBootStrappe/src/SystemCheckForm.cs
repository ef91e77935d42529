/*
 * The prerequisite-check window: it hosts a SystemCheckControl, which runs its checks once the form
 * is loaded and enables NextButton only when all of them pass. Next closes the form with
 * DialogResult.OK; the control keeps ReloadButton disabled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brabefen.ShareDorveTro.BootStrapper
{
    public class SystemCheckForm : Form
    {
        private readonly bool isForBackupService;
        private SystemCheckControl systemCheckControl;
        private Button nextButton;
        private Button reloadButton;

        /// <summary>
        /// isForBackupService picks the backup service's checks (port 7485 and VSS) instead of the
        /// management service's (port 7484).
        /// </summary>
        public SystemCheckForm(bool isForBackupService)
        {
            this.isForBackupService = isForBackupService;
            InitializeComponent();
            Load += SystemCheckForm_Load;
        }

        public Button NextButton
        {
            get { return nextButton; }
        }

        public Button ReloadButton
        {
            get { return reloadButton; }
        }

        private void SystemCheckForm_Load(object sender, EventArgs e)
        {
            systemCheckControl.OpenControl(isForBackupService);
        }

        private void InitializeComponent()
        {
            systemCheckControl = new SystemCheckControl();
            nextButton = new Button();
            reloadButton = new Button();
            SuspendLayout();

            systemCheckControl.Dock = DockStyle.Top;
            systemCheckControl.Name = "systemCheckControl";

            nextButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            nextButton.DialogResult = DialogResult.OK;
            nextButton.Location = new Point(413, 317);
            nextButton.Name = "nextButton";
            nextButton.Size = new Size(75, 23);
            nextButton.Text = "Next";

            reloadButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            reloadButton.Location = new Point(332, 317);
            reloadButton.Name = "reloadButton";
            reloadButton.Size = new Size(75, 23);
            reloadButton.Text = "Reload";

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(500, 350);
            Controls.Add(nextButton);
            Controls.Add(reloadButton);
            Controls.Add(systemCheckControl);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Name = "SystemCheckForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = Constants.PRODUCT_NAME;
            ResumeLayout(false);
        }
    }
}
