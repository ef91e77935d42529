/*
 * Renders the portal's default view after setting ViewBag.ContentLocation. In on-prem mode the
 * value is taken from the ScmService setting; otherwise it is looked up in the service catalog
 * under the tenant-service name.
 */
using System.Web.Mvc;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class DefaultController : Controller
    {
        private readonly ICoreServiceFactory _factory;

        public DefaultController(ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        public ActionResult Index()
        {
            if (SettingHelper.IsOnPremMode())
            {
                var settingsLocation = SettingHelper.GetSettingValue("ScmService");
                ViewBag.ContentLocation = settingsLocation.ConvertToUri().BaseUrl().ToString().TrimEnd('/');
            }
            else
            {
                var serviceInfo = _factory.GetServiceCatalogProvider().GetService(Constants.Configuration.TenantService);
                // If the catalog has no tenant service, ContentLocation stays unset and the view
                // gets null.
                if (serviceInfo != null)
                    ViewBag.ContentLocation = serviceInfo.Url;
            }
            return View();
        }
    }
}
