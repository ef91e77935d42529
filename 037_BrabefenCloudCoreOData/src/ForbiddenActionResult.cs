using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Brabefen.Cloud.Core.OData
{
    /// <summary>403 with an OData error that carries the reason.</summary>
    public class ForbiddenActionResult : IHttpActionResult
    {
        private readonly HttpRequestMessage _request;
        private readonly string _reason;

        public ForbiddenActionResult(HttpRequestMessage request, string reason)
        {
            _request = request;
            _reason = reason;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            var response = WebErrorHandling.AsODataException(_reason, null, HttpStatusCode.Forbidden).Response;
            response.RequestMessage = _request;
            return Task.FromResult(response);
        }
    }
}
