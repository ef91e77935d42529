/*
 * Adds HandleErrorAttribute globally, so unhandled action exceptions can render the shared error
 * view.
 */
using System.Web.Mvc;

namespace Brabefen.Cloud.Scm.Portal
{
    public static class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
