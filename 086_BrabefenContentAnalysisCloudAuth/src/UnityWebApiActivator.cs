using System.Web.Http;
using Microsoft.Practices.Unity.WebApi;
using WebActivatorEx;

[assembly: PreApplicationStartMethod(typeof(Brabefen.ContentAnalysis.CloudAuthentication.UnityWebApiActivator), "Start")]
[assembly: ApplicationShutdownMethod(typeof(Brabefen.ContentAnalysis.CloudAuthentication.UnityWebApiActivator), "Shutdown")]

namespace Brabefen.ContentAnalysis.CloudAuthentication
{
    /// <summary>Provides the bootstrapping for integrating Unity with WebApi when it is hosted in ASP.NET</summary>
    public static class UnityWebApiActivator
    {
        /// <summary>Integrates Unity when the application starts.</summary>
        public static void Start()
        {
            var resolver = new UnityDependencyResolver(UnityConfig.GetConfiguredContainer());

            GlobalConfiguration.Configuration.DependencyResolver = resolver;
        }

        /// <summary>Disposes the Unity container when the application is shut down.</summary>
        public static void Shutdown()
        {
            var container = UnityConfig.GetConfiguredContainer();
            container.Dispose();
        }
    }
}
