// Stand-in for the Google Drive v2 calls the 050 connector makes (under /google/): the OAuth token endpoint, files list
// with a q filter ('id' in parents, title = / contains, mimeType, trashed; joined by "and") and page tokens, get, media
// download, parents, create folder, rename (PATCH), trash, delete, resumable and in-place upload, about (quota) and
// the multipart batch endpoint. Each item is kept as its metadata (JSON) and content in the data folder. Directory users
// (directory/<email>.json) and Gmail messages (gmail/<user>/<id>.json, their labels from labelIds) are read from there too.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PlatformApis
{
    public class GoogleApi
    {
        private const long Allocated = 15L * 1024 * 1024 * 1024;
        private const string FolderType = "application/vnd.google-apps.folder";
        private static readonly object Sync = new object();
        private static readonly Regex Term = new Regex(@"^\s*(?:'(?<v>(?:\\.|[^'\\])*)'\s+in\s+parents|(?<f>\w+)\s*(?<op>!=|=|contains)\s*(?:'(?<v>(?:\\.|[^'\\])*)'|(?<b>true|false)))\s*$", RegexOptions.IgnoreCase);
        private readonly PlatformApiServer _server;

        public GoogleApi(PlatformApiServer server) { _server = server; }

        public Reply Handle(ApiCall call)
        {
            var path = string.Join("/", call.Segments.Skip(1));
            if (path == "oauth2/v4/token" && call.Method == "POST")
            {
                var token = _server.IssueToken("google", call);
                return token == null ? Reply.Json(new JObject { ["error"] = "invalid_grant", ["error_description"] = "Bad Request" }.ToString(), 400)
                    : Reply.Json(new JObject { ["access_token"] = token["access_token"], ["refresh_token"] = token["refresh_token"], ["expires_in"] = int.Parse(token["expires_in"]), ["token_type"] = "Bearer" }.ToString());
            }
            if (path == "batch" && call.Method == "POST")
                return Batch(call);
            if (!_server.IsAuthorized("google", call))
                return Error(401, "Invalid Credentials");
            lock (Sync)
                return Drive(call.Method, path, call.Query, call.Text, call.Body);
        }

        private Reply Drive(string method, string path, NameValueCollection query, string body, byte[] bytes)
        {
            var seg = path.Split('/');
            if (path == "drive/v2/about" && method == "GET")
            {
                var used = Directory.GetFiles(Folder("content")).Sum(f => new FileInfo(f).Length);
                return Reply.Json(new JObject
                {
                    ["kind"] = "drive#about", ["name"] = "Stand-in User", ["rootFolderId"] = "root",
                    ["user"] = new JObject { ["kind"] = "drive#user", ["displayName"] = "Stand-in User", ["permissionId"] = "0001", ["emailAddress"] = "standin@example.test" },
                    ["quotaBytesTotal"] = Allocated.ToString(), ["quotaBytesUsedAggregate"] = used.ToString(),
                }.ToString());
            }
            if (path == "drive/v2/files" && method == "GET")
                return List(query);
            if (path.StartsWith("admin/directory/v1/users") && method == "GET")
                return Users(seg.Length > 4 ? seg[4] : null, query);
            if (seg.Length >= 5 && path.StartsWith("gmail/v1/users/") && method == "GET")
                return Gmail(seg, query);
            if (path == "drive/v2/files" && method == "POST")
            {
                var meta = JObject.Parse(body);
                return Reply.Json(Create((string)meta["title"], ParentOf(meta), (string)meta["mimeType"] ?? FolderType, null).ToString());
            }
            if (path == "upload/drive/v2/files" && query["uploadType"] == "resumable")
            {
                if (method == "POST")
                {
                    var id = Guid.NewGuid().ToString("N");
                    File.WriteAllText(Path.Combine(Folder("uploads"), id), body);
                    return new Reply { Headers = { { "X-GUploader-UploadID", id } } };
                }
                var pending = Path.Combine(Folder("uploads"), Path.GetFileName(query["upload_id"] ?? ""));
                if (method != "PUT" || !File.Exists(pending))
                    return Error(404, "Upload session not found");
                var meta = JObject.Parse(File.ReadAllText(pending));
                File.Delete(pending);
                return Reply.Json(Create((string)meta["title"], ParentOf(meta), "application/octet-stream", bytes).ToString());
            }
            if (seg.Length == 5 && path.StartsWith("upload/drive/v2/files/") && method == "PUT")
            {
                var item = Load(seg[4]);
                if (item == null) return Error(404, "File not found: " + seg[4]);
                return Reply.Json(Write(item, bytes).ToString());
            }
            if (seg.Length < 4 || !path.StartsWith("drive/v2/files/"))
                return Error(404, "Not Found");
            var file = Load(seg[3]);
            if (file == null)
                return Error(404, "File not found: " + seg[3]);
            if (seg.Length == 4 && method == "GET" && query["alt"] == "media")
                return new Reply { ContentType = "application/octet-stream", Body = File.ReadAllBytes(Content((string)file["id"])) };
            if (seg.Length == 4 && method == "GET")
                return Reply.Json(file.ToString());
            if (seg.Length == 4 && method == "PATCH")
            {
                var change = JObject.Parse(body);
                if (change["title"] != null) file["title"] = (string)change["title"];
                return Reply.Json(Save(file).ToString());
            }
            if (seg.Length == 4 && method == "DELETE")
            {
                foreach (var id in Tree((string)file["id"]))
                {
                    File.Delete(Meta(id));
                    if (File.Exists(Content(id))) File.Delete(Content(id));
                }
                return Reply.Empty(204);
            }
            if (seg.Length == 5 && seg[4] == "trash" && method == "POST")
            {
                file["labels"]["trashed"] = true;
                return Reply.Json(Save(file).ToString());
            }
            if (seg.Length == 5 && seg[4] == "parents" && method == "GET")
                return Reply.Json(new JObject { ["kind"] = "drive#parentList", ["items"] = file["parents"] }.ToString());
            return Error(404, "Not Found");
        }

        private Reply List(NameValueCollection query)
        {
            var filters = new List<Func<JObject, bool>>();
            var q = (query["q"] ?? "").Trim();
            while (q.StartsWith("(") && q.EndsWith(")")) q = q.Substring(1, q.Length - 2);
            foreach (var text in Regex.Split(q, @"\s+and\s+(?=(?:[^']*'[^']*')*[^']*$)", RegexOptions.IgnoreCase).Where(t => t.Trim().Length > 0))
            {
                var m = Term.Match(text.Trim('(', ')', ' '));
                if (!m.Success) return Error(400, "Invalid Value: " + text);
                var value = Regex.Unescape(m.Groups["v"].Value);
                var field = m.Groups["f"].Value;
                var op = m.Groups["op"].Value.ToLowerInvariant();
                if (!m.Groups["f"].Success)
                    filters.Add(f => f["parents"].Any(p => (string)p["id"] == value));
                else if (field == "trashed")
                    filters.Add(f => (bool)f["labels"]["trashed"] == (m.Groups["b"].Value.ToLowerInvariant() == "true") == (op == "="));
                else if (field == "title" || field == "mimeType")
                    filters.Add(f => op == "contains" ? ((string)f[field]).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0 : ((string)f[field] == value) == (op == "="));
                else
                    return Error(400, "Invalid Value: " + text);
            }
            int.TryParse(query["maxResults"], out var max);
            if (max <= 0) max = 1000;
            int.TryParse(query["pageToken"], out var skip);
            var all = Directory.GetFiles(Folder("drive")).Select(f => JObject.Parse(File.ReadAllText(f)))
                .Where(f => (string)f["id"] != "root" && filters.All(x => x(f))).OrderBy(f => (string)f["title"], StringComparer.Ordinal).ToList();
            var answer = new JObject { ["kind"] = "drive#fileList", ["items"] = new JArray(all.Skip(skip).Take(max)) };
            if (skip + max < all.Count) answer["nextPageToken"] = (skip + max).ToString();
            return Reply.Json(answer.ToString());
        }

        private Reply Users(string email, NameValueCollection query)
        {
            var users = Directory.GetFiles(Folder("directory"), "*.json").Select(f => JObject.Parse(File.ReadAllText(f))).ToList();
            if (email != null)
            {
                var user = users.FirstOrDefault(u => string.Equals((string)u["primaryEmail"], email, StringComparison.OrdinalIgnoreCase) || (string)u["id"] == email);
                return user == null ? Error(404, "Resource Not Found: userKey") : Reply.Json(user.ToString());
            }
            var domain = query["domain"] ?? "";
            var deleted = string.Equals(query["showDeleted"], "true", StringComparison.OrdinalIgnoreCase);
            var name = (query["query"] ?? "").StartsWith("name:") ? query["query"].Substring(5) : null;
            var found = users.Where(u => ((string)u["primaryEmail"]).EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase) && (u["deletionTime"] != null) == deleted
                && (name == null || ((string)u["name"]["fullName"]).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(u => (string)u["primaryEmail"]).ToList();
            return Reply.Json(Page(new JObject { ["kind"] = "admin#directory#users" }, "users", found, query).ToString());
        }

        private Reply Gmail(string[] seg, NameValueCollection query)
        {
            var folder = Path.Combine(Folder("gmail"), Path.GetFileName(seg[3]));
            var messages = (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : new string[0]).Select(f => JObject.Parse(File.ReadAllText(f)))
                .Where(m => !string.Equals(query["includeSpamTrash"], "false", StringComparison.OrdinalIgnoreCase) || !m["labelIds"].Any(l => (string)l == "SPAM" || (string)l == "TRASH"))
                .OrderBy(m => (string)m["id"], StringComparer.Ordinal).ToList();
            if (seg.Length == 5 && seg[4] == "labels")
                return Reply.Json(new JObject
                {
                    ["labels"] = new JArray(messages.SelectMany(m => m["labelIds"].Select(l => (string)l)).Distinct().OrderBy(l => l, StringComparer.Ordinal).Select(l => new JObject
                    {
                        ["id"] = l, ["name"] = l, ["type"] = l == l.ToUpperInvariant() ? "system" : "user",
                        ["messagesTotal"] = messages.Count(m => m["labelIds"].Any(x => (string)x == l)),
                        ["messagesUnread"] = messages.Count(m => m["labelIds"].Any(x => (string)x == l) && m["labelIds"].Any(x => (string)x == "UNREAD")),
                    })),
                }.ToString());
            if (seg.Length == 5 && seg[4] == "messages")
            {
                var list = Page(new JObject { ["resultSizeEstimate"] = messages.Count }, "messages", messages.Select(m => new JObject { ["id"] = m["id"], ["threadId"] = m["threadId"] ?? m["id"] }).ToList(), query);
                return Reply.Json(list.ToString());
            }
            var message = seg.Length >= 6 && seg[4] == "messages" ? messages.FirstOrDefault(m => (string)m["id"] == seg[5]) : null;
            if (message == null)
                return Error(404, "Requested entity was not found.");
            if (seg.Length == 6)
                return Reply.Json(message.ToString());
            var body = seg.Length == 8 && seg[6] == "attachments" ? message.SelectTokens("payload.parts[*].body").FirstOrDefault(b => (string)b["attachmentId"] == seg[7]) : null;
            return body == null ? Error(404, "Requested entity was not found.") : Reply.Json(new JObject { ["size"] = body["size"] }.ToString());
        }

        private static JObject Page(JObject answer, string name, List<JObject> items, NameValueCollection query)
        {
            int.TryParse(query["maxResults"], out var max);
            if (max <= 0) max = 100;
            int.TryParse(query["pageToken"], out var skip);
            answer[name] = new JArray(items.Skip(skip).Take(max));
            if (skip + max < items.Count) answer["nextPageToken"] = (skip + max).ToString();
            return answer;
        }

        /// <summary>The batch endpoint: each application/http part is run as its own call, answered in a part with Content-ID response-N.</summary>
        private Reply Batch(ApiCall call)
        {
            var boundary = Regex.Match(call.Request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            if (boundary.Length == 0) return Error(400, "No multipart boundary");
            var answer = new StringBuilder();
            var outBoundary = "batch_" + Guid.NewGuid().ToString("N");
            foreach (var part in call.Text.Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1).Where(p => !p.StartsWith("--")))
            {
                var id = Regex.Match(part, @"Content-ID:\s*<?([^>\r\n]+)>?", RegexOptions.IgnoreCase).Groups[1].Value;
                var line = Regex.Match(part, @"^(GET|POST|PUT|PATCH|DELETE) (\S+) HTTP/1\.1\r?\n((?:.+\r?\n)*)\r?\n", RegexOptions.Multiline);
                Reply reply;
                if (!line.Success) reply = Error(400, "Bad part");
                else
                {
                    var token = Regex.Match(line.Groups[3].Value, @"^Authorization:\s*Bearer\s+(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
                    var body = part.Substring(line.Index + line.Length).TrimEnd('\r', '\n');
                    var target = new Uri(new Uri("http://127.0.0.1/"), line.Groups[2].Value);
                    var segments = target.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).Skip(1);
                    if (!_server.IsAuthorized("google", token)) reply = Error(401, "Invalid Credentials");
                    else lock (Sync) reply = Drive(line.Groups[1].Value, string.Join("/", segments), ApiCall.Parse(target.Query.TrimStart('?')), body, Encoding.UTF8.GetBytes(body));
                }
                answer.Append("--").Append(outBoundary).Append("\r\nContent-Type: application/http\r\nContent-ID: <response-").Append(id).Append(">\r\n\r\n")
                    .Append("HTTP/1.1 ").Append(reply.Status).Append(reply.Status < 300 ? " OK" : " Error").Append("\r\nContent-Type: ").Append(reply.ContentType)
                    .Append("\r\n\r\n").Append(Encoding.UTF8.GetString(reply.Body)).Append("\r\n");
            }
            answer.Append("--").Append(outBoundary).Append("--\r\n");
            return new Reply { ContentType = "multipart/mixed; boundary=" + outBoundary, Body = Encoding.UTF8.GetBytes(answer.ToString()) };
        }

        private JObject Create(string title, string parent, string mimeType, byte[] content)
        {
            var now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            var id = Guid.NewGuid().ToString("N").Substring(0, 16);
            var file = new JObject
            {
                ["kind"] = "drive#file", ["id"] = id, ["title"] = title, ["mimeType"] = mimeType, ["createdDate"] = now, ["modifiedDate"] = now,
                ["parents"] = new JArray(new JObject { ["kind"] = "drive#parentReference", ["id"] = parent, ["isRoot"] = parent == "root" }),
                ["labels"] = new JObject { ["trashed"] = false }, ["shared"] = false,
                ["owners"] = new JArray(new JObject { ["kind"] = "drive#user", ["emailAddress"] = "standin@example.test" }),
                ["lastModifyingUser"] = new JObject { ["kind"] = "drive#user", ["emailAddress"] = "standin@example.test" },
            };
            if (mimeType == FolderType)
                return Save(file);
            file["fileExtension"] = Path.GetExtension(title ?? "").TrimStart('.');
            return Write(file, content ?? new byte[0]);
        }

        private JObject Write(JObject file, byte[] content)
        {
            File.WriteAllBytes(Content((string)file["id"]), content);
            file["fileSize"] = content.Length.ToString();
            file["modifiedDate"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            file["downloadUrl"] = "https://127.0.0.1/google/drive/v2/files/" + file["id"] + "?alt=media";
            return Save(file);
        }

        private JObject Load(string id)
        {
            if (id == "root" && !File.Exists(Meta(id)))
                Save(new JObject
                {
                    ["kind"] = "drive#file", ["id"] = "root", ["title"] = "My Drive", ["mimeType"] = FolderType, ["createdDate"] = "2020-01-01T00:00:00.000Z",
                    ["modifiedDate"] = "2020-01-01T00:00:00.000Z", ["parents"] = new JArray(), ["labels"] = new JObject { ["trashed"] = false },
                });
            return File.Exists(Meta(id)) ? JObject.Parse(File.ReadAllText(Meta(id))) : null;
        }

        private JObject Save(JObject file)
        {
            File.WriteAllText(Meta((string)file["id"]), file.ToString());
            return file;
        }

        /// <summary>The item and everything below it.</summary>
        private IEnumerable<string> Tree(string id)
            => new[] { id }.Concat(Directory.GetFiles(Folder("drive")).Select(f => JObject.Parse(File.ReadAllText(f)))
                .Where(f => f["parents"].Any(p => (string)p["id"] == id)).SelectMany(f => Tree((string)f["id"]))).ToList();

        private static string ParentOf(JObject meta) => (string)meta["parents"]?.FirstOrDefault()?["id"] ?? "root";
        private string Folder(string name) => Path.GetDirectoryName(_server.Store("google", name, ".keep"));
        private string Meta(string id) => Path.Combine(Folder("drive"), Path.GetFileName(id) + ".json");
        private string Content(string id) => Path.Combine(Folder("content"), Path.GetFileName(id));

        private static Reply Error(int status, string message)
            => Reply.Json(new JObject { ["error"] = new JObject { ["code"] = status, ["message"] = message, ["errors"] = new JArray(new JObject { ["reason"] = status == 401 ? "authError" : "invalid", ["message"] = message }) } }.ToString(), status);
    }
}
