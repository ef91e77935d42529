namespace Brabefen.Cloud.RedactionService.App_Start
{
    using Microsoft.Practices.Unity;
    using System.Web.Http;

    /// <summary>
    /// WebActivatorEx for Unity dependency injection with WebApi.
    /// </summary>
    public static class UnityWebApiActivator
    {
        /// <summary>
        /// Disposes the Unity container when the web application is shut down.
        /// </summary>
		public static void Shutdown()
        {
            var container = UnityConfig.GetConfiguredContainer();
            container.Dispose();
        }
    }
}
