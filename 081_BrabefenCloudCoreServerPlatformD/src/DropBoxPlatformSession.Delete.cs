using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Web;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox
{
    /// <summary>The rest of the session: permanent and multiple deletes, and the IPlatformSession members Dropbox has no call for.</summary>
    public partial class DropBoxPlatformSession
    {
        // INFO: https://www.dropbox.com/developers/documentation/http/documentation#files-permanently_delete
        private async Task<bool> HardDeleteResourceAsync(ILocation entry)
        {
            Guard.ArgumentNotNull(entry, "entry");
            IRequest request = new Request(_requestApiConfig.GetUri("PermanentlyDelete"))
                                .Authorization(_cloudConnection.AccessToken)
                                .Method(HttpMethod.Post);
            request.Content = new StringContent(JsonConvert.SerializeObject(new { path = entry.Id }), System.Text.Encoding.UTF8, "application/json");
            CheckAndAddHeader(request);
            request.Timeout = _requestTimeOut;
            IResponse<string> response = await _handler.ExecuteAsync<string>(request, _retry).ConfigureAwait(false);
            response.ThrowOnError();
            return response.StatusCode == HttpStatusCode.OK;
        }

        public async Task<List<ILocation>> DeleteResourceAsync(List<ILocation> entries)
        {
            var deleted = new List<ILocation>();
            foreach (var entry in entries ?? new List<ILocation>())
            {
                if (await DeleteResourceAsync(entry).ConfigureAwait(false))
                    deleted.Add(entry);
            }
            return deleted;
        }

        public Task<IList<ILocation>> SearchResourceAsync(IQueryOptions query, ILocation container = null, int limit = -1)
        {
            return SearchResourceAsync(query?.SearchExpression, container, limit);
        }

        public Task<IContinuableList<ILocation>> EnumerateTrashedItemsAsync(CancellationToken cancellationToken, ILocation container = null, int limit = -1, string continuationToken = "")
        {
            throw new PlatformNotSupportedException();
        }

        public Task<IResource> FetchRootAsync(CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        public Task<IEnumerable<Brabefen.Cloud.Platform.Schema.IResourceTypeDefinition>> GetTypesAsync(ILocation location, CancellationToken cancellationToken)
        {
            throw new PlatformNotSupportedException();
        }

        public Task<List<IPlatformSecurityPrincipal>> RequestGroupMembersAsync(string groupName)
        {
            throw new NotImplementedException(String.Format("RequestGroupMembersAsync is not supported in '{0}' platform", PlatformType));
        }

        public Task AddPrincipalToGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException(String.Format("AddPrincipalToGroupAsync is not supported in '{0}' platform", PlatformType));
        }

        public Task RemovePrincipalFromGroupAsync(string groupName, IPlatformSecurityPrincipal principal)
        {
            throw new NotImplementedException(String.Format("RemovePrincipalFromGroupAsync is not supported in '{0}' platform", PlatformType));
        }
    }
}
