/*
 * Answers GET requests whose URL contains the configured discovery path and ends the pipeline
 * there. The answer is a JSON object listing the name, url and version of each active service in
 * the cached catalog from BrabefenServiceLocationManager. All other requests pass to the next
 * middleware, including non-GET requests to the discovery path.
 */
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    using Microsoft.Owin;
    using Newtonsoft.Json;
    using Server.Interfaces;
    using System.Text;
    using System.Threading.Tasks;
    using Brabefen.Cloud.Core.Identity.Utilities;

    /// <summary>
    /// Implements the discovery behaviors pipeline. 
    /// </summary>
    /// <typeparam name="TOptions"></typeparam>
    public class BrabefenDiscoveryMiddleware<TOptions> : OwinMiddleware where TOptions : BrabefenDiscoveryOptions
    {
        private readonly BrabefenDiscoveryOptions _options;

        public BrabefenDiscoveryMiddleware(OwinMiddleware next, TOptions options) : base(next)
        {
            _options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            // The logger is fetched from the request context on every call.
            var _logger = MiddlewareLoggerHelper.GetLogger(context, "DiscoveryMiddleware");

            _logger.TraceInfo("Invoking task");
            var isHandled = await ImplementDiscoveryBehaviorAsync(context, _logger);

            // Only requests that were not answered here reach the next middleware.
            if (!isHandled)
            {
                await Next.Invoke(context);
            }
        }

        private async Task<bool> ImplementDiscoveryBehaviorAsync(IOwinContext context, ITraceEventProvider _logger)
        {
            // Matches anywhere in the lowercased original URL, including the query string.
            // DiscoveryPath is stored lowercased, so the match ignores case.
            if (context.Request.Uri.OriginalString.ToLower().Contains(_options.DiscoveryPath))
            {
                _logger.TraceInfo("Requesting for services discovery");

                if (context.Request.Method != "GET")
                {
                    _logger.TraceWarning($"Attempt to request for service discovery using a {context.Request.Method} request method");
                    // A non-GET request falls through to the next middleware instead of failing.
                    return false;
                }

                _logger.TraceInfo("Fetching for application catalog");
                var catalog = await BrabefenServiceLocationManager.GetCatalogAsync(context, _options.ServiceCatalogStorageKey);

                _logger.TraceInfo($"Found {catalog.Count} availalbe services");

                var sb = new StringBuilder();

                foreach (var service in catalog)
                {
                    if (service.IsActive)
                    {
                        // Each active service adds one object followed by a comma, giving
                        // {"name":"A", ...},{"name":"B", ...}, with the trailing comma; inactive
                        // services are left out.
                        sb.AppendFormat("{{\"name\":{0}, \"url\":{1}, \"version\":{2}}},", JsonConvert.ToString(service.Name), JsonConvert.ToString(service.Url), JsonConvert.ToString(service.ServiceVersion));
                    }
                }

                // With no active services nothing is removed, and the result is
                // {"serviceCatalog":[]}.
                if (sb.Length > 0)
                {
                    sb.Remove(sb.Length - 1, 1);    //get rid of trailing comma.
                }

                var result = string.Format("{{\"serviceCatalog\":[{0}]}}", sb);

                context.Response.Write(result);

                _logger.TraceInfo($"service discovery response is {result}");

                // True stops the pipeline after the response was written.
                return true;
            }

            return false;
        }
    }
}
