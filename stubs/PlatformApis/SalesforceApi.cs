// Stand-in for the Salesforce REST API calls the 018 connector makes: the OAuth token endpoint, SOQL queries over
// Folder, Document and ContentDocument records, record create (JSON or multipart upload) and delete, the
// composite batch, file bodies, org limits. Records are JSON files, bodies plain files; a delete moves a record
// to the recycle bin (IsDeleted), which queries leave out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PlatformApis
{
    public class SalesforceApi
    {
        private const string Prefix = "services/data/v34.0/";
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { { "folder", "Folder" }, { "document", "Document" }, { "contentdocument", "ContentDocument" }, { "contentversion", "ContentVersion" } };
        private static readonly Dictionary<string, string> IdPrefixes = new Dictionary<string, string>
            { { "Folder", "00l" }, { "Document", "015" }, { "ContentDocument", "069" }, { "ContentVersion", "068" } };
        private static readonly object Sync = new object();
        private readonly PlatformApiServer _server;

        public SalesforceApi(PlatformApiServer server) { _server = server; }

        public Reply Handle(ApiCall call)
        {
            var path = string.Join("/", call.Segments.Skip(1));
            if (path == "services/oauth2/token" && call.Method == "POST")
            {
                var token = _server.IssueToken("salesforce", call);
                if (token == null)
                    return Reply.Json(new JObject { ["error"] = "invalid_grant", ["error_description"] = "authentication failure" }.ToString(), 400);
                var instance = call.Request.Url.GetLeftPart(UriPartial.Authority) + "/" + call.Segments[0];
                return Reply.Json(new JObject { ["access_token"] = token["access_token"], ["refresh_token"] = token["refresh_token"], ["instance_url"] = instance, ["token_type"] = "Bearer" }.ToString());
            }
            if (!_server.IsAuthorized("salesforce", call))
                return Reply.Json(new JArray(Error("INVALID_SESSION_ID", "Session expired or invalid")).ToString(), 401);
            if (!path.StartsWith(Prefix))
                return Reply.Error(404, "not found");
            var parts = path.Substring(Prefix.Length).Split('/');
            lock (Sync)
            {
                switch (parts[0])
                {
                    case "support": return Reply.Json("{}");
                    case "limits": return Reply.Json(Limits().ToString());
                    case "query": return Reply.Json(Query(call.Query["q"]).ToString());
                    case "composite": return Reply.Json(Batch(JObject.Parse(call.Text)).ToString());
                    case "sobjects" when parts.Length > 1 && Types.ContainsKey(parts[1]):
                        return SObject(call, Types[parts[1]], parts.Length > 2 ? parts[2] : null, parts.Length > 3 ? parts[3] : null);
                }
            }
            return Reply.Error(404, "not found");
        }

        private Reply SObject(ApiCall call, string type, string id, string field)
        {
            if (id == null && call.Method == "POST")
                return Create(call, type);
            var record = Load(type, id);
            if (record == null || (bool?)record["IsDeleted"] == true)
                return Reply.Json(new JArray(Error("NOT_FOUND", "The requested resource does not exist")).ToString(), 404);
            if (call.Method == "DELETE")
            {
                Delete(type, id);
                return Reply.Empty(204);
            }
            if (field != null && call.Method == "GET")
                return new Reply { ContentType = "application/octet-stream", Body = File.ReadAllBytes(Body(id)) };
            return Reply.Json(record.ToString());
        }

        private Reply Create(ApiCall call, string type)
        {
            JObject fields;
            byte[] body = null;
            var contentType = call.Request.ContentType ?? "";
            if (contentType.StartsWith("multipart/form-data"))
            {
                var form = Multipart(call.Body, contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"'));
                fields = JObject.Parse(Encoding.UTF8.GetString(form.First(p => p.Key.StartsWith("entity_")).Value));
                body = form.FirstOrDefault(p => p.Key == "Body" || p.Key == "VersionData").Value;
            }
            else
                fields = JObject.Parse(call.Text);

            if (type == "Folder" && All("Folder").Any(f => (string)f["DeveloperName"] == (string)fields["DeveloperName"]))
                return Reply.Json(new JArray(Error("DUPLICATE_DEVELOPER_NAME", "This Folder Unique Name already exists")).ToString(), 400);
            if (type == "Document" && Load("Folder", (string)fields["FolderId"]) == null)
                return Reply.Json(new JArray(Error("INVALID_CROSS_REFERENCE_KEY", "invalid cross reference id")).ToString(), 400);

            var record = Save(type, fields, body);
            if (type == "ContentVersion")
            {
                var document = Save("ContentDocument", new JObject
                {
                    ["Title"] = fields["Title"], ["FileExtension"] = Path.GetExtension((string)fields["PathOnClient"] ?? "").TrimStart('.'),
                    ["FileType"] = Path.GetExtension((string)fields["PathOnClient"] ?? "").TrimStart('.').ToUpperInvariant(),
                    ["ContentSize"] = body?.Length ?? 0, ["LatestPublishedVersionId"] = record["Id"], ["ContentModifiedDate"] = record["CreatedDate"],
                }, null);
                record["ContentDocumentId"] = document["Id"];
                File.WriteAllText(RecordFile(type, (string)record["Id"]), record.ToString());
            }
            return Reply.Json(new JObject { ["id"] = record["Id"], ["success"] = true, ["errors"] = new JArray() }.ToString(), 201);
        }

        private JObject Save(string type, JObject fields, byte[] body)
        {
            var id = IdPrefixes[type] + (Directory.GetFiles(Path.GetDirectoryName(RecordFile(type, "x"))).Length + 1).ToString("D12");
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff+0000");
            var record = new JObject(fields)
            {
                ["attributes"] = new JObject { ["type"] = type, ["url"] = "/" + Prefix + "sobjects/" + type + "/" + id },
                ["Id"] = id, ["IsDeleted"] = false, ["CreatedDate"] = now, ["LastModifiedDate"] = now,
                ["CreatedById"] = "005000000000001", ["LastModifiedById"] = "005000000000001",
                ["CreatedBy"] = new JObject { ["Username"] = "admin@example.test" }, ["LastModifiedBy"] = new JObject { ["Username"] = "admin@example.test" },
            };
            if (type == "Document")
                record["BodyLength"] = body?.Length ?? 0;
            if (body != null)
                File.WriteAllBytes(Body(id), body);
            File.WriteAllText(RecordFile(type, id), record.ToString());
            return record;
        }

        private void Delete(string type, string id)
        {
            var record = Load(type, id);
            record["IsDeleted"] = true;
            File.WriteAllText(RecordFile(type, id), record.ToString());
        }

        private JObject Batch(JObject batch)
        {
            var results = new JArray();
            foreach (JObject request in batch["batchRequests"])
            {
                var parts = ((string)request["url"]).Split('/');
                var type = parts.Length == 4 && Types.TryGetValue(parts[2], out var t) ? t : null;
                var record = type == null ? null : Load(type, parts[3]);
                if ((string)request["method"] == "DELETE" && record != null && (bool?)record["IsDeleted"] != true)
                {
                    Delete(type, parts[3]);
                    results.Add(new JObject { ["statusCode"] = 204, ["result"] = null });
                }
                else
                    results.Add(new JObject { ["statusCode"] = 404, ["result"] = new JArray(Error("NOT_FOUND", "The requested resource does not exist")).ToString() });
            }
            return new JObject { ["hasErrors"] = results.Any(r => (int)r["statusCode"] >= 300), ["results"] = results };
        }

        private JObject Query(string soql)
        {
            var m = Regex.Match(soql ?? "", @"^\s*SELECT\s+(?<fields>.+?)\s+FROM\s+(?<type>\w+)(\s+WHERE\s+(?<where>.+))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success || !Types.ContainsKey(m.Groups["type"].Value))
                throw new InvalidOperationException("MALFORMED_QUERY: " + soql);
            var conditions = m.Groups["where"].Success
                ? Regex.Matches(m.Groups["where"].Value, @"(?<field>\w+)\s*(?<op>=|LIKE)\s*(?<value>'(?:\\.|[^'])*'|true|false)", RegexOptions.IgnoreCase).Cast<Match>().ToList()
                : new List<Match>();
            var fields = m.Groups["fields"].Value.Split(',').Select(f => f.Trim()).ToList();
            var rows = All(Types[m.Groups["type"].Value]).Where(r => (bool?)r["IsDeleted"] != true && conditions.All(c => Matches(r, c))).ToList();
            var records = new JArray(rows.Select(r =>
            {
                var row = new JObject { ["attributes"] = r["attributes"] };
                foreach (var field in fields)
                {
                    var dot = field.IndexOf('.');
                    if (dot < 0) row[field] = r[field];
                    else row[field.Substring(0, dot)] = new JObject { [field.Substring(dot + 1)] = r[field.Substring(0, dot)]?[field.Substring(dot + 1)] };
                }
                return row;
            }));
            return new JObject { ["totalSize"] = records.Count, ["done"] = true, ["records"] = records };
        }

        private static bool Matches(JObject row, Match condition)
        {
            var raw = condition.Groups["value"].Value;
            var actual = Convert.ToString((object)row[condition.Groups["field"].Value]?.ToObject<object>()) ?? "";
            if (!raw.StartsWith("'"))
                return string.Equals(actual, raw, StringComparison.OrdinalIgnoreCase);
            var value = Regex.Replace(raw.Substring(1, raw.Length - 2), @"\\(.)", "$1");
            if (condition.Groups["op"].Value.Equals("LIKE", StringComparison.OrdinalIgnoreCase))
                return Regex.IsMatch(actual, "^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
            return actual == value;
        }

        private JObject Limits()
        {
            var used = Directory.GetFiles(Path.GetDirectoryName(Body("x"))).Sum(f => new FileInfo(f).Length);
            const long maxMb = 10240;
            return new JObject
            {
                ["DataStorageMB"] = new JObject { ["Max"] = 5, ["Remaining"] = 5 },
                ["FileStorageMB"] = new JObject { ["Max"] = maxMb, ["Remaining"] = maxMb - (used + 1024 * 1024 - 1) / (1024 * 1024) },
            };
        }

        private static List<KeyValuePair<string, byte[]>> Multipart(byte[] body, string boundary)
        {
            var parts = new List<KeyValuePair<string, byte[]>>();
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(body);
            foreach (var section in text.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                var split = section.IndexOf("\r\n\r\n");
                if (split < 0) continue;
                var name = Regex.Match(section.Substring(0, split), "name=\"?(?<n>[^\";\r\n]+)").Groups["n"].Value;
                var content = section.Substring(split + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                parts.Add(new KeyValuePair<string, byte[]>(name, Encoding.GetEncoding("ISO-8859-1").GetBytes(content)));
            }
            return parts;
        }

        private static JObject Error(string code, string message) => new JObject { ["errorCode"] = code, ["message"] = message };
        private IEnumerable<JObject> All(string type) => Directory.GetFiles(Path.GetDirectoryName(RecordFile(type, "x")), "*.json").Select(f => JObject.Parse(File.ReadAllText(f)));
        private JObject Load(string type, string id) => id != null && File.Exists(RecordFile(type, id)) ? JObject.Parse(File.ReadAllText(RecordFile(type, id))) : null;
        private string RecordFile(string type, string id) => _server.Store("salesforce", type, id + ".json");
        private string Body(string id) => _server.Store("salesforce", "bodies", id);
    }
}
