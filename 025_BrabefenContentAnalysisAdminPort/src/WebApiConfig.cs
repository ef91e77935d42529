/*
 * Configures Web API for the portal: adds an injectable filter provider built from the service
 * factory, a global model validation filter, and attribute-based routes, then limits responses to
 * JSON.
 */
using System.Linq;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.Http.Filters;
using Brabefen.ContentAnalysis.Admin.Portal.App_Start;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.WebApi;

namespace Brabefen.ContentAnalysis.Admin.Portal
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config, ICoreServiceFactory factory)
        {
            // Web API routes
            config.Services.Add(typeof(IFilterProvider), new MxInjectableApiFilterProvider(factory));
            config.Filters.Add(new ValidateModelAttribute());
            config.MapHttpAttributeRoutes();

            // Remove XML formatter, as we only want JSON responses.
            var xmlMediaTypeFormatter = config.Formatters.XmlFormatter.SupportedMediaTypes.
                FirstOrDefault(t => t.MediaType == "application/xml");
            config.Formatters.XmlFormatter.SupportedMediaTypes.Remove(xmlMediaTypeFormatter);
            
            // JSON serializer settings are read from the shared Unity container, so that container
            // must be usable by the time Register runs.
            config.Formatters.JsonFormatter.SerializerSettings = JsonSerializer.GetJsonSerializationSettings(UnityConfig.GetConfiguredContainer());
        }
    }
}
