// Stand-in for the EWS Managed API's ExchangeService and its credentials (Microsoft.Exchange.WebServices.Data): each
// operation is posted as one JSON object to Url with the OAuth token; a failed operation comes back as a
// ServiceResponseException with the server's ResponseCode.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2013 }

    [Flags]
    public enum TraceFlags : long { None = 0, All = long.MaxValue }

    public enum ConnectingIdType { PrincipalName }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }
        public ConnectingIdType IdType { get; set; }
        public string Id { get; set; }
    }

    public abstract class ExchangeCredentials { }

    public sealed class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token) { Token = token; }
        internal string Token { get; }
    }

    public class ExchangeService
    {
        private static readonly HttpClient Http = new HttpClient();

        public ExchangeService(ExchangeVersion requestedServerVersion) { RequestedServerVersion = requestedServerVersion; }

        public ExchangeVersion RequestedServerVersion { get; }
        public Uri Url { get; set; }
        public bool TraceEnabled { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public ExchangeCredentials Credentials { get; set; }

        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            var filter = (SearchFilter.IsEqualTo)searchFilter;
            var answer = Call("FindFolder", new JObject { ["ParentFolderId"] = parentFolderId.ToString(), ["Property"] = filter.PropertyDefinition.Name,
                ["Value"] = JToken.FromObject(filter.Value), ["MaxEntries"] = view.PageSize });
            return new FindFoldersResults(answer["Folders"].Select(f => Folder.FromJson(this, (JObject)f)));
        }

        internal JObject Call(string operation, JObject request)
        {
            request["Operation"] = operation;
            request["RequestServerVersion"] = RequestedServerVersion.ToString();
            if (ImpersonatedUserId != null)
                request["ImpersonatedUser"] = ImpersonatedUserId.Id;
            var message = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json") };
            if (Credentials is OAuthCredentials oauth)
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", oauth.Token);
            using (var response = Http.SendAsync(message).GetAwaiter().GetResult())
            {
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var answer = text.TrimStart().StartsWith("{") ? JObject.Parse(text) : new JObject();
                if (response.IsSuccessStatusCode)
                    return answer;
                var code = response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? ServiceError.ErrorAccessDenied
                    : Enum.TryParse((string)answer["ResponseCode"], out ServiceError parsed) ? parsed : ServiceError.ErrorInternalServerError;
                throw new ServiceResponseException(code, (string)answer["MessageText"] ?? response.ReasonPhrase);
            }
        }
    }

    public sealed class FindFoldersResults
    {
        internal FindFoldersResults(System.Collections.Generic.IEnumerable<Folder> folders) { Folders = new Collection<Folder>(folders.ToList()); }
        public Collection<Folder> Folders { get; }
    }
}
