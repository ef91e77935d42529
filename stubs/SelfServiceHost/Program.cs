// The README example: plays SharePoint's part for the 2010 (100) and 2013 (022) self-service recovery solutions on the
// SharePoint stand-in's in-memory farm, with the management service stand-in on 127.0.0.1 (its port is the argument).
using System;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Melretro.Dorvetro.Application.SelfServiceCommon;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace SelfServiceHost
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7484;
            foreach (int version in new[] { 14, 15 })
            {
                Console.WriteLine("== SharePoint {0} farm", version == 14 ? "2010" : "2013");
                SPSite site = SharePointHost.NewFarm(version, port);
                SharePointHost.AddUser(site, "corp\\ann", SPBasePermissions.Open | SPBasePermissions.ViewPages | SPBasePermissions.ViewFormPages | SPBasePermissions.ViewListItems);
                SPFeatureReceiver receiver = version == 14 ? (SPFeatureReceiver)new Melretro.Dorvetro.Application.SelfService.FeatureReceiverClass()
                                                           : new Melretro.Dorvetro.Application.SelfService2013.FeatureReceiverClass();
                Guid featureId = version == 14 ? Globals.RECOVERY_FEATURE_ID : Globals.RECOVERY_FEATURE_ID_2013;
                SharePointHost.DeploySolution(site);
                var properties = new SPFeatureReceiverProperties { Definition = SPFarm.Local.FeatureDefinitions[featureId] };

                receiver.FeatureInstalled(properties);
                var job = SPFarm.Local.TimerService.JobDefinitions.OfType<UpdateLayoutsSitemapTimerJob>().Single();
                Console.WriteLine("Installed: timer job \"{0}\"", job.Title);
                string sitemap = PrepareSitemap(site);
                job.RunNow();
                Console.WriteLine("Timer job ran: layouts.sitemap {0} the self-service page", File.ReadAllText(sitemap).Contains("dorvetrorecoveryselfservice") ? "lists" : "does not list");

                site.Features.Add(featureId); // makes the users list and runs the receiver's FeatureActivated
                SPList users = Globals.findAndUpdatePermissionList(site.RootWeb.Lists, "no users list");
                Console.WriteLine("Activated: \"{0}\" has its own permissions: {1}", users.Title, users.HasUniqueRoleAssignments);

                SharePointHost.Request(site, SharePointHost.Admin, "dorvetro/delegaterecovery.aspx", null, new StringWriter());
                Page delegatePage = version == 14 ? (Page)SharePointHost.NewPage<Melretro.Dorvetro.Application.SelfService.DelegateRecoveryPage>()
                                                  : SharePointHost.NewPage<Melretro.Dorvetro.Application.SelfService2013.Layouts.SPbu.DelegateRecovery2013>();
                SharePointHost.Run(delegatePage);
                ((PeopleEditor)delegatePage.FindControl("RecoveryUsersPeopleEditor")).CommaSeparatedAccounts = "corp\\ann";
                SharePointHost.Call(delegatePage, "OkButton_Click", delegatePage, EventArgs.Empty);
                Console.WriteLine("Delegate page (site administrator): recovery users now {0}",
                    string.Join(", ", Globals.GetSelfServiceRecoveryDelegations(site).Select(d => d.RecoveryUser.LoginName)));

                var output = new StringWriter();
                SharePointHost.Request(site, "corp\\ann", "settings.aspx", null, output);
                var menu = new SiteActionsMenuItemControl();
                foreach (string step in new[] { "OnInit", "OnLoad", "OnPreRender" }) SharePointHost.Call(menu, step, EventArgs.Empty);
                menu.RenderControl(new System.Web.UI.HtmlTextWriter(output));
                Console.WriteLine("Site Actions for corp\\ann: {0}", output);

                SharePointHost.Request(site, "corp\\ann", "dorvetro/dorvetrorecoveryselfservice.aspx", null, new StringWriter());
                Page recoveryPage = version == 14 ? (Page)SharePointHost.NewPage<Melretro.Dorvetro.Application.SelfService.SelfServiceRecoveryPage>()
                                                  : SharePointHost.NewPage<Melretro.Dorvetro.Application.SelfService2013.Layouts.Melretro.Dorvetro.Application.SelfService2013.SelfServiceRecovery2013>();
                SharePointHost.Run(recoveryPage);
                Console.WriteLine("Recovery page for corp\\ann: {0}", ((Label)recoveryPage.FindControl("ExceptionMessageLabel")).Text);

                SharePointHost.Request(site, "corp\\ann", "dorvetro/downloadfilepage.aspx", "ItemGuid=" + Guid.NewGuid(), new StringWriter());
                Page downloadPage = version == 14 ? (Page)SharePointHost.NewPage<Melretro.Dorvetro.Application.SelfService.SelfServiceDownloaderPage>()
                                                  : SharePointHost.NewPage<Melretro.Dorvetro.Application.SelfService2013.Layouts.SPbu.SelfServiceDownloader2013>();
                SharePointHost.Run(downloadPage);
                Console.WriteLine("Downloader page for corp\\ann: {0}", ((Label)downloadPage.FindControl("ExceptionMessageLabel")).Text);

                site.Features.Remove(featureId); // runs the receiver's FeatureDeactivating
                receiver.FeatureUninstalling(properties);
                Console.WriteLine("Deactivated and uninstalled");
            }
        }

        /// <summary>The solution's sitemap additions in the server's _layouts and the web application's layouts.sitemap (as IIS and the solution leave them).</summary>
        private static string PrepareSitemap(SPSite site)
        {
            string layouts = SPUtility.GetGenericSetupPath(@"TEMPLATE\LAYOUTS");
            Directory.CreateDirectory(layouts);
            File.WriteAllText(Path.Combine(layouts, Globals.SITEMAP_ADDITIONS_FILE),
                "<siteMap><siteMapNode url='/_layouts/dorvetro/dorvetrorecoveryselfservice.aspx' parentUrl='/_layouts/settings.aspx' title='Self-Service Recovery'/></siteMap>");
            string root = Path.Combine(Path.GetTempPath(), "SelfServiceHost-" + Guid.NewGuid().ToString("N"));
            string sitemap = Path.Combine(root, @"_app_bin\layouts.sitemap");
            Directory.CreateDirectory(Path.GetDirectoryName(sitemap));
            File.WriteAllText(sitemap, "<siteMap><siteMapNode url='/_layouts/settings.aspx' title='Site Settings'/></siteMap>");
            site.WebApplication.IisSettings[SPUrlZone.Default] = new SPIisSettings { Path = new DirectoryInfo(root) };
            return sitemap;
        }
    }
}
