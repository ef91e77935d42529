/*
 * Reads Box users through the REST API: a filtered, limited listing of users, one user by id, and
 * the current user. URI templates are registered under keys in the constructor. Each method builds
 * its request and passes it through the base class, which runs it under the retry policy and
 * deserializes the result into Box SDK user models.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Box.V2.Models;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;

namespace Brabefen.Cloud.Core.Server.Platform.Box.RestClient
{
    public class BoxUserRestClient : BoxRestClient, IBoxUserRestClient
    {
        private readonly IRequestConfig _requestConfig;

        //list of uris to utilize
        private readonly Dictionary<string, string> Box_REST_URIS = new Dictionary<string, string>
        {
            { "User", "2.0/users/{0}" },
            { "Users", "2.0/users" },
        };

        /// <summary>
        /// Used to restrict the fields pulled via REST based on this type.
        /// Essentially used for performance purposes.
        /// </summary>
        private readonly List<string> _userFieldsToFetch = new List<string>
        {
            "login",
            "name",
            "status",
            "space_amount",
            "job_title",
            "id",
            "space_used",
            "role",
            "max_upload_size",
        };

        /// <summary>
        /// A null apiUri falls back to the default Box API base address.
        /// </summary>
        public BoxUserRestClient(string impersonatedUser, IRequestHandler handler, IRetryPolicy retry, System.Uri apiUri = null)
            : base(impersonatedUser, handler, retry)
        {
            _requestConfig = new RequestConfig(apiUri ?? new System.Uri("https://api.box.com/"));
            foreach (var item in Box_REST_URIS)
            {
                _requestConfig.AddApiUri(item.Key, item.Value);
            }
        }

        #region IBoxUserRestClient implementation

        /// <summary>
        /// limit caps how many users one call returns, and filter_term is sent only when non-empty,
        /// so null or empty lists users without filtering. No field list is passed, so Box's
        /// default user fields come back.
        /// </summary>
        public async Task<BoxCollection<BoxUser>> EnumerateUsersAsync(string filterTerm, int limit, CancellationToken cancellationToken)
        {
            var request = new Request(new System.Uri(_requestConfig.GetUri("Users").ToString()))
                .Method(HttpMethod.Get).Param("limit", limit.ToString());
            if (!string.IsNullOrEmpty(filterTerm))
            {
                request.Param("filter_term", filterTerm);
            }
            return await ExecuteRequestAsync<BoxCollection<BoxUser>>(request, cancellationToken).ConfigureAwait(false);
        }

        public async Task<BoxUser> RequestUserAsync(string userId, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNullOrEmptyString(userId, "userId");
            var requestUrl = string.Format(_requestConfig.GetUri("User").ToString(), userId);
            // Only the fields in _userFieldsToFetch are requested, so any BoxUser property read by
            // callers must be listed there.
            return await ExecuteRequestAsync<BoxUser>(requestUrl, cancellationToken, _userFieldsToFetch).ConfigureAwait(false);
        }

        public async Task<BoxUser> RequestCurrentUserAsync(CancellationToken cancellationToken)
        {
            // "me" fills the {0} slot, giving "2.0/users/me", which Box resolves to the user the
            // call acts as.
            var requestUrl = string.Format(_requestConfig.GetUri("User").ToString(), "me");
            return await ExecuteRequestAsync<BoxUser>(requestUrl, cancellationToken, _userFieldsToFetch).ConfigureAwait(false);
        }

        #endregion IBoxUserRestClient implementation
    }
}
