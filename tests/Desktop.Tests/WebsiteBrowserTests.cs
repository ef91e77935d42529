using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Brabefen.Website.Browser;
using Brabefen.Website.Browser.InternetExplorer;
using Brabefen.Website.Browser.XHtml;
using Xunit;

namespace Desktop.Tests
{
    public class WebsiteBrowserTests
    {
        static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        // Load fetches a page from an HTTP server through the MLHtml web client and hands back its XHTML with absolute links.
        [Fact]
        public void Load_FetchesPageAsXhtmlWithAbsoluteLinks()
        {
            int port = SoapProxyTests.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var server = new Thread(() =>
            {
                var ctx = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes("<html><body><p>One<br><a href=\"next.html\">next</a></body></html>");
                ctx.Response.ContentType = "text/html";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            server.Start();
            try
            {
                XmlDocument doc = XHtmlFunctions.Load("http://127.0.0.1:" + port + "/dir/page.html");
                Assert.Equal("http://127.0.0.1:" + port + "/dir/next.html", doc.SelectSingleNode("/html/body/p/a/@href").Value);
                Assert.NotNull(doc.SelectSingleNode("/html/body/p/br"));
            }
            finally
            {
                server.Join(5000);
                listener.Stop();
            }
        }

        // An unreachable address surfaces as the client's error text, not as a document.
        [Fact]
        public void Load_ReportsClientErrorForUnreachableServer()
        {
            int port = SoapProxyTests.FreePort();
            Assert.ThrowsAny<Exception>(() => XHtmlFunctions.Load("http://127.0.0.1:" + port + "/"));
        }

        // The downloads that also send a cookie sign in with the account they are given, not with the process's own.
        [Fact]
        public void DownloadsWithCookieSignInAsTheGivenAccount()
        {
            int port = SoapProxyTests.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var server = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        string authorization = ctx.Request.Headers["Authorization"];
                        if (authorization == null)
                        {
                            ctx.Response.StatusCode = 401;
                            ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"lab\"");
                        }
                        else
                        {
                            byte[] body = Encoding.UTF8.GetBytes(authorization + "|" + ctx.Request.Headers["Cookie"]);
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true };
            server.Start();
            try
            {
                string url = "http://127.0.0.1:" + port + "/file.txt";
                var account = new NetworkCredential("reader", "secret");
                string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("reader:secret")) + "|session=42";
                byte[] content = Brabefen.Website.Browser.InternetExplorer.WebClient.DownloadURLToByteArray(account, url, new Cookie("session", "42", "/", "127.0.0.1"));
                Assert.Equal(expected, Encoding.UTF8.GetString(content));
                Assert.Equal(expected, Brabefen.Website.Browser.InternetExplorer.WebClient.DownloadURLToString(account, url, new Cookie("session", "42", "/", "127.0.0.1"), null));
            }
            finally
            {
                listener.Stop();
            }
        }

        // Html2XHtml makes well-formed markup of a snippet; StripNodes drops the wrappers and keeps their children in place; PrettyPrint indents.
        [Fact]
        public void Html2XHtml_StripNodes_PrettyPrint()
        {
            string xhtml = XHtmlFunctions.Html2XHtml("<div><b>bold<i>both</b> tail<p>para</div>");
            var doc = new XmlDocument();
            doc.LoadXml(xhtml);
            Assert.Equal("boldboth tailpara", doc.DocumentElement.InnerText);

            XHtmlFunctions.StripNodes(doc.SelectNodes("//div"), false);
            Assert.Null(doc.SelectSingleNode("//div"));
            Assert.Equal("b", doc.SelectSingleNode("/html/body/*[1]").Name);
            XHtmlFunctions.StripNodes(doc.SelectNodes("//p"), true);
            Assert.DoesNotContain("para", doc.DocumentElement.InnerText);

            string pretty = XHtmlFunctions.PrettyPrint(doc.SelectSingleNode("/html/body"));
            Assert.Contains("\n  <b>", pretty);
        }

