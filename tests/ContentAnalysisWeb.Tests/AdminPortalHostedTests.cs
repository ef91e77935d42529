using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Owin.Hosting;
using Owin;
using Xunit;

namespace ContentAnalysisWeb.Tests
{
    /// <summary>The CA Admin Portal as README hosts it: webhost/webhost.sh on a copy of the site (Web.config's ConnectionString
    /// on the port of the SQL Server stand-in, which runs 061's schema on a free port) and an origins list for the CORS
    /// policy, the Settings row BrabefenOriginUri pointing at it.</summary>
    public class AdminPortalHostedTests
    {
        [Fact]
        public async Task HostedPortal_TakesItsModeAndServiceAddressesFromTheSettingsTable()
        {
            var site = Path.Combine(Path.GetTempPath(), "ContentAnalysisWeb.Tests", "site-" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(WebHost.Root, "025_BrabefenContentAnalysisAdminPort");
            foreach (var file in new[] { "Global.asax", "Web.config" }.Concat(new[] { "bin", "Views" }.SelectMany(d => Directory.GetFiles(Path.Combine(source, d), "*", SearchOption.AllDirectories).Select(f => f.Substring(source.Length + 1)))))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(site, file)));
                File.Copy(Path.Combine(source, file), Path.Combine(site, file));
            }
            int sqlPort = Ports.Free(), port = Ports.Free();
            File.WriteAllText(Path.Combine(site, "Web.config"), Regex.Replace(File.ReadAllText(Path.Combine(site, "Web.config")), @"Server=127\.0\.0\.1,\d+", "Server=127.0.0.1," + sqlPort));
            var originsUrl = $"http://127.0.0.1:{Ports.Free()}/";
            var schema = string.Join(" ", new[] { "Settings", "Servers", "Logs" }.Select(s => $"061_BrabefenContentAnalysisData/Schema/{s}.sql"));
            var sql = Process.Start(new ProcessStartInfo("mono", $"stubs/SqlServer/bin/Release/SqlServerStandIn.exe {sqlPort} \"{site}.db\" {schema}")
                { WorkingDirectory = WebHost.Root, UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                Assert.StartsWith("SQL Server stand-in on", sql.StandardOutput.ReadLine());
                using (var cn = new SqlConnection($"Server=127.0.0.1,{sqlPort};User ID=sa;Password=;Connect Timeout=5"))
                using (var command = new SqlCommand("UPDATE [Settings] SET [KeyValue] = @origins WHERE [KeyName] = 'BrabefenOriginUri'", cn))
                {
                    command.Parameters.AddWithValue("@origins", originsUrl + "api/v1.0/origins");
                    cn.Open();
                    command.ExecuteNonQuery();
                }
                using (WebApp.Start(originsUrl, app => app.Run(ctx => ctx.Response.WriteAsync($"[\"http://127.0.0.1:{port}\"]"))))
                using (var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(30) })
                {
                    Assert.Equal(0, WebHost.Run($"start \"{site}\" {port}"));

                    var catalog = await client.GetStringAsync("api/service-discovery-onprem");

                    Assert.Contains("{\\\"name\\\":\\\"ContentAnalysisResultsService\\\", \\\"url\\\":\\\"http://127.0.0.1:8086/api/v1.0\\\"", catalog);
                    Assert.Single(Regex.Matches(catalog, "serviceCatalog").Cast<Match>()); // the OWIN pipeline runs once a request
                    Assert.Contains("<h1>CA Admin Portal</h1>", await client.GetStringAsync(""));
                    // signed in as the Windows user the host runs as (the NTLM sign-in stand-in)
                    Assert.Contains($"\"UserName\": \"{System.Security.Principal.WindowsIdentity.GetCurrent().Name}\"", await client.GetStringAsync("api/v1.0/users/current"));
                }
            }
            finally
            {
                WebHost.Run("stop " + port);
                sql.Kill();
                sql.WaitForExit();
                Directory.Delete(site, true);
                File.Delete(site + ".db");
            }
        }
    }
}
