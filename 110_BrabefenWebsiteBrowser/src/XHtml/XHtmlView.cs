/*
 * Shows an XHtmlDocument as read-only rich text beside an XPathView and keeps the text selection
 * and the document's selection in step. The Document setter swaps event subscriptions and loads
 * the document's RTF. When the user moves the caret, the text range is turned into an XmlNode and
 * pushed to the document as a new XHtmlSelection; when the document's selection changes, the view
 * selects that node's range. The shared m_bSelectionSuspended flag stops each direction from
 * re-entering the other. A change of matched nodes reloads plain or highlighted RTF while keeping
 * the scroll position, and a right-click raises ContextMenuEvent.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.InteropServices;
using Brabefen.Website.Browser.XHtml;


namespace Brabefen.Website.Browser.XHtml
{
    public class XHtmlView : System.Windows.Forms.UserControl
    {
        private RichTextBox2 w_richTextBox;
        private System.Windows.Forms.Button w_btnOffSite;
        private XPathView w_xPathView;

        private System.ComponentModel.Container components = null;

        private XHtmlDocument m_xhtmlDoc = null;
        private bool m_bSelectionSuspended = false;

        /// <summary>
        /// The handler delegates are kept so the same instances can be removed from the old
        /// document when Document is replaced.
        /// </summary>
        private XHtmlDocument.SelectionChangedHandler m_handlerSelectionChanged;
        private XHtmlDocument.MatchedNodesChangedHandler m_handlerMatchedNodesChanged;

        public delegate void ContextMenuEventHandler(MouseEventArgs e);

        #region Initialization and Properties

            public XHtmlView() { InitializeComponent(); }

            protected override void Dispose(bool disposing)
            {
	            if (disposing && components != null) {
                    components.Dispose();
                }
	            base.Dispose(disposing);
            }

            // This method also sets the tab order of the Controls
            // to the order in which they were added to the form's
            // Controls collection. 
            private void InitializeComponent()
            {
                System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XHtmlView));
                this.w_btnOffSite = new System.Windows.Forms.Button();
                this.w_richTextBox = new RichTextBox2();
                this.w_xPathView = new XPathView();
                this.SuspendLayout();
                // 
                // w_btnOffSite
                // 
                resources.ApplyResources(this.w_btnOffSite, "w_btnOffSite");
                this.w_btnOffSite.Name = "w_btnOffSite";
                this.w_btnOffSite.TabStop = false;
                // 
                // w_richTextBox
                // 
                this.w_richTextBox.BackColor = System.Drawing.Color.White;
                resources.ApplyResources(this.w_richTextBox, "w_richTextBox");
                this.w_richTextBox.HideSelection = false;
                this.w_richTextBox.LayoutSuspended = false;
                this.w_richTextBox.Name = "w_richTextBox";
                this.w_richTextBox.ReadOnly = true;
                this.w_richTextBox.MouseUp += new System.Windows.Forms.MouseEventHandler(this.On_richTextBox_MouseUp);
                this.w_richTextBox.SelectionChanged += new System.EventHandler(this.On_richTextBox_SelectionChanged);
                this.w_richTextBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.On_richTextBox_MouseDown);
                // 
                // w_xPathView
                // 
                resources.ApplyResources(this.w_xPathView, "w_xPathView");
                this.w_xPathView.Document = null;
                this.w_xPathView.LineNumber = 0;
                this.w_xPathView.Name = "w_xPathView";
                // 
                // XHtmlView
                // 
                this.Controls.Add(this.w_richTextBox);
                this.Controls.Add(this.w_xPathView);
                this.Controls.Add(this.w_btnOffSite);
                resources.ApplyResources(this, "$this");
                this.Name = "XHtmlView";
                this.ResumeLayout(false);
            }

            public XHtmlDocument Document
            {
                get {return m_xhtmlDoc;}
                set
                {
                    // Handlers are detached from the previous document before the switch so it no
                    // longer updates this view.
                    if( m_xhtmlDoc != null )
                    {
                        m_xhtmlDoc.SelectionChanged -= m_handlerSelectionChanged;
                        m_handlerSelectionChanged = null;

                        m_xhtmlDoc.MatchedNodesChanged -= m_handlerMatchedNodesChanged;
                        m_handlerMatchedNodesChanged = null;
                    }

                    m_xhtmlDoc = value;

                    this.w_xPathView.Document = value;

                    // Rtf is assigned only while the text box still exists; a null document clears
                    // it.
                    if( !this.w_richTextBox.IsDisposed )
                        this.w_richTextBox.Rtf = m_xhtmlDoc != null ? m_xhtmlDoc.XmlRtfText : "";

                    if( m_xhtmlDoc != null )
                    {
                        m_handlerSelectionChanged =
                            new XHtmlDocument.SelectionChangedHandler(this.On_xhtmlDocument_SelectionChanged);
                        m_xhtmlDoc.SelectionChanged += m_handlerSelectionChanged;

                        m_handlerMatchedNodesChanged =
                            new XHtmlDocument.MatchedNodesChangedHandler(this.On_xhtmlDoc_MatchedNodesChanged);
                        m_xhtmlDoc.MatchedNodesChanged += m_handlerMatchedNodesChanged;
                    }
                }
            }

            /// <summary>
            /// Always returns 0; the line of a selection is taken from the text box in
            /// On_richTextBox_SelectionChanged instead.
            /// </summary>
            public int LineNumber { get { return 0;} }
            public int SelectionStart { get { return w_richTextBox.SelectionStart; } }
            public int SelectionLength { get {return w_richTextBox.SelectionLength; } }
            public string SelectedText { get { return w_richTextBox.SelectedText; } }

        #endregion

        #region User Events

            public event ContextMenuEventHandler ContextMenuEvent;

        #endregion

        #region Event Handlers
            /*
             * Handle a right mouse click by selecting what the mouse is pointing at
             * Uses: GetCharIndexFromPosition, SelectionStart, SelectionLength
             */
            private void On_richTextBox_MouseDown(object sender, MouseEventArgs e)
            {
                try
                {
                    if (e.Button == MouseButtons.Right)
                    {
                        // The condition is true only when nothing is selected. In that case the
                        // caret moves to the character under the mouse; an existing selection is
                        // kept for the right-click.
                        if ((w_richTextBox.SelectionLength == 0) != false)
                        {
                            int ichar = w_richTextBox.GetCharIndexFromPosition(new Point(e.X, e.Y));
                            // Setting SelectionStart raises SelectionChanged, so the document's
                            // selection follows the right-clicked character.
                            w_richTextBox.SelectionStart = ichar;
                        }
                    }
                }
                catch (Exception)
                {

                }
            }

            //  When Right clicking, send a menu event to the parent
            private void On_richTextBox_MouseUp(object sender, MouseEventArgs e)
            {
                // return if document not set...
                if (m_xhtmlDoc == null)
                    return;

                // Subscribers receive the mouse arguments only on right-button release, and only
                // when a document is set.
                if (e.Button == MouseButtons.Right)
                    if (ContextMenuEvent != null)
                        ContextMenuEvent(e);
            }

            // Once the rtb selection changes, we need to update the
            // xpath view form and the selected content in the xhtmldocument

            /*
             * Handle the change of selection by notifying the xhtmlDocument and the xpath machine
             */
            private void On_richTextBox_SelectionChanged(object sender, EventArgs e)
            {
                // return if document not set...
                if (m_xhtmlDoc == null)
                    return;

                // return if suspended..
                if (m_bSelectionSuspended)
                    return;

                // The flag is raised before the document is updated because setting Selection
                // fires SelectionChanged back into On_xhtmlDocument_SelectionChanged, which then
                // returns at once instead of moving the text selection.
                m_bSelectionSuspended = true;
                try
                {
                    int iSelectionLine = w_richTextBox.GetLineFromCharIndex(w_richTextBox.SelectionStart);
                    int iSelectionLength = w_richTextBox.SelectionLength;
                    String sSelectedText = w_richTextBox.SelectedText;

                    // The node is looked up from the character range: with the caret at 40 and 5
                    // characters selected, the range is 40 to 45.
                    XmlNode node = m_xhtmlDoc.GetXmlNode(new XHtmlSelectionRange(w_richTextBox.SelectionStart, w_richTextBox.SelectionStart + w_richTextBox.SelectionLength));

                    m_xhtmlDoc.Selection = new XHtmlSelection(m_xhtmlDoc, node,
                        iSelectionLength, sSelectedText, iSelectionLine);
                }
                catch (Exception)
                {

                }
                // Cleared after the try block, so an exception inside it still leaves selection
                // handling active.
                m_bSelectionSuspended = false;
            }

            /*
             * Handle the change of selection by selecting a range of characters
             */
            private void On_xhtmlDocument_SelectionChanged(XHtmlSelection selection)
            {
                // Skips updates that this view started itself.
                if (m_bSelectionSuspended) { return; }
                m_bSelectionSuspended = true;

                try
                {
                    if (selection == null )
                    {
                        w_richTextBox.SelectionLength = 0;
                    }
                    else
                    {
                        XHtmlSelectionRange range = selection.Range;
                        if( range == null )
                        {
                            // The flag is cleared here because the early return bypasses the reset
                            // at the end.
                            m_bSelectionSuspended = false;
                            return;
                        }

                        w_richTextBox.SelectionStart = range.Start;
                        // A zero-length selection only places the caret at the node's start;
                        // otherwise the whole node range is selected.
                        w_richTextBox.SelectionLength = (selection.Length == 0) ? 0 : range.Length;
                    }
                }
                catch (Exception)
                {
                }

                m_bSelectionSuspended = false;
            }

            /*
             * Handle the change of Matched Nodes by setting the displayed text to the
             * raw or highlighted contents of the document.
             */
            private void On_xhtmlDoc_MatchedNodesChanged(XmlNodeList oldMatchedNodes, XmlNodeList highlightedNodes)
            {
                // Replacing Rtf changes the text selection, so selection events are suppressed for
                // the whole reload.
                m_bSelectionSuspended = true;

                try
                {
                    // The vertical scroll position is saved so the view returns to the same place
                    // after the text is replaced; painting is suspended so the reload and the
                    // scroll-back appear as one step.
                    int y = w_richTextBox.ScrollPosY;

                    w_richTextBox.LayoutSuspended = true;

                    // A null MatchedNodes shows the plain RTF; any list shows the highlighted RTF.
                    if (m_xhtmlDoc.MatchedNodes == null)
                        w_richTextBox.Rtf = m_xhtmlDoc.XmlRtfText;
                    else
                        w_richTextBox.Rtf = m_xhtmlDoc.XmlRtfHighlightedText;

                    w_richTextBox.ScrollTo(y);
                    w_richTextBox.LayoutSuspended = false;

                    // Refresh repaints once painting is allowed again, since the suppressed paint
                    // messages were dropped.
                    w_richTextBox.Refresh();
                }
                catch (Exception)
                {
                    // Painting is re-enabled on failure so the box does not stay blank.
                    w_richTextBox.LayoutSuspended = false;
                }

                m_bSelectionSuspended = false;
            }

            // Show the context menu for the right click.
            private void On_contextMenuRightClick_Popup(object sender, EventArgs e)
            {
                // Shows the control's ContextMenu at the current cursor position.
                ContextMenu.Show(this, Cursor.Position);
            }

            // handle selection of a context menu item...
            private void On_mnu_Click(object sender, EventArgs e)
            {

            }

            #endregion

        }

        /// <summary>
        /// Extends RichTextBox with Win32 calls that read and set the vertical scroll position, and
        /// with an on/off switch that drops paint messages.
        /// </summary>
        public class RichTextBox2 : RichTextBox
        {
            [DllImport("user32", CharSet = CharSet.Auto)]
            private static extern bool GetScrollRange(IntPtr hWnd, int nBar, out int lpMinPos, out int lpMaxPos);

            [DllImport("user32", CharSet = CharSet.Auto)]
            private static extern int GetScrollPos(IntPtr hWnd, int nBar);

            private const int SB_VERT = 1;

            [DllImport("user32", CharSet = CharSet.Auto)]
            private static extern IntPtr SendMessage(IntPtr hWnd, Int32 msg, int wParam, POINT lParam);

            public int ScrollPosY
            {
                // GetScrollPos with SB_VERT returns the position of this control's vertical
                // scrollbar.
                get { return GetScrollPos(this.Handle, RichTextBox2.SB_VERT); }
            }

            /// <summary>
            /// Declared as a class rather than a struct so it is passed by reference, and the
            /// native side receives a pointer to x and y as lParam.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private class POINT
            {
                public int x, y;

                public POINT() { }
                public POINT(int x, int y) { this.x = x; this.y = y; }
            }

            private const int EM_SETSCROLLPOS = 1246;

            public void ScrollTo(int y)
            {
                // EM_SETSCROLLPOS takes a POINT with the new position; x is 0, so the horizontal
                // position is set to 0 while y sets the vertical one.
                SendMessage(this.Handle, EM_SETSCROLLPOS, 0, new POINT(0, y));
            }

            private bool m_bLayoutSuspended = false;

            public bool LayoutSuspended
            {
                get { return m_bLayoutSuspended; }
                set { m_bLayoutSuspended = value; }
            }

            /// <summary>
            /// While LayoutSuspended is true, WM_PAINT and WM_ERASEBKGND are rewritten to WM_NULL
            /// before they reach the base handler, so the control skips redrawing until the flag is
            /// cleared.
            /// </summary>
            protected override void WndProc(ref Message messg)
            {
                if (m_bLayoutSuspended)
                    if ((int)RichTextBox2.WM.WM_ERASEBKGND == messg.Msg || (int)RichTextBox2.WM.WM_PAINT == messg.Msg)
                        messg.Msg = (int)RichTextBox2.WM.WM_NULL;
                base.WndProc(ref messg);
            }

            /// <summary>
            /// Window message numbers; WndProc compares only WM_NULL, WM_PAINT and WM_ERASEBKGND.
            /// </summary>
            public enum WM
            {
                WM_NULL = 0x0000,
                WM_CREATE = 0x0001,
                WM_DESTROY = 0x0002,
                WM_MOVE = 0x0003,
                WM_SIZE = 0x0005,
                WM_ACTIVATE = 0x0006,
                WM_SETFOCUS = 0x0007,
                WM_KILLFOCUS = 0x0008,
                WM_ENABLE = 0x000A,
                WM_SETREDRAW = 0x000B,
                WM_SETTEXT = 0x000C,
                WM_GETTEXT = 0x000D,
                WM_GETTEXTLENGTH = 0x000E,
                WM_PAINT = 0x000F,
                WM_CLOSE = 0x0010,
                WM_QUERYENDSESSION = 0x0011,
                WM_QUIT = 0x0012,
                WM_QUERYOPEN = 0x0013,
                WM_ERASEBKGND = 0x0014,
            }
        }
    }
