// Stand-in for the Box.V2 SDK's BoxClient and its managers (Box.V2, Box.V2.Managers): the calls 058's connector makes,
// sent to the Box API with the auth repository's access token (and As-User when the config names a user).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Converter;
using Box.V2.Managers;
using Box.V2.Models;
using Box.V2.Request;
using Box.V2.Services;

namespace Box.V2
{
    public class BoxClient
    {
        public BoxClient(BoxConfig config, BoxJsonConverter converter, IRequestHandler handler, BoxService service, IAuthRepository auth)
        {
            var api = new BoxApi(config, converter, service, auth);
            FilesManager = new BoxFilesManager(api);
            FoldersManager = new BoxFoldersManager(api);
            CommentsManager = new BoxCommentsManager(api);
            SearchManager = new BoxSearchManager(api);
            UsersManager = new BoxUsersManager(api);
        }

        public BoxFilesManager FilesManager { get; }
        public BoxFoldersManager FoldersManager { get; }
        public BoxCommentsManager CommentsManager { get; }
        public BoxSearchManager SearchManager { get; }
        public BoxUsersManager UsersManager { get; }
    }
}

namespace Box.V2.Managers
{
    public class BoxApi
    {
        private readonly BoxConfig _config;
        private readonly BoxJsonConverter _converter;
        private readonly BoxService _service;
        private readonly IAuthRepository _auth;

        public BoxApi(BoxConfig config, BoxJsonConverter converter, BoxService service, IAuthRepository auth)
        {
            _config = config;
            _converter = converter;
            _service = service;
            _auth = auth;
        }

        public Uri Api(string path, string query = null) => new Uri(_config.BoxApiUri, path + (string.IsNullOrEmpty(query) ? "" : "?" + query));
        public Uri Upload(string path) => new Uri(_config.BoxUploadUri, path);

        public static string Query(params KeyValuePair<string, object>[] values)
        {
            var parts = new List<string>();
            foreach (var v in values)
                if (v.Value != null)
                    parts.Add(v.Key + "=" + Uri.EscapeDataString(v.Value is IEnumerable<string> list ? string.Join(",", list) : Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture)));
            return string.Join("&", parts);
        }

        public static KeyValuePair<string, object> P(string key, object value) => new KeyValuePair<string, object>(key, value);

