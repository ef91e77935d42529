/*
 * OWIN middleware that turns POST requests to a configured usage path into telemetry events.
 * Invoke calls SubmitEvent and passes the request on only when SubmitEvent returns false, so a
 * matching POST ends the pipeline here whether or not the event was sent. SubmitEvent reads the
 * JSON body and resolves a metric id, either by looking up MetricName in the metric catalog for
 * the configured AppId or by parsing MetricId directly, and then sends the event through the
 * telemetry client. Any failure is answered with a 500 and a short JSON message. The catalog
 * client is built from the service factory on first use and cached in a field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;
using System.Web.Script.Serialization;
using System.Web;
using System.IO;
using Brabefen.Cloud.Metrics;
using Brabefen.Cloud.Telemetry;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Managers;

namespace Brabefen.Cloud.Core.Identity.Middleware
{
    public class BrabefenUsageMiddleware<TOptions>: OwinMiddleware
        where TOptions : BrabefenUsageOptions
    {
        private readonly BrabefenUsageOptions _options;
        /// <summary>
        /// Copied from the options at construction, so later changes to options.TelemetryClient are
        /// not seen by this instance.
        /// </summary>
        private ITelemetryServiceClient _telemetryClient;

        /// <summary>
        /// Kept across requests once created; it stays null while the catalog service cannot be
        /// found.
        /// </summary>
        private Brabefen.Cloud.Metrics.IMetricCatalogServiceClient _metricCatalogClient;

        public BrabefenUsageMiddleware(OwinMiddleware next, TOptions options): base(next)
        {
            Guard.ArgumentNotNull(options, "options");

            _options = options;
            _telemetryClient = options.TelemetryClient;
        }

        public override async Task Invoke(IOwinContext context)
        {
            if (!(await SubmitEvent(context))) // if return true we are done
                await Next.Invoke(context);
        }

        private async Task<bool> SubmitEvent(IOwinContext context)
        {
            // Paths are compared by suffix, case-insensitively, after trailing slashes are
            // trimmed; with UsagePath "/api/usage", both "/api/usage/" and "/x/API/usage" match.
            if (context.Request.Uri.AbsolutePath.TrimEnd('/').EndsWith(_options.UsagePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
              
                // Requests to the usage path that are not POST fall through to the next
                // middleware.
                if (context.Request.Method != "POST") return false;

                // Read the request body
                StreamReader bodyReader = new StreamReader(context.Request.Body);
                // The whole body is read as text before parsing, and the request stream is
                // consumed here.
                string bodyJSON = bodyReader.ReadToEnd();

                // Deserialize JSON
                try
                {
                    var deserializer = new JavaScriptSerializer();
                    var postRequest = deserializer.Deserialize<Dictionary<string, object>>(bodyJSON);

                    Guid metricId = Guid.Empty;

                    object metricName;
                    // TryGetValue leaves metricName null when the key is absent, which selects the
                    // MetricId branch below.
                    postRequest.TryGetValue("MetricName", out metricName);

                    // With a non-empty MetricName the id comes from the catalog; otherwise the
                    // MetricId key must be present and parse as a GUID, and if it does not, the
                    // exception is handled by the catch below.
                    if(metricName != null && !String.IsNullOrEmpty(metricName.ToString()))
                    {
                        // The catalog result is filtered again by AppId and by exact,
                        // case-sensitive Name; when nothing matches, metricId stays Guid.Empty.
                        Brabefen.Cloud.Metrics.MetricCatalogEntryDTO metric = (await GetMetricCatalogClient(context).GetMetricsByAppIdAsync(_options.AppId)).Where(p => p.AppId == _options.AppId && p.Name == metricName.ToString()).ToList().FirstOrDefault();
                        if (metric != null)
                            metricId = metric.Id;
                    }
                    else
                        metricId = new Guid(postRequest["MetricId"].ToString());
                    
                    // An empty id from either branch is turned into an exception, so it takes the
                    // same 500 path as every other failure.
                    if(metricId != Guid.Empty)
                        _telemetryClient.SendEvent(metricId);
                    else
                        throw new Exception("Unable to find the metric.");
                    
                }
                catch (Exception ex)
                {
                    // Mark the response as an error
                    context.Response.StatusCode = 500;
                    // The exception text goes into the status reason phrase, while the body
                    // carries only a fixed message.
                    context.Response.ReasonPhrase = ex.Message;
                    context.Response.Write(String.Format("{{\"Message\": \"{0}\"}}", "Error sending metric."));
                }
                

                // Returned after success and after failure alike, so the next middleware never
                // runs for a POST to the usage path.
                return true;
            }
            return false;
        }

        private Brabefen.Cloud.Metrics.IMetricCatalogServiceClient GetMetricCatalogClient(IOwinContext context)
        {
            if (_metricCatalogClient == null)
            {
                IUserContextProvider contextProvider = context.GetCoreServiceFactory().GetUserContextProvider();
                IAppLocalSessionManager appSessionManager = new SimpleAppSessionManager(context.GetCoreServiceFactory());
                Brabefen.Cloud.Core.Server.Interfaces.Models.ServiceCatalog metricCatalogService = context.GetCoreServiceFactory().GetServiceCatalogProvider().GetService("MetricCatalogService");
                // If the service catalog has no entry named MetricCatalogService, nothing is
                // cached and null is returned; the next call tries the lookup again.
                if (metricCatalogService != null)
                {
                    _metricCatalogClient = MetricCatalogServiceFactory.CreateAppClient(new Uri(metricCatalogService.Url), contextProvider.SessionId, appSessionManager);
                }
            }
            return _metricCatalogClient;
        }
       
    }
}
