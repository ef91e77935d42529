/*
 * Serves two read-only Web API endpoints through the injected service factory, which also supplies
 * the trace logger. One reports the version and full name of the portal assembly in the site's bin
 * folder. The other builds a JSON service catalog listing the admin portal API URL, the results
 * service URL, and a tenant service URL derived from the portal address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Http;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Admin.Portal.Controllers
{
    public class AppInfoController : ApiController
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;

        public AppInfoController(ICoreServiceFactory factory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        [HttpGet]
        [Route("api/service-version")]
        public HttpResponseMessage Get(HttpRequestMessage request)
        {
            try
            {
                // The assembly is loaded by path under the application root, so the reported
                // version is that of the deployed DLL file. A missing file throws, is traced, and
                // is rethrown unchanged.
                var assembly = Assembly.LoadFrom(HttpRuntime.AppDomainAppPath + "bin\\Brabefen.ContentAnalysis.Admin.Portal.dll");
                var version = assembly.GetName().Version;

                var info = new Dictionary<string, string>
                {
                    {"buildVersion", version.ToString()},
                    {"fullName", assembly.FullName}
                };

                return request.CreateResponse(HttpStatusCode.OK, info);
            }
            catch (Exception e)
            {
                _logger.TraceError(e);
                throw;
            }
        }


        [HttpGet]
        [Route("api/service-discovery-onprem")]
        public HttpResponseMessage GetServiceCatalog()
        {
            try
            {
                var CAAdminPortalUrl = _factory.GetConfigurationManager().GetSetting("CAAdminPortalUrl");
                // Appends the API version path, so a setting of X becomes X/api/v1.0. A null
                // setting still yields "/api/v1.0" because string concatenation treats null as
                // empty.
                CAAdminPortalUrl += "/api/v1.0";

                Dictionary<string, string> productUrls = new Dictionary<string, string>();

                productUrls.Add("CAAdminPortalUrl", CAAdminPortalUrl);
                productUrls.Add("ContentAnalysisResultsService", SettingHelper.GetSettingValue("ContentAnalysisResultsService"));

                var serviceCatalog = new StringBuilder();
                foreach (var item in productUrls)
                {
                    // Each entry is written by hand as a JSON object with an empty version and a
                    // trailing comma. Keys and values are inserted as they are, without escaping.
                    serviceCatalog.AppendFormat("{{\"name\":\"{0}\", \"url\":\"{1}\", \"version\":\"{2}\"}},", item.Key, item.Value, string.Empty);
                } 

                var tenantServiceUrl = CAAdminPortalUrl;

                if (!string.IsNullOrWhiteSpace(tenantServiceUrl))
                {
                    // The tenant service entry reuses the versioned portal URL, reduced by
                    // ConvertToUri and BaseUrl.
                    tenantServiceUrl = tenantServiceUrl.ConvertToUri().BaseUrl().ToString();
                    serviceCatalog.AppendFormat("{{\"name\":\"{0}\", \"url\":\"{1}\", \"version\":\"{2}\"}},", "TenantService", tenantServiceUrl, string.Empty);
                }

                if (serviceCatalog.Length > 0)
                {
                    // Drops the comma left after the last entry so the array closes cleanly.
                    serviceCatalog.Remove(serviceCatalog.Length - 1, 1);
                }

                _logger.TraceInfo("GetServiceCatalog() method is working properly");

                // Doubled braces in the interpolated string emit literal braces, wrapping the
                // entries as {"serviceCatalog":[...]}.
                var catalog = $"{{\"serviceCatalog\":[{serviceCatalog}]}}";
                return Request.CreateResponse(HttpStatusCode.OK, catalog);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                // Failures are logged and rethrown as an OData-style error with status 500 that
                // carries the original message.
                throw WebErrorHandling.AsODataException(ex.Message, ex, HttpStatusCode.InternalServerError);
            }
        }
    }
}
