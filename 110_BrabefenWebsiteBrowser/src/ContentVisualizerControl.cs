/*
 * Switches web content between four child viewers (a browser, a plain-text box, and two
 * XHtmlControl instances styled for XHTML and XML) behind one IContentVisualizer. LoadURL and
 * LoadContent record what was last loaded and forward it to whichever viewer is active. Assigning
 * VisualizeMode picks the active viewer, replays the last load into it, makes only that viewer
 * visible and raises VisualizeModeChanged. Until VisualizeMode is first assigned no viewer is
 * active, so loads are only recorded, and they are shown once a mode is set.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Brabefen.Website.Browser.XHtml;
using Brabefen.Website.Browser.InternetExplorer;

namespace Brabefen.Website.Browser
{
    public class ContentVisualizerControl : UserControl, IContentVisualizer
    {
        public ContentVisualizerControl()
        {
            InitializeComponent();
        }

        #region Properties

        /// <summary>
        /// After a load only one of URL and Content holds a value, because LoadURL clears Content
        /// and LoadContent clears URL.
        /// </summary>
        public string URL
        {
            get
            {
                return m_sURL;
            }
        }

        public string Content
        {
            get
            {
                return m_sContent;
            }
        }

        /// <summary>
        /// Before any load this reads URL, the first enum value; the VisualizeMode setter does not
        /// replay in that case because URL and Content are both still empty.
        /// </summary>
        public LoadType LastLoadType
        {
            get
            {
                return m_lastLoadType;
            }
        }

        public bool ShowXHtmlViewChanger
        {
            get
            {
                return w_xHtmlControl.ShowViewChangerToolbar;
            }
            set
            {
                w_xHtmlControl.ShowViewChangerToolbar = value;
            }
        }

        public VisualizeMode VisualizeMode
        {
            get
            {
                return m_visualizeMode;
            }
            set
            {
                m_visualizeMode = value;
                // A value not matched here leaves the previously active viewer in place.
                switch (m_visualizeMode)
                {
                    case VisualizeMode.Rendered:
                        m_activeVisualizer = w_webBrowserControl;
                        break;
                    case VisualizeMode.Text:
                        m_activeVisualizer = w_textVisualizerControl;
                        break;
                    case VisualizeMode.XHtml:
                        m_activeVisualizer = w_xHtmlControl;
                        break;
                    case VisualizeMode.Xml:
                        m_activeVisualizer = w_xmlControl;
                        break;
                }
                //if we're already visualizing something, refresh our content
                if (string.IsNullOrEmpty(m_sURL) == false || m_sContent != null)
                {
                    // For example, after LoadURL with an address, switching to Text sends that
                    // same address to the text viewer, which downloads it again.
                    if (m_lastLoadType == LoadType.URL)
                        LoadURL(m_sURL);
                    else
                        LoadContent(m_sContent);
                }

                // Visibility and the event follow the reload, and the event fires on every
                // assignment, even when the mode is unchanged.
                UpdateUI();
                if (VisualizeModeChanged != null)
                    VisualizeModeChanged(m_visualizeMode);
            }
        }

        public XHtmlControl XHtmlControl
        {
            get
            {
                return w_xHtmlControl;
            }
        }

        public XHtmlControl XmlControl
        {
            get
            {
                return w_xmlControl;
            }
        }


        #endregion

        #region UI Helpers

        /// <summary>
        /// Shows only the active viewer by reference comparison; if none is active, all four are
        /// hidden.
        /// </summary>
        private void UpdateUI()
        {
            w_textVisualizerControl.Visible = (w_textVisualizerControl == m_activeVisualizer);
            w_webBrowserControl.Visible = (w_webBrowserControl == m_activeVisualizer);
            w_xHtmlControl.Visible = (w_xHtmlControl == m_activeVisualizer);
            w_xmlControl.Visible = (w_xmlControl == m_activeVisualizer);
        }

        #endregion

        #region IContentVisualizer Implementation

        public void LoadURL(string sURL)
        {
            m_lastLoadType = LoadType.URL;
            m_sURL = sURL;
            m_sContent = null;
            if (m_activeVisualizer != null)
            {
                // The wait cursor covers only the call itself, so a viewer that loads on its own
                // thread, such as the text viewer, returns at once.
                Cursor.Current = Cursors.WaitCursor;
                m_activeVisualizer.LoadURL(sURL);
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// A null sContent still sets LastLoadType to Content, but the VisualizeMode setter will
        /// not replay it because URL and Content are then both null.
        /// </summary>
        public void LoadContent(string sContent)
        {
            m_lastLoadType = LoadType.Content;
            m_sURL = null;
            m_sContent = sContent;
            if (m_activeVisualizer != null)
            {
                Cursor.Current = Cursors.WaitCursor;
                m_activeVisualizer.LoadContent(sContent);
                Cursor.Current = Cursors.Default;
            }
        }

        #endregion

        #region Events

        public delegate void VisualizeModeChangedHandler(VisualizeMode mode);
        /// <summary>
        /// Raised by the VisualizeMode setter, with the new mode, after the new viewer has been
        /// loaded and shown.
        /// </summary>
        public event VisualizeModeChangedHandler VisualizeModeChanged;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ContentVisualizerControl));
            this.w_textVisualizerControl = new Brabefen.Website.Browser.TextVisualizerControl();
            this.w_xmlControl = new Brabefen.Website.Browser.XHtml.XHtmlControl();
            this.w_xHtmlControl = new Brabefen.Website.Browser.XHtml.XHtmlControl();
            this.w_webBrowserControl = new Brabefen.Website.Browser.InternetExplorer.WebBrowserControl();
            this.SuspendLayout();
            // 
            // w_textVisualizerControl
            // 
            resources.ApplyResources(this.w_textVisualizerControl, "w_textVisualizerControl");
            this.w_textVisualizerControl.Name = "w_textVisualizerControl";
            // 
            // w_xmlControl
            // 
            this.w_xmlControl.Async = true;
            this.w_xmlControl.ControlStyle = Brabefen.Website.Browser.XHtml.XHtmlControlStyle.XML;
            resources.ApplyResources(this.w_xmlControl, "w_xmlControl");
            this.w_xmlControl.Name = "w_xmlControl";
            this.w_xmlControl.ShowViewChangerToolbar = false;
            this.w_xmlControl.ViewMode = Brabefen.Website.Browser.XHtml.ViewMode.XML;
            // 
            // w_xHtmlControl
            // 
            this.w_xHtmlControl.Async = true;
            this.w_xHtmlControl.ControlStyle = Brabefen.Website.Browser.XHtml.XHtmlControlStyle.XHTML;
            resources.ApplyResources(this.w_xHtmlControl, "w_xHtmlControl");
            this.w_xHtmlControl.Name = "w_xHtmlControl";
            this.w_xHtmlControl.ShowViewChangerToolbar = true;
            this.w_xHtmlControl.ViewMode = Brabefen.Website.Browser.XHtml.ViewMode.SplitVert;
            // 
            // w_webBrowserControl
            // 
            resources.ApplyResources(this.w_webBrowserControl, "w_webBrowserControl");
            this.w_webBrowserControl.Name = "w_webBrowserControl";
            // 
            // ContentVisualizerControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.w_textVisualizerControl);
            this.Controls.Add(this.w_xmlControl);
            this.Controls.Add(this.w_xHtmlControl);
            this.Controls.Add(this.w_webBrowserControl);
            this.Name = "ContentVisualizerControl";
            this.ResumeLayout(false);

        }

        #endregion

        #region Containers

        private System.ComponentModel.IContainer components;
        private WebBrowserControl w_webBrowserControl;
        private XHtmlControl w_xHtmlControl;
        private XHtmlControl w_xmlControl;
        private TextVisualizerControl w_textVisualizerControl;

        #endregion

        #region Enums

        public enum LoadType
        {
            URL,
            Content
        }

        #endregion

        #region Members

        private string m_sURL;
        private string m_sContent;
        private LoadType m_lastLoadType;
        /// <summary>
        /// Stays null until VisualizeMode is first assigned, even though m_visualizeMode starts as
        /// Rendered.
        /// </summary>
        private IContentVisualizer m_activeVisualizer;
        private VisualizeMode m_visualizeMode = VisualizeMode.Rendered;

        #endregion

    }
}