        public async Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, HttpContent content = null, TimeSpan? timeout = null)
        {
            var request = new HttpRequestMessage(method, uri) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _auth.Session?.AccessToken);
            if (!string.IsNullOrEmpty(_config.AsUser))
                request.Headers.Add("As-User", _config.AsUser);
            return await _service.SendAsync(request, timeout).ConfigureAwait(false);
        }

        public async Task<T> SendAsync<T>(HttpMethod method, Uri uri, object body = null, TimeSpan? timeout = null)
        {
            var content = body == null ? null : new StringContent(_converter.Serialize(body), Encoding.UTF8, "application/json");
            using (var response = await SendAsync(method, uri, content, timeout).ConfigureAwait(false))
                return _converter.Parse<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        public async Task<bool> DeleteAsync(Uri uri)
        {
            using (await SendAsync(HttpMethod.Delete, uri, (HttpContent)null).ConfigureAwait(false))
                return true;
        }

        public async Task<BoxFile> UploadAsync(Uri uri, object attributes, string fileName, Stream stream, TimeSpan? timeout)
        {
            var form = new MultipartFormDataContent
            {
                { new StringContent(_converter.Serialize(attributes), Encoding.UTF8), "attributes" },
                { new StreamContent(stream), "file", fileName },
            };
            using (var response = await SendAsync(HttpMethod.Post, uri, form, timeout).ConfigureAwait(false))
            {
                var files = _converter.Parse<BoxCollection<BoxFile>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                return files.Entries.Count > 0 ? files.Entries[0] : null;
            }
        }
    }

    public class BoxFilesManager
    {
        private readonly BoxApi _api;
        public BoxFilesManager(BoxApi api) { _api = api; }

        public Task<BoxFile> UploadAsync(BoxFileRequest fileRequest, Stream stream, List<string> fields = null, TimeSpan? timeout = null)
            => _api.UploadAsync(_api.Upload("files/content" + Fields(fields)), new { name = fileRequest.Name, parent = new { id = fileRequest.Parent?.Id } }, fileRequest.Name, stream, timeout);

        public Task<BoxFile> UploadNewVersionAsync(string fileName, string fileId, Stream stream, string etag = null, List<string> fields = null, TimeSpan? timeout = null)
            => _api.UploadAsync(_api.Upload("files/" + fileId + "/content" + Fields(fields)), new { name = fileName }, fileName, stream, timeout);

        public Task<BoxFile> UpdateInformationAsync(BoxFileRequest req, string etag = null, List<string> fields = null)
            => _api.SendAsync<BoxFile>(HttpMethod.Put, _api.Api("files/" + req.Id, BoxApi.Query(BoxApi.P("fields", fields))), new BoxItemRequest { Name = req.Name, Description = req.Description, Parent = req.Parent });

        public Task<BoxFile> CopyAsync(BoxFileRequest fileRequest, List<string> fields = null)
            => _api.SendAsync<BoxFile>(HttpMethod.Post, _api.Api("files/" + fileRequest.Id + "/copy", BoxApi.Query(BoxApi.P("fields", fields))), new BoxItemRequest { Name = fileRequest.Name, Parent = new BoxRequestEntity { Id = fileRequest.Parent?.Id } });

        public async Task<Stream> DownloadStreamAsync(string id, string versionId = null, TimeSpan? timeout = null)
        {
            var response = await _api.SendAsync(HttpMethod.Get, _api.Api("files/" + id + "/content", BoxApi.Query(BoxApi.P("version", versionId))), null, timeout).ConfigureAwait(false);
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public Task<bool> DeleteAsync(string id, string etag = null) => _api.DeleteAsync(_api.Api("files/" + id));

        public Task<bool> PurgeTrashedAsync(string id) => _api.DeleteAsync(_api.Api("files/" + id + "/trash"));

        private static string Fields(List<string> fields) => fields == null ? "" : "?" + BoxApi.Query(BoxApi.P("fields", fields));
    }

    public class BoxFoldersManager
    {
        private readonly BoxApi _api;
        public BoxFoldersManager(BoxApi api) { _api = api; }

        public Task<BoxFolder> CreateAsync(BoxFolderRequest folderRequest, List<string> fields = null)
            => _api.SendAsync<BoxFolder>(HttpMethod.Post, _api.Api("folders", BoxApi.Query(BoxApi.P("fields", fields))), new BoxItemRequest { Name = folderRequest.Name, Parent = new BoxRequestEntity { Id = folderRequest.Parent?.Id } });

        public Task<BoxFolder> UpdateInformationAsync(BoxFolderRequest req, List<string> fields = null, string etag = null)
            => _api.SendAsync<BoxFolder>(HttpMethod.Put, _api.Api("folders/" + req.Id, BoxApi.Query(BoxApi.P("fields", fields))), new BoxItemRequest { Name = req.Name, Description = req.Description, Parent = req.Parent });

        public Task<bool> DeleteAsync(string id, bool recursive = false, string etag = null)
            => _api.DeleteAsync(_api.Api("folders/" + id, BoxApi.Query(BoxApi.P("recursive", recursive ? "true" : "false"))));

        public Task<bool> PurgeTrashedFolderAsync(string id, bool recursive = false)
            => _api.DeleteAsync(_api.Api("folders/" + id + "/trash"));
    }

    public class BoxCommentsManager
    {
        private readonly BoxApi _api;
        public BoxCommentsManager(BoxApi api) { _api = api; }

        public Task<BoxComment> AddCommentAsync(BoxCommentRequest commentRequest, List<string> fields = null)
            => _api.SendAsync<BoxComment>(HttpMethod.Post, _api.Api("comments", BoxApi.Query(BoxApi.P("fields", fields))), commentRequest);
    }

    public class BoxSearchManager
    {
        private readonly BoxApi _api;
        public BoxSearchManager(BoxApi api) { _api = api; }

        public Task<BoxCollection<BoxItem>> SearchAsync(string query = null, int limit = 30, int offset = 0, IEnumerable<string> fields = null, string sort = null)
            => _api.SendAsync<BoxCollection<BoxItem>>(HttpMethod.Get, _api.Api("search", BoxApi.Query(BoxApi.P("query", query), BoxApi.P("limit", limit), BoxApi.P("offset", offset), BoxApi.P("fields", fields), BoxApi.P("sort", sort))));
    }

    public class BoxUsersManager
    {
        private readonly BoxApi _api;
        public BoxUsersManager(BoxApi api) { _api = api; }

        public Task<BoxCollection<BoxUser>> GetEnterpriseUsersAsync(string filterTerm = null, uint offset = 0, uint limit = 100, List<string> fields = null)
            => _api.SendAsync<BoxCollection<BoxUser>>(HttpMethod.Get, _api.Api("users", BoxApi.Query(BoxApi.P("filter_term", filterTerm), BoxApi.P("offset", offset), BoxApi.P("limit", limit), BoxApi.P("fields", fields))));
    }
}
