/*
 * Renders the portal's default MVC view and tells it through ViewBag where to load UI content
 * from. In on-premises mode this is the configured portal base address without a trailing slash;
 * otherwise it is the tenant service's URL and version from the service catalog.
 */
using System.Web.Mvc;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Admin.Portal.Controllers
{
    public class DefaultController : Controller
    {
        private readonly ICoreServiceFactory _factory;

        public DefaultController(ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        // GET: Default
        public ActionResult Index()
        {
            if (SettingHelper.IsOnPremMode())
            {
                var adminPortalurl = _factory.GetConfigurationManager().GetSetting("CAAdminPortalUrl");
                ViewBag.ContentLocation = adminPortalurl.ConvertToUri().BaseUrl().ToString().TrimEnd('/');
            }
            else
            {
                var service = _factory.GetServiceCatalogProvider().GetService("TenantService");
                // When the catalog has no tenant service, ContentLocation and ContentVersion are
                // left unset for the view.
                if (service != null)
                {
                    ViewBag.ContentLocation = service.Url;
                    ViewBag.ContentVersion = service.ServiceVersion; 
                }
            }
            return View();
        }
    }
}
