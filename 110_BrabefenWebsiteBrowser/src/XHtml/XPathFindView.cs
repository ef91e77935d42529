/*
 * Provides two toolbar controls bound to an XHtmlDocument. XPathFindView takes an XPath from its
 * combo box and asks the document to highlight every match, either on Enter, on picking a list
 * entry or through the highlight button. It then mirrors the document's MatchedNodesChanged event
 * back into the combo text, the history list and the match-count label. The find buttons step a
 * cursor (m_foundIndex) through that cached match list and make the chosen node the document's
 * Selection. XPathView listens for SelectionChanged and shows the path of whatever is selected, so
 * the two controls work together through the shared document. Assign Document before use, since
 * most handlers dereference it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using Brabefen.Website.Browser.XHtml;
using Brabefen.Website.Browser.Properties;
using Brabefen.UI.WinForms;

namespace Brabefen.Website.Browser.XHtml
{
	/// <summary>
	/// View used to find and select nodes in an xhtml document using the commonly
	/// used and powerful XML Path expressions.  Also see http://www.w3.org/TR/xpath
	/// </summary>
	public class XPathFindView : System.Windows.Forms.UserControl
	{
        #region Subclasses
		/// <summary>
		/// Direction for FindNode: First and Last jump to the ends of the match list, while Up and
		/// Down step one place and wrap around.
		/// </summary>
		private enum FindType
		{
			First,
			Up,
			Down,
			Last
		}
        #endregion

        #region Variables
		private System.Windows.Forms.ToolStrip w_toolStrip;
		private System.Windows.Forms.ToolStripLabel w_tsLabelFind;
		private System.Windows.Forms.ToolStripComboBox w_tsComboFindValue;
		private System.Windows.Forms.ToolStripButton w_tsBtnHighlight;
		private System.Windows.Forms.ToolStripSplitButton w_tsBtnFindInPage;
		private System.Windows.Forms.ToolStripMenuItem findFirstToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem findNextToolStripMenuItem;
		private System.Windows.Forms.ToolStripLabel w_tsLabelMatches;
		private System.Windows.Forms.ToolStripDropDownButton w_tsBtnView;
		private System.Windows.Forms.ToolStripMenuItem w_tsMenuHTMLView;
		private System.Windows.Forms.ToolStripMenuItem w_tsMenuXMLView;
		private System.Windows.Forms.ToolStripMenuItem w_tsMenuSplitVerticalView;
		private System.Windows.Forms.ToolStripMenuItem w_tsMenuSplitHorriz;
		private System.ComponentModel.IContainer components;


		/// <summary>
		/// Cached result of the current XPath, shared by the find buttons. It is refilled from the
		/// document on every MatchedNodesChanged and cleared to null when a new Document is
		/// assigned or the find text changes, which makes FindNode run the query itself.
		/// </summary>
		XmlNodeList m_foundNodes;
		/// <summary>
		/// Position within m_foundNodes of the node last selected. -1 means nothing is picked yet,
		/// so the first Down lands on 0.
		/// </summary>
		private int m_foundIndex = -1;
		/// <summary>
		/// Delegates are kept in fields so the very instances that were added can be removed again
		/// when the Document changes.
		/// </summary>
		private XHtmlDocument.MatchedNodesChangedHandler m_handlerMatchedNodesChanged;
		private XHtmlDocument.HighlightedXPathChangedHandler m_handlerHighlightedXPathChanged;
		private XHtmlDocument m_xhtmlDoc;
		/// <summary>
		/// Backing field for ViewMode. The menu check marks and button text follow it only once the
		/// ViewMode setter runs.
		/// </summary>
		private ViewMode m_enumXHTMLViewMode = ViewMode.SplitVert;

		#endregion


		#region Private Code
		/// <summary>
		/// Find the node in the document associated with the text in the text box
		/// </summary>
		/// <param name="dir">direction of search in doc: First,Up,Down,Last</param>
		private void FindNode(FindType dir)
		{
			// Runs the query only when no list is cached. Repeated presses therefore just move the
			// index over the same result set.
			try
			{
				// get all nodes matching xpath expression
				
				if(m_foundNodes == null)
				{
					// select matching nodes in the document
					m_foundNodes = m_xhtmlDoc.XmlDocument.SelectNodes(w_tsComboFindValue.Text);
					// A fresh result set always starts before the first item, so Down selects
					// index 0 and Up selects the last one.
					m_foundIndex = -1;
				}
			}
			catch(Exception ex)
			{
                string s = ex.Message;
                if (s == "The expression passed to this method should result in a NodeSet.")
                    s = "";
                // An exception from SelectNodes, such as bad syntax or an expression that does not
                // return a node set, is reported to the user, and the method returns with the
                // selection left as it was.
                FlatXtraMessageBox.Show("Invalid expression: '" + w_tsComboFindValue.Text + "'\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// With no matches there is nothing to select. This also keeps the index arithmetic
			// below from reading an empty list.
			if(m_foundNodes == null || m_foundNodes.Count <= 0)
				return;

			// figure out which found node to select based on the a search direction
			if(dir == FindType.Down)
			{
				// Wraps forward. With 3 matches, index 2 becomes 3, which is not below 3, so it
				// goes back to 0.
				m_foundIndex ++;
				if(m_foundIndex >= m_foundNodes.Count)
					m_foundIndex = 0;
			}
			else if(dir == FindType.Up)
			{
				// Wraps backward. From the initial -1 it becomes -2, which is below 0, so it
				// becomes Count - 1; with 3 matches that is 2, the last node.
				m_foundIndex --;
				if(m_foundIndex < 0)
					m_foundIndex = m_foundNodes.Count - 1;
			}
			else if(dir == FindType.First)
			{
				m_foundIndex = 0;
			}
			else if(dir == FindType.Last)
			{
				m_foundIndex = m_foundNodes.Count - 1;
			}

			// get the selected node
			XmlNode nodeSel = m_foundNodes[m_foundIndex];

			// Select the node in the document
			m_xhtmlDoc.Selection = new XHtmlSelection(m_xhtmlDoc, nodeSel);
		}

		/// <summary>
		/// Asks the document to highlight every node matching strXPath. The document's
		/// MatchedNodesChanged event then feeds the results back into this control through
		/// On_xhtmlDoc_MatchedNodesChanged.
		/// </summary>
		private void FindAllMatchingNodes(string strXPath)
		{
			try
			{
				// The button is checked before the query runs. The catch block unchecks it, so the
				// toggle shows on only when highlighting succeeded.
				w_tsBtnHighlight.Checked = true;

				// set cursor to wait mode that there is a delay in this call - for a large doc 
				Cursor.Current = Cursors.WaitCursor;
				// Can be slow on a large document, which is why the wait cursor brackets it.
				m_xhtmlDoc.HighlightNodes(strXPath);
				Cursor.Current = Cursors.Default;

			}
			catch(Exception ex)
			{
                string s = ex.Message;
                if (s == "The expression passed to this method should result in a NodeSet.")
                    s = "";
				// If HighlightNodes throws, the line that restores the cursor above is skipped, so
				// it has to be reset here as well.
				Cursor.Current = Cursors.Default;
				w_tsBtnHighlight.Checked = false;
                FlatXtraMessageBox.Show("Invalid expression: '" + w_tsComboFindValue.Text + "'\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		private void ClearMatchedNodes()
		{
			m_xhtmlDoc.ClearHighlightedNodes();
		}

		#endregion

		#region Event handling


        

		/// <summary>
		/// user invokes find first button/menu or pressed enter key in text box
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void On_mnuFindFirst_Click(object sender, EventArgs e)
		{
			FindNode(FindType.First);
		}
		
		/// <summary>
		/// user invokes find button/menu or pressed enter key in text box - search up doc
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void On_mnuFindPrev_Click(object sender, EventArgs e)
		{
			FindNode(FindType.Up);
		}

		/// <summary>
		/// user invokes find next button/menu or pressed enter key in text box - search down doc
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void On_mnuFindNext_Click(object sender, EventArgs e)
		{
			FindNode(FindType.Down);
		}

		/// <summary>
		/// user invokes find last button/menu or pressed enter key in text box
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void On_mnuFindLast_Click(object sender, EventArgs e)
		{
			FindNode(FindType.Last);
		}

		/// <summary>
		/// cos user can update the syntax, make sure to reset all the cached info about the find
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void On_txtFind_TextChanged(object sender, EventArgs e)
		{
			// Only typing by the user clears highlights. When the text is set from code, for
			// example by On_xhtmlDoc_MatchedNodesChanged, the combo is not focused, so the
			// highlights that text describes are kept.
			if(w_tsComboFindValue.Focused && m_xhtmlDoc.MatchedNodes != null)			
				ClearMatchedNodes();

			// The cached match list belongs to the previous expression.
			m_foundNodes = null;
			m_foundIndex = -1;

			UpdateUI();
		}

		/// <summary>
		/// event handler for using a validating text box for the find xpath expression
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void On_comboFind_KeyDown(object sender, KeyEventArgs e)
		{
            // Blank or whitespace-only text is ignored, so Enter on an empty box never sends a
            // query.
            if (string.IsNullOrEmpty(w_tsComboFindValue.Text.Trim()))
                return;
			//if the key is the enter
			if(e.KeyCode == Keys.Return)
			{
				//cos the find text controls matches will usually need to change after this
				//match all the nodes that match the xpath expression in the doc
				FindAllMatchingNodes(w_tsComboFindValue.Text);
			}
		}

		#endregion

		#region Public Interface

        /// <summary>
        /// Subscribe to this event to be notified when the user changes view modes to a different view
        /// </summary>
        public event ViewModeChangedHandler ViewModeChanged;
        /// <summary>
        /// Receives the new mode each time the ViewMode property is assigned, even when the value
        /// is unchanged.
        /// </summary>
        public delegate void ViewModeChangedHandler(ViewMode mode);
		/// <summary>
		/// default construcotr - build the gui
		/// </summary>
		public XPathFindView()
		{
			// required for win forms
			InitializeComponent();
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

		#region Windows Auto Generated Code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XPathFindView));
            this.w_toolStrip = new System.Windows.Forms.ToolStrip();
            this.w_tsLabelFind = new System.Windows.Forms.ToolStripLabel();
            this.w_tsComboFindValue = new System.Windows.Forms.ToolStripComboBox();
            this.w_tsBtnView = new System.Windows.Forms.ToolStripDropDownButton();
            this.w_tsMenuSplitVerticalView = new System.Windows.Forms.ToolStripMenuItem();
            this.w_tsMenuSplitHorriz = new System.Windows.Forms.ToolStripMenuItem();
            this.w_tsMenuHTMLView = new System.Windows.Forms.ToolStripMenuItem();
            this.w_tsMenuXMLView = new System.Windows.Forms.ToolStripMenuItem();
            this.w_tsBtnHighlight = new System.Windows.Forms.ToolStripButton();
            this.w_tsBtnFindInPage = new System.Windows.Forms.ToolStripSplitButton();
            this.findFirstToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.findNextToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.w_tsLabelMatches = new System.Windows.Forms.ToolStripLabel();
            this.w_toolStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // w_toolStrip
            // 
            this.w_toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tsLabelFind,
            this.w_tsComboFindValue,
            this.w_tsBtnView,
            this.w_tsBtnHighlight,
            this.w_tsBtnFindInPage,
            this.w_tsLabelMatches});
            resources.ApplyResources(this.w_toolStrip, "w_toolStrip");
            this.w_toolStrip.Name = "w_toolStrip";
            this.w_toolStrip.Paint += new System.Windows.Forms.PaintEventHandler(this.On_toolStrip_Paint);
            this.w_toolStrip.Resize += new System.EventHandler(this.On_toolStrip_Resize);
            // 
            // w_tsLabelFind
            // 
            this.w_tsLabelFind.Name = "w_tsLabelFind";
            resources.ApplyResources(this.w_tsLabelFind, "w_tsLabelFind");
            // 
            // w_tsComboFindValue
            // 
            resources.ApplyResources(this.w_tsComboFindValue, "w_tsComboFindValue");
            this.w_tsComboFindValue.Name = "w_tsComboFindValue";
            this.w_tsComboFindValue.SelectedIndexChanged += new System.EventHandler(this.On_tsComboFindValue_SelectedIndexChanged);
            this.w_tsComboFindValue.KeyDown += new System.Windows.Forms.KeyEventHandler(this.On_comboFind_KeyDown);
            this.w_tsComboFindValue.TextChanged += new System.EventHandler(this.On_txtFind_TextChanged);
            // 
            // w_tsBtnView
            // 
            this.w_tsBtnView.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.w_tsBtnView.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.w_tsBtnView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_tsMenuSplitVerticalView,
            this.w_tsMenuSplitHorriz,
            this.w_tsMenuHTMLView,
            this.w_tsMenuXMLView});
            this.w_tsBtnView.Image = global::Brabefen.Website.Browser.Properties.Resources.MagnifyingGlass;
            resources.ApplyResources(this.w_tsBtnView, "w_tsBtnView");
            this.w_tsBtnView.Name = "w_tsBtnView";
            // 
            // w_tsMenuSplitVerticalView
            // 
            this.w_tsMenuSplitVerticalView.Name = "w_tsMenuSplitVerticalView";
            resources.ApplyResources(this.w_tsMenuSplitVerticalView, "w_tsMenuSplitVerticalView");
            this.w_tsMenuSplitVerticalView.Click += new System.EventHandler(this.On_tsMenuSplitView_Click);
            // 
            // w_tsMenuSplitHorriz
            // 
            this.w_tsMenuSplitHorriz.Name = "w_tsMenuSplitHorriz";
            resources.ApplyResources(this.w_tsMenuSplitHorriz, "w_tsMenuSplitHorriz");
            this.w_tsMenuSplitHorriz.Click += new System.EventHandler(this.On_tsMenuSplitHorriz_Click);
            // 
            // w_tsMenuHTMLView
            // 
            this.w_tsMenuHTMLView.Name = "w_tsMenuHTMLView";
            resources.ApplyResources(this.w_tsMenuHTMLView, "w_tsMenuHTMLView");
            this.w_tsMenuHTMLView.Click += new System.EventHandler(this.On_tsMenuHTMLView_Click);
            // 
            // w_tsMenuXMLView
            // 
            this.w_tsMenuXMLView.Name = "w_tsMenuXMLView";
            resources.ApplyResources(this.w_tsMenuXMLView, "w_tsMenuXMLView");
            this.w_tsMenuXMLView.Click += new System.EventHandler(this.On_tsMenuXMLView_Click);
            // 
            // w_tsBtnHighlight
            // 
            this.w_tsBtnHighlight.Image = global::Brabefen.Website.Browser.Properties.Resources.Highlight;
            resources.ApplyResources(this.w_tsBtnHighlight, "w_tsBtnHighlight");
            this.w_tsBtnHighlight.Name = "w_tsBtnHighlight";
            this.w_tsBtnHighlight.Click += new System.EventHandler(this.On_tsBtnHighlight_Click);
            // 
            // w_tsBtnFindInPage
            // 
            this.w_tsBtnFindInPage.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.findFirstToolStripMenuItem,
            this.findNextToolStripMenuItem});
            this.w_tsBtnFindInPage.Image = global::Brabefen.Website.Browser.Properties.Resources.Find_binoculars;
            resources.ApplyResources(this.w_tsBtnFindInPage, "w_tsBtnFindInPage");
            this.w_tsBtnFindInPage.Name = "w_tsBtnFindInPage";
            this.w_tsBtnFindInPage.ButtonClick += new System.EventHandler(this.On_mnuFindNext_Click);
            // 
            // findFirstToolStripMenuItem
            // 
            this.findFirstToolStripMenuItem.Name = "findFirstToolStripMenuItem";
            resources.ApplyResources(this.findFirstToolStripMenuItem, "findFirstToolStripMenuItem");
            this.findFirstToolStripMenuItem.Click += new System.EventHandler(this.On_mnuFindFirst_Click);
            // 
            // findNextToolStripMenuItem
            // 
            this.findNextToolStripMenuItem.Name = "findNextToolStripMenuItem";
            resources.ApplyResources(this.findNextToolStripMenuItem, "findNextToolStripMenuItem");
            this.findNextToolStripMenuItem.Click += new System.EventHandler(this.On_mnuFindNext_Click);
            // 
            // w_tsLabelMatches
            // 
            this.w_tsLabelMatches.Name = "w_tsLabelMatches";
            resources.ApplyResources(this.w_tsLabelMatches, "w_tsLabelMatches");
            // 
            // XPathFindView
            // 
            this.Controls.Add(this.w_toolStrip);
            this.Name = "XPathFindView";
            resources.ApplyResources(this, "$this");
            this.w_toolStrip.ResumeLayout(false);
            this.w_toolStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

		/// <summary>
		/// Get/Set the html doc object model payload
		/// </summary>
		public XHtmlDocument Document
		{
			get{return m_xhtmlDoc;}
			// Detaches from the old document before attaching to the new one, so events from the
			// old document can no longer update this control.
			set
			{
				//if the previous document is set
				if(m_xhtmlDoc != null)
				{
					//unsubscribe to it's event
					m_xhtmlDoc.MatchedNodesChanged -= m_handlerMatchedNodesChanged; m_handlerMatchedNodesChanged = null;
					m_xhtmlDoc.HighlightedXPathChanged -= m_handlerHighlightedXPathChanged; m_handlerHighlightedXPathChanged = null;
				}
			
				//remember the new document salted away
				m_xhtmlDoc = value;

				//restart the whole find business
				m_foundNodes = null;
				// Cached matches belong to the old document. Clearing them makes the next find
				// query the new document.
				m_foundIndex = -1;		

				if(m_xhtmlDoc != null)
				{
					//subscribe to the new document the selection changes
					m_handlerMatchedNodesChanged = new XHtmlDocument.MatchedNodesChangedHandler(On_xhtmlDoc_MatchedNodesChanged);
					m_xhtmlDoc.MatchedNodesChanged += m_handlerMatchedNodesChanged;
					m_handlerHighlightedXPathChanged = new XHtmlDocument.HighlightedXPathChangedHandler(On_xhtmlDoc_HighlightedXPathChanged);
					m_xhtmlDoc.HighlightedXPathChanged += m_handlerHighlightedXPathChanged;
				}
			
				// Runs even when value is null, which disables the find controls and blanks the
				// match label.
				UpdateUI();
			}
		}

		/// <summary>
		/// Gets/Sets whether or not to show the View button - true shows the button, false does not.
		/// </summary>
		public bool ShowViewButton
		{
			get { return w_tsBtnView.Visible; }
			set { w_tsBtnView.Visible = value; }
		}

        /// <summary>
        /// Gets/Sets the html view mode of the browser
        /// </summary>
        public ViewMode ViewMode
        {
            get { return m_enumXHTMLViewMode; }
            set
            {
                // Listeners are notified before the button text and check marks are updated.
                m_enumXHTMLViewMode = value;
                if (ViewModeChanged != null)
                {
                    this.ViewModeChanged(m_enumXHTMLViewMode);
                }
                // Uses the enum's name, so ViewMode.HTML shows as "HTML View".
                w_tsBtnView.Text = m_enumXHTMLViewMode + " View";
                w_tsMenuHTMLView.Checked = (m_enumXHTMLViewMode == ViewMode.HTML);
                w_tsMenuSplitHorriz.Checked = (m_enumXHTMLViewMode == ViewMode.SplitHorriz);
                w_tsMenuSplitVerticalView.Checked = (m_enumXHTMLViewMode == ViewMode.SplitVert);
                // Exactly one view menu item ends up checked, matching the current mode.
                w_tsMenuXMLView.Checked = (m_enumXHTMLViewMode == ViewMode.XML);
            }
        }

		/// <summary>
		/// Gets the find toolbar so it can be moved to another instance
		/// </summary>
		public ToolStrip XPathToolStrip
		{
			get{return w_toolStrip;}
		}

		/// <summary>
		/// Sets the text in the search combo box
		/// </summary>
		public string TextBoxValue
		{
			get{return w_tsComboFindValue.Text;}
			set{w_tsComboFindValue.Text = value;}
		}

		/// <summary>
		/// UI updates when user or doc modifies the xpath in document
		/// </summary>
		private void UpdateUI()
		{
			// With no document every find control is disabled.
			if(m_xhtmlDoc == null)
			{
				w_tsComboFindValue.Enabled = false;
				w_tsBtnFindInPage.Enabled = false;
				w_tsBtnHighlight.Enabled = false;
				w_tsLabelMatches.Text = string.Empty;
			}
			else
			{
				//set the match string label - not an event listener action not fired off by doc itself
				w_tsBtnHighlight.Checked = (m_xhtmlDoc.MatchedNodes != null);

				// The label is singular only for exactly one match. Null MatchedNodes means no
				// highlight is active and leaves the label blank.
				w_tsLabelMatches.Text = (m_xhtmlDoc.MatchedNodes != null ? (m_xhtmlDoc.MatchedNodes.Count == 1 ? "1 match" : m_xhtmlDoc.MatchedNodes.Count + " matches") : string.Empty);
				// Red signals a query that ran but found nothing. An inactive highlight (null)
				// stays black.
				w_tsLabelMatches.ForeColor = (m_xhtmlDoc.MatchedNodes != null && m_xhtmlDoc.MatchedNodes.Count == 0 ? Color.Red : Color.Black);

				// Every toolbar item, the combo included, is enabled only when there is text to
				// search for.
				foreach (ToolStripItem item in w_toolStrip.Items)
				{
					if (item != null)
						item.Enabled = (w_tsComboFindValue.Text.Length > 0);
				}
                // The label and combo are re-enabled after the loop, so with empty text the user
                // can still type while the buttons stay disabled.
                w_tsLabelFind.Enabled = true;

				//do we have a doc and the control enabled
				w_tsComboFindValue.Enabled = m_xhtmlDoc != null;
			}
		}

		/// <summary>
		/// Event handler for the xhtml document when it's matched nodes are changed
		/// </summary>
		/// <param name="oldMatchedNodes">the previous set of nodes</param>
		/// <param name="highlightedNodes">the current match set of nodes</param>
		private void On_xhtmlDoc_MatchedNodesChanged(XmlNodeList oldMatchedNodes,  XmlNodeList highlightedNodes)
		{								
			//keep a cursor if modified by user
			int iCursor = w_tsComboFindValue.SelectionStart;
			// Setting Text below moves the caret, so the caret and selection are saved here first.
			int iSelLen = w_tsComboFindValue.SelectionLength;

			//update the textbox with highlighted node set on the doc was changed in doc
			if(w_tsComboFindValue.Text != m_xhtmlDoc.HighlightedXPath  && !String.IsNullOrEmpty(m_xhtmlDoc.HighlightedXPath)) 
				w_tsComboFindValue.Text = m_xhtmlDoc.HighlightedXPath;
			//update the items list to add highlighted xpath
            if (!string.IsNullOrWhiteSpace(m_xhtmlDoc.HighlightedXPath) && w_tsComboFindValue.Items.IndexOf(m_xhtmlDoc.HighlightedXPath) == -1)
				w_tsComboFindValue.Items.Insert(0, m_xhtmlDoc.HighlightedXPath);

			// The caret is restored only while the user is editing, so typing is not disturbed
			// when highlights refresh.
			if(w_tsComboFindValue.Focused) //if still in comboFind text edit window - text caret may have changed onsetting of text
			{
				w_tsComboFindValue.SelectionStart = iCursor;
				w_tsComboFindValue.SelectionLength = iSelLen;
			}

			//local cached var for user selection of nodes - in case they press next etcc
			m_foundNodes = m_xhtmlDoc.MatchedNodes;
			m_foundIndex = -1;			

			//set the selection in this dialog box
			UpdateUI();
		}

		/// <summary>
		/// Event handler when the doc changed it's highlighted xpath
		/// </summary>
		/// <param name="sOld">old xpath expression</param>
		/// <param name="sNew">new xpath expression</param>
		private void On_xhtmlDoc_HighlightedXPathChanged(string sOld, string sNew)
		{
		}

		/// <summary>
		/// event handler for using a validating text box for the find xpath expression
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void On_comboFind_SelectionChangeCommitted(object sender, EventArgs e)
		{
            if (w_tsComboFindValue.SelectedItem == null)
                return;
			//perform same function as key down event
			{
				//cause the text box loses it's focus
				w_toolStrip.Focus();
				
				//cos the combo sometimes is obtained from a list of objects... w'evs... shut up and just turn this into a bloody string
                string s = w_tsComboFindValue.SelectedItem.ToString();

				w_tsComboFindValue.Text = s;

				//cos the find text controls matches will usually need to change after this
				//match all the nodes that match the xpath expression in the doc
				FindAllMatchingNodes(s);
			}
		}

		/// <summary>
		/// same as earlier event handlers except the selection changes think this is same.... akin to mouse leaving comboboxtext
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void On_tsComboFindValue_SelectedIndexChanged(object sender, EventArgs e)
		{
            // Choosing a history entry runs the highlight at once. Blank text is ignored, as with
            // Enter.
            if (string.IsNullOrEmpty(w_tsComboFindValue.Text.Trim()))
                return;
			FindAllMatchingNodes(w_tsComboFindValue.Text);
		}

		#endregion

		/// <summary>
		/// find/highlight button pressed - turns doc find and highlight on/off
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void On_tsBtnHighlight_Click(object sender, EventArgs e)
		{
			// The button does not toggle itself, so its state is flipped here before deciding
			// whether to highlight or to clear.
			w_tsBtnHighlight.Checked = !w_tsBtnHighlight.Checked;
			if(w_tsBtnHighlight.Checked)
			{
				FindAllMatchingNodes(w_tsComboFindValue.Text);
			}
			else
			{
				// Asks the document to drop its highlights. The match label then updates through
				// the MatchedNodesChanged handler.
				ClearMatchedNodes();
			}
		}

		private void On_toolStrip_Resize(object sender, EventArgs e)
		{
			
		}

		private void On_toolStrip_Paint(object sender, PaintEventArgs e)
		{
			// The combo takes the control's width minus 350 px for the other items, but never less
			// than 200 px. For example, a width of 800 gives 450, and a width of 500 gives 150,
			// which is raised to 200.
			int width = this.Width - 350;
			width = width < 200 ? 200 : width;
			// Mono lays out and repaints the strip on every width set, even an unchanged one.
			if (w_tsComboFindValue.Width != width)
				w_tsComboFindValue.Width = width;
		}

        /// <summary>
        /// Each view menu item sets the ViewMode property, which raises ViewModeChanged and moves
        /// the check mark.
        /// </summary>
        private void On_tsMenuSplitView_Click(object sender, EventArgs e)
        { this.ViewMode = ViewMode.SplitVert; }

        private void On_tsMenuHTMLView_Click(object sender, EventArgs e)
        { this.ViewMode = ViewMode.HTML; }

        private void On_tsMenuXMLView_Click(object sender, EventArgs e)
        { this.ViewMode = ViewMode.XML; }

        private void On_tsMenuSplitHorriz_Click(object sender, EventArgs e)
        { this.ViewMode = ViewMode.SplitHorriz; }
	}

    /// <summary>
    /// Status control that shows the path of the document's current selection. It refreshes
    /// whenever the document raises SelectionChanged or its own Document or LineNumber is set.
    /// </summary>
    public class XPathView : UserControl
    {
        #region Class Data

        private System.Windows.Forms.GroupBox w_groupBoxSep;
        private System.Windows.Forms.Label w_lblXPathSelection;
        private System.ComponentModel.IContainer components;
        private XHtmlDocument m_xhtmlDoc;
        private int m_iLineNumber;
        /// <summary>
        /// Kept so the exact delegate that was added can be removed when the Document changes.
        /// </summary>
        private XHtmlDocument.SelectionChangedHandler m_handlerSelectionChanged;
        #endregion
        /// <summary>
        /// default construcotr - build the gui
        /// </summary>
        public XPathView()
        {
            // required for win forms
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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

        #region Windows Auto Generated Code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XPathView));
            this.w_groupBoxSep = new System.Windows.Forms.GroupBox();
            this.w_lblXPathSelection = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // w_groupBoxSep
            // 
            resources.ApplyResources(this.w_groupBoxSep, "w_groupBoxSep");
            this.w_groupBoxSep.Name = "w_groupBoxSep";
            this.w_groupBoxSep.TabStop = false;
            // 
            // w_lblXPathSelection
            // 
            resources.ApplyResources(this.w_lblXPathSelection, "w_lblXPathSelection");
            this.w_lblXPathSelection.Name = "w_lblXPathSelection";
            // 
            // XPathView
            // 
            this.Controls.Add(this.w_lblXPathSelection);
            this.Controls.Add(this.w_groupBoxSep);
            this.Name = "XPathView";
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Get/Set the html doc object model payload
        /// </summary>
        public XHtmlDocument Document
        {
            get { return m_xhtmlDoc; }
            set
            {
                //if the previous document is set
                if (m_xhtmlDoc != null)
                {
                    //unsubscribe to it's event
                    m_xhtmlDoc.SelectionChanged -= m_handlerSelectionChanged;
                    // Clearing the field leaves no handler attached to a document this control no
                    // longer shows.
                    m_handlerSelectionChanged = null;
                }

                //remember the new document salted away
                m_xhtmlDoc = value;

                if (m_xhtmlDoc != null)
                {
                    //subscribe to the new document the selection changes
                    m_handlerSelectionChanged = new XHtmlDocument.SelectionChangedHandler(On_xhtmlDocument_SelectionChanged);
                    m_xhtmlDoc.SelectionChanged += m_handlerSelectionChanged;
                }

                // Refreshes at once so the label shows the new document's selection, or stays
                // blank when the document is null.
                UpdateUI();
            }
        }

        /// <summary>
        /// Gets/Sets the current location of the selection
        /// </summary>
        public int LineNumber
        {
            get { return m_iLineNumber; }
            set
            {
                m_iLineNumber = value;
                // Setting the line number only re-renders the label. The label text comes from the
                // document's Selection.Path.
                UpdateUI();
            }
        }

        /// <summary>
        /// Updates ui when user or doc modifies the xpath in document
        /// </summary>
        private void UpdateUI()
        {
            // With no document or no selection, only the "Selection: " prefix is shown.
            w_lblXPathSelection.Text = "Selection: " + ((m_xhtmlDoc != null && m_xhtmlDoc.Selection != null) ? m_xhtmlDoc.Selection.Path : string.Empty);
        }

        /// <summary>
        /// See if the selection has changed and we need to update this control!
        /// </summary>
        /// <param name="selection"></param>
        private void On_xhtmlDocument_SelectionChanged(XHtmlSelection selection)
        {
            // The passed selection is not read. UpdateUI reads the document's Selection again, so
            // both paths produce the same text.
            UpdateUI();
        }
    }
}
