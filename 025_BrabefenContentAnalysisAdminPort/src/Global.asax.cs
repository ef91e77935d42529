/*
 * Runs application startup in order: settings load first, then the MVC and Web API resolvers are
 * installed over the same Unity container, and finally MVC routes are registered.
 */
using System;
using System.Security.Principal;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using Brabefen.ContentAnalysis.Admin.Portal.App_Start;
using Brabefen.ContentAnalysis.BusinessLogic;

namespace Brabefen.ContentAnalysis.Admin.Portal
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {            
            SettingManager.LoadSettingsValue();
            UnityWebActivator.Start();
            UnityWebApiActivator.Start();
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }
    }
}
