/*
 * Lets a user view and change seven embedded-browser options through checkboxes, copying them from
 * and to a WebBrowserSettings object. A caller fills the dialog with SetFromSettings, shows it,
 * and on an OK result calls SaveToSettings. OK and Cancel only set the DialogResult, so the dialog
 * never writes back by itself. The checkboxes are the only state, and every property reads and
 * writes them directly.
 */
using System;
using System.Windows.Forms;

namespace Brabefen.Website.Browser.InternetExplorer
{
    public class WebBrowserSettingsDialog : Form
    {
        private System.ComponentModel.IContainer components;
        private Button w_bCancel;
        private Button w_bOk;
        private GroupBox w_gbBrowserSettings;
        private CheckBox w_cbVideo;
        private CheckBox w_cbBgSounds;
        private CheckBox w_cbScripts;
        private CheckBox w_cbSilentMode;
        private CheckBox w_cbActiveX;
        private CheckBox w_cbImages;
        private CheckBox w_cbJava;
        private Button w_bDefaults;

        public WebBrowserSettingsDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// No option property has a backing field: each reads and writes its checkbox, so a set
        /// value shows at once and the getter returns whatever the user clicked.
        /// </summary>
        public bool ActiveXEnabled
        {
            get { return w_cbActiveX.Checked; }
            set { w_cbActiveX.Checked = value; }
        }

        public bool BackgroundSoundEnabled
        {
            get { return w_cbBgSounds.Checked; }
            set { w_cbBgSounds.Checked = value; }
        }

        public bool ImagesDownloadEnabled
        {
            get { return w_cbImages.Checked; }
            set { w_cbImages.Checked = value; }
        }

        public bool JavaEnabled
        {
            get { return w_cbJava.Checked; }
            set { w_cbJava.Checked = value; }
        }

        public bool ScriptEnabled
        {
            get { return w_cbScripts.Checked; }
            set { w_cbScripts.Checked = value; }
        }

        public bool Silent
        {
            get { return w_cbSilentMode.Checked; }
            set { w_cbSilentMode.Checked = value; }
        }

        public bool VideoEnabled
        {
            get { return w_cbVideo.Checked; }
            set { w_cbVideo.Checked = value; }
        }

        public void SetFromSettings(WebBrowserSettings sourceSettings)
        {
            // A null source leaves the checkboxes as they are, which on a fresh dialog means only
            // Images is checked.
            if (sourceSettings == null)
            {
                return;
            }

            ActiveXEnabled = sourceSettings.ActiveXEnabled;
            BackgroundSoundEnabled = sourceSettings.BackroundSoundEnabled;
            ImagesDownloadEnabled = sourceSettings.ImagesDownloadEnabled;
            JavaEnabled = sourceSettings.JavaEnabled;
            ScriptEnabled = sourceSettings.ScriptEnabled;
            Silent = sourceSettings.Silent;
            VideoEnabled = sourceSettings.VideoEnabled;
        }

        public void SaveToSettings(WebBrowserSettings targetSettings)
        {
            // A null target is ignored. Otherwise all seven values are copied from the current
            // checkboxes, whatever button the user pressed.
            if (targetSettings == null)
            {
                return;
            }

            targetSettings.ActiveXEnabled = ActiveXEnabled;
            targetSettings.BackroundSoundEnabled = BackgroundSoundEnabled;
            targetSettings.ImagesDownloadEnabled = ImagesDownloadEnabled;
            targetSettings.JavaEnabled = JavaEnabled;
            targetSettings.ScriptEnabled = ScriptEnabled;
            targetSettings.Silent = Silent;
            targetSettings.VideoEnabled = VideoEnabled;
        }

