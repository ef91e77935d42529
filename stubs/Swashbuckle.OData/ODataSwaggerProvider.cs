// Stands in for Swashbuckle.OData (not served by NuGet): the provider a service hands to Swashbuckle; plain.
using System.Web.Http;
using Swashbuckle.Application;
using Swashbuckle.Swagger;

namespace Swashbuckle.OData
{
    public class ODataSwaggerProvider : ISwaggerProvider
    {
        public ODataSwaggerProvider(ISwaggerProvider defaultProvider, SwaggerDocsConfig swaggerDocsConfig, HttpConfiguration httpConfig) { }
    }
}
