using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Melretro.Dorvetro.Service.Management;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Xunit;

namespace Backup.Tests
{
    [Collection("service")]
    public class ContentProviderTests
    {
        private readonly RunningService running;

        public ContentProviderTests(RunningService running)
        {
            this.running = running;
        }

        /// <summary>The service loaded PBContentBackup.dll by file name and started it on the farm beside it, which serves IContentBackupService.</summary>
        [Fact]
        public void ContentProviderLoadedByFileNameServesTheLocalFarm()
        {
            IContentBackupService content = ContentBackupServiceBroker.GetProxy(running.Host.Endpoint);
            Assert.True(content.Ping());
            Assert.Equal(new Version(15, 0, 4569, 1000), content.GetFarmBuildVersion());
            Assert.NotEqual(Guid.Empty, content.GetFarmId());

            // The account the service runs as, which the provider made sure is a farm administrator.
            string user = WindowsIdentity.GetCurrent().Name;
            LivePBWebApplication application = content.GetLiveWebApplications(user).Cast<LivePBWebApplication>().Single();
            Assert.Equal("SharePoint - " + new Uri(RunningService.FarmUrl).Port, application.Name);
            application = content.GetLiveWebApplication(application.WebServiceId, application.Id, user);
            Assert.Equal(new[] { RunningService.FarmUrl + " Home", RunningService.FarmUrl + "/sites/team Team" },
                application.Sites.Cast<LivePBSite>().Select(s => s.Url + " " + s.RootWeb.Title).OrderBy(u => u));
            // The provider's tasks started: the live-servers task reported the farm's server, this machine.
            ServiceHost.WaitFor(() => { lock (ManagementServiceAgent.LiveServers) return ManagementServiceAgent.LiveServers.Any(s => s.Name == Environment.MachineName); },
                60, "the farm's servers did not reach the management service");
        }

        /// <summary>The self-service recovery solution (its .wsp beside the provider) through the service on the farm from the
        /// farm file, which has its central administration service: installed on both site collections (activation makes the users
        /// list, which the feature's receiver needs), repaired and uninstalled.</summary>
        [Fact]
        public void SelfServiceRecoverySolutionInstallsRepairsAndUninstallsOnTheFarm()
        {
            foreach (string wsp in Directory.GetFiles(Path.GetDirectoryName(typeof(ContentProviderTests).Assembly.Location), "*.wsp"))
                File.Copy(wsp, Path.Combine(running.Host.Folder, Path.GetFileName(wsp)), true);
            IContentBackupService content = ContentBackupServiceBroker.GetProxy(running.Host.Endpoint);
            Assert.False(content.DetectSharePointSolution(SharePointSolution.SelfServiceRecovery));
            content.DeploySharePointSolution(SharePointSolution.SelfServiceRecovery, new List<string> { RunningService.FarmUrl + "/", RunningService.FarmUrl + "/sites/team" });
            Assert.True(content.DetectSharePointSolution(SharePointSolution.SelfServiceRecovery));
            content.RepairSharePointSolution(SharePointSolution.SelfServiceRecovery);
            string urls = "MelretroSPbackup_Solution_9f220e9a-5c5d-4c90-b0bb-3def63f7971a_SiteCollectionUrls";
            Assert.Equal(new[] { RunningService.FarmUrl, RunningService.FarmUrl + "/sites/team" }, (IEnumerable<string>)content.GetFarmProperties(new[] { urls })[urls]);
            content.RemoveSharePointSolution(SharePointSolution.SelfServiceRecovery);
            Assert.False(content.DetectSharePointSolution(SharePointSolution.SelfServiceRecovery));
        }
    }
}