        /// <summary>
        /// Checks every option except Silent, which it clears. Nothing is saved until the caller
        /// calls SaveToSettings.
        /// </summary>
        private void w_bDefaults_Click(object sender, EventArgs e)
        {
            ActiveXEnabled = true;
            BackgroundSoundEnabled = true;
            ImagesDownloadEnabled = true;
            JavaEnabled = true;
            ScriptEnabled = true;
            Silent = false;
            VideoEnabled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// OK and Cancel are the accept and cancel buttons, so Enter and Escape close the form with
        /// those results. Tab order runs the checkboxes from Scripts (0) to Silent Mode (6).
        /// </summary>
        private void InitializeComponent()
        {
            w_bCancel = new System.Windows.Forms.Button();
            w_bOk = new System.Windows.Forms.Button();
            w_gbBrowserSettings = new System.Windows.Forms.GroupBox();
            w_cbVideo = new System.Windows.Forms.CheckBox();
            w_cbBgSounds = new System.Windows.Forms.CheckBox();
            w_cbScripts = new System.Windows.Forms.CheckBox();
            w_cbSilentMode = new System.Windows.Forms.CheckBox();
            w_cbActiveX = new System.Windows.Forms.CheckBox();
            w_cbImages = new System.Windows.Forms.CheckBox();
            w_cbJava = new System.Windows.Forms.CheckBox();
            w_bDefaults = new System.Windows.Forms.Button();
            w_gbBrowserSettings.SuspendLayout();
            SuspendLayout();
            // w_bCancel
            w_bCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            w_bCancel.DialogResult = DialogResult.Cancel;
            w_bCancel.Location = new System.Drawing.Point(350, 198);
            w_bCancel.Name = "w_bCancel";
            w_bCancel.Size = new System.Drawing.Size(75, 23);
            w_bCancel.TabIndex = 11;
            w_bCancel.Text = "Cancel";
            w_bCancel.UseVisualStyleBackColor = true;
            // w_bOk
            w_bOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            w_bOk.DialogResult = DialogResult.OK;
            w_bOk.Location = new System.Drawing.Point(269, 198);
            w_bOk.Name = "w_bOk";
            w_bOk.Size = new System.Drawing.Size(75, 23);
            w_bOk.TabIndex = 10;
            w_bOk.Text = "OK";
            w_bOk.UseVisualStyleBackColor = true;
            // w_gbBrowserSettings
            w_gbBrowserSettings.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right));
            w_gbBrowserSettings.Controls.Add(w_cbVideo);
            w_gbBrowserSettings.Controls.Add(w_cbBgSounds);
            w_gbBrowserSettings.Controls.Add(w_cbScripts);
            w_gbBrowserSettings.Controls.Add(w_cbSilentMode);
            w_gbBrowserSettings.Controls.Add(w_cbActiveX);
            w_gbBrowserSettings.Controls.Add(w_cbImages);
            w_gbBrowserSettings.Controls.Add(w_cbJava);
            w_gbBrowserSettings.Location = new System.Drawing.Point(12, 12);
            w_gbBrowserSettings.Name = "w_gbBrowserSettings";
            w_gbBrowserSettings.Size = new System.Drawing.Size(413, 180);
            w_gbBrowserSettings.TabIndex = 0;
            w_gbBrowserSettings.TabStop = false;
            w_gbBrowserSettings.Text = "Browser Settings";
            // w_cbVideo
            w_cbVideo.AutoSize = true;
            w_cbVideo.Location = new System.Drawing.Point(6, 111);
            w_cbVideo.Name = "w_cbVideo";
            w_cbVideo.Size = new System.Drawing.Size(185, 17);
            w_cbVideo.TabIndex = 4;
            w_cbVideo.Text = "Video: Download videos in HTML";
            w_cbVideo.UseVisualStyleBackColor = true;
            // w_cbBgSounds
            w_cbBgSounds.AutoSize = true;
            w_cbBgSounds.Location = new System.Drawing.Point(6, 134);
            w_cbBgSounds.Name = "w_cbBgSounds";
            w_cbBgSounds.Size = new System.Drawing.Size(276, 17);
            w_cbBgSounds.TabIndex = 5;
            w_cbBgSounds.Text = "Sounds: Download background sounds within HTML";
            w_cbBgSounds.UseVisualStyleBackColor = true;
            // w_cbScripts
            w_cbScripts.AutoSize = true;
            w_cbScripts.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            w_cbScripts.Location = new System.Drawing.Point(6, 19);
            w_cbScripts.Name = "w_cbScripts";
            w_cbScripts.Size = new System.Drawing.Size(222, 17);
            w_cbScripts.TabIndex = 0;
            w_cbScripts.Text = "JavaScript: Execute client-side javascript.";
            // w_cbSilentMode
            w_cbSilentMode.AutoSize = true;
            w_cbSilentMode.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            w_cbSilentMode.Location = new System.Drawing.Point(6, 157);
            w_cbSilentMode.Name = "w_cbSilentMode";
            w_cbSilentMode.Size = new System.Drawing.Size(395, 17);
            w_cbSilentMode.TabIndex = 6;
            w_cbSilentMode.Text = "Silent Mode: Do not display any user interface such as authentication prompts.";
            // w_cbActiveX
            w_cbActiveX.AutoSize = true;
            w_cbActiveX.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            w_cbActiveX.Location = new System.Drawing.Point(6, 42);
            w_cbActiveX.Name = "w_cbActiveX";
            w_cbActiveX.Size = new System.Drawing.Size(250, 17);
            w_cbActiveX.TabIndex = 1;
            w_cbActiveX.Text = "ActiveX: Download document ActiveX controls.";
            // w_cbImages
            w_cbImages.AutoSize = true;
            w_cbImages.Checked = true;
            w_cbImages.CheckState = System.Windows.Forms.CheckState.Checked;
            w_cbImages.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            w_cbImages.Location = new System.Drawing.Point(6, 88);
            w_cbImages.Name = "w_cbImages";
            w_cbImages.Size = new System.Drawing.Size(364, 17);
            w_cbImages.TabIndex = 3;
            w_cbImages.Text = "Images: Download images in HTML content to the local browser cache.";
            // w_cbJava
            w_cbJava.AutoSize = true;
            w_cbJava.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            w_cbJava.Location = new System.Drawing.Point(6, 65);
            w_cbJava.Name = "w_cbJava";
            w_cbJava.Size = new System.Drawing.Size(284, 17);
            w_cbJava.TabIndex = 2;
            w_cbJava.Text = "Java: Download and execute embedded Java applets.";
            // w_bDefaults
            w_bDefaults.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            w_bDefaults.Location = new System.Drawing.Point(12, 198);
            w_bDefaults.Name = "w_bDefaults";
            w_bDefaults.Size = new System.Drawing.Size(106, 23);
            w_bDefaults.TabIndex = 9;
            w_bDefaults.Text = "Restore Defaults";
            w_bDefaults.UseVisualStyleBackColor = true;
            w_bDefaults.Click += new System.EventHandler(this.w_bDefaults_Click);
            // WebBrowserSettingsDialog
            AcceptButton = w_bOk;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = w_bCancel;
            ClientSize = new System.Drawing.Size(437, 233);
            Controls.Add(w_bDefaults);
            Controls.Add(w_gbBrowserSettings);
            Controls.Add(w_bOk);
            Controls.Add(w_bCancel);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "WebBrowserSettingsDialog";
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Advanced Browser Settings";
            w_gbBrowserSettings.ResumeLayout(false);
            w_gbBrowserSettings.PerformLayout();
            ResumeLayout(false);
        }
    }
}
