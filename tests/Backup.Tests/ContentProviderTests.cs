using System;
using System.Linq;
using System.Security.Principal;
using Melretro.Dorvetro.Service.Management;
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

        /// <summary>Issue 7 job 3: the service loaded PBContentBackup.dll by file name and started it on the farm beside it, which serves IContentBackupService.</summary>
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
    }
}
