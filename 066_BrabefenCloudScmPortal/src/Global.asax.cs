using System;
using System.Web.Mvc;
using System.Web.Routing;
using Brabefen.Cloud.Scm.Portal.App_Start;

namespace Brabefen.Cloud.Scm.Portal
{
    /// <summary>The MVC side of the site; the Unity activators run before it (WebActivatorEx), the OWIN Startup beside it.
    /// BundleConfig's bundles are not registered: their scripts and styles (app/, Scripts/, Content/) are not in this tree.</summary>
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }
    }
}
