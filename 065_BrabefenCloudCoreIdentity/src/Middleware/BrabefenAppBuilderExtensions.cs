using Owin;

namespace Brabefen.Cloud.Core.Identity.Middleware
{
    /// <summary>Registers the Brabefen middlewares in an OWIN pipeline.</summary>
    public static class BrabefenAppBuilderExtensions
    {
        public static IAppBuilder UseBrabefenAuth(this IAppBuilder app, BrabefenAuthOptions options)
            => app.Use<BrabefenAuthMiddleware<BrabefenAuthOptions>>(options ?? new BrabefenAuthOptions(app));

        public static IAppBuilder UseBrabefenCacheBehavior(this IAppBuilder app, BrabefenCacheOptions options = null)
            => app.Use<BrabefenCacheMiddleware<BrabefenCacheOptions>>(options ?? new BrabefenCacheOptions(app));

        public static IAppBuilder UseBrabefenDependencyInjection(this IAppBuilder app, BrabefenDependencyInjectionOptions options)
            => app.Use<BrabefenDependencyInjectionMiddleware<BrabefenDependencyInjectionOptions>>(options);

        public static IAppBuilder UseBrabefenCorrelationBehavior(this IAppBuilder app, BrabefenCorrelationOptions options = null)
            => app.Use<BrabefenCorrelationMiddleware<BrabefenCorrelationOptions>>(options ?? new BrabefenCorrelationOptions(app));

        public static IAppBuilder UseBrabefenDiscovery(this IAppBuilder app, BrabefenDiscoveryOptions options = null)
            => app.Use<BrabefenDiscoveryMiddleware<BrabefenDiscoveryOptions>>(options ?? new BrabefenDiscoveryOptions(app));

        public static IAppBuilder UseBrabefenVersion(this IAppBuilder app, BrabefenVersionOptions options)
            => app.Use<BrabefenVersionMiddleware<BrabefenVersionOptions>>(options);

        public static IAppBuilder UseBrabefenUsageData(this IAppBuilder app, BrabefenUsageOptions options)
            => app.Use<BrabefenUsageMiddleware<BrabefenUsageOptions>>(options);
    }
}
