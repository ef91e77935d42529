using System;
using System.Linq;
using System.Windows.Forms;

namespace Brabefen.UI.WinForms.Widgets
{
    /// <summary>A web browser preview of a node's address.</summary>
    public class BrowserControl : UserControl
    {
        private static readonly string[] s_displayable = { "", ".htm", ".html", ".aspx", ".asp", ".php", ".xml", ".txt", ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".pdf" };
        private WebBrowser m_browser;

        /// <summary>The browser, made when first asked for.</summary>
        public WebBrowser Browser
        {
            get
            {
                if (m_browser == null)
                {
                    m_browser = new WebBrowser { Dock = DockStyle.Fill };
                    Controls.Add(m_browser);
                }
                return m_browser;
            }
        }

        /// <summary>Whether the browser view can show a file of this extension (none for a page address).</summary>
        public static bool IsFileTypeDisplayable(string extension)
        {
            return s_displayable.Contains((extension ?? "").ToLowerInvariant());
        }
    }
}

namespace Brabefen.UI.WinForms.Widgets
{
    /// <summary>A navigation about to happen in a browser view; a handler sets IsCanceled to stop it.</summary>
    public class BrowserNavigateEventArgs : EventArgs
    {
        public BrowserNavigateEventArgs(Brabefen.Explorer.Node node, string url)
        {
            Node = node;
            Url = url;
        }

        public Brabefen.Explorer.Node Node { get; private set; }
        public string Url { get; private set; }
        public bool IsCanceled { get; set; }
    }
}
