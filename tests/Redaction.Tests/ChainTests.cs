using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using static Redaction.Tests.HostedServiceTests;

namespace Redaction.Tests
{
    /// <summary>
    /// The whole chain as README starts it: the SQL Server stand-in (049's and 061's schema with a retention row),
    /// the discovery service with 041's catalog.json, and the hierarchical-storage (010), results (086) and redaction (041)
    /// sites through webhost.sh, each on a free port.
    /// </summary>
    public class ChainTests
    {
        private static Process Start(string arguments, string ready)
        {
            var process = Process.Start(new ProcessStartInfo("mono", arguments) { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true });
            Assert.StartsWith(ready, process.StandardOutput.ReadLine());
            return process;
        }

        private static string Site(string part, string temp, int port, Func<string, string> config)
        {
            var site = Path.Combine(temp, part);
            Directory.CreateDirectory(site);
            File.WriteAllText(Path.Combine(site, "Web.config"), config(File.ReadAllText(Path.Combine(Root, part, "Web.config"))));
            foreach (var entry in new[] { "bin", "Global.asax" }.Where(e => File.Exists(Path.Combine(Root, part, e)) || Directory.Exists(Path.Combine(Root, part, e))))
                Process.Start("ln", $"-sfn \"{Path.Combine(Root, part, entry)}\" \"{Path.Combine(site, entry)}\"").WaitForExit();
            Assert.Equal(0, Webhost("start", site, port.ToString()));
            return site;
        }

        [Fact]
        public void PostedRedaction_OfAFileStoredAndRetained_ReturnsItMasked()
        {
            var ports = Enumerable.Range(0, 5).Select(i => FreePort(20000 + 4000 * i, 24000 + 4000 * i)).ToArray();
            int sql = ports[0], discovery = ports[1], storage = ports[2], results = ports[3], redaction = ports[4];
            var temp = Path.Combine(Path.GetTempPath(), "redaction-chain-" + redaction);
            Directory.CreateDirectory(temp);
            var storageId = Guid.NewGuid();
            File.WriteAllText(Path.Combine(temp, "catalog.json"), File.ReadAllText(Path.Combine(Root, "041_BrabefenCloudRedactionService/catalog.json"))
                .Replace("127.0.0.1:8510/", $"127.0.0.1:{storage}/").Replace("127.0.0.1:8086/", $"127.0.0.1:{results}/"));
            Func<string, string> config = c => Regex.Replace(c, @"Server=127\.0\.0\.1,\d+", "Server=127.0.0.1," + sql)
                .Replace("http://127.0.0.1:47821/", $"http://127.0.0.1:{discovery}/");
            var processes = new List<Process>();
            try
            {
                processes.Add(Start($"stubs/SqlServer/bin/Release/SqlServerStandIn.exe {sql} \"{temp}/chain.db\" 049_BrabefenCloudHierarchicalStorage/Schema/HierarchicalStorage.sql " +
                    string.Join(" ", new[] { "Settings", "Servers", "Logs", "Retention" }.Select(s => $"061_BrabefenContentAnalysisData/Schema/{s}.sql")), "SQL Server stand-in on"));
                using (var cn = new SqlConnection($"Server=127.0.0.1,{sql};User ID=sa;Password=;Connect Timeout=5"))
                using (var command = new SqlCommand("INSERT INTO [Files] VALUES (7, 'plan.docx', 'docx'); " +
                    "INSERT INTO [Files_Retention] ([FileId], [StorageId], [Tenant]) VALUES (7, @storageId, 'Brabefen')", cn))
                {
                    command.Parameters.AddWithValue("@storageId", storageId.ToString());
                    cn.Open();
                    command.ExecuteNonQuery();
                }
                processes.Add(Start($"stubs/DiscoveryService/bin/Release/DiscoveryService.exe http://127.0.0.1:{discovery}/ \"{temp}/catalog.json\"", "Discovery service on"));
                Site("010_BrabefenCloudHierarchicalStorage", temp, storage, config);
                Site("086_BrabefenContentAnalysisCloudAuth", temp, results, config);
                Site("041_BrabefenCloudRedactionService", temp, redaction, config);
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                {
                    var upload = new MultipartFormDataContent
                    {
                        { new ByteArrayContent(Documents.Make("docx", "Top SECRET plan")), "File", "plan.docx" },
                        { new StringContent("Jobs"), "DefaultFolderName" },
                        { new StringContent(storageId.ToString()), "StorageId" }
                    };
                    Assert.Equal(HttpStatusCode.OK, client.PostAsync($"http://127.0.0.1:{storage}/api/v1.0/HierarchicalStorage", upload).Result.StatusCode);

                    var response = client.PostAsync($"http://127.0.0.1:{redaction}/api/v1.0/Redaction",
                        new StringContent("{\"FileId\":7,\"Wishlist\":[\"secret\"],\"Character\":\"#\"}", Encoding.UTF8, "application/json")).Result;

                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Contains("Top ##### plan", Documents.Read("docx", response.Content.ReadAsByteArrayAsync().Result));
                }
            }
            finally
            {
                foreach (var port in new[] { redaction, results, storage })
                    Webhost("stop", port.ToString());
                processes.ForEach(p => { p.Kill(); p.WaitForExit(); });
                Process.Start("rm", $"-rf \"{temp}\"").WaitForExit();
            }
        }
    }
}
