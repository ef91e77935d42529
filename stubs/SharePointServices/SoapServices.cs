// Plain stand-in for SharePoint's _vti_bin SOAP services (Lists, Dws, Imaging, Versions, Webs,
// Permissions, SiteData, Sites, WebPartPages): the operations the test tools call, answered from the
// site data. An unknown service gets 404, an unknown operation or bad argument a SOAP fault.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace SharePointServices
{
    public partial class SharePointServer
    {
        private static readonly XNamespace SoapEnv = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace WebPartV3 = "http://schemas.microsoft.com/WebPart/v3";
        private static readonly Dictionary<string, XNamespace> Services = new Dictionary<string, XNamespace>(StringComparer.OrdinalIgnoreCase)
        {
            { "Lists", Sp }, { "Versions", Sp }, { "Webs", Sp }, { "SiteData", Sp }, { "Sites", Sp },
            { "Dws", "http://schemas.microsoft.com/sharepoint/soap/dws/" },
            { "Imaging", "http://schemas.microsoft.com/sharepoint/soap/ois/" },
            { "Permissions", "http://schemas.microsoft.com/sharepoint/soap/directory/" },
            { "WebPartPages", "http://microsoft.com/sharepoint/webpartpages" },
        };

        private class SoapFault : Exception
        {
            public SoapFault(string message) : base(message) { }
        }

        private void Soap(HttpListenerContext context, XElement web, string service, string body)
        {
            XNamespace ns;
            if (!Services.TryGetValue(service, out ns))
            {
                Reply(context, 404, "text/plain", "No service " + service);
                return;
            }
            XElement call = XDocument.Parse(body).Root.Element(SoapEnv + "Body").Elements().First();
            Func<string, string> arg = n => (string)call.Elements().FirstOrDefault(e => e.Name.LocalName == n);
            Func<string, XElement> xmlArg = n => call.Elements().Where(e => e.Name.LocalName == n).Elements().FirstOrDefault();
            string op = call.Name.LocalName;
            object[] results;
            try
            {
                results = Operation(web, service + "." + op, arg, xmlArg);
            }
            catch (SoapFault fault)
            {
                var faultXml = new XElement(SoapEnv + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SoapEnv), new XElement(SoapEnv + "Body", new XElement(SoapEnv + "Fault",
                    new XElement("faultcode", "soap:Server"),
                    new XElement("faultstring", "Exception of type 'Microsoft.SharePoint.SoapServer.SoapServerException' was thrown."),
                    new XElement("detail", new XElement(Sp + "errorstring", fault.Message)))));
                Reply(context, 500, "text/xml", faultXml.ToString());
                return;
            }
            // results: the Result value, then name/value pairs of out parameters
            var response = new XElement(ns + (op + "Response"), new XElement(ns + (op + "Result"), results[0]));
            for (int i = 1; i < results.Length; i += 2) response.Add(new XElement(ns + (string)results[i], results[i + 1]));
            Reply(context, 200, "text/xml", new XElement(SoapEnv + "Envelope", new XElement(SoapEnv + "Body", response)).ToString(SaveOptions.DisableFormatting));
        }

        private object[] Operation(XElement web, string op, Func<string, string> arg, Func<string, XElement> xmlArg)
        {
            switch (op)
            {
                case "Lists.GetListCollection":
                    return One(new XElement(Sp + "Lists", web.Elements(Sp + "List").Select(l => ListHeader(web, l))));
                case "Lists.GetList":
                    XElement list = ListHeader(web, ListArg(web, arg("listName")));
                    list.Add(ListArg(web, arg("listName")).Element(Sp + "Fields"));
                    return One(list);
                case "Lists.GetListContentTypes":
                    return One(new XElement(Sp + "ContentTypes", ListArg(web, arg("listName")).Elements(Sp + "ContentTypes").Elements()));
                case "Lists.GetListItems":
                    return One(ListItems(ListArg(web, arg("listName")), arg("rowLimit")));
                case "Dws.CreateFolder":
                    return One(DwsResult(CreateFolder(web, WebRelative(web, arg("url")))));
                case "Dws.DeleteFolder":
                    return One(DwsResult(Remove(web, WebRelative(web, arg("url")))));
                case "Imaging.CreateNewFolder":
                    return One(NewFolder(web, ListArg(web, arg("strListName")), arg("strParentFolder") ?? ""));
                case "Imaging.Rename":
                    return One(Rename(web, ListArg(web, arg("strListName")), arg("strFolder") ?? "", xmlArg("docs")));
                case "Versions.GetVersions":
                    return One(Versions(web, arg("fileName")));
                case "Webs.GetListTemplates":
                    return One(new XElement(Sp + "ListTemplates", web.Elements(Sp + "ListTemplates").Elements()));
                case "Webs.GetContentTypes":
                    return One(new XElement(Sp + "ContentTypes", web.Elements(Sp + "ContentTypes").Elements()));
                case "Webs.GetWebCollection":
                    return One(new XElement(Sp + "Webs", web.Elements(Sp + "Web").Select(w =>
                        new XElement(Sp + "Web", new XAttribute("Title", (string)w.Attribute("Title")), new XAttribute("Url", AbsoluteUrl(w, null))))));
                case "Webs.WebUrlFromPageUrl":
                    XElement holder = FindWeb(Uri.UnescapeDataString(new Uri(arg("pageUrl")).AbsolutePath), false);
                    if (holder == null) throw new SoapFault("No web holds " + arg("pageUrl"));
                    return One(AbsoluteUrl(holder, null));
                case "Permissions.GetPermissionCollection":
                    XNamespace dir = Services["Permissions"];
                    return One(new XElement(dir + "GetPermissionCollection", new XElement(dir + "Permissions",
                        web.Elements(Sp + "Permissions").Elements().Select(p => new XElement(dir + "Permission", p.Attributes())))));
                case "SiteData.GetWeb":
                    return SiteDataWeb(web);
                case "Sites.GetSiteTemplates":
                    return new object[] { 0, "TemplateList", web.Elements(Sp + "SiteTemplates").Elements() };
                case "WebPartPages.GetWebPartProperties":
                case "WebPartPages.GetWebPartProperties2":
                    return One(WebParts(web, arg("pageUrl"), op.EndsWith("2")));
                case "WebPartPages.GetWebPartPageDocument":
                    return One(PageFile(web, arg("documentName")).Element(Sp + "Content").Value);
                case "WebPartPages.GetWebPartPage":
                    return One(PageFile(web, arg("documentName")).Element(Sp + "Content").Value);
            }
            throw new SoapFault("Unsupported operation " + op);
        }

        private static object[] One(object result) { return new[] { result }; }

        private static XElement ListArg(XElement web, string name)
        {
            XElement list = name == null ? null : FindList(web, name);
            if (list == null) throw new SoapFault("List does not exist. The page you selected contains a list that does not exist.");
            return list;
        }

        /// <summary>A list's attributes, as GetListCollection gives them, plus the web's URL.</summary>
        private static XElement ListHeader(XElement web, XElement list)
        {
            return new XElement(Sp + "List", list.Attributes(), new XAttribute("WebFullUrl", (string)web.Attribute("Url")));
        }

        private static XElement ListItems(XElement list, string rowLimit)
        {
            XNamespace rs = "urn:schemas-microsoft-com:rowset", z = "#RowsetSchema";
            IEnumerable<XElement> items = list.Elements(Sp + "Items").Elements();
            int limit;
            if (int.TryParse(rowLimit, out limit) && limit > 0) items = items.Take(limit);
            var rows = items.Select(i => new XElement(z + "row", i.Attributes().Select(a => new XAttribute("ows_" + a.Name.LocalName, a.Value)))).ToList();
            return new XElement(Sp + "listitems", new XAttribute(XNamespace.Xmlns + "rs", rs), new XAttribute(XNamespace.Xmlns + "z", z),
                new XElement(rs + "data", new XAttribute("ItemCount", rows.Count), rows));
        }

        private static string DwsResult(string error)
        {
            return error == null ? "<Result/>" : "<Error ID=\"" + (error == "AlreadyExists" ? 13 : 10) + "\">" + error + "</Error>";
        }

        /// <summary>Imaging: a folder named "New Folder" (numbered when taken) in the list's folder.</summary>
        private static XElement NewFolder(XElement web, XElement list, string parent)
        {
            string folder = ((string)list.Attribute("RootFolder") + "/" + parent.Trim('/')).Trim('/');
            string name = "New Folder";
            for (int i = 1; FolderExists(web, folder + "/" + name); i++) name = "New Folder" + i;
            string error = CreateFolder(web, folder + "/" + name);
            if (error != null) throw new SoapFault(error);
            return new XElement(Sp + "Folder", new XAttribute("title", name), new XAttribute("url", folder + "/" + name));
        }

        /// <summary>Imaging: renames the files or folders the request names inside the list's folder.</summary>
        private static XElement Rename(XElement web, XElement list, string folder, XElement request)
        {
            string parent = ((string)list.Attribute("RootFolder") + "/" + folder.Trim('/')).Trim('/');
            var results = new XElement(Sp + "results");
            foreach (XElement file in request == null ? Enumerable.Empty<XElement>() : request.Descendants().Where(e => e.Name.LocalName == "file"))
            {
                string from = parent + "/" + (string)file.Attribute("filename"), to = parent + "/" + (string)file.Attribute("newbasename");
                var entries = web.Elements().Where(e => (e.Name == Sp + "Folder" || e.Name == Sp + "File") && ((string)e.Attribute("Url") + "/").StartsWith(from + "/", StringComparison.OrdinalIgnoreCase)).ToList();
                bool ok = entries.Count > 0 && !FolderExists(web, to) && FindFile(web, to) == null;
                if (ok) foreach (XElement e in entries) e.SetAttributeValue("Url", to + ((string)e.Attribute("Url")).Substring(from.Length));
                results.Add(new XElement(Sp + "result", file.Attributes(), new XAttribute("status", ok ? "Success" : "Error: cannot rename")));
            }
            return results;
        }

        private XElement Versions(XElement web, string fileName)
        {
            string rel = WebRelative(web, fileName);
            XElement file = FindFile(web, rel);
            if (file == null) throw new SoapFault("The file " + fileName + " does not exist.");
            var versions = file.Elements(Sp + "Version").ToList();
            return new XElement(Sp + "results", versions.Select((v, i) => new XElement(Sp + "result",
                new XAttribute("version", (i == versions.Count - 1 ? "@" : "") + (string)v.Attribute("Label")),
                new XAttribute("url", i == versions.Count - 1 ? AbsoluteUrl(web, rel) : AbsoluteUrl(web, "_vti_history/" + (string)v.Attribute("Id") + "/" + rel)),
                new XAttribute("created", (string)v.Attribute("Created") ?? ""), new XAttribute("createdBy", (string)v.Attribute("CreatedBy") ?? ""),
                new XAttribute("size", v.Value.Length), new XAttribute("comments", ""))));
        }

        private object[] SiteDataWeb(XElement web)
        {
            string modified = (string)web.Attribute("LastModified") ?? "2000-01-01T00:00:00";
            var meta = new XElement(Sp + "sWebMetadata",
                new XElement(Sp + "WebID", (string)web.Attribute("ID")), new XElement(Sp + "Title", (string)web.Attribute("Title")),
                new XElement(Sp + "Description", (string)web.Attribute("Description") ?? ""), new XElement(Sp + "Author", (string)web.Attribute("Author") ?? ""),
                new XElement(Sp + "Language", (string)web.Attribute("Language")), new XElement(Sp + "LastModified", modified));
            var webs = web.Elements(Sp + "Web").Select(w => new XElement(Sp + "_sWebWithTime", new XElement(Sp + "Url", AbsoluteUrl(w, null)), new XElement(Sp + "LastModified", modified)));
            var lists = web.Elements(Sp + "List").Select(l => new XElement(Sp + "_sListWithTime", new XElement(Sp + "InternalName", (string)l.Attribute("ID")),
                new XElement(Sp + "LastModified", modified), new XElement(Sp + "IsEmpty", !l.Elements(Sp + "Items").Elements().Any())));
            var urls = web.Elements().Where(e => e.Name == Sp + "File" || e.Name == Sp + "Folder").Select(e => new XElement(Sp + "_sFPUrl",
                new XElement(Sp + "Url", (string)e.Attribute("Url")), new XElement(Sp + "LastModified", modified), new XElement(Sp + "IsFolder", e.Name == Sp + "Folder")));
            var permissions = web.Elements(Sp + "Permissions").Elements().ToList();
            Func<bool, IEnumerable<XElement>> members = user => permissions.Where(p => (string)p.Attribute("MemberIsUser") == (user ? "True" : "False"))
                .Select(p => new XElement(Sp + "string", (string)p.Attribute(user ? "UserLogin" : "GroupName")));
            return new object[] { 0, "sWebMetadata", meta.Elements(), "vWebs", webs, "vLists", lists, "vFPUrls", urls,
                "strRoles", new XElement("Roles", permissions.Select(p => new XElement("Role", p.Attributes()))).ToString(SaveOptions.DisableFormatting),
                "vRolesUsers", members(true), "vRolesGroups", members(false) };
        }

        private XElement PageFile(XElement web, string pageUrl)
        {
            XElement page = FindFile(web, WebRelative(web, pageUrl ?? ""));
            if (page == null) throw new SoapFault("The file " + pageUrl + " does not exist.");
            return page;
        }

        /// <summary>The page's web parts; the first call returns the version 2 ones and ends with a
        /// comment naming the parts it could not return.</summary>
        private XElement WebParts(XElement web, string pageUrl, bool all)
        {
            XNamespace wpp = Services["WebPartPages"];
            var parts = PageFile(web, pageUrl).Elements(Sp + "WebParts").Elements().ToList();
            var result = new XElement(wpp + "WebParts", parts.Where(p => all || p.Name.Namespace != WebPartV3));
            int skipped = parts.Count(p => p.Name.Namespace == WebPartV3);
            if (!all && skipped > 0) result.Add(new XComment(skipped + " web part(s) of schema version 3 cannot be returned by GetWebPartProperties; call GetWebPartProperties2."));
            return result;
        }
    }
}
