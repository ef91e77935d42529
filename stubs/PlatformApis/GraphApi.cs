// Stand-in for the Microsoft Graph directory calls the 088 connector makes (under /odgraph/): v1.0/me, v1.0/users (with
// $top and @odata.nextLink paging) and v1.0/users('id or UPN'), with the tokens of the Office 365 sign-in stand-in (/adfs). The
// directory holds the stand-in user and any users/<upn>.json in the data folder (written by the tests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PlatformApis
{
    public class GraphApi
    {
        private readonly PlatformApiServer _server;

        public GraphApi(PlatformApiServer server) { _server = server; }

        public Reply Handle(ApiCall call)
        {
            if (!_server.IsAuthorized(SharePointApi.SignIn, call))
                return Reply.Json(new JObject { ["error"] = new JObject { ["code"] = "InvalidAuthenticationToken", ["message"] = "Access token is empty." } }.ToString(), 401);
            var path = string.Join("/", call.Segments.Skip(1));
            var context = new JObject { ["@odata.context"] = call.Request.Url.GetLeftPart(UriPartial.Authority) + "/odgraph/v1.0/$metadata#users" };
            if (path == "v1.0/me" && call.Method == "GET")
                return Reply.Json(Merge(context, Users().First()).ToString());
            if (path.StartsWith("v1.0/users('") && path.EndsWith("')") && call.Method == "GET")
            {
                var key = path.Substring(12, path.Length - 14);
                var user = Users().FirstOrDefault(u => (string)u["id"] == key || string.Equals((string)u["userPrincipalName"], key, StringComparison.OrdinalIgnoreCase));
                return user == null ? Reply.Json(new JObject { ["error"] = new JObject { ["code"] = "Request_ResourceNotFound", ["message"] = "Resource '" + key + "' does not exist." } }.ToString(), 404)
                    : Reply.Json(Merge(context, user).ToString());
            }
            if (path == "v1.0/users" && call.Method == "GET")
            {
                var all = Users();
                var top = int.TryParse(call.Query["$top"], out var t) && t > 0 ? t : 100;
                var skip = int.TryParse(call.Query["$skiptoken"], out var s) ? s : 0;
                var page = new JObject { ["@odata.context"] = context["@odata.context"], ["value"] = new JArray(all.Skip(skip).Take(top)) };
                if (skip + top < all.Count)
                    page["@odata.nextLink"] = call.Request.Url.GetLeftPart(UriPartial.Path) + "?$top=" + top + "&$skiptoken=" + (skip + top);
                return Reply.Json(page.ToString());
            }
            return Reply.Error(404, "unknown endpoint " + path);
        }

        private static JObject Merge(JObject context, JObject user) { var json = (JObject)user.DeepClone(); json.AddFirst(context.First.DeepClone()); return json; }

        private List<JObject> Users()
        {
            var users = new List<JObject> { User(SharePointApi.Login, "Stand In") };
            var folder = Path.GetDirectoryName(_server.Store("sharepoint", "users", ".none"));
            users.AddRange(Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal).Select(f => JObject.Parse(File.ReadAllText(f))));
            return users;
        }

        private static JObject User(string upn, string name) => new JObject
        {
            ["id"] = SharePointApi.Guid(upn).ToString(), ["displayName"] = name, ["givenName"] = name.Split(' ')[0], ["mail"] = upn, ["userPrincipalName"] = upn, ["accountEnabled"] = true,
            ["assignedPlans"] = new JArray(new JObject { ["assignedDateTime"] = "2026-01-01T00:00:00Z", ["capabilityStatus"] = "Enabled", ["service"] = "SharePoint", ["servicePlanId"] = Guid.Empty.ToString() }),
        };
    }
}
