using System.Web.Mvc;
using System.Web.Routing;

namespace Brabefen.Cloud.Scm.Portal.App_Start
{
    public static class RouteConfig
    {
        /// <summary>The MVC pages (the portal's Index and the document viewer); every other path is the OWIN Web API's.</summary>
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Default", action = "Index", id = UrlParameter.Optional },
                constraints: new { controller = "Default|GroupdocsViewer" });
        }
    }
}
