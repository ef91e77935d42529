/*
 * Configures Web API routing and formatting. Attribute routes are mapped first, then an OData
 * route under api/v1.0 exposing one entity set, "HierarchicalStorage". A catch-all conventional
 * route comes last and sends unmatched paths to UnrecognizedRoute.
 */
using System;
using System.Linq;
using System.Net.Http.Formatting;
using System.Web.Http;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Brabefen.Cloud.HierarchicalStorage.Service.Models;

namespace Brabefen.Cloud.HierarchicalStorage.Service.App_Start
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Map attribute based routes.
            config.MapHttpAttributeRoutes();

            // Configure OData.
            var builder = new ODataConventionModelBuilder();
            builder.EntitySet<HierarchicalStorageDto>("HierarchicalStorage");
            Microsoft.OData.Edm.IEdmModel model = builder.GetEdmModel();
            config.MapODataServiceRoute(
                routeName: "ODataRoute",
                routePrefix: "api/v1.0",
                model: model);

            // Catchall route
            config.Routes.MapHttpRoute("CatchAllRoute", "{*catchall}",
               new { controller = "UnrecognizedRoute", action = "ProcessUnrecognizedRoute" });

            // Set page size and limits
            config.Select().Expand().Filter().OrderBy().MaxTop(null).Count();

            // Remove the XML media type since we are not using XML for serialization
            var xmlMediaTypeFormatter = config.Formatters.XmlFormatter.SupportedMediaTypes.FirstOrDefault(t => t.MediaType == "application/xml");
            // Only the application/xml entry is removed from the formatter's list. Its other
            // supported media types remain.
            config.Formatters.XmlFormatter.SupportedMediaTypes.Remove(xmlMediaTypeFormatter);
        }
    }
}
