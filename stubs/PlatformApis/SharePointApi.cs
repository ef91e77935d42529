// Stand-in for SharePoint Online / OneDrive for Business as the 088 connector calls it (under /sharepoint/), with the
// tokens of the Office 365 sign-in stand-in (/adfs): the Office 365 discovery of the tenant's services
// (discovery/v2.0/me/services), the client object model's batches (<site>/_vti_bin/client.svc/
// ProcessQuery, in the JSON form of stubs/Microsoft.SharePoint.Client), the drive quota (<site>/_api/v1.0/drive) and a
// file's content (<site>/_api/web/GetFileByServerRelativeUrl('..')/$value).
// A site is /sharepoint/personal/<name> or /sharepoint/sites/<name>, made on first use with one library "Documents".
// Files and folders are kept as a tree on disk under sharepoint/files (by server-relative URL); a library keeps its item
// ids and folder titles in .list.json; deleted items go to the site's .recycle folder; chunked uploads to .uploads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace PlatformApis
{
    public class SharePointApi
    {
        internal const long Allocated = 1024L * 1024 * 1024;
        internal const string Login = "standin@example.test";
        // the Office 365 sign-in (the /adfs authority, see ExchangeApi) issues the tokens of SharePoint and Graph too
        internal const string SignIn = "exchange";
        private const int FileNotFound = -2147024894, Conflict = -2130575257, FolderConflict = -2130245363;
        private static readonly object Sync = new object();
        private readonly PlatformApiServer _server;

        public SharePointApi(PlatformApiServer server) { _server = server; }

        internal string Root => _server.Store("sharepoint", "files", ".root").Replace(Path.DirectorySeparatorChar + ".root", "");

        public Reply Handle(ApiCall call)
        {
            var path = "/" + string.Join("/", call.Segments);
            if (!_server.IsAuthorized(SignIn, call))
                return Reply.Json(new JObject { ["error"] = new JObject { ["code"] = "InvalidAuthenticationToken", ["message"] = "Access token is empty or invalid." } }.ToString(), 401);
            if (path == "/sharepoint/discovery/v2.0/me/services" && call.Method == "GET")
                return Reply.Json(new JObject { ["value"] = new JArray(new JObject { ["capability"] = "MyFiles", ["serviceResourceId"] = call.Request.Url.GetLeftPart(UriPartial.Authority) + "/sharepoint/" }) }.ToString());
            lock (Sync)
            {
                var vti = path.IndexOf("/_vti_bin/client.svc/ProcessQuery", StringComparison.OrdinalIgnoreCase);
                if (vti > 0 && call.Method == "POST")
                    return Reply.Json(new Batch(this, Web(path.Substring(0, vti)), call.Request.Url).Run(JObject.Parse(call.Text)).ToString());
                var api = path.IndexOf("/_api/", StringComparison.OrdinalIgnoreCase);
                if (api > 0 && call.Method == "GET")
                {
                    var web = Web(path.Substring(0, api));
                    var rest = path.Substring(api + 6);
                    if (rest == "v1.0/drive" || rest == "v1.0/me/drive")
                    {
                        var used = Directory.GetFiles(Local(web), "*", SearchOption.AllDirectories).Where(f => !f.Contains(Path.DirectorySeparatorChar + ".")).Sum(f => new FileInfo(f).Length);
                        return Reply.Json(new JObject
                        {
                            ["id"] = "b!" + Guid(web).ToString("N"), ["driveType"] = "business",
                            ["owner"] = new JObject { ["user"] = new JObject { ["displayName"] = "Stand In" }, ["id"] = Guid(Login).ToString() },
                            ["quota"] = new JObject { ["total"] = Allocated, ["used"] = used, ["remaining"] = Allocated - used, ["deleted"] = 0, ["state"] = "normal" },
                        }.ToString());
                    }
                    const string byUrl = "web/GetFileByServerRelativeUrl('";
                    if (rest.StartsWith(byUrl) && rest.EndsWith("')/$value"))
                    {
                        var file = Local(rest.Substring(byUrl.Length, rest.Length - byUrl.Length - 9).Replace("''", "'"));
                        return File.Exists(file) ? new Reply { ContentType = "application/octet-stream", Body = File.ReadAllBytes(file) } : Reply.Error(404, "File Not Found.");
                    }
                }
            }
            return Reply.Error(404, "unknown endpoint " + path);
        }

        /// <summary>The site (web) whose server-relative URL is given, made with its library on first use.</summary>
        internal string Web(string rel)
        {
            rel = "/" + rel.Trim('/');
            var library = Path.Combine(Local(rel), "Documents");
            if (!System.IO.File.Exists(Path.Combine(library, ".list.json")))
            {
                Directory.CreateDirectory(library);
                System.IO.File.WriteAllText(Path.Combine(library, ".list.json"), new JObject { ["Title"] = "Documents", ["Next"] = 1, ["Ids"] = new JObject(), ["Titles"] = new JObject() }.ToString());
            }
            return rel;
        }

        internal string Local(string rel) => Path.Combine(Root, Uri.UnescapeDataString(rel ?? "").Trim('/').Replace('/', Path.DirectorySeparatorChar));
        internal string Rel(string local) => "/" + local.Substring(Root.Length).Trim(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
        internal static Guid Guid(string text) => new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text.ToLowerInvariant())));

        internal class SPError : Exception
        {
            public SPError(string message, int code = -1, string type = "Microsoft.SharePoint.SPException") : base(message) { Code = code; Type = type; }
            public int Code { get; }
            public string Type { get; }
        }

        // the objects a batch addresses
        private class WebN { public string Rel; }
        private class SiteN { public WebN Web; }
        private class ListN { public string Rel; }
        private class FolderN { public string Rel; }
        private class FileN { public string Rel; }
        private class ItemN { public string Rel; }
        private class UserN { public string Login; }
        private class PersonN { public string Account; }
        private class RecycleN { public string Web; public string Id; }
        private class Named { public string Kind; public object Of; }
        private class Coll { public IList<object> Items = new List<object>(); public JObject Extra = new JObject(); }

        /// <summary>One ProcessQuery request: its operations in order, their results kept for later {"ref":id} paths.</summary>
        private class Batch
        {
            private readonly SharePointApi _api;
            private readonly string _web;
            private readonly Uri _url;
            private readonly Dictionary<int, object> _refs = new Dictionary<int, object>();

            public Batch(SharePointApi api, string web, Uri url) { _api = api; _web = web; _url = url; }

            public JObject Run(JObject body)
            {
                var results = new JObject();
                var answer = new JObject { ["results"] = results };
                try
                {
                    foreach (JObject op in (JArray)body["ops"])
                    {
                        var id = (int)op["id"];
                        var target = Eval((JObject)op["p"]);
                        if ((string)op["k"] == "load")
                        {
                            results[id.ToString()] = Serialize(target, ((JArray)op["x"]).Select(x => (string)x).ToList());
                            continue;
                        }
                        var value = Call(target, (string)op["m"], (JArray)op["a"], true);
                        _refs[id] = value;
                        results[id.ToString()] = value == null ? JValue.CreateNull() : value is JToken t ? t : Serialize(value, new List<string>());
                    }
                }
                catch (SPError e)
                {
                    answer["error"] = new JObject { ["message"] = e.Message, ["code"] = e.Code, ["type"] = e.Type };
                }
                catch (Exception e) when (!(e is SPError))
                {
                    answer["error"] = new JObject { ["message"] = e.ToString(), ["code"] = -2146232832, ["type"] = e.GetType().FullName };
                }
                return answer;
            }

            private object Eval(JObject p)
            {
                if (p["ref"] != null) return _refs[(int)p["ref"]];
                if (p["of"] != null)
                {
                    var of = Eval((JObject)p["of"]);
                    return p["prop"] != null ? Prop(of, (string)p["prop"]) : Call(of, (string)p["m"], (JArray)p["a"], false);
                }
                switch ((string)p["o"])
                {
                    case "web": return new WebN { Rel = _web };
                    case "site": return new SiteN { Web = new WebN { Rel = _web } };
                    case "webAt": return new WebN { Rel = (string)p["u"] };
                    case "list": return new ListN { Rel = (string)p["u"] };
                    case "folder": return new FolderN { Rel = (string)p["u"] };
                    case "file": return new FileN { Rel = (string)p["u"] };
                    case "item": return new ItemN { Rel = (string)p["u"] };
                    case "user": return new UserN { Login = (string)p["l"] };
                    case "person": return new PersonN { Account = (string)p["a"] };
                    case "recycle": return new RecycleN { Web = (string)p["w"], Id = (string)p["i"] };
                    case "people": case "tenant": return new Named { Kind = (string)p["o"] };
                }
                throw new SPError("The stand-in has no object " + p);
            }

            private object Prop(object of, string name)
            {
                switch (of)
                {
                    case SiteN s when name == "RootWeb": return s.Web;
                    case WebN w:
                        switch (name)
                        {
                            case "CurrentUser": case "Author": return new UserN { Login = Login };
                            case "RootFolder": return new FolderN { Rel = w.Rel };
                            case "Lists": return new Coll { Items = Directory.GetDirectories(_api.Local(w.Rel)).Where(d => System.IO.File.Exists(System.IO.Path.Combine(d, ".list.json"))).Select(d => (object)new ListN { Rel = _api.Rel(d) }).ToList() };
                            case "Webs": case "SiteGroups": case "RoleDefinitions": return new Coll();
                            case "RegionalSettings": return new Named { Kind = "regional" };
                        }
                        break;
                    case Named n when n.Kind == "regional" && name == "TimeZone": return new Named { Kind = "timezone" };
                    case ListN l when name == "RootFolder": return new FolderN { Rel = l.Rel };
                    case FolderN f:
                        if (name == "Files") return new Named { Kind = "files", Of = f };
                        if (name == "ListItemAllFields") return new ItemN { Rel = f.Rel };
                        break;
                    case FileN f:
                        switch (name)
                        {
                            case "ListItemAllFields": return new ItemN { Rel = f.Rel };
                            case "Author": case "ModifiedBy": return new UserN { Login = Login };
                            case "Versions": return new Coll();
                        }
                        break;
                    case ItemN i:
                        switch (name)
                        {
                            case "File": return new FileN { Rel = i.Rel };
                            case "ParentList": return new ListN { Rel = ListOf(i.Rel) };
                            case "RoleAssignments": return new Coll();
                        }
                        break;
                }
                throw new SPError("The stand-in has no property " + name + " of " + of.GetType().Name);
            }

            private object Call(object of, string m, JArray a, bool run)
            {
                switch (m)
                {
                    case "GetFileByServerRelativePath": return new FileN { Rel = Path(a[0]) };
                    case "GetFolderByServerRelativePath": return new FolderN { Rel = Path(a[0]) };
                    case "GetListUsingPath": case "GetList": return new ListN { Rel = ListOf(Path(a[0])) };
                    case "GetListItemUsingPath": return new ItemN { Rel = Path(a[0]) };
                    case "GetByTitle":
                        return ((Coll)Prop(new WebN { Rel = _web }, "Lists")).Items.Cast<ListN>().FirstOrDefault(l => (string)Meta(l.Rel)["Title"] == (string)a[0])
                            ?? throw new SPError("List '" + a[0] + "' does not exist at site with URL '" + _web + "'.", FileNotFound, "System.ArgumentException");
                    case "EnsureUser": return new UserN { Login = (string)a[0] };
                    case "GetPropertiesFor": return new PersonN { Account = (string)a[0] };
                    case "GetObjectSharingInformation": return new Named { Kind = "sharing" };
                    case "GetItems": return Items(((ListN)of).Rel, (JObject)a[0]);
                    case "GetRecycleBinItems":
                        var bin = Directory.CreateDirectory(System.IO.Path.Combine(_api.Local(_web), ".recycle")).FullName;
                        var deleted = Directory.GetFiles(bin, "*.json").Select(f => (object)new RecycleN { Web = _web, Id = System.IO.Path.GetFileNameWithoutExtension(f) });
                        return new Coll { Items = deleted.Take((int)a[1]).ToList() };
                    case "WebUrlFromFolderUrl":
                        var url = new Uri((string)a[0]);
                        return (JToken)(url.GetLeftPart(UriPartial.Authority) + "/" + string.Join("/", url.AbsolutePath.Trim('/').Split('/').Take(3)));
                    case "ResolvePrincipal":
                        return new JObject { ["LoginName"] = "i:0#.f|membership|" + a[0], ["Email"] = a[0], ["DisplayName"] = a[0], ["PrincipalType"] = 1 };
                    case "UTCToLocalTime": return a[0];
                }
                if (!run) throw new SPError("The stand-in has no method " + m);
                switch (m)
                {
                    case "AddItemUsingPath": return AddFolder((JObject)a[0]);
                    case "SetFieldValue":
                        var item = (ItemN)of;
                        if ((string)a[0] == "Title") { var meta = Meta(ListOf(item.Rel)); meta["Titles"][item.Rel] = a[1]; Save(ListOf(item.Rel), meta); }
                        return null;
                    case "Update": case "UpdateOverwriteVersion": case "SetSiteAdmin": return null;
                    case "Recycle": return (JToken)Recycle(((ItemN)of).Rel).ToString();
                    case "DeleteObject": Delete(((ItemN)of).Rel); return null;
                    case "MoveTo": return MoveTo(((FileN)of).Rel, (string)a[0], ((long)a[1] & 1) != 0);
                    case "OpenBinaryStream": return new JObject { ["$b64"] = Convert.ToBase64String(System.IO.File.ReadAllBytes(ExistingFile(((FileN)of).Rel))) };
                    case "AddUsingPath":
                        var target = Path(a[0]);
                        if (System.IO.File.Exists(_api.Local(target)) && !(bool)a[1]["Overwrite"])
                            throw new SPError("A file with the name " + target.TrimStart('/') + " already exists.", Conflict);
                        if (!Directory.Exists(System.IO.Path.GetDirectoryName(_api.Local(target)))) throw new SPError("File Not Found.", FileNotFound, "System.IO.FileNotFoundException");
                        System.IO.File.WriteAllBytes(_api.Local(target), Bytes(a[2]));
                        Id(target);
                        return new FileN { Rel = target };
                    case "StartUpload": case "ContinueUpload": case "FinishUpload":
                        var file = ExistingFile(((FileN)of).Rel);
                        var part = System.IO.Path.Combine(Directory.CreateDirectory(System.IO.Path.Combine(_api.Local(_web), ".uploads")).FullName, (string)a[0]);
                        var offset = m == "StartUpload" ? 0 : (long)a[1];
                        if ((System.IO.File.Exists(part) ? new FileInfo(part).Length : 0) != offset) throw new SPError("The upload offset " + offset + " does not match the uploaded length.", -2147018894);
                        using (var s = new FileStream(part, m == "StartUpload" ? FileMode.Create : FileMode.Append)) { var b = Bytes(a[m == "StartUpload" ? 1 : 2]); s.Write(b, 0, b.Length); }
                        if (m != "FinishUpload") return (JToken)new FileInfo(part).Length;
                        System.IO.File.Copy(part, file, true);
                        System.IO.File.Delete(part);
                        return new FileN { Rel = ((FileN)of).Rel };
                }
                throw new SPError("The stand-in does not support " + m);
            }

            private string Path(JToken url) => "/" + (Uri.TryCreate((string)url, UriKind.Absolute, out var abs) && abs.Scheme.StartsWith("http") ? Uri.UnescapeDataString(abs.AbsolutePath) : (string)url).Trim('/');

            private string ExistingFile(string rel)
            {
                var local = _api.Local(rel);
                if (!System.IO.File.Exists(local)) throw new SPError("File Not Found.", FileNotFound, "System.IO.FileNotFoundException");
                return local;
            }

            private static byte[] Bytes(JToken arg) => Convert.FromBase64String((string)arg["$b64"] ?? "");

            // the library holding a server-relative URL: the folder under the request's site with a .list.json
            private string ListOf(string rel)
            {
                if (rel.StartsWith(_web + "/", StringComparison.OrdinalIgnoreCase))
                {
                    var first = rel.Substring(_web.Length + 1).Split('/')[0];
                    var list = _web + "/" + first;
                    if (System.IO.File.Exists(System.IO.Path.Combine(_api.Local(list), ".list.json"))) return list;
                }
                throw new SPError("List does not exist.\n\nThe page you selected contains a list that does not exist.  It may have been deleted by another user.", FileNotFound, "System.IO.FileNotFoundException");
            }

            private JObject Meta(string list) => JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(_api.Local(list), ".list.json")));
            private void Save(string list, JObject meta) => System.IO.File.WriteAllText(System.IO.Path.Combine(_api.Local(list), ".list.json"), meta.ToString());

            private int Id(string rel)
            {
                var list = ListOf(rel);
                var meta = Meta(list);
                if (meta["Ids"][rel] == null)
                {
                    meta["Ids"][rel] = (int)meta["Next"];
                    meta["Next"] = (int)meta["Next"] + 1;
                    Save(list, meta);
                }
                return (int)meta["Ids"][rel];
            }

            private object AddFolder(JObject info)
            {
                var parent = Path(info["FolderPath"]);
                var rel = parent + "/" + (string)info["LeafName"];
                ListOf(rel);
                if (!Directory.Exists(_api.Local(parent))) throw new SPError("File Not Found.", FileNotFound, "System.IO.FileNotFoundException");
                if (Directory.Exists(_api.Local(rel)) || System.IO.File.Exists(_api.Local(rel)))
                    throw new SPError("A file or folder with the name " + rel.TrimStart('/') + " already exists.", FolderConflict);
                Directory.CreateDirectory(_api.Local(rel));
                Id(rel);
                return new ItemN { Rel = rel };
            }

            private Coll Items(string list, JObject query)
            {
                var view = XElement.Parse((string)query["ViewXml"] ?? "<View/>");
                var folder = (string)query["FolderServerRelativePath"] ?? (string)query["FolderServerRelativeUrl"];
                var recursive = ((string)view.Attribute("Scope") ?? "").StartsWith("Recursive");
                var root = _api.Local(string.IsNullOrEmpty(folder) ? list : Path(folder));
                if (!Directory.Exists(root)) throw new SPError("File Not Found.", FileNotFound, "System.IO.FileNotFoundException");
                var rows = Directory.GetFileSystemEntries(root, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Select(_api.Rel).Where(r => !r.Substring(list.Length).Split('/').Any(s => s.StartsWith(".")))
                    .Select(r => Tuple.Create(r, Fields(r))).ToList();
                var where = view.Element("Query")?.Element("Where")?.Elements().FirstOrDefault();
                if (where != null) rows = rows.Where(r => Match(where, r.Item2)).ToList();
                IOrderedEnumerable<Tuple<string, JObject>> sorted = null;
                foreach (var field in view.Element("Query")?.Element("OrderBy")?.Elements("FieldRef") ?? Enumerable.Empty<XElement>())
                {
                    var name = (string)field.Attribute("Name");
                    var asc = !string.Equals((string)field.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    Func<Tuple<string, JObject>, IComparable> key = r => Key(r.Item2[name]);
                    sorted = sorted == null ? (asc ? rows.OrderBy(key) : rows.OrderByDescending(key)) : (asc ? sorted.ThenBy(key) : sorted.ThenByDescending(key));
                }
                var ordered = (sorted ?? rows.OrderBy(r => (int)r.Item2["ID"])).ToList();
                var paging = (string)(query["ListItemCollectionPosition"] as JObject)?["PagingInfo"];
                var offset = paging != null && paging.StartsWith("Paged=TRUE&p_Offset=") ? int.Parse(paging.Substring(20)) : 0;
                var limit = int.TryParse((string)view.Element("RowLimit"), out var l) && l > 0 ? l : int.MaxValue;
                var page = ordered.Skip(offset).Take(limit).ToList();
                var coll = new Coll { Items = page.Select(r => (object)new ItemN { Rel = r.Item1 }).ToList() };
                coll.Extra["ListItemCollectionPosition"] = offset + page.Count < ordered.Count ? new JObject { ["PagingInfo"] = "Paged=TRUE&p_Offset=" + (offset + page.Count) } : (JToken)JValue.CreateNull();
                return coll;
            }

            private static IComparable Key(JToken value) => value == null || value.Type == JTokenType.Null ? "" : value.Type == JTokenType.Integer ? (IComparable)(long)value : ((string)value).ToLowerInvariant();

            private static bool Match(XElement e, JObject fields)
            {
                switch (e.Name.LocalName)
                {
                    case "And": return e.Elements().All(c => Match(c, fields));
                    case "Or": return e.Elements().Any(c => Match(c, fields));
                }
                var name = (string)e.Element("FieldRef")?.Attribute("Name");
                var expected = (string)e.Element("Value") ?? "";
                var token = fields[name ?? ""];
                var actual = token == null || token.Type == JTokenType.Null ? "" : token.Type == JTokenType.Date ? ((DateTime)token).ToString("yyyy-MM-ddTHH:mm:ssZ") : (string)token;
                if (name == "FileRef" || name == "FileDirRef") { actual = actual.TrimStart('/'); expected = expected.TrimStart('/'); }
                var numeric = long.TryParse(actual, out var a) & long.TryParse(expected, out var b);
                var cmp = numeric ? a.CompareTo(b) : string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
                switch (e.Name.LocalName)
                {
                    case "Eq": return cmp == 0;
                    case "Neq": return cmp != 0;
                    case "Gt": return cmp > 0;
                    case "Geq": return cmp >= 0;
                    case "Lt": return cmp < 0;
                    case "Leq": return cmp <= 0;
                    case "Contains": return actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                    case "BeginsWith": return actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                    case "IsNull": return actual.Length == 0;
                    case "IsNotNull": return actual.Length > 0;
                }
                throw new SPError("The stand-in cannot evaluate <" + e.Name.LocalName + "> in a CAML query.");
            }

            private JObject Fields(string rel)
            {
                var local = _api.Local(rel);
                var isFolder = Directory.Exists(local);
                if (!isFolder && !System.IO.File.Exists(local)) throw new SPError("Item does not exist. It may have been deleted by another user.", FileNotFound, "System.ArgumentException");
                var info = isFolder ? (FileSystemInfo)new DirectoryInfo(local) : new FileInfo(local);
                var leaf = info.Name;
                var user = new JObject { ["$type"] = "FieldUserValue", ["LookupId"] = 7, ["LookupValue"] = "Stand In", ["Email"] = Login };
                var title = Meta(ListOf(rel))["Titles"][rel];
                return new JObject
                {
                    ["ID"] = Id(rel), ["FileLeafRef"] = leaf, ["FileRef"] = rel, ["FileDirRef"] = rel.Substring(0, rel.LastIndexOf('/')), ["FSObjType"] = isFolder ? 1 : 0,
                    ["Title"] = title ?? (isFolder ? leaf : System.IO.Path.GetFileNameWithoutExtension(leaf)),
                    ["File_x0020_Size"] = isFolder ? "" : ((FileInfo)info).Length.ToString(), ["File_x0020_Type"] = isFolder ? "" : System.IO.Path.GetExtension(leaf).TrimStart('.'),
                    ["Created"] = info.CreationTimeUtc, ["Modified"] = info.LastWriteTimeUtc, ["Author"] = user, ["Editor"] = user.DeepClone(),
                };
            }

            private Guid Recycle(string rel)
            {
                var fields = Fields(rel);
                var id = System.Guid.NewGuid();
                var bin = Directory.CreateDirectory(System.IO.Path.Combine(_api.Local(_web), ".recycle")).FullName;
                var local = _api.Local(rel);
                var isFolder = Directory.Exists(local);
                var kept = System.IO.Path.Combine(Directory.CreateDirectory(System.IO.Path.Combine(bin, id.ToString())).FullName, System.IO.Path.GetFileName(local));
                if (isFolder) Directory.Move(local, kept); else System.IO.File.Move(local, kept);
                System.IO.File.WriteAllText(System.IO.Path.Combine(bin, id + ".json"), new JObject
                {
                    ["Id"] = id, ["Title"] = (string)fields["FileLeafRef"], ["LeafName"] = (string)fields["FileLeafRef"], ["DirName"] = ((string)fields["FileDirRef"]).TrimStart('/'),
                    ["Size"] = isFolder ? 0 : new FileInfo(kept).Length, ["DeletedDate"] = DateTime.UtcNow, ["ItemType"] = isFolder ? 5 : 1, ["ItemState"] = 1,
                }.ToString());
                Forget(rel);
                return id;
            }

            private void Delete(string rel)
            {
                Fields(rel);
                var local = _api.Local(rel);
                if (Directory.Exists(local)) Directory.Delete(local, true); else System.IO.File.Delete(local);
                Forget(rel);
            }

            private void Forget(string rel)
            {
                var list = ListOf(rel);
                var meta = Meta(list);
                foreach (var key in ((JObject)meta["Ids"]).Properties().Select(p => p.Name).Where(k => k == rel || k.StartsWith(rel + "/")).ToList())
                    ((JObject)meta["Ids"]).Remove(key);
                ((JObject)meta["Titles"]).Remove(rel);
                Save(list, meta);
            }

            private object MoveTo(string from, string to, bool overwrite)
            {
                var source = ExistingFile(from);
                to = Path(to);
                if (System.IO.File.Exists(_api.Local(to)))
                {
                    if (!overwrite) throw new SPError("A file with the name " + to.TrimStart('/') + " already exists.", Conflict);
                    System.IO.File.Delete(_api.Local(to));
                }
                var id = Id(from);
                System.IO.File.Move(source, _api.Local(to));
                var list = ListOf(from);
                var meta = Meta(list);
                ((JObject)meta["Ids"]).Remove(from);
                meta["Ids"][to] = id;
                Save(list, meta);
                return null;
            }

            private JToken Serialize(object node, List<string> chains)
            {
                if (node is Coll coll)
                {
                    var json = (JObject)coll.Extra.DeepClone();
                    json["_items"] = new JArray(coll.Items.Select(i => Serialize(i, chains)));
                    return json;
                }
                var props = Scalars(node);
                foreach (var group in chains.Where(c => c.Length > 0).GroupBy(c => c.Split('.')[0]))
                {
                    if (props[group.Key] != null) continue;
                    props[group.Key] = Serialize(Prop(node, group.Key), group.Select(c => c.Contains('.') ? c.Substring(c.IndexOf('.') + 1) : "").ToList());
                }
                return props;
            }

            private JObject Scalars(object node)
            {
                var full = new JObject { ["High"] = 2147483647L, ["Low"] = 4294967295L };
                switch (node)
                {
                    case WebN w:
                        var local = _api.Local(w.Rel);
                        return new JObject
                        {
                            ["_path"] = new JObject { ["o"] = "webAt", ["u"] = w.Rel }, ["Url"] = _url.GetLeftPart(UriPartial.Authority) + w.Rel, ["ServerRelativeUrl"] = w.Rel,
                            ["Title"] = w.Rel.Substring(w.Rel.LastIndexOf('/') + 1), ["Id"] = Guid(w.Rel), ["Description"] = "", ["Created"] = Directory.GetCreationTimeUtc(local),
                            ["LastItemModifiedDate"] = Directory.GetLastWriteTimeUtc(local), ["EffectiveBasePermissions"] = full,
                        };
                    case SiteN s: return new JObject { ["Url"] = _url.GetLeftPart(UriPartial.Authority) + s.Web.Rel, ["ServerRelativeUrl"] = s.Web.Rel };
                    case ListN l:
                        var meta = Meta(l.Rel);
                        return new JObject
                        {
                            ["_path"] = new JObject { ["o"] = "list", ["u"] = l.Rel }, ["Title"] = meta["Title"], ["Id"] = Guid(l.Rel), ["Description"] = "", ["Hidden"] = false,
                            ["BaseType"] = 1, ["BaseTemplate"] = 101, ["Created"] = Directory.GetCreationTimeUtc(_api.Local(l.Rel)),
                            ["LastItemModifiedDate"] = Directory.GetLastWriteTimeUtc(_api.Local(l.Rel)), ["EffectiveBasePermissions"] = full,
                        };
                    case FolderN f:
                        if (!Directory.Exists(_api.Local(f.Rel))) throw new SPError("File Not Found.", FileNotFound, "System.IO.FileNotFoundException");
                        return new JObject { ["_path"] = new JObject { ["o"] = "folder", ["u"] = f.Rel }, ["Name"] = f.Rel.Substring(f.Rel.LastIndexOf('/') + 1), ["ServerRelativeUrl"] = f.Rel, ["ServerRelativePath"] = new JObject { ["DecodedUrl"] = f.Rel } };
                    case FileN f:
                        var file = new FileInfo(ExistingFile(f.Rel));
                        return new JObject
                        {
                            ["_path"] = new JObject { ["o"] = "file", ["u"] = f.Rel }, ["Name"] = file.Name, ["Length"] = file.Length, ["TimeCreated"] = file.CreationTimeUtc,
                            ["TimeLastModified"] = file.LastWriteTimeUtc, ["ServerRelativeUrl"] = f.Rel, ["ServerRelativePath"] = new JObject { ["DecodedUrl"] = f.Rel },
                        };
                    case ItemN i:
                        var fields = Fields(i.Rel);
                        return new JObject { ["_path"] = new JObject { ["o"] = "item", ["u"] = i.Rel }, ["Id"] = fields["ID"], ["FileSystemObjectType"] = fields["FSObjType"], ["HasUniqueRoleAssignments"] = false, ["FieldValues"] = fields };
                    case UserN u:
                        var email = u.Login.Substring(u.Login.LastIndexOf('|') + 1);
                        return new JObject
                        {
                            ["_path"] = new JObject { ["o"] = "user", ["l"] = u.Login }, ["Id"] = email == Login ? 7 : Math.Abs(email.GetHashCode() % 1000) + 10, ["LoginName"] = "i:0#.f|membership|" + email,
                            ["Title"] = email == Login ? "Stand In" : email, ["Email"] = email, ["IsSiteAdmin"] = email == Login, ["PrincipalType"] = 1,
                        };
                    case PersonN p:
                        var account = p.Account.Substring(p.Account.LastIndexOf('|') + 1);
                        var personal = "/sharepoint/personal/" + account.Replace('@', '_').Replace('.', '_');
                        return new JObject
                        {
                            ["_path"] = new JObject { ["o"] = "person", ["a"] = p.Account }, ["AccountName"] = "i:0#.f|membership|" + account, ["DisplayName"] = account == Login ? "Stand In" : account,
                            ["Email"] = account, ["PersonalUrl"] = _url.GetLeftPart(UriPartial.Authority) + personal + "/", ["Title"] = "",
                            ["UserProfileProperties"] = new JObject { ["AccountName"] = "i:0#.f|membership|" + account, ["PersonalSpace"] = personal + "/", ["WorkEmail"] = account },
                        };
                    case RecycleN r:
                        var record = JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(_api.Local(r.Web), ".recycle", r.Id + ".json")));
                        record["_path"] = new JObject { ["o"] = "recycle", ["w"] = r.Web, ["i"] = r.Id };
                        return record;
                    case Named n when n.Kind == "sharing": return new JObject { ["SharingLinks"] = new JArray() };
                    case Named n: return new JObject();
                }
                throw new SPError("The stand-in cannot load " + node.GetType().Name);
            }
        }
    }
}