        // The XPath find bar selects the first match and steps forward with wrap-around;
        // find next after the expression was changed steps through the new expression's matches.
        [Fact]
        public void XPathFindView_StepsThroughMatches()
        {
            var xml = new XmlDocument();
            xml.LoadXml("<html><body><p>a</p><p>b</p><div>c</div></body></html>");
            var xdoc = new XHtmlDocument(xml);
            using (var view = new XPathFindView())
            {
                view.Document = xdoc;
                view.TextBoxValue = "//p";
                var next = view.XPathToolStrip.Items.OfType<ToolStripSplitButton>().First();
                next.PerformButtonClick();
                Assert.Equal("a", xdoc.Selection.XmlNode.InnerText);
                next.PerformButtonClick();
                Assert.Equal("b", xdoc.Selection.XmlNode.InnerText);
                next.PerformButtonClick();
                Assert.Equal("a", xdoc.Selection.XmlNode.InnerText);
                view.TextBoxValue = "//div";
                next.PerformButtonClick();
                Assert.Equal("c", xdoc.Selection.XmlNode.InnerText);
            }
        }

        // Highlighting an XPath that matches nothing leaves no selection on a missing node.
        [Fact]
        public void HighlightNodes_WithoutMatches_LeavesTheSelectedRangeReadable()
        {
            var xml = new XmlDocument();
            xml.LoadXml("<html><body><p>a</p></body></html>");
            var xdoc = new XHtmlDocument(xml);
            xdoc.HighlightNodes("//div");
            Assert.Equal(0, xdoc.MatchedNodes.Count);
            Assert.Null(xdoc.SelectedNodeRange);
        }

        // The XPath made from selected text or an attribute value holding an apostrophe runs and finds its node.
        [Fact]
        public void GetSelectedPath_QuotesValuesWithApostrophes()
        {
            var xml = new XmlDocument();
            xml.LoadXml("<html><body><p>Don't stop</p><a title=\"it's\">x</a></body></html>");
            string textPath = XmlNodeMethods.GetSelectedPath(xml.SelectSingleNode("//p/text()"), "", 0, 0).PathValue;
            Assert.Equal("Don't stop", xml.SelectSingleNode(textPath).InnerText);
            string attrPath = XmlNodeMethods.GetSelectedPath(xml.SelectSingleNode("//a/@title"), "it's", "title=\"".Length, 4).PathValue;
            Assert.Equal("x", xml.SelectSingleNode(attrPath).InnerText);
        }

        // Vertical tab and form feed, raw or as character references, are replaced so that the text loads as XML.
        [Fact]
        public void StripAsciiControls_ReplacesVerticalTabAndFormFeed()
        {
            var xml = new XmlDocument();
            xml.LoadXml(XHtmlUtilities.StripAsciiControls("<p>a\vb\fc&#11;d&#12;</p>"));
            Assert.Equal("a-b-c-d-", xml.DocumentElement.InnerText);
        }

        // Switching the visualizer's mode shows only that viewer and replays the loaded content into it.
        [Fact]
        public void ContentVisualizer_SwitchesModes()
        {
            using (var form = new Form())
            using (var control = new ContentVisualizerControl { Dock = DockStyle.Fill })
            {
                form.Controls.Add(control);
                form.Show();
                control.VisualizeMode = VisualizeMode.XHtml;
                control.LoadContent("<html><body><p>Hello</p></body></html>");
                Assert.True(control.XHtmlControl.Visible);
                VisualizeMode seen = VisualizeMode.Rendered;
                control.VisualizeModeChanged += m => seen = m;
                control.VisualizeMode = VisualizeMode.Text;
                Assert.Equal(VisualizeMode.Text, seen);
                Assert.False(control.XHtmlControl.Visible);
                Assert.True(((Control)Field(control, "w_textVisualizerControl")).Visible);
                Assert.Equal(ContentVisualizerControl.LoadType.Content, control.LastLoadType);
            }
        }

        // Restore Defaults checks every option but Silent, and SaveToSettings copies them.
        [Fact]
        public void WebBrowserSettingsDialog_RestoresDefaults()
        {
            using (var dialog = new WebBrowserSettingsDialog())
            {
                var settings = new WebBrowserSettings { Silent = true, ScriptEnabled = false, JavaEnabled = false };
                dialog.SetFromSettings(settings);
                dialog.Show();
                ((Button)Field(dialog, "w_bDefaults")).PerformClick();
                dialog.SaveToSettings(settings);
                Assert.False(settings.Silent);
                Assert.True(settings.ScriptEnabled && settings.JavaEnabled && settings.ActiveXEnabled && settings.VideoEnabled);
            }
        }
    }
}
