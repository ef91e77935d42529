/*
 * Fetches Box collaborations and group data and returns the response objects themselves rather
 * than bodies deserialized here. File and folder collaboration requests share one helper that adds
 * the As-User header and runs the GET. Every request runs under the retry policy, with
 * ThrowOnError inside the retried delegate so that error statuses become exceptions the policy can
 * act on.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;

namespace Brabefen.Cloud.Core.Server.Platform.Box.RestClient
{
    public class BoxPermissionRestClient : BoxRestClient, IBoxPermissionRestClient
    {
        private readonly IRequestConfig _requestConfig;

        /// <summary>
        /// The "Groups" template places the name inside a quoted query value. The other three take
        /// a file, folder or group id in {0}.
        /// </summary>
        private readonly Dictionary<string, string> Box_REST_URIS = new Dictionary<string, string>
        {
            { "FileCollaborations", "2.0/files/{0}/collaborations" },
            { "FolderCollaborations", "2.0/folders/{0}/collaborations" },
            { "GroupMembers", "2.0/groups/{0}/memberships" },
            { "Groups", "2.0/groups?name=\"{0}\"" }
        };

        /// <summary>
        /// Built the same way as the other Box clients: a null apiUri falls back to the default
        /// base address, and each template is registered under its key.
        /// </summary>
        public BoxPermissionRestClient(string impersonatedUser, IRequestHandler handler, IRetryPolicy retry, System.Uri apiUri = null)
            : base(impersonatedUser, handler, retry)
        {
            _requestConfig = new RequestConfig(apiUri ?? new System.Uri("https://api.box.com/"));
            foreach (var item in Box_REST_URIS)
            {
                _requestConfig.AddApiUri(item.Key, item.Value);
            }
        }

        #region IBoxPermissionRestClient implementation

        public async Task<IResponse<PlatformSecurityDescriptor>> RequestFileSecurityDescriptorAsync(string securableLocationId, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(securableLocationId, "securableLocationId");
            var requestUrl = string.Format(_requestConfig.GetUri("FileCollaborations").ToString(), securableLocationId);
            // Example: id "42" gives ".../2.0/files/42/collaborations". The folder variant differs
            // only in the template key.
            return await RequestSecurityDescriptorAsync(requestUrl, cancellationToken).ConfigureAwait(false);
        }

        public async Task<IResponse<PlatformSecurityDescriptor>> RequestFolderSecurityDescriptorAsync(string securableLocationId, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(securableLocationId, "securableLocationId");
            var requestUrl = string.Format(_requestConfig.GetUri("FolderCollaborations").ToString(), securableLocationId);
            return await RequestSecurityDescriptorAsync(requestUrl, cancellationToken).ConfigureAwait(false);
        }

        private async Task<IResponse<PlatformSecurityDescriptor>> RequestSecurityDescriptorAsync(string requestUrl, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(requestUrl, "requestUrl");
            IRequest request = new Request(new System.Uri(requestUrl)).Method(HttpMethod.Get);
            CheckAndAddHeader(request);

            // Assigned inside the retried delegate, so once the policy completes it holds the
            // response from the last attempt that ran.
            IResponse<PlatformSecurityDescriptor> response = null;
            await RetryPolicy.ExecuteAsync(async () =>
            {
                response = await Handler.ExecuteAsync<PlatformSecurityDescriptor>(request, cancellationToken).ConfigureAwait(false);
                // Throwing inside the delegate is what makes an error status count as a failed
                // attempt for the retry policy. Unlike the base class, there is no separate 404
                // check, so a missing item fails through ThrowOnError. The IResponse itself is
                // returned, not a body parsed here.
                response.ThrowOnError();
            }
            ).ConfigureAwait(false);

            return response;
        }

        public async Task<IResponse<List<IPlatformSecurityPrincipal>>> RequestGroupMembersAsync(string groupId, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(groupId, "groupId");
            var requestUrl = string.Format(_requestConfig.GetUri("GroupMembers").ToString(), groupId);
            IRequest request = new Request(new System.Uri(requestUrl)).Method(HttpMethod.Get);

            IResponse<List<IPlatformSecurityPrincipal>> response = null;
            await RetryPolicy.ExecuteAsync(async () =>
            {
                // The handler is asked for the content as a list of principals, using the same
                // retry and ThrowOnError pattern as the collaboration helper.
                response = await Handler.ExecuteAsync<List<IPlatformSecurityPrincipal>>(request, cancellationToken).ConfigureAwait(false);
                response.ThrowOnError();
            }
            ).ConfigureAwait(false);

            return response;
        }

        public async Task<IResponse<IPlatformSecurityPrincipal>> RequestGroupsByNameAsync(string groupName, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(groupName, "groupName");
            // The group name is URL-encoded because it goes into a query string: "Sales Team"
            // becomes "Sales+Team", giving groups?name="Sales+Team".
            var requestUrl = string.Format(_requestConfig.GetUri("Groups").ToString(), HttpUtility.UrlEncode(groupName));
            IRequest groupRequest = new Request(new System.Uri(requestUrl)).Method(HttpMethod.Get);

            IResponse<IPlatformSecurityPrincipal> groupResponse = null;
            await RetryPolicy.ExecuteAsync(async () =>
            {
                groupResponse = await Handler.ExecuteAsync<IPlatformSecurityPrincipal>(groupRequest, cancellationToken).ConfigureAwait(false);
                groupResponse.ThrowOnError();
            }
            ).ConfigureAwait(false);

            return groupResponse;
        }

        #endregion IBoxPermissionRestClient implementation
    }
}
