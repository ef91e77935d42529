/*
 * Base for the Box REST clients. It holds the request handler, the retry policy and an optional
 * user to impersonate, and offers GET helpers. The string overload builds the request with an
 * optional "fields" parameter and the As-User header, then hands it to the IRequest overload. That
 * overload executes it under the retry policy, maps a 404 to ResourceNotFoundException and
 * deserializes the body with Json.NET.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Core.Server.Platform.Box.RestClient
{
    public abstract class BoxRestClient
    {
        private const string _asUserHeaderName = "As-User";

        /// <summary>
        /// Defines the user that will be impersonated on calls that recognize the 'as user' header
        /// </summary>
        protected string ImpersonatedUser { get; set; }

        protected IRequestHandler Handler { get; set; }
        protected IRetryPolicy RetryPolicy { get; set; }

        protected BoxRestClient(string impersonatedUser, IRequestHandler handler, IRetryPolicy retry)
        {
            // The handler and retry policy are required, while impersonatedUser may be null or
            // empty, which turns impersonation off.
            Guard.ArgumentNotNull(handler, "handler");
            Guard.ArgumentNotNull(retry, "retry");
            ImpersonatedUser = impersonatedUser;
            Handler = handler;
            RetryPolicy = retry;
        }

        protected async Task<T> ExecuteRequestAsync<T>(string requestUri, CancellationToken cancellationToken, List<string> fields = null)
            where T : class
        {
            var request = new Request(new System.Uri(requestUri)).Method(HttpMethod.Get);
            if (fields != null && fields.Count > 0)
            {
                request.Param("fields", fields);
            }
            CheckAndAddHeader(request);
            return await ExecuteRequestAsync<T>(request, cancellationToken).ConfigureAwait(false);
        }

        protected async Task<T> ExecuteRequestAsync<T>(IRequest request, CancellationToken cancellationToken)
            where T : class
        {
            IResponse<T> response = null;
            await RetryPolicy.ExecuteAsync(async () =>
            {
                response = await Handler.ExecuteAsync<T>(request, cancellationToken).ConfigureAwait(false);
                // Checked before ThrowOnError so that a missing item raises
                // ResourceNotFoundException carrying the response body instead of the generic
                // error.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    throw new ResourceNotFoundException(response.ContentString);
                }
                response.ThrowOnError();
            }
            ).ConfigureAwait(false);

            // Parses the ContentString of the last attempt with Json.NET into T, independent of
            // how the handler typed the response.
            return JsonConvert.DeserializeObject<T>(response.ContentString);
        }

        protected void CheckAndAddHeader(IRequest request)
        {
            // Box's As-User header makes the call act as the named user. Callers that use the
            // IRequest overload must call this method themselves.
            if (!string.IsNullOrEmpty(ImpersonatedUser))
            {
                request.HttpHeaders.Add(_asUserHeaderName, ImpersonatedUser);
            }
        }
    }
}
