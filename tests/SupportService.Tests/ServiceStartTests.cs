using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SupportService.Tests
{
    /// <summary>The support service started as README starts it (mono-service in a copy of 032's bin/, its App.config pointing
    /// at the SQL Server stand-in on a free port with 061's schema): its settings, server registration and licence check run
    /// on the stand-in's stored procedures.</summary>
    public class ServiceStartTests
    {
        private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ServiceStartTests).Assembly.Location), "../../../.."));

        private static string Read(string file)
        {
            if (!File.Exists(file)) return string.Empty;
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return reader.ReadToEnd();
        }

        [Fact]
        public void Service_LoadsItsSettingsAndRegistersFromTheDatabase_ThenStopsOnTheLicenceCheck()
        {
            var dir = Path.Combine(Path.GetTempPath(), "SupportService.Tests", Guid.NewGuid().ToString("N"));
            var bin = Path.Combine(Root, "032_BrabefenContentAnalysisSupportSe/bin/Release");
            foreach (var file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories).Where(f => !f.Substring(bin.Length).Contains("Logs")))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dir + file.Substring(bin.Length)));
                File.Copy(file, dir + file.Substring(bin.Length));
            }
            var port = CloudCore.Tests.TestHttpServer.FreePort();
            var config = Path.Combine(dir, "Brabefen.ContentAnalysis.SupportService.exe.config");
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), @"127\.0\.0\.1,\d+", "127.0.0.1," + port));
            var schema = string.Join(" ", new[] { "Settings", "Servers", "Logs" }.Select(s => $"061_BrabefenContentAnalysisData/Schema/{s}.sql"));
            var sql = Process.Start(new ProcessStartInfo("mono", $"stubs/SqlServer/bin/Release/SqlServerStandIn.exe {port} \"{dir}/ca.db\" {schema}")
                { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true });
            var service = new ProcessStartInfo("mono-service", $"--no-daemon -l:\"{dir}/service.lock\" Brabefen.ContentAnalysis.SupportService.exe")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            service.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process host = null;
            try
            {
                Assert.StartsWith("SQL Server stand-in on", sql.StandardOutput.ReadLine());
                host = Process.Start(service);
                var log = Path.Combine(dir, "Logs", "Brabefen.ContentAnalysis.SupportService.log");
                var watch = Stopwatch.StartNew();
                while (!Read(log).Contains("is stopped.") && watch.Elapsed < TimeSpan.FromSeconds(60) && !host.HasExited) Thread.Sleep(200);
                var text = Read(log);

                Assert.Matches(@"Server: 1, IP Address: \S* is started\.", text);
                var decision = text.IndexOf("Trial period license information not found, hence could not start the 'Brabefen.ContentAnalysis.SupportService' service.");
                Assert.True(decision > 0, text);
                Assert.True(text.IndexOf("is stopped.", decision) > decision, text);
                Assert.DoesNotContain("ERROR", text.Substring(text.IndexOf("is started.")));
            }
            finally
            {
                if (host != null && !host.HasExited) host.Kill();
                host?.WaitForExit();
                sql.Kill();
                sql.WaitForExit();
                Directory.Delete(dir, true);
            }
        }
    }
}
