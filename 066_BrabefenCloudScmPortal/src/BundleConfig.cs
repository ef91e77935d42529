/*
 * Registers the portal's static assets with ASP.NET bundling: one LESS bundle, three script
 * bundles and one CSS bundle, each under its own virtual path. The app bundle chooses between the
 * on-prem and cloud app and service scripts by calling SettingHelper.IsOnPremMode() while
 * registration runs, so that choice is fixed once bundles are registered.
 */
using System.Web;
using System.Web.Optimization;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal
{
    public static class BundleConfig
    {
        public static void RegisterBundles(BundleCollection bundles)
        {
            // The files are listed with scm.less before overwrite.less, so the overriding styles
            // follow the base styles in the combined output.
            bundles.Add(new LessBundle("~/Scm/less")
                .Include(
                    "~/Content/brabefen/scm.less",
                    "~/Content/brabefen/overwrite.less"
                )
            );

            bundles.Add(new ScriptBundle("~/bundles/scmportaljs").Include(
                "~/Scripts/datehelper.js",
                "~/Scripts/highlight-textarea/jquery.highlighttextarea.min.js",
                "~/Scripts/utilityhelper.js",
                "~/Scripts/dial-control/jquery.knob.js",
                "~/Scripts/clipboard/clipboard.js", 
                "~/Scripts/file-saver/angular-file-saver.js")
            );

            bundles.Add(new ScriptBundle("~/bundles/libs").Include(
                "~/Scripts/linq.min.js",
                "~/Scripts/linqjs.js")
            );

            // The app script and the two service scripts are listed before the wildcard folders,
            // so they are emitted ahead of every constant, directive, controller, filter and i18n
            // file.
            bundles.Add(new ScriptBundle("~/bundles/app").Include(
                        SettingHelper.IsOnPremMode() ? "~/app/app-onprem.js" : "~/app/app.js",
                        "~/app/services/appInfoService.js",
                        SettingHelper.IsOnPremMode() ? "~/app/services/services-scm-onprem.js" : "~/app/services/services-scm.js",
                        "~/app/constants/*.js",
                        "~/app/services/defineBrowserService.js",
                        "~/app/directives/*.js",
                        "~/app/controllers/*.js",
                        "~/app/filters/*.js",
                        "~/app/i18n/*.js")
            );

            bundles.Add(new StyleBundle("~/Content/css").Include(
                "~/Content/main.css",
                "~/Content/slider/mx-slider.css",
                "~/Content/highlight-textarea/jquery.highlighttextarea.min.css")
            );
        }
    }
}
