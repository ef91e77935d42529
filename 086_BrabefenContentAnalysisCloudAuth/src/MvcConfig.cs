/*
 * Registers MVC routes that skip .axd handler requests and map others under api/v1.0 to a
 * controller.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace Brabefen.ContentAnalysis.CloudAuthentication
{
	public static class MvcConfig
	{
		public static void RegisterRoutes(RouteCollection routes)
		{
			routes.IgnoreRoute("{resource}.axd/*{pathinfo}");
			// The URL has no action segment, so this route always runs Index; api/v1.0/Items/5
			// gives controller Items and id 5.
			routes.MapRoute(
				name: "Default",
				url: "api/v1.0/{controller}/{id}/{id1}",
				defaults: new { controller="Home", action = "Index", id = UrlParameter.Optional, id1 = UrlParameter.Optional}
			);
		}
	}
}
