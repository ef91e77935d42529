/*
 * Publishes the list of web services as an object with a value array, built from ServiceData
 * records. Each record becomes a ServiceCatalogDto. One record with a fixed service name is then
 * added a second time under the name IdentityService, with its endpoint cut to the base URL.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Data.SupportService;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.Common.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Net.Http;

namespace ResultsService.Controllers
{
    public class ServiceCatalogController : ApiController
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;


        public ServiceCatalogController(ICoreServiceFactory factory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        [Route("api/v1.0/ServiceCatalog")]
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> Get()
        {
            var servicesCatalogResposne = new ODataResposneObject<ServiceCatalogDto>();
            // The list is created before the try, so a null service list still returns an empty
            // value array.
            servicesCatalogResposne.value = new List<ServiceCatalogDto>();
            try
            {
                var serviceData = new ServiceData();
                var services = serviceData.GetWebServiceList();
                if (services != null)
                {
                    foreach (var service in services)
                    {
                        servicesCatalogResposne.value.Add(new ServiceCatalogDto(service));
                    }


                    // The name match ignores case. A record with a null ServiceName would throw
                    // here and go to the catch.
                    var siteServices = services.FirstOrDefault(p => p.ServiceName.Equals("SCMPortal", StringComparison.OrdinalIgnoreCase));

                    if (siteServices != null)
                    {
                        // The record is renamed in place only after its first DTO was built, so
                        // the second DTO is built from the renamed record and its shortened
                        // endpoint.
                        siteServices.ServiceName = "IdentityService";
                        siteServices.ServiceEndPoint = new Uri(siteServices.ServiceEndPoint).BaseUrl().ConvertToString();
                        servicesCatalogResposne.value.Add(new ServiceCatalogDto(siteServices));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(new Exception("Unable to retrieve ServiceCatalog information.", ex));
                ResponseHelper.ThrowError(string.Format("Unable to retrieve ServiceCatalog information. {0}", ex.Message), ex);
            }
            return Ok(servicesCatalogResposne);
        }
    }
}
