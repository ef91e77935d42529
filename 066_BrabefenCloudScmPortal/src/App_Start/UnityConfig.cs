using System;
using Microsoft.Practices.Unity;

namespace Brabefen.Cloud.Scm.Portal.App_Start
{
    /// <summary>
    /// Specifies the Unity configuration for the main container.
    /// </summary>
    public static class UnityConfig
    {
        #region Public Methods and Operators

        /// <summary>
        /// Gets the configured Unity container.
        /// </summary>
        public static IUnityContainer GetConfiguredContainer()
        {
            return container.Value;
        }
        #endregion

        #region Fields

        /// <summary>
        /// The container.
        /// </summary>
        private static Lazy<IUnityContainer> container =
          new Lazy<IUnityContainer>(() =>
          {
              return new UnityContainer();
          });

        #endregion
    }
}
