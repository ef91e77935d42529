/*
 * Holds one lazily created Unity container for the process: the first GetConfiguredContainer call
 * builds it, and later calls return that same instance.
 */
using System;
using Microsoft.Practices.Unity;

namespace Brabefen.ContentAnalysis.CloudAuthentication
{
    public static class UnityConfig
    {
        public static IUnityContainer GetConfiguredContainer()
        {
            return container.Value;
        }

        #region Unity Container
        private static Lazy<IUnityContainer> container =
            new Lazy<IUnityContainer>(() =>
            {
                return new UnityContainer();
            });
        #endregion
    }
}
