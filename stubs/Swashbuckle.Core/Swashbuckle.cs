// Stands in for Swashbuckle.Core (Swashbuckle 5.x, not served by NuGet): the set-up calls a service makes; no
// Swagger document or UI is served.
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace Swashbuckle.Swagger
{
    public interface ISwaggerProvider
    {
    }
}

namespace Swashbuckle.Application
{
    public class SwaggerDocsConfig
    {
        public string ApiVersion { get; private set; }
        public string Title { get; private set; }

        public void SingleApiVersion(string version, string title)
        {
            ApiVersion = version;
            Title = title;
        }

        public void CustomProvider(Func<ISwaggerProvider, ISwaggerProvider> customProviderFactory) { }

        public void ResolveConflictingActions(Func<IEnumerable<ApiDescription>, ApiDescription> conflictingActionsResolver) { }
    }

    public class SwaggerEnabledConfiguration
    {
        public void EnableSwaggerUi() { }
    }

    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, string routeTemplate, Action<SwaggerDocsConfig> configure)
        {
            configure?.Invoke(new SwaggerDocsConfig());
            return new SwaggerEnabledConfiguration();
        }
    }
}
