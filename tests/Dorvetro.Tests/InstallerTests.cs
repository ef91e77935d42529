using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melretro.Dorvetro.Application.SelfServiceCommon;
using Melretro.Dorvetro.SharePoint.Installer;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SelfServiceHost;
using Xunit;

namespace Dorvetro.Tests
{
    public class InstallerTests
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "wsp-" + Guid.NewGuid().ToString("N"));

        /// <summary>A farm, and the solution files (their manifests; the self-service ones the host's) in a folder.</summary>
        private SPSite Farm(int version)
        {
            SPSite site = SharePointHost.NewFarm(version, 7484);
            Directory.CreateDirectory(m_folder);
            foreach (string file in new[] { Constants.SelfServiceRecoverySolutionFile, Constants.SelfServiceRecoverySolutionFile2013 })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(m_folder, file), true);
            File.WriteAllText(Path.Combine(m_folder, Constants.PowerShellExtensionsSolutionFile),
                "<Solution SolutionId='" + Constants.PowerShellExtensionsSolutionId + "'><Assemblies><Assembly Location='a.dll' DeploymentTarget='GlobalAssemblyCache'/></Assemblies></Solution>");
            return site;
        }

        [Fact]
        public void SelfServiceRecoveryInstallsRepairsAndUninstallsForTheFarmVersion()
        {
            foreach (int version in new[] { 14, 15 })
            {
                SPSite site = Farm(version);
                Guid solutionId = new Guid(version == 14 ? Constants.SelfServiceRecoverySolutionId : Constants.SelfServiceRecoverySolutionId2013);
                Guid featureId = version == 14 ? Globals.RECOVERY_FEATURE_ID : Globals.RECOVERY_FEATURE_ID_2013;
                Assert.False(InstallActions.DetectSelfServiceRecovery());

                InstallActions.InstallSelfServiceRecovery(m_folder, new List<string> { site.Url });
                Assert.True(InstallActions.DetectSelfServiceRecovery());
                Assert.Equal(new[] { site.WebApplication }, SPFarm.Local.Solutions[solutionId].DeployedWebApplications);
                Assert.NotNull(site.Features[featureId]);
                Assert.True(site.RootWeb.Lists[version == 14 ? Constants.SelfServiceRecoveryUsersListTitle : Constants.SelfServiceRecoveryUsersListTitle2013].HasUniqueRoleAssignments);
                string urlsKey = string.Format(Constants.SiteCollectionUrlsFormat, solutionId.ToString("D"));
                Assert.Equal(new[] { site.Url }, (IList<string>)SPFarm.Local.Properties[urlsKey]);

                InstallActions.RepairSelfServiceRecovery(m_folder);
                Assert.True(SPFarm.Local.Solutions[solutionId].Deployed);
                Assert.NotNull(site.Features[featureId]);
                Assert.Equal(new[] { site.Url }, (IList<string>)SPFarm.Local.Properties[urlsKey]);

                InstallActions.UninstallSelfServiceRecovery();
                Assert.False(InstallActions.DetectSelfServiceRecovery());
                Assert.Null(site.Features[featureId]);
                Assert.False(SPFarm.Local.Properties.ContainsKey(urlsKey));
            }
        }

        [Fact]
        public void PowerShellExtensionsAndWebPartInstallAndUninstall()
        {
            Farm(15);
            Assert.False(InstallActions.DetectPowerShellExtensions());
            InstallActions.InstallPowerShellExtensions(m_folder);
            Assert.True(InstallActions.DetectPowerShellExtensions());
            Assert.True(SPFarm.Local.Solutions[new Guid(Constants.PowerShellExtensionsSolutionId)].Deployed);
            InstallActions.RepairPowerShellExtensions(m_folder);
            Assert.True(SPFarm.Local.Solutions[new Guid(Constants.PowerShellExtensionsSolutionId)].Deployed);
            InstallActions.UninstallPowerShellExtensions();
            Assert.False(InstallActions.DetectPowerShellExtensions());

            string webPart = Path.Combine(m_folder, "webpart.wsp");
            File.WriteAllText(webPart, "<Solution SolutionId='" + Constants.WebPartSolutionId + "'/>");
            SPFarm.Local.Solutions.Add(webPart).Deploy(DateTime.Now, true, true);
            InstallActions.UninstallWebPart();
            Assert.Null(SPFarm.Local.Solutions[new Guid(Constants.WebPartSolutionId)]);
        }
    }
}
