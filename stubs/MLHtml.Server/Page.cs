// Stand-in for the native MLHtml COM server (Windows-only): a fetched or given HTML page and its XHTML form,
// parsed with HtmlAgilityPack; the 056 coclasses (WebClientClass, HTMLDocWrapperClass) hand their calls to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using HtmlAgilityPack;

namespace MLHtml.Server
{
    public class Page
    {
        public string Url = "";
        public mshtml.HTMLDocumentClass Dom;
        public HtmlDocument Document => Dom.Source;
        public readonly List<HtmlNode> Highlighted = new List<HtmlNode>();

        public static Page FromHtml(string html, string url)
        {
            return new Page { Dom = new mshtml.HTMLDocumentClass(html, url), Url = url ?? "" };
        }

        /// <summary>The page of an mshtml document (the stand-in document keeps its parsed source), or of an HTML string.</summary>
        public static Page FromDocument(object document, string url)
        {
            if (document is mshtml.HTMLDocumentClass dom) return new Page { Dom = dom, Url = string.IsNullOrEmpty(url) ? dom.url : url };
            return FromHtml(document as string, url);
        }

        public object SelectSingleNode(string xpath) => Dom.Wrap(Document.DocumentNode.SelectSingleNode(xpath));

        public static HtmlNode NodeOf(object node) => (node as mshtml.HTMLElementClass)?.Node ?? node as HtmlNode;

        /// <summary>Well-formed XHTML of the page: html root, lower-case names, quoted attributes, closed elements.
        /// absoluteUris resolves href/src against the page address; entityNames writes non-ASCII as named or numeric entities.</summary>
        public string ToXhtml(bool absoluteUris, bool entityNames)
        {
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            using (var w = XmlWriter.Create(sb, settings))
            {
                HtmlNode root = Document.DocumentNode.SelectSingleNode("//html");
                w.WriteStartElement("html");
                if (root != null) WriteChildren(w, root, absoluteUris);
                else
                {
                    // a snippet goes into the body, as a browser's document tree has it
                    w.WriteStartElement("body");
                    WriteChildren(w, Document.DocumentNode, absoluteUris);
                    w.WriteFullEndElement();
                }
                w.WriteEndElement();
            }
            if (!entityNames) return sb.ToString();
            var ascii = new StringBuilder();
            foreach (char ch in sb.ToString()) if (ch > 127) ascii.Append("&#").Append((int)ch).Append(';'); else ascii.Append(ch);
            return ascii.ToString();
        }

        private void WriteChildren(XmlWriter w, HtmlNode node, bool absoluteUris)
        {
            foreach (HtmlNode child in node.ChildNodes)
            {
                switch (child.NodeType)
                {
                    case HtmlNodeType.Text:
                        w.WriteString(HtmlEntity.DeEntitize(((HtmlTextNode)child).Text));
                        break;
                    case HtmlNodeType.Comment:
                        string c = ((HtmlCommentNode)child).Comment;
                        if (c.StartsWith("<!--")) c = c.Substring(4, Math.Max(0, c.Length - 7));
                        if (!c.StartsWith("DOCTYPE", StringComparison.OrdinalIgnoreCase) && !c.StartsWith("<!")) w.WriteComment(c.Replace("--", "- -"));
                        break;
                    case HtmlNodeType.Element:
                        string name = child.Name.ToLowerInvariant();
                        if (XmlConvert.EncodeLocalName(name) != name) { WriteChildren(w, child, absoluteUris); break; }
                        w.WriteStartElement(name);
                        var seen = new HashSet<string>();
                        foreach (HtmlAttribute a in child.Attributes)
                        {
                            string an = a.Name.ToLowerInvariant();
                            if (an == "xmlns" || XmlConvert.EncodeLocalName(an) != an || !seen.Add(an)) continue;
                            string value = HtmlEntity.DeEntitize(a.Value ?? an);
                            if (absoluteUris && (an == "href" || an == "src") && Uri.TryCreate(Url, UriKind.Absolute, out Uri baseUri)
                                && Uri.TryCreate(baseUri, value, out Uri abs)) value = abs.ToString();
                            w.WriteAttributeString(an, value);
                        }
                        if (name == "script" || name == "style") w.WriteCData(child.InnerHtml.Replace("]]>", "]]]]><![CDATA[>"));
                        else WriteChildren(w, child, absoluteUris);
                        w.WriteFullEndElement();
                        break;
                }
            }
        }

        /// <summary>Path of a node as /html/body/div[2]/p[1], positions among same-named siblings.</summary>
        public static string GetNodePath(HtmlNode node)
        {
            var parts = new List<string>();
            for (; node != null && node.NodeType == HtmlNodeType.Element; node = node.ParentNode)
            {
                int pos = 1;
                for (HtmlNode s = node.PreviousSibling; s != null; s = s.PreviousSibling)
                    if (s.NodeType == HtmlNodeType.Element && s.Name == node.Name) pos++;
                parts.Insert(0, node.Name + "[" + pos + "]");
            }
            return "/" + string.Join("/", parts);
        }
    }

    /// <summary>One download: status, type, bytes and the error text the COM client reports instead of throwing.</summary>
    public class Download
    {
        public string Error = "";
        public string ContentType = "";
        public string ResolvedUrl = "";
        public int StatusCode;
        public byte[] Content = new byte[0];
        public Page Page;

        public static Download Load(string url, string userName, string password, bool followRedirects, bool downloadNonHtml)
        {
            var d = new Download();
            try
            {
                var request = WebRequest.Create(url);
                if (request is HttpWebRequest http) http.AllowAutoRedirect = followRedirects;
                if (!string.IsNullOrEmpty(userName)) request.Credentials = new NetworkCredential(userName, password);
                using (var response = request.GetResponse())
                using (var ms = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(ms);
                    d.Content = ms.ToArray();
                    d.ResolvedUrl = response.ResponseUri.ToString();
                    d.ContentType = (response.ContentType ?? "").Split(';')[0].Trim();
                    d.StatusCode = (response as HttpWebResponse) != null ? (int)((HttpWebResponse)response).StatusCode : 200;
                    if (d.ContentType == "" && !(response is HttpWebResponse)) d.ContentType = "text/html";
                }
            }
            catch (WebException e)
            {
                d.Error = e.Message;
                if (e.Response is HttpWebResponse r) d.StatusCode = (int)r.StatusCode;
                return d;
            }
            catch (Exception e) when (e is UriFormatException || e is NotSupportedException || e is IOException)
            {
                d.Error = e.Message;
                return d;
            }
            if (d.ContentType == "text/html") d.Page = Page.FromHtml(Encoding.UTF8.GetString(d.Content), d.ResolvedUrl);
            else if (!downloadNonHtml) d.Error = "Non HTML content type: " + d.ContentType;
            return d;
        }
    }
}
