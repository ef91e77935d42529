/*
 * Points Web API's dependency resolver at the shared Unity container, so API controllers get their
 * constructor dependencies from it. Shutdown disposes that same container.
 */
using System.Web.Http;
using Brabefen.ContentAnalysis.Admin.Portal.App_Start;
using Microsoft.Practices.Unity.WebApi;

namespace Brabefen.ContentAnalysis.Admin.Portal
{
    public static class UnityWebApiActivator
    {
        public static void Start()
        {
            var resolver = new UnityDependencyResolver(UnityConfig.GetConfiguredContainer());
            GlobalConfiguration.Configuration.DependencyResolver = resolver;
        }

        public static void Shutdown()
        {
            var container = UnityConfig.GetConfiguredContainer();
            container.Dispose();
        }
    }
}
