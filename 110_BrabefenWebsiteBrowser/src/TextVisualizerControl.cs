/*
 * Shows content as read-only plain text in a rich text box. LoadContent writes the text and moves
 * to the UI thread when called from another thread. LoadURL downloads the address on a new
 * background thread, which then passes the result, or an error message, to LoadContent.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Brabefen.Website.Browser.InternetExplorer;

namespace Brabefen.Website.Browser
{
    public class TextVisualizerControl : UserControl, IContentVisualizer
    {
        public TextVisualizerControl()
        {
            InitializeComponent();
        }

        #region IContentVisualizer Implementation

        public string URL
        {
            get
            {
                return m_sURL;
            }
        }

        public void LoadURL(string sURL)
        {
            int iRequest;
            lock (m_oLoadLock)
            {
                m_sURL = sURL;
                iRequest = ++m_iRequest;
            }

            Thread urlThread = new Thread(() => LoadURLSynchronously(sURL, iRequest));
            urlThread.Start();
        }

        public void LoadContent(string sContent)
        {
            if (this.IsDisposed)
            {
                return;
            }
            if (this.InvokeRequired)
            {
                LoadContentDelegate del = new LoadContentDelegate(LoadContent);
                // BeginInvoke queues the call on the UI thread and returns at once, so the worker
                // does not wait for the text box to update.
                try
                {
                    BeginInvoke(del, new object[] {sContent});
                }
                catch (InvalidOperationException)
                {
                    // The control was disposed before the call could be queued.
                }
                return;
            }
            w_richTextBox.Text = sContent;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Runs on the background thread, and any exception from the download is shown as text
        /// prefixed with "Error loading content: " instead of escaping the thread.
        /// </summary>
        private void LoadURLSynchronously(string sURL, int iRequest)
        {
            try
            {
                string sResponse = WebClient.DownloadURLAsText(sURL);
                LoadContentIfCurrent(iRequest, sResponse);
            }
            catch (Exception ex)
            {             
                LoadContentIfCurrent(iRequest, "Error loading content: " + ex.Message);
            }
        }

        private void LoadContentIfCurrent(int iRequest, string sContent)
        {
            lock (m_oLoadLock)
            {
                if (iRequest == m_iRequest)
                {
                    LoadContent(sContent);
                }
            }
        }

        private delegate void LoadContentDelegate(string sContent);

        #endregion

        #region Dispose Override

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TextVisualizerControl));
            this.w_richTextBox = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // w_richTextBox
            // 
            this.w_richTextBox.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.w_richTextBox, "w_richTextBox");
            this.w_richTextBox.Name = "w_richTextBox";
            this.w_richTextBox.ReadOnly = true;
            // 
            // TextVisualizerControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.w_richTextBox);
            this.Name = "TextVisualizerControl";
            this.ResumeLayout(false);

        }

        #endregion

        #region Containers

        private System.ComponentModel.IContainer components;
        private RichTextBox w_richTextBox;

        #endregion

        #region Members

        private string m_sURL;
        private int m_iRequest;
        private readonly object m_oLoadLock = new object();

        #endregion
    }
}
