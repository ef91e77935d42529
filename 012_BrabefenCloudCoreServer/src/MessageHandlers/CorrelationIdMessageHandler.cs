/*
 * Runs ahead of each Web API request. When an ASP.NET HttpContext with a request exists, it passes
 * the correlation id read from InstrumentationUtility back through its setter, then hands the
 * request down the pipeline.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Brabefen.Cloud.Core.Server.Instrumentation;

namespace Brabefen.Cloud.Core.Server.MessageHandlers
{
    public class CorrelationIdMessageHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                InstrumentationUtility.SetCorrelationId(InstrumentationUtility.GetCorrelationId());
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
