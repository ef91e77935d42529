namespace Brabefen.Website.Browser.InternetExplorer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Net;
    using System.Text;
    using System.Windows.Forms;
    using mshtml;
    using SHDocVw;

    /// <summary>
    /// The browser pane: navigates to a URL or shows given HTML, keeps back/forward history and exposes the loaded
    /// document as a frame tree. It stands where the IE ActiveX control was hosted (that control is Windows-only), so
    /// the page is fetched with System.Net, held as an MSHTML stand-in document and drawn as plain text.
    /// </summary>
    public class WebBrowser : Control, ISupportInitialize
    {
        public delegate void SelectedDocumentFrameChangedHandler(HTMLDocumentFrame newFrame);

        private readonly List<string> m_history = new List<string>();
        private int m_historyIndex = -1;
        private HTMLDocumentFrame m_selectedFrame;
        private HTMLDocumentClass m_document;
        private string m_text = "";

        public event SelectedDocumentFrameChangedHandler SelectedDocumentFrameChanged;
        public event HTMLEvent SelectionChangeEvent;
        public event HTMLEvent ContextMenuEvent;
        public event HTMLEvent MouseUpEvent;
        public event BrowserBeforeNavigate2EventHandler BeforeNavigate;
        public event EventHandler DownloadCompleted;
        public event BrowserCommandStateChangeEventHandler CommandStateChanged;
        public event BrowserStatusTextChangeEventHandler StatusTextChanged;

        public WebBrowser()
        {
            BackColor = Color.White;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        [Browsable(false)]
        public AxHost.State OcxState { get; set; }

        [Browsable(false)]
        public WebBrowserSettings Settings { get; } = new WebBrowserSettings();

        [Browsable(false)]
        public HTMLDocumentFrame RootDocumentFrame { get; set; }

        [Browsable(false)]
        public HTMLDocumentFrame SelectedDocumentFrame
        {
            get { return m_selectedFrame; }
            set
            {
                if (m_selectedFrame != null)
                {
                    m_selectedFrame.SelectionChange -= On_Frame_SelectionChange;
                    m_selectedFrame.ContextMenu -= On_Frame_ContextMenu;
                    m_selectedFrame.MouseUp -= On_Frame_MouseUp;
                }
                m_selectedFrame = value;
                if (m_selectedFrame != null)
                {
                    m_selectedFrame.SelectionChange += On_Frame_SelectionChange;
                    m_selectedFrame.ContextMenu += On_Frame_ContextMenu;
                    m_selectedFrame.MouseUp += On_Frame_MouseUp;
                    SelectedDocumentFrameChanged?.Invoke(m_selectedFrame);
                }
            }
        }

        [Browsable(false)]
        public IHTMLDocument2 Document2 => m_document;

        [Browsable(false)]
        public bool Busy { get; private set; }

        [Browsable(false)]
        public string LocationURL => m_historyIndex < 0 ? "" : m_history[m_historyIndex];

        public void Navigate(string url)
        {
            url = url ?? "about:blank";
            if (!RaiseBeforeNavigate(url))
                return;
            m_history.RemoveRange(m_historyIndex + 1, m_history.Count - m_historyIndex - 1);
            m_history.Add(url);
            m_historyIndex = m_history.Count - 1;
            Load(url);
        }

        public void GoBack()
        {
            if (m_historyIndex <= 0) throw new InvalidOperationException("No page to go back to.");
            m_historyIndex--;
            Load(m_history[m_historyIndex]);
        }

        public void GoForward()
        {
            if (m_historyIndex >= m_history.Count - 1) throw new InvalidOperationException("No page to go forward to.");
            m_historyIndex++;
            Load(m_history[m_historyIndex]);
        }

        public void Stop()
        {
            Busy = false;
        }

        public void Refresh2(ref object level)
        {
            if (m_historyIndex >= 0) Load(m_history[m_historyIndex]);
        }

        public void SetHtmlText(string html)
        {
            if (!RaiseBeforeNavigate("about:blank"))
                return;
            ShowDocument(html, "about:blank");
        }

        private bool RaiseBeforeNavigate(string url)
        {
            var e = new BrowserBeforeNavigate2Event(this, url, 0, null, null, null, false);
            BeforeNavigate?.Invoke(this, e);
            return !e.Cancel;
        }

        private void Load(string url)
        {
            string html = "";
            Busy = true;
            try
            {
                if (!url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                {
                    using (var client = new System.Net.WebClient { Encoding = Encoding.UTF8, UseDefaultCredentials = true })
                        html = client.DownloadString(url);
                }
                StatusTextChanged?.Invoke(this, new BrowserStatusTextChangeEvent("Done"));
            }
            catch (Exception ex) when (ex is WebException || ex is ArgumentException || ex is NotSupportedException)
            {
                html = "<html><body><p>" + WebUtility.HtmlEncode(ex.Message) + "</p></body></html>";
                StatusTextChanged?.Invoke(this, new BrowserStatusTextChangeEvent(ex.Message));
            }
            ShowDocument(html, url);
        }

        private void ShowDocument(string html, string url)
        {
            m_document = new HTMLDocumentClass(html, url);
            m_text = m_document.body.innerText;
            RootDocumentFrame = new HTMLDocumentFrame(m_document);
            SelectedDocumentFrame = RootDocumentFrame;
            Busy = false;
            CommandStateChanged?.Invoke(this, new BrowserCommandStateChangeEvent((int)CommandStateChangeConstants.CSC_NAVIGATEBACK, m_historyIndex > 0));
            CommandStateChanged?.Invoke(this, new BrowserCommandStateChangeEvent((int)CommandStateChangeConstants.CSC_NAVIGATEFORWARD, m_historyIndex < m_history.Count - 1));
            DownloadCompleted?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, m_text, Font, new Rectangle(4, 4, Width - 8, Height - 8), ForeColor, TextFormatFlags.WordBreak);
        }

        private bool On_Frame_SelectionChange(HTMLDocumentFrame sender, IHTMLEventObj e) => SelectionChangeEvent?.Invoke(sender, e) ?? true;
        private bool On_Frame_ContextMenu(HTMLDocumentFrame sender, IHTMLEventObj e) => ContextMenuEvent?.Invoke(sender, e) ?? true;
        private bool On_Frame_MouseUp(HTMLDocumentFrame sender, IHTMLEventObj e) => MouseUpEvent?.Invoke(sender, e) ?? true;

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
