using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using Owin;
using Xunit;

namespace ContentAnalysisWeb.Tests
{
    /// <summary>The results service as README starts it: the SQL Server stand-in on a free port with 061's schema (and one
    /// search term of the tenant, which only a signed-in Windows user can add through the service), webhost/webhost.sh on a
    /// copy of 086's site whose connection strings name that port, and 086's service catalogue (catalog.json) on 127.0.0.1.</summary>
    public class ResultsServiceHostedTests
    {
        private static readonly string[] Schema = { "Settings", "Servers", "Logs", "Retention", "SearchTerms", "Regex", "Tags", "Profiles", "SystemStatus", "Jobs", "Results", "SupportJobs" };

        private static async Task<JObject> Json(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, body);
            return JObject.Parse(body);
        }

        private static StringContent Body(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        /// <summary>Runs the test on the hosted site, its file storage (FileSystemStorageRoot) in the folder handed to it.</summary>
        private static async Task Hosted(Func<HttpClient, string, Task> test)
        {
            var site = Path.Combine(Path.GetTempPath(), "ContentAnalysisWeb.Tests", "results-" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(WebHost.Root, "086_BrabefenContentAnalysisCloudAuth");
            foreach (var file in new[] { "Global.asax", "Web.config" }.Concat(Directory.GetFiles(Path.Combine(source, "bin")).Select(f => "bin/" + Path.GetFileName(f))))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(site, file)));
                File.Copy(Path.Combine(source, file), Path.Combine(site, file));
            }
            int sqlPort = Ports.Free(), port = Ports.Free();
            var catalogUrl = $"http://127.0.0.1:{Ports.Free()}/";
            var config = Regex.Replace(File.ReadAllText(Path.Combine(site, "Web.config")), @"Server=127\.0\.0\.1,\d+", "Server=127.0.0.1," + sqlPort);
            config = Regex.Replace(config, "key=\"FileSystemStorageRoot\" value=\"[^\"]*\"", $"key=\"FileSystemStorageRoot\" value=\"{site}-files\"");
            File.WriteAllText(Path.Combine(site, "Web.config"), Regex.Replace(config, "key=\"DiscoveryServiceUrl\" value=\"[^\"]*\"", $"key=\"DiscoveryServiceUrl\" value=\"{catalogUrl}\""));
            File.WriteAllText(site + "-terms.sql", "INSERT INTO [SubQuestions] ([Title], [SubQuestionDesc], [TenantID]) VALUES ('Salary', 'pay slips', 'Brabefen');");
            var scripts = string.Join(" ", Schema.Select(s => $"061_BrabefenContentAnalysisData/Schema/{s}.sql"));
            var sql = Process.Start(new ProcessStartInfo("mono", $"stubs/SqlServer/bin/Release/SqlServerStandIn.exe {sqlPort} \"{site}.db\" {scripts} \"{site}-terms.sql\"")
                { WorkingDirectory = WebHost.Root, UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                Assert.StartsWith("SQL Server stand-in on", sql.StandardOutput.ReadLine());
                using (WebApp.Start(catalogUrl, app => app.Run(ctx => ctx.Response.WriteAsync(File.ReadAllText(Path.Combine(source, "catalog.json"))))))
                using (var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(30) })
                {
                    Assert.Equal(0, WebHost.Run($"start \"{site}\" {port}"));

                    await test(client, site + "-files");
                }
            }
            finally
            {
                WebHost.Run("stop " + port);
                sql.Kill();
                sql.WaitForExit();
                Directory.Delete(site, true);
                File.Delete(site + ".db");
                File.Delete(site + "-terms.sql");
                if (Directory.Exists(site + "-files")) Directory.Delete(site + "-files", true);
            }
        }

        [Fact]
        public Task HostedService_CreatesAndReadsTagsAndProfilesInTheDatabase() => Hosted(async (client, files) =>
        {
            var termId = (int)(await Json(await client.GetAsync("api/v1.1/SubQuestions")))["value"].Single(t => (string)t["Title"] == "Salary")["SubQuestionId"];
            var tagId = (int)(await Json(await client.PostAsync("api/v1.1/Tags", Body($"{{\"TagName\":\"Pay\",\"Operator\":0,\"SearchTerms\":[{{\"SubQuestionID\":{termId}}}]}}"))))["value"];
            var tag = await Json(await client.GetAsync($"api/v1.1/Tags({tagId})?$expand=SearchTerms"));
            var profile = await client.PostAsync("api/v1.1/Profiles(0)", Body("{}"));
            var profileId = (int)(await Json(profile))["ProfileId"];

            Assert.Equal(new object[] { "Pay", "Brabefen", "Salary" }, new object[] { (string)tag["TagName"], (string)tag["Tenant"], (string)tag["SearchTerms"].Single()["Title"] });
            Assert.Equal(HttpStatusCode.Created, profile.StatusCode);
            Assert.Contains(profileId, (await Json(await client.GetAsync("api/v1.1/Profiles")))["value"].Select(p => (int)p["ProfileId"]));
        });

        [Fact]
        public Task HostedService_ListsTheFilesSubmittedForAnalysis() => Hosted(async (client, files) =>
        {
            Directory.CreateDirectory(Path.Combine(files, "Brabefen", "in"));
            foreach (var name in new[] { "a.txt", "b.txt" })
            {
                File.WriteAllText(Path.Combine(files, "Brabefen", "in", name), "Salary of ann is 1000.");
                var submitted = await client.PostAsync("api/v1.0/filesubmit", Body($"{{\"CorrelationId\":\"{Guid.NewGuid()}@1\",\"ExtendedProperties\":"
                    + $"{{\"FileName\":\"{name}\",\"JobID\":\"J1\",\"Profile\":\"1\",\"FileID\":\"{name}\",\"FileLocation\":\"in/{name}\"}}}}"));
                Assert.Equal("\"Success\"", await submitted.Content.ReadAsStringAsync());
            }

            var listed = (await Json(await client.GetAsync("api/v1.1/TenantFiles")))["value"];

            Assert.Equal(new[] { "a.txt", "b.txt" }, listed.Select(f => (string)f["FileName"]).OrderBy(n => n));
        });
    }
}
