using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Utility;
using Xunit;

namespace SupportService.Tests
{
    public class LicenceTests
    {
        internal static void LoadSettings()
        {
            SettingHelper.Properties = new ConcurrentDictionary<string, string>
            {
                ["Log4NetAppender"] = "FileSystem", ["LogLevel"] = "ALL", ["Mode"] = "OnPrem", ["SqlRetryAttempts"] = "0",
                ["AnalysisServiceName"] = "Brabefen.ContentAnalysis.SupportService", ["AppId"] = Guid.NewGuid().ToString(),
                ["ClientId"] = "ca", ["BrabefenTokenUri"] = "http://127.0.0.1:1/Token", ["LicenseServiceUri"] = "http://127.0.0.1:1/",
                ["UserName"] = "", ["Password"] = "", ["AnalysisServiceInstallationDate"] = "", ["LicenseDTO"] = ""
            };
        }

        [Fact]
        public void OnPremLicenceCheckRefusesWithoutLicenceOrTrialAndSaysWhy()
        {
            LoadSettings();
            Assert.False(new LicenseService().IsValidLicense());

            var logs = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"), "*.log")
                .Select(f => { using (var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd(); });
            Assert.Contains(logs, l => l.Contains("Trial period license information not found, hence could not start the 'Brabefen.ContentAnalysis.SupportService' service."));
        }

        [Fact]
        public void ServiceManagerStartsWiredAndItsLicenceCheckStopsTheService()
        {
            LoadSettings();
            using (var manager = new Brabefen.ContentAnalysis.SupportService.BusinessLogic.ServiceManager())
            {
                Assert.False(manager.IsLicenseValid());
                Assert.ThrowsAny<System.Data.SqlClient.SqlException>(() => manager.CheckDataInconsistency());
            }
        }
    }
}
