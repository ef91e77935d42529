// Stand-in for the Box API v2 calls the 058 connector and its Box.V2 stand-in make (api and upload hosts both under /box/):
// the OAuth token endpoint, users (me, by id, enterprise list), folders (get, items with offset paging, create, update,
// delete, purge from trash, trash items), files (get, content, copy, update, delete, purge), uploads (new file, new
// version), search and the user events stream. Items are kept as JSON files by id, content beside them; a deleted item
// is marked trashed until purged; each change is appended to an events log read by stream position.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PlatformApis
{
    public class BoxApi
    {
        private const long SpaceAmount = 10L * 1024 * 1024 * 1024;
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private static readonly object Sync = new object();
        private readonly PlatformApiServer _server;

        public BoxApi(PlatformApiServer server) { _server = server; }

        public Reply Handle(ApiCall call)
        {
            var s = call.Segments.Skip(1).ToArray();
            var path = string.Join("/", s);
            if (path == "oauth2/token" && call.Method == "POST")
            {
                var token = _server.IssueToken("box", call);
                return token == null ? Reply.Json(new JObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid refresh token" }.ToString(), 400)
                    : Reply.Json(new JObject { ["access_token"] = token["access_token"], ["refresh_token"] = token["refresh_token"], ["expires_in"] = int.Parse(token["expires_in"]), ["token_type"] = "bearer" }.ToString());
            }
            if (!_server.IsAuthorized("box", call))
                return Reply.Json(new JObject { ["type"] = "error", ["status"] = 401, ["code"] = "unauthorized", ["message"] = "Unauthorized" }.ToString(), 401);
            var args = call.Body.Length > 0 && call.Text.TrimStart().StartsWith("{") ? JObject.Parse(call.Text) : new JObject();
            if (s.Length > 0 && s[0] == "api") s = s.Skip(1).ToArray();
            if (s.Length < 2 || s[0] != "2.0") return Reply.Error(404, "unknown endpoint " + path);
            lock (Sync)
            {
                EnsureRoot();
                var id = s.Length > 2 ? s[2] : null;
                switch (s[1] + (s.Length > 3 ? "/*/" + s[3] : s.Length > 2 ? "/*" : "") + ":" + call.Method)
                {
                    case "users/*:GET": return Reply.Json(User());
                    case "users:GET":
                        var filter = call.Query["filter_term"];
                        var users = new[] { User() }.Where(u => string.IsNullOrEmpty(filter) || ((string)u["login"]).StartsWith(filter, StringComparison.OrdinalIgnoreCase) || ((string)u["name"]).StartsWith(filter, StringComparison.OrdinalIgnoreCase));
                        return Page(users, call);
                    case "folders/*:GET":
                        if (id == "trash") return Reply.Error(404, "not found");
                        return Get(id, "folder");
                    case "folders/*/items:GET":
                        if (id == "trash") return Page(All().Where(i => (bool)i["trashed"]).Select(Public), call);
                        if (Find(id, "folder") == null) return NotFound();
                        return Page(Children(id).Select(Public), call);
                    case "folders:POST": return Create((string)args["name"], (string)args["parent"]?["id"], "folder", null, call.Query["fields"]);
                    case "folders/*:PUT":
                    case "files/*:PUT": return Update(id, s[1] == "folders" ? "folder" : "file", args);
                    case "folders/*:DELETE":
                    case "files/*:DELETE": return Trash(id, s[1] == "folders" ? "folder" : "file", call.Query["recursive"] == "true");
                    case "folders/*/trash:DELETE":
                    case "files/*/trash:DELETE": return Purge(id);
                    case "files/*:GET": return Get(id, "file");
                    case "files/*/content:GET":
                        if (Find(id, "file") == null) return NotFound();
                        return new Reply { ContentType = "application/octet-stream", Body = File.ReadAllBytes(Content(id)) };
                    case "files/*/copy:POST":
                        var source = Find(id, "file");
                        if (source == null) return NotFound();
                        return Create((string)args["name"] ?? (string)source["name"], (string)args["parent"]?["id"], "file", File.ReadAllBytes(Content(id)), null);
                    case "files/*:POST":
                    case "files/*/content:POST": return Upload(call, id == "content" ? null : id);
                    case "search:GET":
                        var query = call.Query["query"] ?? "";
                        return Page(All().Where(i => !(bool)i["trashed"] && (string)i["id"] != "0" && ((string)i["name"]).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                            .OrderBy(i => (string)i["name"], StringComparer.OrdinalIgnoreCase).Select(Public), call);
                    case "events:GET": return Events(call.Query["stream_position"], int.Parse(call.Query["limit"] ?? "100"));
                }
            }
            return Reply.Error(404, "unknown endpoint " + path);
        }

        private Reply Create(string name, string parentId, string type, byte[] content, string fields)
        {
            if (string.IsNullOrEmpty(name)) return Error(400, "bad_request", "name is required");
            var parent = Find(parentId, "folder");
            if (parent == null) return NotFound();
            var clash = Children(parentId).FirstOrDefault(c => string.Equals((string)c["name"], name, StringComparison.OrdinalIgnoreCase));
            if (clash != null)
                return Reply.Json(new JObject
                {
                    ["type"] = "error", ["status"] = 409, ["code"] = "item_name_in_use", ["message"] = "Item with the same name already exists",
                    ["context_info"] = new JObject { ["conflicts"] = new JArray(Public(clash)) },
                }.ToString(), 409);
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            var item = new JObject
            {
                ["type"] = type, ["id"] = NextId(), ["name"] = name, ["parent_id"] = parentId, ["trashed"] = false, ["created_at"] = now, ["modified_at"] = now,
                ["size"] = content?.Length ?? 0, ["etag"] = "0",
            };
            if (content != null) File.WriteAllBytes(Content((string)item["id"]), content);
            Save(item);
            Event(type == "file" ? "ITEM_UPLOAD" : "ITEM_CREATE", item);
            return Reply.Json(Public(item).ToString(), 201);
        }

        private Reply Update(string id, string type, JObject args)
        {
            var item = Find(id, type);
            if (item == null) return NotFound();
            var parentId = (string)args["parent"]?["id"] ?? (string)item["parent_id"];
            var name = (string)args["name"] ?? (string)item["name"];
            if (Find(parentId, "folder") == null) return NotFound();
            if (Children(parentId).Any(c => (string)c["id"] != id && string.Equals((string)c["name"], name, StringComparison.OrdinalIgnoreCase)))
                return Error(409, "item_name_in_use", "Item with the same name already exists");
            var renamed = name != (string)item["name"];
            var moved = parentId != (string)item["parent_id"];
            item["name"] = name;
            item["parent_id"] = parentId;
            item["modified_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            item["etag"] = ((int)item["etag"] + 1).ToString();
            Save(item);
            if (renamed) Event("ITEM_RENAME", item);
            if (moved) Event("ITEM_MOVE", item);
            return Reply.Json(Public(item).ToString());
        }

        private Reply Trash(string id, string type, bool recursive)
        {
            var item = Find(id, type);
            if (item == null || id == "0") return NotFound();
            if (type == "folder" && !recursive && Children(id).Any()) return Error(400, "folder_not_empty", "Cannot delete - folder not empty");
            foreach (var each in Tree(item)) { each["trashed"] = true; Save(each); }
            Event("ITEM_TRASH", item);
            return Reply.Empty(204);
        }

        private Reply Purge(string id)
        {
            var item = All().FirstOrDefault(i => (string)i["id"] == id && (bool)i["trashed"]);
            if (item == null) return NotFound();
            foreach (var each in Tree(item))
            {
                File.Delete(Meta((string)each["id"]));
                if (File.Exists(Content((string)each["id"]))) File.Delete(Content((string)each["id"]));
            }
            return Reply.Empty(204);
        }

        private Reply Upload(ApiCall call, string fileId)
        {
            var boundary = Regex.Match(call.Request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            if (boundary.Length == 0) return Error(400, "bad_request", "No multipart boundary");
            JObject attributes = null;
            byte[] content = null;
            foreach (var part in Latin1.GetString(call.Body).Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1).Where(p => !p.StartsWith("--")))
            {
                var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var headers = part.Substring(0, split);
                var body = part.Substring(split + 4, part.Length - split - 4 - 2);
                if (Regex.IsMatch(headers, "name=\"?attributes\"?[;\\s\\r]|name=\"?attributes\"?$", RegexOptions.Multiline))
                    attributes = JObject.Parse(Encoding.UTF8.GetString(Latin1.GetBytes(body)));
                else
                    content = Latin1.GetBytes(body);
            }
            if (attributes == null || content == null) return Error(400, "bad_request", "attributes and file are required");
            Reply reply;
            if (fileId == null)
                reply = Create((string)attributes["name"], (string)attributes["parent"]?["id"], "file", content, null);
            else
            {
                var item = Find(fileId, "file");
                if (item == null) return NotFound();
                File.WriteAllBytes(Content(fileId), content);
                item["size"] = content.Length;
                item["modified_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                item["etag"] = ((int)item["etag"] + 1).ToString();
                Save(item);
                Event("ITEM_UPLOAD", item);
                reply = Reply.Json(Public(item).ToString());
            }
            if (reply.Status >= 300) return reply;
            var entry = JObject.Parse(Encoding.UTF8.GetString(reply.Body));
            return Reply.Json(new JObject { ["total_count"] = 1, ["entries"] = new JArray(entry) }.ToString(), reply.Status);
        }

        private Reply Events(string position, int limit)
        {
            var log = _server.Store("box", "events");
            var lines = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
            if (string.IsNullOrEmpty(position) || position == "now")
                return Reply.Json(new JObject { ["chunk_size"] = 0, ["next_stream_position"] = lines.Length.ToString(), ["entries"] = new JArray() }.ToString());
            var start = Math.Min(int.Parse(position), lines.Length);
            var chunk = lines.Skip(start).Take(Math.Max(1, limit)).Select(JObject.Parse).ToList();
            return Reply.Json(new JObject { ["chunk_size"] = chunk.Count, ["next_stream_position"] = (start + chunk.Count).ToString(), ["entries"] = new JArray(chunk) }.ToString());
        }

        private void Event(string type, JObject item)
        {
            var log = _server.Store("box", "events");
            var count = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            var entry = new JObject
            {
                ["type"] = "event", ["event_id"] = Guid.NewGuid().ToString(), ["event_type"] = type, ["session_id"] = null,
                ["created_by"] = new JObject { ["type"] = "user", ["id"] = "1", ["login"] = "standin@example.test" }, ["created_at"] = item["modified_at"],
                ["source"] = Public(item), ["recorded_position"] = count,
            };
            File.AppendAllLines(log, new[] { entry.ToString(Newtonsoft.Json.Formatting.None) });
        }

        private JObject User()
        {
            var used = All().Where(i => (string)i["type"] == "file").Sum(i => (long)i["size"]);
            return new JObject
            {
                ["type"] = "user", ["id"] = "1", ["name"] = "Stand In", ["login"] = "standin@example.test", ["status"] = "active", ["role"] = "admin",
                ["job_title"] = "", ["space_amount"] = SpaceAmount, ["space_used"] = used, ["max_upload_size"] = 5L * 1024 * 1024 * 1024,
                ["created_at"] = "2020-01-01T00:00:00Z", ["modified_at"] = "2020-01-01T00:00:00Z",
            };
        }

        private static Reply Page(IEnumerable<JObject> items, ApiCall call)
        {
            var all = items.ToList();
            var offset = int.Parse(call.Query["offset"] ?? "0");
            var limit = int.Parse(call.Query["limit"] ?? "100");
            return Reply.Json(new JObject { ["total_count"] = all.Count, ["entries"] = new JArray(all.Skip(offset).Take(limit)), ["offset"] = offset, ["limit"] = limit }.ToString());
        }

        private Reply Get(string id, string type)
        {
            var item = Find(id, type);
            return item == null ? NotFound() : Reply.Json(Public(item).ToString());
        }

        /// <summary>An item as Box answers it: its parent and the path of folders above it as mini folders.</summary>
        private JObject Public(JObject item)
        {
            var result = new JObject(item.Properties().Where(p => p.Name != "parent_id" && p.Name != "trashed"));
            var path = new List<JObject>();
            for (var parent = Find((string)item["parent_id"], "folder", true); parent != null; parent = Find((string)parent["parent_id"], "folder", true))
                path.Insert(0, new JObject { ["type"] = "folder", ["id"] = parent["id"], ["name"] = parent["name"] });
            result["parent"] = path.LastOrDefault();
            result["path_collection"] = new JObject { ["total_count"] = path.Count, ["entries"] = new JArray(path) };
            var owner = new JObject { ["type"] = "user", ["id"] = "1", ["name"] = "Stand In", ["login"] = "standin@example.test" };
            result["created_by"] = owner;
            result["modified_by"] = owner;
            result["owned_by"] = owner;
            result["shared_link"] = null;
            if ((bool)item["trashed"]) result["item_status"] = "trashed";
            return result;
        }

        private IEnumerable<JObject> Tree(JObject item)
            => new[] { item }.Concat(All().Where(i => (string)i["parent_id"] == (string)item["id"]).SelectMany(Tree));

        private IEnumerable<JObject> Children(string folderId)
            => All().Where(i => (string)i["parent_id"] == folderId && !(bool)i["trashed"]).OrderBy(i => (string)i["name"], StringComparer.Ordinal);

        private JObject Find(string id, string type, bool trashedToo = false)
        {
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(Meta(id))) return null;
            var item = JObject.Parse(File.ReadAllText(Meta(id)));
            return (string)item["type"] == type && (trashedToo || !(bool)item["trashed"]) ? item : null;
        }

        private IEnumerable<JObject> All()
            => Directory.GetFiles(Path.GetDirectoryName(Meta("0")), "*.json").Select(f => JObject.Parse(File.ReadAllText(f))).ToList();

        private void EnsureRoot()
        {
            if (!File.Exists(Meta("0")))
                Save(new JObject { ["type"] = "folder", ["id"] = "0", ["name"] = "All Files", ["parent_id"] = null, ["trashed"] = false, ["created_at"] = null, ["modified_at"] = null, ["size"] = 0, ["etag"] = "0" });
        }

        private string NextId()
        {
            var counter = _server.Store("box", "last_id");
            var next = (File.Exists(counter) ? long.Parse(File.ReadAllText(counter)) : 1000) + 1;
            File.WriteAllText(counter, next.ToString());
            return next.ToString();
        }

        private void Save(JObject item) => File.WriteAllText(Meta((string)item["id"]), item.ToString());
        private string Meta(string id) => _server.Store("box", "items", id + ".json");
        private string Content(string id) => _server.Store("box", "content", id);

        private static Reply NotFound() => Error(404, "not_found", "Could not find the specified resource");

        private static Reply Error(int status, string code, string message)
            => Reply.Json(new JObject { ["type"] = "error", ["status"] = status, ["code"] = code, ["message"] = message }.ToString(), status);
    }
}
