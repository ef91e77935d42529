/*
 * Provides a three-button toolbar that picks a view mode for an XHtmlDocument and raises
 * ViewModeChanged whenever the mode really changes. A button click sets the ViewMode property, and
 * that setter both raises the event and refreshes the buttons. When Document is assigned, the
 * control subscribes to the document's selection and matched-node events. Each of those events
 * re-applies the pushed state from the current ViewMode, so exactly one button always shows as
 * pushed.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace Brabefen.Website.Browser.XHtml
{
    #region Controls

	#region XHtmlControlViewChanger

    public class XHtmlControlViewChanger : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// These delegate instances are kept in fields so that the Document setter can unsubscribe
        /// the same objects it added.
        /// </summary>
        private XHtmlDocument.MatchedNodesChangedHandler m_handlerMatchedNodesChanged;
        private XHtmlDocument.SelectionChangedHandler    m_handlerSelectionChanged;
        private System.Windows.Forms.ImageList w_imageList;
        private System.ComponentModel.IContainer components;
        private XHtmlDocument m_xhtmlDoc;
        private System.Windows.Forms.ToolBar w_toolBar;
        private System.Windows.Forms.ToolBarButton w_tbBtnHtml;
        private System.Windows.Forms.ToolBarButton w_tbBtnXHtml;
        private System.Windows.Forms.ToolBarButton w_tbBtnSplit;

        public event ViewModeChangedHandler ViewModeChanged;

        #region Constructors and Destructors

        public XHtmlControlViewChanger()
        {
            // This call is required by the Windows.Forms Form Designer.
            InitializeComponent();

            // The buttons must exist before this call, so it comes after InitializeComponent.
            // Because the mode starts as SplitVert, the split button begins pushed.
            UpdateUI(); 
        }

        protected override void Dispose(bool disposing)
        {
            // Detach from the document so that it no longer holds or calls this control. This
            // runs before the image list goes, since the setter refreshes the toolbar buttons.
            if (disposing && (m_xhtmlDoc != null))
                Document = null;

            // The components container owns the image list, so disposing it releases the toolbar
            // images.
            if (disposing && (components != null))
                components.Dispose();
 
            base.Dispose(disposing);
        }

        #endregion

        #region Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
	        this.components = new System.ComponentModel.Container();
	        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XHtmlControlViewChanger));
	        this.w_toolBar = new System.Windows.Forms.ToolBar();
	        this.w_tbBtnHtml = new System.Windows.Forms.ToolBarButton();
	        this.w_tbBtnXHtml = new System.Windows.Forms.ToolBarButton();
	        this.w_tbBtnSplit = new System.Windows.Forms.ToolBarButton();
	        this.w_imageList = new System.Windows.Forms.ImageList(this.components);
	        this.SuspendLayout();
	        // 
	        // w_toolBar
	        // 
	        resources.ApplyResources(this.w_toolBar, "w_toolBar");
	        this.w_toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
	                                                                                      this.w_tbBtnHtml,
	                                                                                      this.w_tbBtnXHtml,
	                                                                                      this.w_tbBtnSplit});
	        this.w_toolBar.ImageList = this.w_imageList;
	        this.w_toolBar.Name = "w_toolBar";
	        this.w_toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.On_toolBar_ButtonClick);
	        // 
	        // w_tbBtnHtml
	        // 
	        resources.ApplyResources(this.w_tbBtnHtml, "w_tbBtnHtml");
	        this.w_tbBtnHtml.Name = "w_tbBtnHtml";
	        // 
	        // w_tbBtnXHtml
	        // 
	        resources.ApplyResources(this.w_tbBtnXHtml, "w_tbBtnXHtml");
	        this.w_tbBtnXHtml.Name = "w_tbBtnXHtml";
	        // 
	        // w_tbBtnSplit
	        // 
	        resources.ApplyResources(this.w_tbBtnSplit, "w_tbBtnSplit");
	        this.w_tbBtnSplit.Name = "w_tbBtnSplit";
	        // 
	        // w_imageList
	        // 
	        this.w_imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("w_imageList.ImageStream")));
	        this.w_imageList.TransparentColor = System.Drawing.Color.Transparent;
	        this.w_imageList.Images.SetKeyName(0, "");
	        this.w_imageList.Images.SetKeyName(1, "");
	        this.w_imageList.Images.SetKeyName(2, "");
	        // 
	        // XHtmlControlViewChanger
	        // 
	        this.Controls.Add(this.w_toolBar);
	        this.Name = "XHtmlControlViewChanger";
	        resources.ApplyResources(this, "$this");
	        this.ResumeLayout(false);
	        this.PerformLayout();

        }

        #endregion

        #region Public properties

        public XHtmlDocument Document
        {
            get
            {
                return m_xhtmlDoc;
            }
            set
            {
                // The old document is detached first so that its events stop calling this control.
                // Assigning null only detaches and leaves the control without a document.
                if (m_xhtmlDoc != null)
                {
                    m_xhtmlDoc.MatchedNodesChanged -= m_handlerMatchedNodesChanged;
                    m_handlerMatchedNodesChanged = null;

                    m_xhtmlDoc.SelectionChanged -= m_handlerSelectionChanged;
                    m_handlerSelectionChanged = null;
                }
                
                m_xhtmlDoc = value;

                if (m_xhtmlDoc != null)
                {
                    m_handlerMatchedNodesChanged = new XHtmlDocument.MatchedNodesChangedHandler(On_xhtmlDoc_MatchedNodesChanged);
                    m_xhtmlDoc.MatchedNodesChanged += m_handlerMatchedNodesChanged;
                    
                    m_handlerSelectionChanged = new XHtmlDocument.SelectionChangedHandler(On_xhtmlDocument_SelectionChanged);
                    m_xhtmlDoc.SelectionChanged += m_handlerSelectionChanged;
                }

                UpdateUI();
            }
        }

        private ViewMode m_iViewMode = ViewMode.SplitVert;
        
        public ViewMode ViewMode
        {
            get
            {
                return m_iViewMode;
            }
            set
            {
                // Assigning the current mode again returns here, so it neither raises the event
                // nor refreshes the buttons.
                if (value == m_iViewMode) return;
                m_iViewMode = value;
                // Subscribers are notified before UpdateUI runs, so they see the new mode while
                // the buttons still show the old one.
                if (ViewModeChanged !=  null) ViewModeChanged(m_iViewMode);
                UpdateUI();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// This is driven only by ViewMode. Any value other than HTML or XML, SplitVert included,
        /// pushes the split button.
        /// </summary>
        private void UpdateUI()
        {
            if (this.ViewMode == ViewMode.HTML)
            {
                w_tbBtnHtml.Pushed = true;
                w_tbBtnXHtml.Pushed = false;
                w_tbBtnSplit.Pushed = false;
            }
            else if (this.ViewMode == ViewMode.XML)
            {
                w_tbBtnHtml.Pushed = false;
                w_tbBtnXHtml.Pushed = true;
                w_tbBtnSplit.Pushed = false;
            }
            else
            {
                w_tbBtnHtml.Pushed = false;
                w_tbBtnXHtml.Pushed = false;
                w_tbBtnSplit.Pushed = true;
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Neither argument is used. The event only serves as a cue to restore the button states
        /// from the current ViewMode.
        /// </summary>
        private void On_xhtmlDoc_MatchedNodesChanged(XmlNodeList oldMatchedNodes, XmlNodeList highlightedNodes)
        {
            UpdateUI();
        }

        private void On_xhtmlDocument_SelectionChanged(XHtmlSelection selection)
        {
            UpdateUI();
        }

        private void On_toolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
        {
            // Any button other than the HTML and XHtml buttons maps to SplitVert.
            if (e.Button == w_tbBtnHtml)
                this.ViewMode = ViewMode.HTML;
            else if (e.Button == w_tbBtnXHtml)
                this.ViewMode = ViewMode.XML;
            else
                this.ViewMode = ViewMode.SplitVert;
        }
        #endregion
    }

	#endregion

	#endregion
}
