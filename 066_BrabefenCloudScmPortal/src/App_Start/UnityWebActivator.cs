/*
 * Wires the shared lazily created Unity container from UnityConfig into ASP.NET MVC before the
 * application starts, and disposes it when the application shuts down, using the WebActivatorEx
 * assembly attributes below. Start installs a Unity-backed filter provider and dependency
 * resolver, so MVC builds controllers and filter attributes through that one container.
 */
using System.Linq;
using System.Web.Mvc;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Mvc;

[assembly: WebActivatorEx.PreApplicationStartMethod(typeof(Brabefen.Cloud.Scm.Portal.App_Start.UnityWebActivator), nameof(Brabefen.Cloud.Scm.Portal.App_Start.UnityWebActivator.Start))]
[assembly: WebActivatorEx.ApplicationShutdownMethodAttribute(typeof(Brabefen.Cloud.Scm.Portal.App_Start.UnityWebActivator), nameof(Brabefen.Cloud.Scm.Portal.App_Start.UnityWebActivator.Shutdown))]

namespace Brabefen.Cloud.Scm.Portal.App_Start
{
    /// <summary>Provides the bootstrapping for integrating Unity with ASP.NET MVC.</summary>
    public static class UnityWebActivator
    {
        /// <summary>Integrates Unity when the application starts.</summary>
        public static void Start() 
        {
            var container = UnityConfig.GetConfiguredContainer();

            // First throws if no FilterAttributeFilterProvider is registered. Removing it before
            // adding the Unity provider means attribute filters come from one provider only.
            FilterProviders.Providers.Remove(FilterProviders.Providers.OfType<FilterAttributeFilterProvider>().First());
            FilterProviders.Providers.Add(new UnityFilterAttributeFilterProvider(container));
            
            DependencyResolver.SetResolver(new UnityDependencyResolver(container));
        }
    
        /// <summary>Disposes the Unity container when the application is shut down.</summary>
        public static void Shutdown()
        {
            var container = UnityConfig.GetConfiguredContainer();
            // This is the same container instance that Start registered, because UnityConfig
            // returns the single Lazy value.
            container.Dispose();
        }
    }
}
