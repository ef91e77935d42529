/*
 * Contract for sending an IHttpRequest asynchronously with cancellation, yielding an
 * IHttpResponse, and exposing a default timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Client
{
    public interface IHttpRequestHandler
    {
        Task<IHttpResponse> ExecuteAsync(IHttpRequest request, CancellationToken cancellationToken);

        TimeSpan DefaultTimeout { get; }
    }
}
