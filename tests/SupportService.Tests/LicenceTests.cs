using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Utility;
using Xunit;

namespace SupportService.Tests
{
    [Collection("service")]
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
            // the runner's test domain has no entry assembly, so the logger asks System.Web for a site name, and Mono's System.Web then
            // answers ConfigurationManager from web configuration: keep the test's App.config (mono-service runs with an entry assembly)
            var system = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var own = system.GetValue(null);
            Logger.Instance.Info("Tests started.");
            system.SetValue(null, own);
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
                RecordingFactory.Answers["proc_WS_CheckDataInconsistency"] = _ => true;
                manager.CheckDataInconsistency();
                Assert.Single(RecordingFactory.Of("proc_WS_CheckDataDuplicacy"));
            }
        }
    }
}
