namespace Brabefen.Cloud.RedactionService.App_Start
{
    using Infrastructure;
    using System;
    using Microsoft.Practices.Unity;

    /// <summary>
    /// Unity config is a standard mechanism to constructing a container that fulfills dependency injection.
    /// </summary>
    public static class UnityConfig
    {
        /// <summary>
        /// Gets the configured container.
        /// </summary>
        /// <returns>An Microsoft.Practices.Unity.IUnityContainer.</returns>
        public static IUnityContainer GetConfiguredContainer()
        {
            return container.Value;
        }

        /// <summary>
        /// Registers the types.
        /// </summary>
        /// <param name="container">The container.</param>
        public static void RegisterTypes(IUnityContainer container)
        {
            container.AddNewExtension<ServiceModule>();
        }

        #region Unity Container
        /// <summary>
        /// Master Unity container
        /// </summary>
        private static Lazy<IUnityContainer> container =
          new Lazy<IUnityContainer>(() =>
          {
              var container = new UnityContainer();
              RegisterTypes(container);
              return container;
          });
        #endregion
    }
}
