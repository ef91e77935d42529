// Plain stand-in for a SharePoint server: answers the _vti_bin SOAP web services and FrontPage RPC
// (author.dll) that the test tools call, and serves file content, all from one site data document
// (see site.xml), on a 127.0.0.1 HttpListener prefix. Folder changes stay in memory.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SharePointServices
{
    public partial class SharePointServer : IDisposable
    {
        internal static readonly XNamespace Sp = "http://schemas.microsoft.com/sharepoint/soap/";
        private readonly HttpListener m_listener = new HttpListener();
        private readonly XDocument m_site;
        private readonly string m_root;

        public SharePointServer(string prefix, XDocument site)
        {
            m_listener.Prefixes.Add(prefix);
            m_root = new Uri(prefix).GetLeftPart(UriPartial.Authority);
            m_site = site;
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            if (m_listener.IsListening) m_listener.Stop();
            m_listener.Close();
        }

        private void Listen()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = m_listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                int bin = path.IndexOf("/_vti_bin/", StringComparison.OrdinalIgnoreCase);
                lock (m_site)
                {
                    if (bin >= 0)
                    {
                        XElement web = FindWeb(path.Substring(0, bin), true);
                        string service = path.Substring(bin + "/_vti_bin/".Length);
                        if (web == null) Reply(context, 404, "text/plain", "No web at " + path);
                        else if (service.EndsWith("author.dll", StringComparison.OrdinalIgnoreCase)) Reply(context, 200, "text/html", Rpc(web, body));
                        else Soap(context, web, Path.GetFileNameWithoutExtension(service), body);
                    }
                    else
                    {
                        string content = FileContent(path);
                        if (content == null) Reply(context, 404, "text/plain", "Not found: " + path);
                        else Reply(context, 200, "application/octet-stream", content);
                    }
                }
            }
            catch (Exception ex)
            {
                try { Reply(context, 500, "text/plain", ex.Message); } catch (Exception) { }
            }
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // ---- the site model: Web elements (Url is server-relative), their List, File and Folder elements

        /// <summary>The web with this server-relative URL; with deepest, the deepest web holding it.</summary>
        internal XElement FindWeb(string path, bool exact)
        {
            string p = "/" + path.Trim('/');
            return m_site.Descendants(Sp + "Web")
                .Where(w => exact ? Same((string)w.Attribute("Url"), p) : Under(p, (string)w.Attribute("Url")))
                .OrderByDescending(w => ((string)w.Attribute("Url")).Length).FirstOrDefault();
        }

        internal string AbsoluteUrl(XElement web, string webRelative)
        {
            string url = m_root + "/" + ((string)web.Attribute("Url")).Trim('/');
            return webRelative == null ? url.TrimEnd('/') : url.TrimEnd('/') + "/" + webRelative.TrimStart('/');
        }

        /// <summary>A URL (absolute, server- or web-relative) made relative to the web.</summary>
        internal string WebRelative(XElement web, string url)
        {
            if (url.StartsWith(m_root, StringComparison.OrdinalIgnoreCase)) url = Uri.UnescapeDataString(new Uri(url).AbsolutePath);
            string webUrl = ((string)web.Attribute("Url")).Trim('/');
            string p = url.Trim('/');
            if (url.StartsWith("/") && webUrl.Length > 0 && Under("/" + p, "/" + webUrl)) p = p.Substring(webUrl.Length).Trim('/');
            return p;
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a.Trim('/'), b.Trim('/'), StringComparison.OrdinalIgnoreCase);
        }

        private static bool Under(string path, string parent)
        {
            string p = path.Trim('/'), q = parent.Trim('/');
            return q.Length == 0 || Same(p, q) || p.StartsWith(q + "/", StringComparison.OrdinalIgnoreCase);
        }

        internal static XElement FindList(XElement web, string name)
        {
            string n = name.Trim('{', '}');
            return web.Elements(Sp + "List").FirstOrDefault(l => Same((string)l.Attribute("Title"), name)
                || string.Equals(((string)l.Attribute("ID") ?? "").Trim('{', '}'), n, StringComparison.OrdinalIgnoreCase)
                || Same((string)l.Attribute("RootFolder") ?? "", name));
        }

        internal static XElement FindFile(XElement web, string webRelative)
        {
            return web.Elements(Sp + "File").FirstOrDefault(f => Same((string)f.Attribute("Url"), webRelative));
        }

        internal static bool FolderExists(XElement web, string webRelative)
        {
            return webRelative.Trim('/').Length == 0
                || web.Elements(Sp + "List").Any(l => Same((string)l.Attribute("RootFolder") ?? "", webRelative))
                || web.Elements(Sp + "Folder").Any(f => Same((string)f.Attribute("Url"), webRelative));
        }

        /// <summary>Adds a folder; null on success, else the reason.</summary>
        internal static string CreateFolder(XElement web, string webRelative)
        {
            string p = webRelative.Trim('/');
            if (p.Length == 0 || FolderExists(web, p) || FindFile(web, p) != null) return "AlreadyExists";
            int slash = p.LastIndexOf('/');
            if (slash < 0 || !FolderExists(web, p.Substring(0, slash))) return "FolderNotFound";
            web.Add(new XElement(Sp + "Folder", new XAttribute("Url", p)));
            return null;
        }

        /// <summary>Removes a folder (with everything under it) or a file; null on success, else the reason.</summary>
        internal static string Remove(XElement web, string webRelative)
        {
            string p = webRelative.Trim('/');
            XElement folder = web.Elements(Sp + "Folder").FirstOrDefault(f => Same((string)f.Attribute("Url"), p));
            XElement file = FindFile(web, p);
            if (folder == null && file == null) return "NotFound";
            web.Elements().Where(e => (e.Name == Sp + "Folder" || e.Name == Sp + "File") && Under((string)e.Attribute("Url"), p)).Remove();
            return null;
        }

        /// <summary>Text of the file (or of an old version under _vti_history/N/) at a server-relative path.</summary>
        private string FileContent(string path)
        {
            XElement web = FindWeb(path, false);
            if (web == null) return null;
            string rel = WebRelative(web, path);
            string version = null;
            if (rel.StartsWith("_vti_history/", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = rel.Split(new[] { '/' }, 3);
                if (parts.Length < 3) return null;
                version = parts[1];
                rel = parts[2];
            }
            XElement file = FindFile(web, rel);
            if (file == null) return null;
            if (version == null) return (string)file.Element(Sp + "Content") ?? "";
            XElement v = file.Elements(Sp + "Version").FirstOrDefault(e => (string)e.Attribute("Id") == version);
            return v == null ? null : v.Value;
        }
    }
}
