// Stand-in for the Exchange Online calls the 090 connector makes, under /exchange/: the OAuth token endpoint (also
// reached, with authorize, as the sign-in authority /adfs/oauth2/... over https), Microsoft Graph v1.0 reads (users, mail folders, child
// folders, messages, one folder, one message, message search by $filter) under graph/, and the EWS operations of the
// EWS stand-in (FindFolder, CreateFolder, GetFolder, UpdateFolder, DeleteFolder, CreateItem, GetItem, DeleteItem,
// MoveItem) at EWS/Exchange.asmx. Users are read from exchange/users/<id>.json; each mailbox keeps its folders and
// messages (MIME as .eml) as files. Graph ids are EWS ids with '-' for '/' and '_' for '+'.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PlatformApis
{
    public class ExchangeApi
    {
        private static readonly string[] WellKnown = { "msgfolderroot", "inbox", "drafts", "deleteditems" };
        private readonly PlatformApiServer _server;

        public ExchangeApi(PlatformApiServer server) { _server = server; }

        public Reply Handle(ApiCall call)
        {
            var path = string.Join("/", call.Segments.Skip(1));
            if (path == "oauth2/token" && call.Method == "POST")
                return Token(call);
            if (!_server.IsAuthorized("exchange", call))
                return Reply.Json(new JObject { ["error"] = new JObject { ["code"] = "InvalidAuthenticationToken", ["message"] = "Access token is empty or invalid." } }.ToString(), 401);
            if (path.Equals("EWS/Exchange.asmx", StringComparison.OrdinalIgnoreCase))
                return Ews(Load(call.Text));
            if (path.StartsWith("graph/v1.0/"))
                return Graph(call, path.Substring("graph/v1.0/".Length));
            return Reply.Error(404, "no such call");
        }

        /// <summary>The sign-in authority (/adfs/oauth2/...): authorize answers the redirect with a code for the asked resource,
        /// token as below.</summary>
        public Reply Login(ApiCall call)
        {
            var path = string.Join("/", call.Segments.Skip(1));
            if (path == "oauth2/token" && call.Method == "POST")
                return Token(call);
            if (path != "oauth2/authorize" || string.IsNullOrEmpty(call.Query["client_id"]) || string.IsNullOrEmpty(call.Query["redirect_uri"]))
                return Reply.Error(400, "AADSTS900144: the request body must contain client_id and redirect_uri");
            var code = Guid.NewGuid().ToString("N");
            File.AppendAllLines(_server.Store("exchange", "codes"), new[] { code + "\t" + call.Query["resource"] });
            var reply = Reply.Empty(302);
            reply.Headers["Location"] = call.Query["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(call.Query["state"] ?? "");
            return reply;
        }

        /// <summary>The authority's token endpoint (/adfs/oauth2/token) and the connector's own refresh calls; a code's
        /// token is for the resource the code was asked for.</summary>
        public Reply Token(ApiCall call)
        {
            var form = call.Form;
            Dictionary<string, string> token;
            if (form["grant_type"] == "client_credentials" && !string.IsNullOrEmpty(form["client_id"]) && !string.IsNullOrEmpty(form["client_secret"]))
            {
                token = new Dictionary<string, string> { { "access_token", Guid.NewGuid().ToString("N") }, { "expires_in", "3600" } };
                File.AppendAllLines(_server.Store("exchange", "access_tokens"), new[] { token["access_token"] });
            }
            else
                token = _server.IssueToken("exchange", call);
            if (token == null)
                return Reply.Json(new JObject { ["error"] = "invalid_grant", ["error_description"] = "AADSTS70000: the grant is invalid or has expired" }.ToString(), 400);
            var answer = JObject.FromObject(token);
            answer["token_type"] = "Bearer";
            var codes = _server.Store("exchange", "codes");
            answer["resource"] = form["resource"] ?? (File.Exists(codes) ? File.ReadAllLines(codes) : new string[0])
                .Select(l => l.Split('\t')).Where(l => l[0] == form["code"]).Select(l => l[1]).FirstOrDefault();
            return Reply.Json(answer.ToString());
        }

        #region Graph

        private Reply Graph(ApiCall call, string path)
        {
            var top = int.TryParse(call.Query["$top"], out var t) ? t : 100;
            var skip = int.TryParse(call.Query["$skip"], out var s) ? s : 0;
            var select = call.Query["$select"];
            var context = "https://graph.microsoft.com/v1.0/$metadata#";
            Match m;
            if (path == "users")
            {
                var users = Users().ToList();
                return Page(call, users, context + "users(" + select + ")", top, skip);
            }
            if ((m = Regex.Match(path, @"^users\('([^']+)'\)$")).Success)
            {
                var user = Users().FirstOrDefault(u => (string)u["id"] == m.Groups[1].Value || string.Equals((string)u["mail"], m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                if (user == null) return NotFound("User");
                user["@odata.context"] = context + "users(" + select + ")/$entity";
                return Reply.Json(user.ToString());
            }
            if (!(m = Regex.Match(path, @"^(me|users\('([^']+)'\))/(.+)$")).Success)
                return Reply.Error(404, "no such resource");
            var box = m.Groups[2].Success ? m.Groups[2].Value : "me";
            var rest = m.Groups[3].Value;
            context += "users('" + box + "')/";
            if (rest == "mailFolders")
                return Page(call, Folders(box).Where(f => (string)f["parentFolderId"] == WellKnownId(box, "msgfolderroot")).Select(f => FolderJson(box, f)).ToList(), context + "mailFolders(" + select + ")", top, skip);
            if ((m = Regex.Match(rest, @"^mailFolders\('([^']+)'\)/(childFolders|messages)$")).Success)
            {
                var folderId = m.Groups[1].Value;
                if (ReadFolder(box, folderId) == null) return NotFound("Folder");
                context += "mailFolders('" + folderId + "')/" + m.Groups[2].Value + "(" + select;
                return m.Groups[2].Value == "childFolders"
                    ? Page(call, Folders(box).Where(f => (string)f["parentFolderId"] == folderId).Select(f => FolderJson(box, f)).ToList(), context + ")", top, skip)
                    : Page(call, Messages(box).Where(x => (string)x["parentFolderId"] == folderId).Select(x => MessageJson(box, x)).ToList(), context + ",attachments(size))", top, skip);
            }
            if ((m = Regex.Match(rest, @"^mailFolders/([^/]+)$")).Success)
            {
                var folder = ReadFolder(box, FolderKey(box, m.Groups[1].Value));
                if (folder == null) return NotFound("Folder");
                var json = FolderJson(box, folder);
                json["@odata.context"] = context + "mailFolders/$entity";
                return Reply.Json(json.ToString());
            }
            if ((m = Regex.Match(rest, @"^messages/([^/]+)$")).Success)
            {
                var message = ReadJson(MessagePath(box, m.Groups[1].Value, ".json"));
                if (message == null) return NotFound("Message");
                var json = MessageJson(box, message);
                json["@odata.context"] = context + "messages/$entity";
                return Reply.Json(json.ToString());
            }
            if (rest == "messages")
            {
                var filter = call.Query["$filter"] ?? "";
                return Page(call, Messages(box).Select(x => MessageJson(box, x)).Where(x => Matches(x, filter)).ToList(), context + "messages", top, skip);
            }
            return Reply.Error(404, "no such resource");
        }

        private static Reply Page(ApiCall call, List<JObject> items, string context, int top, int skip)
        {
            var answer = new JObject { ["@odata.context"] = context, ["value"] = new JArray(items.Skip(skip).Take(top)) };
            if (skip + top < items.Count)
            {
                var query = ApiCall.Parse(call.Request.Url.Query.TrimStart('?'));
                query["$skip"] = (skip + top).ToString();
                query["$top"] = top.ToString();
                answer["@odata.nextLink"] = call.Request.Url.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", query.AllKeys.Select(k => k + "=" + Uri.EscapeDataString(query[k])));
            }
            return Reply.Json(answer.ToString());
        }

        /// <summary>A $filter of comparisons ("lastModifiedDateTime Ge 2026-01-01T00:00:00Z") joined by And or Or.</summary>
        private static bool Matches(JObject item, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            var ors = Regex.Split(filter, @"\s+or\s+", RegexOptions.IgnoreCase);
            return ors.Any(or => Regex.Split(or, @"\s+and\s+", RegexOptions.IgnoreCase).All(cmp =>
            {
                var parts = Regex.Match(cmp.Trim(), @"^(\w+)\s+(\w+)\s+'?(.*?)'?$");
                if (!parts.Success) return false;
                var left = (string)item[parts.Groups[1].Value] ?? "";
                var right = parts.Groups[3].Value;
                var order = DateTime.TryParse(left, null, System.Globalization.DateTimeStyles.RoundtripKind, out var l) && DateTime.TryParse(right, null, System.Globalization.DateTimeStyles.RoundtripKind, out var r)
                    ? l.ToUniversalTime().CompareTo(r.ToUniversalTime()) : string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
                switch (parts.Groups[2].Value.ToLowerInvariant())
                {
                    case "eq": return order == 0;
                    case "ne": return order != 0;
                    case "gt": return order > 0;
                    case "ge": return order >= 0;
                    case "lt": return order < 0;
                    case "le": return order <= 0;
                    default: return false;
                }
            }));
        }

        private IEnumerable<JObject> Users()
        {
            var folder = Path.GetDirectoryName(_server.Store("exchange", "users", ".keep"));
            return Directory.GetFiles(folder, "*.json").OrderBy(f => f).Select(f => Load(File.ReadAllText(f)));
        }

        private JObject FolderJson(string box, JObject folder)
        {
            var id = (string)folder["id"];
            var messages = Messages(box).Where(x => (string)x["parentFolderId"] == id).ToList();
            return new JObject
            {
                ["id"] = id, ["displayName"] = folder["displayName"], ["parentFolderId"] = folder["parentFolderId"],
                ["childFolderCount"] = Folders(box).Count(f => (string)f["parentFolderId"] == id),
                ["unreadItemCount"] = messages.Count(x => (((int?)x["flags"] ?? 0) & 1) == 0), ["totalItemCount"] = messages.Count,
                ["singleValueExtendedProperties"] = new JArray(
                    new JObject { ["id"] = "SystemTime 0x3007", ["value"] = folder["created"] },
                    new JObject { ["id"] = "SystemTime 0x3008", ["value"] = folder["modified"] }),
            };
        }

        /// <summary>The Graph message of a stored one, its subject, addresses, date and body read from its MIME headers.</summary>
        private JObject MessageJson(string box, JObject message)
        {
            var mime = File.ReadAllText(MessagePath(box, (string)message["id"], ".eml"));
            var split = Regex.Match(mime, @"\r?\n\r?\n");
            var head = Regex.Replace(split.Success ? mime.Substring(0, split.Index) : mime, @"\r?\n[ \t]+", " ");
            var headers = head.Split('\n').Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
            string Header(string name) => headers.TryGetValue(name, out var v) ? v : "";
            JObject Address(string a) => new JObject { ["emailAddress"] = new JObject { ["address"] = Regex.Match(a, @"<([^>]+)>").Success ? Regex.Match(a, @"<([^>]+)>").Groups[1].Value : a.Trim() } };
            JArray Addresses(string list) => new JArray(list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Address));
            var sent = DateTime.TryParse(Header("Date"), out var d) ? d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") : (string)message["created"];
            return new JObject
            {
                ["id"] = message["id"], ["parentFolderId"] = message["parentFolderId"], ["subject"] = Header("Subject"), ["hasAttachments"] = false,
                ["createdDateTime"] = message["created"], ["lastModifiedDateTime"] = message["modified"], ["receivedDateTime"] = message["created"], ["sentDateTime"] = sent,
                ["isDraft"] = (string)message["parentFolderId"] == WellKnownId(box, "drafts"), ["isRead"] = (((int?)message["flags"] ?? 0) & 1) != 0, ["importance"] = "normal",
                ["body"] = new JObject { ["contentType"] = "text", ["content"] = split.Success ? mime.Substring(split.Index + split.Length) : "" },
                ["sender"] = Address(Header("From")), ["from"] = Address(Header("From")), ["toRecipients"] = Addresses(Header("To")),
                ["ccRecipients"] = Addresses(Header("Cc")), ["bccRecipients"] = new JArray(), ["replyTo"] = new JArray(), ["attachments"] = new JArray(),
            };
        }

        private static Reply NotFound(string what) => Reply.Json(new JObject { ["error"] = new JObject { ["code"] = "ErrorItemNotFound", ["message"] = what + " not found." } }.ToString(), 404);

        #endregion

        #region EWS

        private Reply Ews(JObject request)
        {
            var box = ((string)request["ImpersonatedUser"] ?? "me").ToLowerInvariant();
            if (box != "me" && !Users().Any(u => string.Equals((string)u["mail"], box, StringComparison.OrdinalIgnoreCase)))
                return EwsError("ErrorImpersonationFailed", "The account does not have permission to impersonate the requested user.");
            JObject folder, item;
            switch ((string)request["Operation"])
            {
                case "FindFolder":
                    var parent = FolderKey(box, (string)request["ParentFolderId"]);
                    return Reply.Json(new JObject
                    {
                        ["Folders"] = new JArray(Folders(box).Where(f => (string)f["parentFolderId"] == parent && (string)f["displayName"] == (string)request["Value"])
                            .Take((int?)request["MaxEntries"] ?? int.MaxValue).Select(EwsFolder))
                    }.ToString());
                case "CreateFolder":
                    parent = FolderKey(box, (string)request["ParentFolderId"]);
                    if (ReadFolder(box, parent) == null) return EwsError("ErrorParentFolderNotFound", "The parent folder doesn't exist.");
                    if (Folders(box).Any(f => (string)f["parentFolderId"] == parent && (string)f["displayName"] == (string)request["DisplayName"]))
                        return EwsError("ErrorFolderExists", "A folder with the specified name already exists.");
                    folder = NewFolder(box, parent, (string)request["DisplayName"], (string)request["FolderClass"]);
                    return Reply.Json(EwsFolder(folder).ToString());
                case "GetFolder":
                case "UpdateFolder":
                case "DeleteFolder":
                    folder = ReadFolder(box, FolderKey(box, (string)request["FolderId"]));
                    if (folder == null) return EwsError("ErrorFolderNotFound", "The specified folder could not be found in the store.");
                    if ((string)request["Operation"] == "UpdateFolder")
                    {
                        if (Folders(box).Any(f => (string)f["parentFolderId"] == (string)folder["parentFolderId"] && (string)f["displayName"] == (string)request["DisplayName"] && f["id"].ToString() != folder["id"].ToString()))
                            return EwsError("ErrorFolderSavePropertyError", "A folder with the specified name already exists.");
                        folder["displayName"] = request["DisplayName"];
                        SaveFolder(box, folder);
                    }
                    else if ((string)request["Operation"] == "DeleteFolder")
                    {
                        if ((string)request["DeleteType"] == "HardDelete")
                            DeleteFolderTree(box, (string)folder["id"]);
                        else
                        {
                            folder["parentFolderId"] = WellKnownId(box, "deleteditems");
                            SaveFolder(box, folder);
                        }
                    }
                    return Reply.Json(EwsFolder(folder).ToString());
                case "CreateItem":
                    parent = request["ParentFolderId"]?.Type == JTokenType.String ? FolderKey(box, (string)request["ParentFolderId"]) : WellKnownId(box, "drafts");
                    if (ReadFolder(box, parent) == null) return EwsError("ErrorFolderNotFound", "The specified folder could not be found in the store.");
                    item = new JObject { ["id"] = NewId(), ["parentFolderId"] = parent, ["flags"] = (int?)request["ExtendedProperties"]?["0x0E07"] ?? 0, ["created"] = Now(), ["modified"] = Now() };
                    File.WriteAllBytes(MessagePath(box, (string)item["id"], ".eml"), Convert.FromBase64String((string)request["MimeContent"] ?? ""));
                    File.WriteAllText(MessagePath(box, (string)item["id"], ".json"), item.ToString());
                    return Reply.Json(new JObject { ["Id"] = ToEws((string)item["id"]) }.ToString());
                case "GetItem":
                case "DeleteItem":
                case "MoveItem":
                    var key = ToGraph((string)request["ItemId"]);
                    item = ReadJson(MessagePath(box, key, ".json"));
                    if (item == null) return EwsError("ErrorItemNotFound", "The specified object was not found in the store.");
                    var answer = new JObject { ["Id"] = ToEws(key) };
                    if ((string)request["Operation"] == "GetItem" && (bool?)request["MimeContent"] == true)
                        answer["MimeContent"] = Convert.ToBase64String(File.ReadAllBytes(MessagePath(box, key, ".eml")));
                    if ((string)request["Operation"] == "DeleteItem" && (string)request["DeleteType"] == "HardDelete")
                    {
                        File.Delete(MessagePath(box, key, ".json"));
                        File.Delete(MessagePath(box, key, ".eml"));
                    }
                    else if ((string)request["Operation"] != "GetItem")
                    {
                        // a moved item gets a new id in its new folder
                        var to = (string)request["Operation"] == "MoveItem" ? FolderKey(box, (string)request["ToFolderId"]) : WellKnownId(box, "deleteditems");
                        if (ReadFolder(box, to) == null) return EwsError("ErrorToFolderNotFound", "The destination folder could not be found.");
                        var moved = NewId();
                        File.Move(MessagePath(box, key, ".eml"), MessagePath(box, moved, ".eml"));
                        File.Delete(MessagePath(box, key, ".json"));
                        item["id"] = moved;
                        item["parentFolderId"] = to;
                        item["modified"] = Now();
                        File.WriteAllText(MessagePath(box, moved, ".json"), item.ToString());
                        answer["Id"] = ToEws(moved);
                    }
                    return Reply.Json(answer.ToString());
                default:
                    return EwsError("ErrorInvalidRequest", "The request is invalid.");
            }
        }

        private static JObject EwsFolder(JObject folder) => new JObject { ["Id"] = ToEws((string)folder["id"]), ["DisplayName"] = folder["displayName"], ["FolderClass"] = folder["folderClass"] };

        private static Reply EwsError(string code, string message) => Reply.Json(new JObject { ["ResponseCode"] = code, ["MessageText"] = message }.ToString(), 500);

        private void DeleteFolderTree(string box, string id)
        {
            foreach (var child in Folders(box).Where(f => (string)f["parentFolderId"] == id).ToList())
                DeleteFolderTree(box, (string)child["id"]);
            foreach (var message in Messages(box).Where(x => (string)x["parentFolderId"] == id).ToList())
            {
                File.Delete(MessagePath(box, (string)message["id"], ".json"));
                File.Delete(MessagePath(box, (string)message["id"], ".eml"));
            }
            File.Delete(FolderPath(box, id));
        }

        #endregion

        #region Mailbox store

        private static string NewId() => ToGraph("AAMk" + Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('='));
        private static string ToEws(string graphId) => graphId.Replace("-", "/").Replace("_", "+");
        private static string ToGraph(string ewsId) => ewsId.Replace("/", "-").Replace("+", "_");
        private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");

        private string Box(string box, params string[] parts) => _server.Store("exchange", new[] { "mailboxes", box.ToLowerInvariant() }.Concat(parts).ToArray());
        private string FolderPath(string box, string id) => Box(box, "folders", id + ".json");
        private string MessagePath(string box, string id, string extension) => Box(box, "messages", ToGraph(id) + extension);

        private static JObject ReadJson(string path) => File.Exists(path) ? Load(File.ReadAllText(path)) : null;
        // dates stay the strings they were written as
        private static JObject Load(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(json, new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
        private JObject ReadFolder(string box, string id) => id == null ? null : ReadJson(FolderPath(box, ToGraph(id)));
        private void SaveFolder(string box, JObject folder)
        {
            folder["modified"] = Now();
            File.WriteAllText(FolderPath(box, (string)folder["id"]), folder.ToString());
        }

        private IEnumerable<JObject> Folders(string box)
        {
            WellKnownId(box, "msgfolderroot");
            return Directory.GetFiles(Path.GetDirectoryName(FolderPath(box, "x")), "*.json").Select(f => Load(File.ReadAllText(f))).OrderBy(f => (string)f["created"]).ThenBy(f => (string)f["displayName"]);
        }

        private IEnumerable<JObject> Messages(string box)
            => Directory.GetFiles(Path.GetDirectoryName(MessagePath(box, "x", ".json")), "*.json").Select(f => Load(File.ReadAllText(f))).OrderBy(x => (string)x["created"]).ThenBy(x => (string)x["id"]);

        private JObject NewFolder(string box, string parent, string name, string folderClass)
        {
            var folder = new JObject { ["id"] = NewId(), ["displayName"] = name, ["parentFolderId"] = parent, ["folderClass"] = folderClass, ["created"] = Now() };
            SaveFolder(box, folder);
            return folder;
        }

        /// <summary>The id of a distinguished folder of the mailbox; the mailbox's root, Inbox, Drafts and Deleted Items are made on first use.</summary>
        private string WellKnownId(string box, string name)
        {
            var path = Box(box, "wellknown.json");
            var ids = ReadJson(path);
            if (ids == null)
            {
                ids = new JObject { ["msgfolderroot"] = NewFolder(box, null, "Top of Information Store", "IPF.Note")["id"] };
                foreach (var folder in new[] { "inbox:Inbox", "drafts:Drafts", "deleteditems:Deleted Items" }.Select(f => f.Split(':')))
                    ids[folder[0]] = NewFolder(box, (string)ids["msgfolderroot"], folder[1], "IPF.Note")["id"];
                File.WriteAllText(path, ids.ToString());
            }
            return (string)ids[name];
        }

        /// <summary>A folder's stored key from an EWS or Graph id or a distinguished folder name.</summary>
        private string FolderKey(string box, string id)
            => id == null ? null : WellKnown.Contains(id.ToLowerInvariant()) ? WellKnownId(box, id.ToLowerInvariant()) : ToGraph(id);

        #endregion
    }

    /// <summary>The https side of the stand-in (Azure AD's sign-in authority must be https for ADAL): a self-signed
    /// certificate for 127.0.0.1 where Mono's HttpListener looks for a port's certificate, trusted by this user (Mono's
    /// user store) while the server runs.</summary>
    public sealed class TlsEndpoint : IDisposable
    {
        private readonly Mono.Security.X509.X509Certificate _certificate;
        private const string Unit = "PlatformApis stand-in";

        public TlsEndpoint(int port)
        {
            var key = new System.Security.Cryptography.RSACryptoServiceProvider(2048);
            // a subject of its own (the store names a certificate by its subject), valid for a day
            var name = "CN=127.0.0.1, OU=" + Unit + " " + Guid.NewGuid().ToString("N");
            var builder = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(), IssuerName = name, SubjectName = name,
                NotBefore = DateTime.UtcNow.AddHours(-1), NotAfter = DateTime.UtcNow.AddDays(1), SubjectPublicKey = key, Hash = "SHA256",
            };
            var raw = builder.Sign(key);
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, port + ".cer"), raw);
            new Mono.Security.Authenticode.PrivateKey { RSA = key }.Save(Path.Combine(folder, port + ".pvk"));
            _certificate = new Mono.Security.X509.X509Certificate(raw);
            var trusted = Mono.Security.X509.X509StoreManager.NewCurrentUser.TrustedRoot;
            // drop the expired ones that stopped runs left behind
            foreach (Mono.Security.X509.X509Certificate old in trusted.Certificates)
                if (old.SubjectName.Contains("OU=" + Unit) && old.ValidUntil < DateTime.UtcNow)
                    trusted.Remove(old);
            trusted.Import(_certificate);
        }

        public void Dispose()
        {
            try { Mono.Security.X509.X509StoreManager.NewCurrentUser.TrustedRoot.Remove(_certificate); } catch (IOException) { }
        }
    }
}
