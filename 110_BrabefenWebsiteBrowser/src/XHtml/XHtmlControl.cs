/*
 * Hosts a web browser and a markup tree view side by side and binds both to one shared
 * XHtmlDocument. LoadURL and LoadContent choose between two paths. On the HTML path the browser
 * loads the page, and its frame-change event hands over the parsed document. On the XML path the
 * text is parsed into an XmlDocument and wrapped directly. Either way, LoadDocument swaps the
 * document's event handlers, so selection and highlight changes on the document are pushed into
 * the browser frame, and browser selection and mouse events are written back into the document. A
 * shared suspension flag stops these two directions from echoing each other, and the find view's
 * view mode decides which panes UpdateUI shows.
 */
namespace Brabefen.Website.Browser.XHtml
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Xml;
	using System.Threading;
	using MLHtml;
	using mshtml;

	using Brabefen.Website.Browser.InternetExplorer;
	using Brabefen.UI.WinForms;


	public class XHtmlControl : System.Windows.Forms.UserControl, IContentVisualizer
	{
		/// <summary>
		/// Receives a menu that the subscriber may fill, together with the path expression
		/// currently typed in the find view.
		/// </summary>
		public delegate void ExtractToColumnContextMenuPopupHandler(System.Windows.Forms.Menu menu, string strXPath);

		public delegate void FindInFilesClickedHandler(string sSearchExpression);

		
		/// <summary>
		/// When true, LoadXmlURL downloads on a new thread, and LoadDocument then re-posts the
		/// result to the UI thread with BeginInvoke.
		/// </summary>
		private bool m_bAsync = true;
		/// <summary>
		/// Raised while one side of the selection sync is pushing a change, so that the other
		/// side's resulting event returns early instead of pushing it back. Each handler lowers it
		/// again even after an error, because its exceptions are caught inside.
		/// </summary>
		private bool m_bSelectionSuspended = false;

		private XPathFindView w_xPathFindView;
		private System.Windows.Forms.Panel w_panelMiddle;
		private System.Windows.Forms.ContextMenuStrip w_contextMenuRightClick;
		private WebBrowserControl w_webBrowserControl;
		private XHtmlView w_xHtmlView;
		private System.Windows.Forms.Splitter w_splitter;

		// Member vars
		private XHtmlDocument m_xhtmlDocument = null;
		/// <summary>
		/// Set by LoadHtmlURL and LoadXmlURL before loading starts. The XML helper reads it back
		/// through URL on its own thread, so it must be assigned before that thread starts.
		/// </summary>
		private string m_strURL = string.Empty;
		/// <summary>
		/// Decides whether LoadURL and LoadContent go through the browser (XHTML) or parse the text
		/// themselves (XML).
		/// </summary>
		private XHtmlControlStyle m_controlStyle = XHtmlControlStyle.XHTML;

		private bool m_bShowViewChangerToolbar = true;

		/// <summary>
		/// Last seen panel size. On_panelMiddle_Resize re-halves the browser pane only when the
		/// size along the split axis has actually changed.
		/// </summary>
		private int m_iOldPanelWidth; // these variables prevent the controls from resizing
		private int m_iOldPanelHeight;

		/// <summary>
		/// Kept so that LoadDocument can unsubscribe exactly the delegates it attached to the
		/// previous document before switching to a new one.
		/// </summary>
		private XHtmlDocument.SelectionChangedHandler m_handlerSelectionChanged = null;
		private XHtmlDocument.MatchedNodesChangedHandler m_handlerMatchedNodesChanged = null;

		public event ExtractToColumnContextMenuPopupHandler ExtractToColumnContextMenuPopup = null;
		public event FindInFilesClickedHandler FindInFilesClicked = null;
		public event ViewModeChangedHandler ViewModeChanged = null;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Wires the browser's frame, selection, context-menu, mouse-up and before-navigate events,
		/// then starts on a blank page and lays out the panes. Any failure in that first navigation
		/// or layout is swallowed, so construction still succeeds.
		/// </summary>
		public XHtmlControl()
		{
			InitializeComponent();

			// Register the events for the DHTML control.
			w_webBrowserControl.WebBrowser.SelectedDocumentFrameChanged += new Brabefen.Website.Browser.InternetExplorer.WebBrowser.SelectedDocumentFrameChangedHandler(On_WebBrowser_SelectedDocumentFrameChanged);
			
			w_webBrowserControl.WebBrowser.SelectionChangeEvent += new HTMLEvent(On_DocumentFrame_SelectionChange);
			w_webBrowserControl.WebBrowser.ContextMenuEvent += new HTMLEvent(On_WebBrowser_ContextMenuEvent);
			w_webBrowserControl.WebBrowser.MouseUpEvent += new HTMLEvent(On_DocumentFrame_MouseUp);

			// Puts a wait cursor on the tree view; On_WebBrowser_SelectedDocumentFrameChanged
			// restores it once the new frame's document arrives.
			w_webBrowserControl.WebBrowser.BeforeNavigate += new BrowserBeforeNavigate2EventHandler(On_WebBrowser_BeforeNavigate);

			try
			{
				w_webBrowserControl.Navigate("about:blank");
				UpdateUI();
			}
			catch
			{
			}
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XHtmlControl));
			this.w_panelMiddle = new System.Windows.Forms.Panel();
			this.w_xHtmlView = new Brabefen.Website.Browser.XHtml.XHtmlView();
			this.w_splitter = new System.Windows.Forms.Splitter();
			this.w_webBrowserControl = new Brabefen.Website.Browser.InternetExplorer.WebBrowserControl();
			this.w_contextMenuRightClick = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.w_xPathFindView = new Brabefen.Website.Browser.XHtml.XPathFindView();
			this.w_panelMiddle.SuspendLayout();
			this.SuspendLayout();
			// 
			// w_panelMiddle
			// 
			this.w_panelMiddle.Controls.Add(this.w_xHtmlView);
			this.w_panelMiddle.Controls.Add(this.w_splitter);
			this.w_panelMiddle.Controls.Add(this.w_webBrowserControl);
			resources.ApplyResources(this.w_panelMiddle, "w_panelMiddle");
			this.w_panelMiddle.Name = "w_panelMiddle";
			this.w_panelMiddle.Resize += new System.EventHandler(this.On_panelMiddle_Resize);
			// 
			// w_xHtmlView
			// 
			resources.ApplyResources(this.w_xHtmlView, "w_xHtmlView");
			this.w_xHtmlView.Document = null;
			this.w_xHtmlView.Name = "w_xHtmlView";
			this.w_xHtmlView.ContextMenuEvent += new Brabefen.Website.Browser.XHtml.XHtmlView.ContextMenuEventHandler(this.On_xHtmlView_ContextMenuEvent);
			// 
			// w_splitter
			// 
			resources.ApplyResources(this.w_splitter, "w_splitter");
			this.w_splitter.Name = "w_splitter";
			this.w_splitter.TabStop = false;
			// 
			// w_webBrowserControl
			// 
			resources.ApplyResources(this.w_webBrowserControl, "w_webBrowserControl");
			this.w_webBrowserControl.Name = "w_webBrowserControl";
			// 
			// w_contextMenuRightClick
			// 
			this.w_contextMenuRightClick.Name = "w_contextMenuRightClick";
			resources.ApplyResources(this.w_contextMenuRightClick, "w_contextMenuRightClick");
			// 
			// w_xPathFindView
			// 
			resources.ApplyResources(this.w_xPathFindView, "w_xPathFindView");
			this.w_xPathFindView.Document = null;
			this.w_xPathFindView.Name = "w_xPathFindView";
			this.w_xPathFindView.ShowViewButton = true;
			this.w_xPathFindView.TextBoxValue = "";
			this.w_xPathFindView.ViewMode = Brabefen.Website.Browser.XHtml.ViewMode.SplitVert;
			this.w_xPathFindView.ViewModeChanged += new Brabefen.Website.Browser.XHtml.XPathFindView.ViewModeChangedHandler(this.On_xPathFindView_ViewModeChanged);
			// 
			// XHtmlControl
			// 
			this.Controls.Add(this.w_panelMiddle);
			this.Controls.Add(this.w_xPathFindView);
			this.Name = "XHtmlControl";
			resources.ApplyResources(this, "$this");
			this.w_panelMiddle.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Public Properties
		public bool Async
		{
			get
			{
				return m_bAsync;
			}
			set
			{
				m_bAsync = value;
			}
		}

		/// <summary>
		/// Null until the first document is loaded, and replaced as a whole by each LoadDocument
		/// call.
		/// </summary>
		public new XHtmlDocument Document
		{
			get { return m_xhtmlDocument; }
		}

		public string URL
		{
			get { return m_strURL; }
		}

		/// <summary>
		/// Gets the find view inside the control.
		/// </summary>
		public XPathFindView XHtmlFindView
		{
			get { return w_xPathFindView; }
		}

		/// <summary>
		/// Stored only in the find view. Setting it here does not lay out the panes by itself,
		/// which is why ControlStyle calls UpdateUI right after.
		/// </summary>
		public ViewMode ViewMode
		{
			get { return w_xPathFindView.ViewMode; }
			set { w_xPathFindView.ViewMode = value; }
		}

		/// <summary>
		/// Assigning XML switches the view to tree-only XML mode; any assignment re-lays out the
		/// panes.
		/// </summary>
		public XHtmlControlStyle ControlStyle
		{
			get { return m_controlStyle; }
			set
			{
				m_controlStyle = value;
				if (value == XHtmlControlStyle.XML)
					ViewMode = ViewMode.XML;
				UpdateUI();
			}
		}

		public bool ShowViewChangerToolbar
		{
			get { return m_bShowViewChangerToolbar; }
			set 
			{
				m_bShowViewChangerToolbar = value;
				UpdateUI();
			}
		}

        public ContextMenuStrip RightClickMenu
        {
            get
            { 
                return w_contextMenuRightClick;
            }
        }
		#endregion


		#region Public Methods

		/// <summary>
		/// A style other than XHTML or XML falls through and loads nothing.
		/// </summary>
		public void LoadURL(string sURL)
		{
			switch (ControlStyle)
			{
				case XHtmlControlStyle.XHTML:
				{
					LoadHtmlURL(sURL);
					break;
				}
				case XHtmlControlStyle.XML:
				{
					LoadXmlURL(sURL);
					break;
				}
				default:
				{
					break;
				}
			}
		}

		/// <summary>
		/// The tree is not filled here; the parsed document arrives later through the browser's
		/// SelectedDocumentFrameChanged event.
		/// </summary>
		public void LoadHtmlURL(string strURL)
		{
			m_strURL = strURL;
			w_webBrowserControl.LoadURL(m_strURL);
		}

		/// <summary>
		/// With Async on, each call starts a new thread, and that thread reads URL.
		/// </summary>
		public void LoadXmlURL(string strURL)
		{
			m_strURL = strURL;
			if (Async)
			{
				new Thread(new ThreadStart(LoadXmlURLHelper)).Start();
			}
			else
			{
				LoadXmlURLHelper();
			}
		}

		/// <summary>
		/// A download failure becomes a small Error document, so the tree shows the message instead
		/// of the exception leaving the background thread.
		/// </summary>
		private void LoadXmlURLHelper()
		{
			string strURL = URL;
			try 
			{
				// Download it as text
				string strXML = InternetExplorer.WebClient.DownloadURLAsText(strURL);

				// A later LoadXmlURL changed the address meanwhile: its response wins.
				if (strURL != URL)
					return;

				// Load it into xhtml contorl
				LoadXmlContent(strXML);
			}
			catch (System.Exception e)
			{
				if (strURL == URL)
					LoadXmlContent("<Error>Error loading content: " + e.Message + "</Error>");
			}
		}

		/// <summary>
		/// A style other than XHTML or XML falls through and loads nothing.
		/// </summary>
		public void LoadContent(string sContent)
		{
			switch (ControlStyle)
			{
				case XHtmlControlStyle.XHTML:
				{
					LoadHtmlContent(sContent);
					break;
				}
				case XHtmlControlStyle.XML:
				{
					LoadXmlContent(sContent);
					break;
				}
				default:
				{
					break;
				}
			}
		}



		/// <summary>
		/// Leaves URL unchanged; as with LoadHtmlURL, the tree is filled later from the browser's
		/// frame event.
		/// </summary>
		public void LoadHtmlContent(string sHTML)
		{
			w_webBrowserControl.LoadContent(sHTML);
		}

		/// <summary>
		/// Parses text in stages. Plain XML is tried first. If the parser reports multiple root
		/// elements, the text is wrapped in a single XML element, so "&lt;a/&gt;&lt;b/&gt;" becomes
		/// "&lt;XML&gt;&lt;a/&gt;&lt;b/&gt;&lt;/XML&gt;". Any other XML error runs the text through
		/// Html2XHtml and wraps the result the same way. Null or whitespace-only text skips parsing
		/// and loads an empty XmlDocument.
		/// </summary>
		public void LoadXmlContent(string sXML)
		{
			XmlDocument xmlDoc = new XmlDocument();
			try
			{
				// Try to load it as XML; if invalid then try as HTML (which converts it to XHTML & loads)
				if (sXML != null && sXML.Trim().Length > 0)
				{
					try
					{
						xmlDoc.LoadXml(sXML);
					}
					catch (XmlException xmlex)
					{
						// The case is detected by matching the lower-cased message text, so it
						// depends on the parser's English wording.
						if (xmlex.Message.ToLower().Contains("there are multiple root elements"))
						{
							sXML = "<XML>" + sXML + "</XML>";
							xmlDoc.LoadXml(sXML);
						}
						else
						{
							// Try as HTML
							sXML = XHtmlFunctions.Html2XHtml(sXML);
							xmlDoc.LoadXml("<XML>" + sXML + "</XML>");
						}
					}
					catch (System.Exception ex)
					{
						// Covers non-XML exceptions from the first parse only. An exception thrown
						// inside the XmlException branch is not caught by this sibling block and
						// reaches the outer handler instead.
						xmlDoc.LoadXml("<Error>" + ex.Message + "</Error>");
					}
				}
				XHtmlDocument xhtmlDoc = new XHtmlDocument(xmlDoc);
				LoadDocument(xhtmlDoc);

			}
			catch (System.Exception e)
			{
				// Wraps the failure message in an Error element and parses it through this same
				// method.
				LoadXmlContent("<Error>Error loading content: " + e.Message + "</Error>");
			}

		}

		private delegate void LoadDocumentDelegate(XHtmlDocument xhtmlDoc);

		/// <summary>
		/// Can be reached from the download thread or from browser events. Off the UI thread it
		/// re-posts itself with BeginInvoke and returns immediately, so the swap happens later on
		/// the UI thread.
		/// </summary>
		private void LoadDocument(XHtmlDocument xhtmlDoc)
		{
			if (IsDisposed)
				return;
			if (InvokeRequired)
			{
				LoadDocumentDelegate del = new LoadDocumentDelegate(LoadDocument);
				try
				{
					BeginInvoke(del,new object[]{xhtmlDoc});
				}
				catch (InvalidOperationException)
				{
					// The control was disposed before the call could be queued.
				}
			}
			else
			{

				// Unregister old document from controls
				if (m_xhtmlDocument != null)
				{
					m_xhtmlDocument.MatchedNodesChanged -= m_handlerMatchedNodesChanged;
					m_handlerMatchedNodesChanged = null;
					m_xhtmlDocument.SelectionChanged -= m_handlerSelectionChanged;
					m_handlerSelectionChanged = null;
				}

				// Read from the old document before it is replaced, so a path highlight such as
				// "//a" carries over and is applied to each newly loaded document.
				string strHighlightedXPath = m_xhtmlDocument != null ? m_xhtmlDocument.HighlightedXPath : string.Empty;

				// Set up new doc
				m_xhtmlDocument = xhtmlDoc;
				// Both views receive the same instance; a null document clears them.
				w_xHtmlView.Document = xhtmlDoc;
				w_xPathFindView.Document = xhtmlDoc;
				if (m_xhtmlDocument != null)
				{
					m_handlerMatchedNodesChanged = new XHtmlDocument.MatchedNodesChangedHandler(On_xhtmlDocument_MatchedNodesChanged);
					m_xhtmlDocument.MatchedNodesChanged += m_handlerMatchedNodesChanged;
					m_handlerSelectionChanged = new XHtmlDocument.SelectionChangedHandler(On_xhtmlDocument_SelectionChanged);
					m_xhtmlDocument.SelectionChanged += m_handlerSelectionChanged;

					// Applied only after the new MatchedNodesChanged handler is attached, so that
					// the highlight also reaches the browser frame.
					if (!string.IsNullOrEmpty(strHighlightedXPath))
					{
						m_xhtmlDocument.HighlightNodes(strHighlightedXPath);
					}
				}
			}
		}

		#endregion


		#region Private Methods
		/// <summary>
		/// Re-docks the browser, splitter and tree for the current view mode while the panel's
		/// layout is suspended. Single modes fill the panel with one pane. Split modes dock the
		/// browser and splitter to the left or top and let the tree fill the rest.
		/// </summary>
		private void UpdateUI()
		{
			w_xPathFindView.ShowViewButton = ShowViewChangerToolbar;

			w_panelMiddle.SuspendLayout();

			switch(this.ViewMode)
			{
				case ViewMode.HTML:
					w_webBrowserControl.Visible = true;
					w_webBrowserControl.Dock = DockStyle.Fill;
					w_xHtmlView.Visible = false;
					w_splitter.Visible = false;
					break;
				case ViewMode.XML:
					w_xHtmlView.Visible = true;
					w_xHtmlView.Dock = DockStyle.Fill;
					w_splitter.Visible = false;
					w_webBrowserControl.Visible = false;
					break;
				case ViewMode.SplitVert:
					w_splitter.Visible = true;
					w_splitter.Dock = DockStyle.Left;
					w_webBrowserControl.Visible = true;
					w_webBrowserControl.Dock = DockStyle.Left;
					w_xHtmlView.Dock = DockStyle.Fill;
					w_xHtmlView.Visible = true;

					// Integer division, so an odd width of 801 gives the browser 400 pixels and
					// leaves the remainder to the splitter and tree.
					w_webBrowserControl.Width = w_panelMiddle.Width / 2;
					break;
				case ViewMode.SplitHorriz:
					w_splitter.Visible = true;
					w_splitter.Dock = DockStyle.Top;
					w_webBrowserControl.Visible = true;
					w_webBrowserControl.Dock = DockStyle.Top;
					w_xHtmlView.Dock = DockStyle.Fill;
					w_xHtmlView.Visible = true;

					w_webBrowserControl.Height = w_panelMiddle.Height / 2;
					break;
			}

			w_panelMiddle.ResumeLayout();
		}

		/// <summary>
		/// Rebuilds the menu from the document's current selection every time it opens. Plain mode
		/// gives one "Highlight in page" item. Advanced mode turns that item into a submenu: the
		/// node itself, its following and preceding siblings (the path plus an axis, so
		/// "/html/body/p" becomes "/html/body/p/following-sibling::*"), and an "All" item from
		/// GetSelectedPath. Each item's Tag holds the expression that On_mnuFindPath_Click
		/// highlights. If anything fails, such as having no document, the menu keeps the items
		/// added up to that point.
		/// </summary>
		private void BuildRightClickMenu(bool bAdvanced)
		{
			try
			{
				w_contextMenuRightClick.Items.Clear();

				// "Highlight" item:
				ToolStripMenuItem mnuFindPath = new ToolStripMenuItem();
				mnuFindPath.Text = "Highlight in page";
                w_contextMenuRightClick.Items.Add(mnuFindPath);

				string sXPath = m_xhtmlDocument.Selection.Path;

				if (!bAdvanced)
				{
					mnuFindPath.Click += new EventHandler(On_mnuFindPath_Click);
					mnuFindPath.Tag = sXPath;
				}
				else
				{
					// "Selected node" item
					ToolStripMenuItem mnuFindPathSelectedNode = new ToolStripMenuItem();
					mnuFindPathSelectedNode.Text = "Selected node";
					mnuFindPathSelectedNode.Click += new EventHandler(On_mnuFindPath_Click);
					mnuFindPathSelectedNode.Tag = sXPath;
					mnuFindPath.DropDownItems.Add(mnuFindPathSelectedNode);

					// "Following siblings" item
					ToolStripMenuItem mnuFindPathFollowingSiblings = new ToolStripMenuItem();
					mnuFindPathFollowingSiblings.Text = "Following siblings";
					mnuFindPathFollowingSiblings.Click += new EventHandler(On_mnuFindPath_Click);
					mnuFindPathFollowingSiblings.Tag = sXPath + @"/following-sibling::*";
					mnuFindPath.DropDownItems.Add(mnuFindPathFollowingSiblings);

					// "Preceding siblings" item
					ToolStripMenuItem mnuFindPathPrecedingSiblings = new ToolStripMenuItem();
					mnuFindPathPrecedingSiblings.Text = "Preceding siblings";
					mnuFindPathPrecedingSiblings.Click += new EventHandler(On_mnuFindPath_Click);
					mnuFindPathPrecedingSiblings.Tag = sXPath + @"/preceding-sibling::*";
					mnuFindPath.DropDownItems.Add(mnuFindPathPrecedingSiblings);

					// "All ..." item
					XHtmlSelectionRange rngSelectedNode = m_xhtmlDocument.SelectedNodeRange;
					// Turns the tree view's selection start into an offset inside the selected
					// node's own range; a selection at 120 in a node range starting at 100 gives
					// 20.
					int iSelectedNodeStartPt = w_xHtmlView.SelectionStart - rngSelectedNode.Start;
					int iSelectLen = w_xHtmlView.SelectionLength;
					XmlNodeMethods.XPathPair xpathPair = XmlNodeMethods.GetSelectedPath(m_xhtmlDocument.Selection.XmlNode, w_xHtmlView.SelectedText, iSelectedNodeStartPt, iSelectLen);
					ToolStripMenuItem mnuFindPathAll = new ToolStripMenuItem();
					mnuFindPathAll.Text = "All " + xpathPair.PathName;
					mnuFindPathAll.Click += new EventHandler(On_mnuFindPath_Click);
					mnuFindPathAll.Tag = xpathPair.PathValue;
					mnuFindPath.DropDownItems.Add(mnuFindPathAll);

					
				}
			}
			catch (System.Exception) { }
		}


		#endregion


		#region Event Handlers
		private void On_WebBrowser_BeforeNavigate(object sender, BrowserBeforeNavigate2Event e)
		{
			w_xHtmlView.Cursor = System.Windows.Forms.Cursors.WaitCursor;
		}

		/// <summary>
		/// Each newly selected frame brings its own parsed document. LoadDocument rebinds the views
		/// to it, and the wait cursor set before navigation is then cleared.
		/// </summary>
		private void On_WebBrowser_SelectedDocumentFrameChanged(HTMLDocumentFrame newFrame)
		{
			LoadDocument(newFrame.XHtmlDocument);
			w_xHtmlView.Cursor = System.Windows.Forms.Cursors.Default;
		}

		/// <summary>
		/// Without Ctrl, shows this control's menu and returns false; with Ctrl held, returns true
		/// without building the menu.
		/// </summary>
		private bool On_WebBrowser_ContextMenuEvent(HTMLDocumentFrame sender, IHTMLEventObj e)
		{
			if (!e.ctrlKey)
			{
				BuildRightClickMenu(false);
				int iX = e.screenX;
				int iY = e.screenY;
				int iLeft = TopLevelControl.Left;
				int iTop = TopLevelControl.Top + 40;

				// The event's screen position is made relative to the top-level window by
				// subtracting its Left and Top, with a fixed 40 also taken off vertically. For
				// example, screenX 500 with the window at Left 100 gives x 400.
				w_contextMenuRightClick.Show(this.TopLevelControl , new Point(iX - iLeft, iY - iTop));
				
				// Break it out of its cycle by not letting it pop:
				return false;
			}
			
			// else break out of entire mouse click event
			return true;
			
		}

		private void On_WebBrowser_DocumentComplete(object sender, BrowserDocumentCompleteEvent e)
		{
			HTMLDocWrapper wrapper = new HTMLDocWrapperClass();
			((IHTMLDocWrapper)wrapper).Initialize(w_webBrowserControl.WebBrowser.Document2,"");
			string sXML = ((IHTMLDocWrapper)wrapper).XHTML;
			XHtmlUtilities.ReleaseComObject(wrapper);
			LoadXmlContent(sXML);
		}
		
		/// <summary>
		/// Copies a browser text selection into the document. The parent element of the selected
		/// range becomes a path, which is looked up in the parsed XmlDocument and stored as the
		/// document's Selection along with the selected text. The flag is raised first, because
		/// setting Selection fires SelectionChanged, whose handler would otherwise push the same
		/// selection back into the browser.
		/// </summary>
		private bool On_DocumentFrame_SelectionChange(HTMLDocumentFrame sender, IHTMLEventObj e)
		{
			if (m_bSelectionSuspended)
				return true;

			m_bSelectionSuspended = true;

			try
			{
				// Resync XHTMLDocument's selection with selection made within web browser (and w_xHtmlView too)
                IHTMLSelectionObject selection = w_webBrowserControl.WebBrowser.Document2.selection;

				// Get the element from the selection
                IHTMLTxtRange rng = (IHTMLTxtRange)selection.createRange();
                IHTMLElement elmTran = rng.parentElement();
                string strXPath = XmlNodeMethods.GetNodePath((IHTMLDOMNode)elmTran);

				// Get the node from the doc
				XmlNode node = m_xhtmlDocument.XmlDocument.SelectSingleNode(strXPath);

				// Get the offset
				int iOffset = rng.compareEndPoints("StartToEnd", rng) == 0 ? 0 : rng.text.Length;

				// Get the text
				string sText = rng.text;

				// Set the doc's selection
				m_xhtmlDocument.Selection = new XHtmlSelection(m_xhtmlDocument, node, iOffset, sText);
			}
			catch (System.Exception) {/*bad selection - ignore, or maybe syntax error*/}

			m_bSelectionSuspended = false;

			return true;
		}

		/// <summary>
		/// Decides what a mouse release means. After a drag, the range's parent element becomes the
		/// selection. A left click inside an existing selection clears it. Any other click selects
		/// the element under the pointer.
		/// </summary>
		private bool On_DocumentFrame_MouseUp(HTMLDocumentFrame sender, IHTMLEventObj e)
		{
			IHTMLDocument2 m_currentDocIM = (IHTMLDocument2)e.srcElement.GetDocument();
			IHTMLElement ptElement = m_currentDocIM.elementFromPoint(e.clientX, e.clientY);

			IHTMLTxtRange r = (IHTMLTxtRange)m_currentDocIM.selection.createRange();

			// Was it just a selection click?
			if (w_webBrowserControl.WebBrowser.SelectedDocumentFrame.Selecting)
			{
				m_xhtmlDocument.MakeSelection((IHTMLDOMNode)r.parentElement());
			}
			else if (w_webBrowserControl.WebBrowser.SelectedDocumentFrame.SelectionOverlapsElement(ptElement) && w_webBrowserControl.WebBrowser.SelectedDocumentFrame.HasSelection)
			{
				if (e.button == 1) // left button
					m_xhtmlDocument.ClearSelection();
			}
			else
			{
				m_xhtmlDocument.MakeSelection((IHTMLDOMNode)ptElement);
			}

			return true;
		}

		private void On_xHtmlView_FindInFilesClicked(string sSearchExpression)
		{
			if (FindInFilesClicked != null)
			{
				FindInFilesClicked(sSearchExpression);
			}
		}
		
		private void On_xHtmlControlViewChanger1_ViewModeChanged(ViewMode mode)
		{
			if (ViewModeChanged != null)
			{
				ViewModeChanged(mode);
			}
			UpdateUI();
		}

		/// <summary>
		/// Pushes document selection changes into the browser frame: a null or empty selection
		/// clears the frame's selection, and anything else is selected there by path. The flag
		/// keeps the browser's resulting SelectionChange event from writing the selection back.
		/// </summary>
		private void On_xhtmlDocument_SelectionChanged(XHtmlSelection selection)
		{
			if (m_bSelectionSuspended)
				return;

			m_bSelectionSuspended = true;

			try
			{
				if (selection == null || selection.Length == 0)
				{
					w_webBrowserControl.WebBrowser.SelectedDocumentFrame.ClearSelection();
				}
				else
				{
					w_webBrowserControl.WebBrowser.SelectedDocumentFrame.MakeSelection(selection.Path);
				}
			}
			catch (System.Exception) { /*bad selection - ignore*/}

			m_bSelectionSuspended = false;
		}

		/// <summary>
		/// Clears every browser highlight and then re-highlights each matched node by its path, so
		/// the frame reflects the whole current match set rather than only the changes.
		/// </summary>
		private void On_xhtmlDocument_MatchedNodesChanged(XmlNodeList oldMatchedNodes, XmlNodeList highlightedNodes)
		{
			try
			{
				w_webBrowserControl.WebBrowser.SelectedDocumentFrame.ClearHighlightedNodes();
				if (highlightedNodes != null && highlightedNodes.Count > 0)
				{
					for (int i = highlightedNodes.Count - 1; i >= 0; i--)
					{
						XmlNode node = highlightedNodes[i];
						string strXpath = XmlNodeMethods.GetNodePath(node);
						w_webBrowserControl.WebBrowser.SelectedDocumentFrame.HighlightNodes(strXpath);
					}
				}
			}
			catch (System.Exception) { /*happens sometimes*/ }
		}

		private void On_mnuFindInFiles_Click(object sender, System.EventArgs e)
		{
			try
			{
				ToolStripMenuItem sender2 = (ToolStripMenuItem)sender;
				string s = sender2.Tag.ToString();
				if (this.FindInFilesClicked != null)
				{
					FindInFilesClicked(s);
				}
			}
			catch (System.Exception) { }
		}

		private void On_mnuCopyPath_Click(object sender, System.EventArgs e)
		{
			try
			{
				ToolStripMenuItem sender2 = (ToolStripMenuItem)sender;
				string s = sender2.Tag.ToString();
				Clipboard.SetDataObject(s);
			}
			catch (System.Exception) { }
		}

		/// <summary>
		/// Highlights the expression stored in the clicked item's Tag. If this fails, for example
		/// on an invalid expression, the cursor is reset and a message box quotes the expression.
		/// It starts as an empty string so the message still has a value if reading the Tag fails.
		/// </summary>
		private void On_mnuFindPath_Click(object sender, System.EventArgs e)
		{
			string s = "";
			try
			{
				ToolStripMenuItem sender2 = (ToolStripMenuItem)sender;
                s = sender2.Tag.ToString();
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
				m_xhtmlDocument.HighlightNodes(s);
                Cursor.Current = System.Windows.Forms.Cursors.Default;
			}
			catch 
			{
                Cursor.Current = System.Windows.Forms.Cursors.Default;
				FlatXtraMessageBox.Show(
                    "Invalid expression: \"" + s + "\"", 
					"Error", 
					MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		/// <summary>
		/// The tree always gets the advanced menu, whose "All" item is built from the tree's own
		/// text selection and offsets.
		/// </summary>
		private void On_xHtmlView_ContextMenuEvent(MouseEventArgs e)
		{
			BuildRightClickMenu(true);
			w_contextMenuRightClick.Show(w_xHtmlView, new Point(e.X, e.Y));
		}

		private void On_xPathFindView_ContextMenuPopup(ContextMenu menu)
		{
			menu.MenuItems.Clear();
			if (ExtractToColumnContextMenuPopup != null)
			{
				ExtractToColumnContextMenuPopup(menu,w_xPathFindView.TextBoxValue);
			}
		}

		/// <summary>
		/// Notifies subscribers of the find view's mode change, then re-lays out the panes for the
		/// new mode.
		/// </summary>
		private void On_xPathFindView_ViewModeChanged(ViewMode mode)
		{
			if (ViewModeChanged != null)
			{
				ViewModeChanged(mode);
			}
			UpdateUI();
		}

		/// <summary>
		/// Keeps a split view at half size whenever the panel changes along the split axis. For
		/// example, in SplitVert a width change from 1000 to 1200 gives the browser 600. A change
		/// only in the other direction leaves the splitter where it was.
		/// </summary>
		private void On_panelMiddle_Resize(object sender, System.EventArgs e)
		{
			// The following lines prevent the message "Value must be between bounds": like it says, rather than resizing the controls then realizing they've fallen out of bounds, this resizes them to something more reasonable
			if (this.ViewMode == ViewMode.SplitHorriz && w_panelMiddle.Height != m_iOldPanelHeight)
			{
				w_webBrowserControl.Height = w_panelMiddle.Height / 2;
			}
			if (this.ViewMode == ViewMode.SplitVert && w_panelMiddle.Width != m_iOldPanelWidth)
			{
				w_webBrowserControl.Width = w_panelMiddle.Width / 2;
			}

			// Recorded after every resize and in every mode, so the next comparison is always
			// against the last size seen.
			m_iOldPanelWidth = w_panelMiddle.Width;
			m_iOldPanelHeight = w_panelMiddle.Height;

		}

		#endregion

	}
}
