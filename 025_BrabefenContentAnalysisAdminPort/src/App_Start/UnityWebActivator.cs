/*
 * Wires the shared Unity container into ASP.NET MVC: Start swaps the built-in attribute filter
 * provider for a Unity-aware one and installs a Unity dependency resolver, and Shutdown disposes
 * that container.
 */
using System.Linq;
using System.Web.Mvc;
using Brabefen.ContentAnalysis.Admin.Portal.App_Start;
using Microsoft.Practices.Unity.Mvc;

namespace Brabefen.ContentAnalysis.Admin.Portal.App_Start
{
    public static class UnityWebActivator
    {
        public static void Start()
        {
            var container = UnityConfig.GetConfiguredContainer();
            // First throws if no FilterAttributeFilterProvider is registered. The old provider is
            // removed before the Unity one is added, so attribute filters are not supplied by
            // both.
            var oldProvider = FilterProviders.Providers.OfType<FilterAttributeFilterProvider>().First();

            FilterProviders.Providers.Remove(oldProvider);
            FilterProviders.Providers.Add(new UnityFilterAttributeFilterProvider(container));

            DependencyResolver.SetResolver(new UnityDependencyResolver(container));
        }

        public static void Shutdown()
        {
            var container = UnityConfig.GetConfiguredContainer();
            container.Dispose();
        }
    }
}
