/*
 * Holds the application's single Unity root container. The first GetConfiguredContainer call
 * builds it and runs RegisterTypes, and later calls return that same instance.
 */
using System;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Infrastructure;
using Brabefen.Cloud.HierarchicalStorage.DataLayer.Infrastructure;
using Brabefen.Cloud.HierarchicalStorage.Service.Infrastructure;
using Microsoft.Practices.Unity;

namespace Brabefen.Cloud.HierarchicalStorage.Service.App_Start
{
    public static class UnityConfig
    {
        /// <summary>
        /// Lazy&lt;T&gt; with the default mode runs the factory at most once, even when first
        /// accessed from several threads.
        /// </summary>
        private static Lazy<IUnityContainer> container =
          new Lazy<IUnityContainer>(() =>
              {
                  var container = new UnityContainer();
                  RegisterTypes(container);
                  return container;
              });

        public static IUnityContainer GetConfiguredContainer()
        {
            return container.Value;
        }

        public static void RegisterTypes(IUnityContainer container)
        {
            // Configure Unity
            container.AddNewExtension<DataLayerModule>();
            // Modules are added in this order. If two modules register the same type and name,
            // Unity keeps the later registration.
            container.AddNewExtension<BusinessLayerModule>();
            container.AddNewExtension<ServiceModule>();
        }
    }
}
