// Stand-in for the Yammer REST API calls the 008 connector makes: the OAuth access_token endpoint and
// api/v1/messages (list, read one, post a message or reply, delete), messages kept as JSON files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PlatformApis
{
    public class YammerApi
    {
        private readonly PlatformApiServer _server;
        private static readonly object Sync = new object();

        public YammerApi(PlatformApiServer server) { _server = server; }

        public Reply Handle(ApiCall call)
        {
            var path = string.Join("/", call.Segments.Skip(1));
            if (path == "oauth2/access_token" && call.Method == "POST")
            {
                var token = _server.IssueToken("yammer", call);
                return token == null ? Reply.Error(400, "invalid grant")
                    : Reply.Json(new JObject { ["access_token"] = new JObject { ["token"] = token["access_token"] } }.ToString());
            }
            if (!_server.IsAuthorized("yammer", call))
                return Reply.Error(401, "Unauthorized");
            if (!path.StartsWith("api/v1/messages"))
                return Reply.Error(404, "not found");

            var rest = path.Substring("api/v1/messages".Length);
            var id = rest.StartsWith("/") ? Path.GetFileNameWithoutExtension(rest.Substring(1)) : null;
            lock (Sync)
            {
                if (id == null && call.Method == "GET")
                    return Reply.Json(new JObject { ["messages"] = new JArray(All().OrderByDescending(m => (long)m["id"])) }.ToString());
                if (id == null && call.Method == "POST")
                    return Reply.Json(new JObject { ["messages"] = new JArray(Post(call.Form)) }.ToString(), 201);
                var file = MessageFile(id);
                if (!File.Exists(file))
                    return Reply.Error(404, "message not found");
                if (call.Method == "GET")
                    return Reply.Json(File.ReadAllText(file));
                if (call.Method == "DELETE")
                {
                    File.Delete(file);
                    return Reply.Empty(200);
                }
            }
            return Reply.Error(405, "method not allowed");
        }

        private JObject Post(System.Collections.Specialized.NameValueCollection form)
        {
            var all = All().ToList();
            var id = all.Count == 0 ? 1 : all.Max(m => (long)m["id"]) + 1;
            var repliedTo = form["replied_to_id"];
            var parent = repliedTo == null ? null : all.FirstOrDefault(m => (string)m["id"] == repliedTo);
            if (repliedTo != null && parent == null)
                throw new InvalidOperationException("replied_to_id " + repliedTo + " does not exist");
            var message = new JObject
            {
                ["id"] = id,
                ["body"] = new JObject { ["plain"] = form["body"] ?? "" },
                ["created_at"] = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss +0000"),
                ["sender_id"] = 1,
                ["replied_to_id"] = parent == null ? null : parent["id"],
                ["thread_id"] = parent == null ? id : parent["thread_id"],
            };
            File.WriteAllText(MessageFile(id.ToString()), message.ToString());
            return message;
        }

        private IEnumerable<JObject> All()
        {
            var folder = Path.GetDirectoryName(MessageFile("x"));
            return Directory.GetFiles(folder, "*.json").Select(f => JObject.Parse(File.ReadAllText(f)));
        }

        private string MessageFile(string id) => _server.Store("yammer", "messages", id + ".json");
    }
}
