// Plain stand-in for FrontPage Server Extensions RPC (author.dll): the methods the test tools send,
// answered as "vermeer RPC packet" HTML from the site data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;

namespace SharePointServices
{
    public partial class SharePointServer
    {
        private string Rpc(XElement web, string body)
        {
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) args[HttpUtility.UrlDecode(pair.Substring(0, eq))] = HttpUtility.UrlDecode(pair.Substring(eq + 1));
            }
            string method;
            args.TryGetValue("method", out method);
            method = (method ?? "").Split(':')[0];
            string version = (string)m_site.Root.Attribute("Version");
            var sb = new StringBuilder("<html><head><title>vermeer RPC packet</title></head>\n<body>\n<p>method=" + method + ":" + version + "\n");
            switch (method)
            {
                case "open service":
                    sb.Append("<p>service=\n<ul>\n<li>service_name=\n<li>meta_info=\n<ul>\n");
                    Meta(sb, "vti_extenderversion", "SR|" + version);
                    Meta(sb, "vti_title", "SW|" + (string)web.Attribute("Title"));
                    if (web.Attribute("WelcomePage") != null) Meta(sb, "vti_welcomepage", "SW|" + (string)web.Attribute("WelcomePage"));
                    sb.Append("</ul>\n</ul>\n");
                    break;
                case "get web struct":
                    sb.Append("<p>structure=\n<ul>\n");
                    foreach (XElement w in new[] { web }.Concat(web.Descendants(Sp + "Web")))
                    {
                        sb.Append("<li>url=" + (string)w.Attribute("Url") + "\n<li>title=" + (string)w.Attribute("Title") + "\n");
                    }
                    sb.Append("</ul>\n");
                    break;
                case "list documents":
                    ListDocuments(sb, web, Flag(args, "listFiles"), Flag(args, "listFolders"));
                    break;
                case "getDocsMetaInfo":
                    var found = new List<XElement>();
                    var failed = new List<string>();
                    foreach (string url in UrlList(args, "url_list"))
                    {
                        XElement file = FindFile(web, WebRelative(web, url));
                        if (file != null) found.Add(file); else failed.Add(url);
                    }
                    sb.Append("<p>document_list=\n<ul>\n");
                    foreach (XElement file in found) FileEntry(sb, file);
                    sb.Append("</ul>\n");
                    if (failed.Count > 0) sb.Append("<p>failedUrls=\n<ul>\n" + string.Concat(failed.Select(u => "<li>" + u + "\n")) + "</ul>\n");
                    break;
                case "create url-directories":
                    string dirs;
                    args.TryGetValue("urldirs", out dirs);
                    foreach (Match m in Regex.Matches(dirs ?? "", @"url=([^;\]]*)"))
                    {
                        string error = CreateFolder(web, WebRelative(web, m.Groups[1].Value));
                        if (error != null) return Error(sb, "Cannot create folder \"" + m.Groups[1].Value + "\": " + error);
                    }
                    break;
                case "remove documents":
                    sb.Append("<p>message=successfully removed documents\n<p>removed_docs=\n<ul>\n");
                    foreach (string url in UrlList(args, "url_list"))
                    {
                        string error = Remove(web, WebRelative(web, url));
                        if (error != null) return Error(new StringBuilder(sb.ToString().Substring(0, sb.ToString().IndexOf("<p>message", StringComparison.Ordinal))),
                            "The file \"" + url + "\" does not exist.");
                        sb.Append("<li>url=" + url + "\n");
                    }
                    sb.Append("</ul>\n");
                    break;
                default:
                    return Error(sb, "The method \"" + method + "\" is not supported.");
            }
            return sb.Append("</body>\n</html>\n").ToString();
        }

        private static string Error(StringBuilder sb, string message)
        {
            return sb.Append("<p>status=\n<ul>\n<li>status=589826\n<li>osstatus=0\n<li>msg=" + message + "\n<li>osmsg=\n</ul>\n</body>\n</html>\n").ToString();
        }

        private static void Meta(StringBuilder sb, string name, string value)
        {
            sb.Append("<li>" + name + "\n<li>" + value + "\n");
        }

        private static bool Flag(Dictionary<string, string> args, string name)
        {
            string value;
            return args.TryGetValue(name, out value) && value == "true";
        }

        private static IEnumerable<string> UrlList(Dictionary<string, string> args, string name)
        {
            string value;
            args.TryGetValue(name, out value);
            return (value ?? "").Trim('[', ']').Split(';').Where(u => u.Length > 0);
        }

        private static void FileEntry(StringBuilder sb, XElement file)
        {
            sb.Append("<ul>\n<li>document_name=" + (string)file.Attribute("Url") + "\n<li>meta_info=\n<ul>\n");
            Meta(sb, "vti_timecreated", "TR|" + ((string)file.Attribute("Created") ?? ""));
            Meta(sb, "vti_author", "SR|" + ((string)file.Attribute("Author") ?? ""));
            sb.Append("</ul>\n</ul>\n");
        }

        /// <summary>The web's top-level documents and folders; list root folders carry their list's template.</summary>
        private static void ListDocuments(StringBuilder sb, XElement web, bool files, bool folders)
        {
            sb.Append("<p>document_list=\n<ul>\n");
            if (files) foreach (XElement file in web.Elements(Sp + "File").Where(f => !((string)f.Attribute("Url")).Contains("/"))) FileEntry(sb, file);
            sb.Append("</ul>\n<p>urldirs=\n<ul>\n");
            if (folders)
            {
                foreach (XElement list in web.Elements(Sp + "List"))
                {
                    sb.Append("<ul>\n<li>url=" + (string)list.Attribute("RootFolder") + "\n<li>meta_info=\n<ul>\n");
                    Meta(sb, "vti_listservertemplate", "IR|" + (string)list.Attribute("ServerTemplate"));
                    Meta(sb, "vti_listtitle", "SR|" + (string)list.Attribute("Title"));
                    sb.Append("</ul>\n</ul>\n");
                }
                foreach (XElement folder in web.Elements(Sp + "Folder").Where(f => !((string)f.Attribute("Url")).Contains("/")))
                {
                    sb.Append("<ul>\n<li>url=" + (string)folder.Attribute("Url") + "\n<li>meta_info=\n<ul>\n</ul>\n</ul>\n");
                }
            }
            sb.Append("</ul>\n");
        }
    }
}
