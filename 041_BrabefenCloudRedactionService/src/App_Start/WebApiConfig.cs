namespace Brabefen.Cloud.RedactionService.App_Start
{
    using Models;
    using Microsoft.OData.Edm;
    using System.Linq;
    using System.Net.Http.Headers;
    using System.Web.Http;
    using Microsoft.AspNet.OData.Builder;
    using Microsoft.AspNet.OData.Extensions;

    /// <summary>
    /// All API methods are configured inside of Register
    /// </summary>
    /// <remarks> All of our routes within our web api should be treated as Odata endpoints.  If this not the case please use MapHTTPRoute.</remarks>
    public static class WebApiConfig
    {
        /// <summary>
        /// Register the configuration of the ASP.NET routes.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.MapHttpAttributeRoutes();

            ODataModelBuilder builder = new ODataConventionModelBuilder();
            builder.EntitySet<RedactionDto>("Redaction");
            IEdmModel model = builder.GetEdmModel();

            // All Api routes should be odata specific we can use the catch all route to address all other types of endpoints.
            config.MapODataServiceRoute(routeName: "ODataRoute", routePrefix: "api/v1.0", model: model);
            config.Routes.MapHttpRoute("CatchAllRoute", "{*catchall}", new { controller = "UnrecognizedRoute", action = "ProcessUnrecognizedRoute" });

            // Odata queries
            config
                .Select()
                .Expand()
                .Filter()
                .OrderBy()
                .MaxTop(null)
                .Count();

            config.Formatters.XmlFormatter.SupportedMediaTypes.Remove(config.Formatters.XmlFormatter.SupportedMediaTypes.FirstOrDefault(t => t.MediaType == "application/xml"));
        }
    }
}
