using System.Linq;
using System.Web.Mvc;
using Microsoft.Practices.Unity.Mvc;
using WebActivatorEx;

[assembly: PreApplicationStartMethod(typeof(Brabefen.ContentAnalysis.CloudAuthentication.UnityWebActivator), "Start")]
[assembly: ApplicationShutdownMethod(typeof(Brabefen.ContentAnalysis.CloudAuthentication.UnityWebActivator), "Shutdown")]
namespace Brabefen.ContentAnalysis.CloudAuthentication
{
    /// <summary>Provides the bootstrapping for integrating Unity with ASP.NET MVC.</summary>
    public static class UnityWebActivator
    {
        /// <summary>Integrates Unity when the application starts.</summary>
        public static void Start() 
        {
            var container = UnityConfig.GetConfiguredContainer();

            FilterProviders.Providers.Remove(FilterProviders.Providers.OfType<FilterAttributeFilterProvider>().First());
            FilterProviders.Providers.Add(new UnityFilterAttributeFilterProvider(container));

            DependencyResolver.SetResolver(new UnityDependencyResolver(container));
        }
  
        /// <summary>Disposes the Unity container when the application is shut down.</summary>
        public static void Shutdown()
        {
            var container = UnityConfig.GetConfiguredContainer();
            container.Dispose();
        }
    }
}
