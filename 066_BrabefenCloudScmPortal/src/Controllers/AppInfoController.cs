/*
 * Serves two read-only endpoints. The first reports the version and full name of the portal
 * assembly on disk. The second builds a service catalog from configuration: every entry in the
 * Services setting bucket, plus a tenant-service entry derived from the SCM service URL when that
 * setting is present. Catalog failures are logged and answered with a 500 error body.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Reflection;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.RESTApi;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
	public class AppInfoController : ApiController
	{
		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]

        private ICoreServiceFactory _factory;

		public AppInfoController(ICoreServiceFactory factory)
		{
			_factory = factory;
		}


        // GET api/v1.0/AppInfo/BuildVersion
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/v1.0/AppInfo/BuildVersion")]
        public HttpResponseMessage Get(HttpRequestMessage request)
        {
            // The assembly is loaded by path from the bin folder under the application root, using
            // the configured portal assembly name, so the reported version is that of the deployed
            // file.
            var portalDll = Assembly.LoadFrom(HttpRuntime.AppDomainAppPath + @"bin\" + Constants.Configuration.PortalAssemblyName + ".dll");
            var version = portalDll.GetName().Version;

            var details = new Dictionary<string, string>
            {
                {"buildVersion", version.ToString()},
                {"fullName", portalDll.FullName}
            };
            return request.CreateResponse(HttpStatusCode.OK, details);
        }


		// GET api/service-discovery-onprem
		[System.Web.Http.HttpGet]
		[System.Web.Http.Route("api/service-discovery-onprem")]
		public HttpResponseMessage GetServiceCatalog()
		{
			try
			{
				var settingServices = SettingHelper.GetSettingCollection(SettingBucket.Services);
				var stringBuilder = new StringBuilder();
				foreach (var service in settingServices)
				{
					// Each entry is written with an empty version and a trailing comma, which the
					// trim below removes from the last one.
					stringBuilder.AppendFormat("{{\"name\":\"{0}\", \"url\":\"{1}\", \"version\":\"{2}\"}},", service.Key, service.Value, string.Empty);
				}

				var url = SettingHelper.GetSettingValue(Constants.Settings.SCMService);
				if (!string.IsNullOrWhiteSpace(url))
				{
					// Only the base part of the configured SCM URL, as produced by ConvertToUri
					// and BaseUrl, is published for the tenant service.
					url = url.ConvertToUri().BaseUrl().ToString();
					stringBuilder.AppendFormat("{{\"name\":\"{0}\", \"url\":\"{1}\", \"version\":\"{2}\"}},", Constants.Configuration.TenantService, url, string.Empty);

				}

				if (stringBuilder.Length > 0)
					stringBuilder.Remove(stringBuilder.Length - 1, 1);
				// With no entries this gives {"serviceCatalog":[]}. The JSON is assembled as text,
				// so the formatter receives a string rather than an object.
				var data = string.Format("{{\"serviceCatalog\":[{0}]}}", stringBuilder);
				return this.Request.CreateResponse(HttpStatusCode.OK, data);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex);

				var error = new RESTErrorInfo(1, "An error occurred.", ex.Message);
				return Request.CreateResponse(HttpStatusCode.InternalServerError, error);
			}
		}
	}
}
