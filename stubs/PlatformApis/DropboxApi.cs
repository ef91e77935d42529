// Stand-in for the Dropbox API v2 calls the 081 connector makes (api and content hosts both under /dropbox/): the
// OAuth token endpoint, files/list_folder (+continue), get_metadata, create_folder_v2, move_v2, copy_v2, delete_v2,
// permanently_delete, search, upload, download, users/get_current_account and get_space_usage. Files are kept as a
// folder tree on disk; a deleted item moves to a trash folder until it is deleted for good.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PlatformApis
{
    public class DropboxApi
    {
        private const long Allocated = 2L * 1024 * 1024 * 1024;
        private static readonly object Sync = new object();
        private readonly PlatformApiServer _server;

        public DropboxApi(PlatformApiServer server) { _server = server; }

        private string Root => _server.Store("dropbox", "files", ".root").Replace(Path.DirectorySeparatorChar + ".root", "");
        private string Trash => _server.Store("dropbox", "trash", ".root").Replace(Path.DirectorySeparatorChar + ".root", "");

        public Reply Handle(ApiCall call)
        {
            var path = string.Join("/", call.Segments.Skip(1));
            if (path == "oauth2/token" && call.Method == "POST")
            {
                var token = _server.IssueToken("dropbox", call);
                return token == null ? Reply.Json(new JObject { ["error"] = "invalid_grant", ["error_description"] = "code doesn't exist or has expired" }.ToString(), 400)
                    : Reply.Json(new JObject { ["access_token"] = token["access_token"], ["refresh_token"] = token["refresh_token"], ["expires_in"] = token["expires_in"], ["token_type"] = "bearer", ["account_id"] = "dbid:stand-in" }.ToString());
            }
            if (!_server.IsAuthorized("dropbox", call))
                return Reply.Json(new JObject { ["error_summary"] = "invalid_access_token/", ["error"] = new JObject { [".tag"] = "invalid_access_token" } }.ToString(), 401);
            var arg = call.Request.Headers["Dropbox-API-Arg"];
            var args = arg != null ? JObject.Parse(arg) : call.Body.Length > 0 && call.Text.TrimStart().StartsWith("{") ? JObject.Parse(call.Text) : new JObject();
            lock (Sync)
            {
                switch (path)
                {
                    case "2/files/list_folder": return List((string)args["path"], 0, (int?)args["limit"] ?? 2000);
                    case "2/files/list_folder/continue":
                        var cursor = Encoding.UTF8.GetString(Convert.FromBase64String((string)args["cursor"])).Split('\n');
                        return List(cursor[0], int.Parse(cursor[1]), int.Parse(cursor[2]));
                    case "2/files/get_metadata": return Exists((string)args["path"]) ? Reply.Json(Meta((string)args["path"]).ToString()) : NotFound((string)args["path"]);
                    case "2/files/create_folder_v2":
                        if (Exists((string)args["path"])) return Conflict((string)args["path"]);
                        Directory.CreateDirectory(Local((string)args["path"]));
                        return Reply.Json(new JObject { ["metadata"] = Meta((string)args["path"]) }.ToString());
                    case "2/files/move_v2":
                    case "2/files/copy_v2":
                        return MoveOrCopy((string)args["from_path"], (string)args["to_path"], path == "2/files/copy_v2");
                    case "2/files/delete_v2":
                        if (!Exists((string)args["path"])) return NotFound((string)args["path"]);
                        var meta = Meta((string)args["path"]);
                        Move(Local((string)args["path"]), Path.Combine(Trash, ((string)args["path"]).Trim('/')));
                        return Reply.Json(new JObject { ["metadata"] = meta }.ToString());
                    case "2/files/permanently_delete":
                        var live = Local((string)args["path"]);
                        var trashed = Path.Combine(Trash, ((string)args["path"]).Trim('/'));
                        if (!Delete(live) && !Delete(trashed)) return NotFound((string)args["path"]);
                        return Reply.Json("null");
                    case "2/files/search": return Search((string)args["path"] ?? "", (string)args["query"] ?? "");
                    case "2/files/upload": return Upload((string)args["path"], (string)args["mode"], call.Body);
                    case "2/files/download":
                        if (!File.Exists(Local((string)args["path"]))) return NotFound((string)args["path"]);
                        return new Reply { ContentType = "application/octet-stream", Body = File.ReadAllBytes(Local((string)args["path"])) };
                    case "2/users/get_current_account":
                        return Reply.Json(new JObject
                        {
                            ["account_id"] = "dbid:stand-in", ["name"] = new JObject { ["given_name"] = "Stand", ["surname"] = "In", ["display_name"] = "Stand In" },
                            ["email"] = "standin@example.test", ["disabled"] = false,
                        }.ToString());
                    case "2/users/get_space_usage":
                        var used = Directory.GetFiles(Root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                        return Reply.Json(new JObject { ["used"] = used, ["allocation"] = new JObject { [".tag"] = "individual", ["allocated"] = Allocated } }.ToString());
                }
            }
            return Reply.Error(404, "unknown endpoint " + path);
        }

        private Reply List(string folder, int offset, int limit)
        {
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(Local(folder)))
                return NotFound(folder);
            var all = Directory.GetFileSystemEntries(Local(folder ?? "")).OrderBy(p => p, StringComparer.Ordinal).Select(Remote).ToList();
            var page = all.Skip(offset).Take(Math.Max(1, limit)).ToList();
            var more = offset + page.Count < all.Count;
            var cursor = Convert.ToBase64String(Encoding.UTF8.GetBytes((folder ?? "") + "\n" + (offset + page.Count) + "\n" + limit));
            return Reply.Json(new JObject { ["entries"] = new JArray(page.Select(Meta)), ["cursor"] = cursor, ["has_more"] = more }.ToString());
        }

        private Reply MoveOrCopy(string from, string to, bool copy)
        {
            if (!Exists(from)) return NotFound(from);
            if (Exists(to)) return Conflict(to);
            if (copy) Copy(Local(from), Local(to)); else Move(Local(from), Local(to));
            return Reply.Json(new JObject { ["metadata"] = Meta(to) }.ToString());
        }

        private Reply Search(string folder, string query)
        {
            var matches = Directory.GetFileSystemEntries(Local(folder), "*", SearchOption.AllDirectories)
                .Where(p => Path.GetFileName(p).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => new JObject { ["match_type"] = new JObject { [".tag"] = "filename" }, ["metadata"] = Meta(Remote(p)) });
            return Reply.Json(new JObject { ["matches"] = new JArray(matches), ["more"] = false, ["start"] = 0 }.ToString());
        }

        private Reply Upload(string path, string mode, byte[] body)
        {
            var parent = Path.GetDirectoryName(Local(path));
            if (!Directory.Exists(parent))
                Directory.CreateDirectory(parent);
            if (File.Exists(Local(path)) && mode != "overwrite")
                return Conflict(path);
            File.WriteAllBytes(Local(path), body);
            var meta = Meta(path);
            meta.Remove(".tag");
            return Reply.Json(meta.ToString());
        }

        private JObject Meta(string path)
        {
            var local = Local(path);
            var display = "/" + path.Trim('/');
            var meta = new JObject
            {
                [".tag"] = Directory.Exists(local) ? "folder" : "file", ["name"] = Path.GetFileName(local), ["path_lower"] = display.ToLowerInvariant(),
                ["path_display"] = display, ["id"] = "id:" + Math.Abs(display.ToLowerInvariant().GetHashCode()).ToString("x8"),
            };
            if (File.Exists(local))
            {
                var info = new FileInfo(local);
                meta["client_modified"] = info.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
                meta["server_modified"] = info.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
                meta["size"] = info.Length;
                meta["rev"] = info.LastWriteTimeUtc.Ticks.ToString("x");
            }
            return meta;
        }

        private static bool Delete(string local)
        {
            if (File.Exists(local)) { File.Delete(local); return true; }
            if (Directory.Exists(local)) { Directory.Delete(local, true); return true; }
            return false;
        }

        private static void Move(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            Delete(to);
            if (File.Exists(from)) File.Move(from, to); else Directory.Move(from, to);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            if (File.Exists(from)) { File.Copy(from, to); return; }
            Directory.CreateDirectory(to);
            foreach (var entry in Directory.GetFileSystemEntries(from))
                Copy(entry, Path.Combine(to, Path.GetFileName(entry)));
        }

        private bool Exists(string path) => !string.IsNullOrEmpty(path) && (File.Exists(Local(path)) || Directory.Exists(Local(path)));
        private string Local(string path) => Path.Combine(Root, (path ?? "").Trim('/').Replace('/', Path.DirectorySeparatorChar));
        private string Remote(string local) => "/" + local.Substring(Root.Length).Trim(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');

        private static Reply NotFound(string path) => Reply.Json(new JObject { ["error_summary"] = "path/not_found/", ["error"] = new JObject { [".tag"] = "path", ["path"] = new JObject { [".tag"] = "not_found" } } }.ToString(), 409);
        private static Reply Conflict(string path) => Reply.Json(new JObject { ["error_summary"] = "path/conflict/", ["error"] = new JObject { [".tag"] = "path", ["path"] = new JObject { [".tag"] = "conflict" } } }.ToString(), 409);
    }
}
