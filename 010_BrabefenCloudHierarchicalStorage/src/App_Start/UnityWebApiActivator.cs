/*
 * Disposes the shared root container; Startup calls Shutdown when the OWIN app disposes.
 */
namespace Brabefen.Cloud.HierarchicalStorage.Service.App_Start
{
    public static class UnityWebApiActivator
    {
        public static void Shutdown()
        {
            var container = UnityConfig.GetConfiguredContainer();
            container.Dispose();
        }
    }
}
