using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Common.Enumerations;
using Brabefen.Cloud.Scm.Data;
using CloudWeb.Tests;
using ContentAnalysisWeb.Tests;
using Owin;
using Xunit;

namespace ScmPortal.Tests
{
    /// <summary>The portal as README starts it (webhost/webhost.sh: nginx -> fastcgi-mono-server4) on a copy of its site whose
    /// connection strings name the SQL Server stand-in, started on a free port with 054's schema and a few analysis results.</summary>
    public sealed class HostedPortal : IDisposable
    {
        private const string Seed = @"INSERT INTO [SubQuestions] ([TenantID], [Title], [SubQuestionDesc], [Visibility], [CreatedBy]) VALUES ('Brabefen', 'Cards', 'Card numbers', 0, 'admin');
INSERT INTO [Regex] ([TenantID], [Name], [RegularExpression], [Visibility], [CreatedBy]) VALUES ('Brabefen', 'Visa', '4[0-9]{15}', 0, 'admin');
INSERT INTO [FileAnalysisJobs] ([JobID], [TenantJobID], [TenantID], [CreatedDate], [EndDate], [ParentFilesCount], [RiskScore]) VALUES ('6f1c2a4e-0d7b-4c1e-9a55-3e2b8f0c1d77', 'Job 1', 'Brabefen', '2026-12-01 10:00:00', '2026-12-01 10:05:00', 2, 42.5);
INSERT INTO [Files] ([JobID], [TenantID], [TenantFileID], [AnalysisStatus], [Score], [ScoreLevel]) VALUES ('6f1c2a4e-0d7b-4c1e-9a55-3e2b8f0c1d77', 'Brabefen', 'f-1', 3, 80, 'Severe'), ('6f1c2a4e-0d7b-4c1e-9a55-3e2b8f0c1d77', 'Brabefen', 'f-2', 3, 0, 'None'), (NULL, 'Contoso', 'f-3', 3, 50, 'Moderate');
INSERT INTO [FileRegexMatches] VALUES (1, 'Visa', 3), (3, 'Visa', 5);
INSERT INTO [FileContentTypes] VALUES (3, 'Invoice');";

        private readonly string _site = Path.Combine(Path.GetTempPath(), "scm-site-" + Guid.NewGuid().ToString("N"));
        private readonly int _port = TestHost.FreePort();
        private readonly TestHost _origins = new TestHost(app => app.Run(ctx => ctx.Response.WriteAsync("[\"http://127.0.0.1:8066\"]")));
        private readonly Process _sql;

        public HostedPortal()
        {
            var site = Path.Combine(WebHost.Root, "066_BrabefenCloudScmPortal");
            Directory.CreateDirectory(Path.Combine(_site, "bin"));
            Directory.CreateDirectory(Path.Combine(_site, "Views/Default"));
            foreach (var file in Directory.GetFiles(Path.Combine(site, "bin")))
                File.Copy(file, Path.Combine(_site, "bin", Path.GetFileName(file)));
            File.Copy(Path.Combine(site, "Global.asax"), Path.Combine(_site, "Global.asax"));
            File.Copy(Path.Combine(site, "Views/Default/Index.aspx"), Path.Combine(_site, "Views/Default/Index.aspx"));
            var sqlPort = SqlPort = TestHost.FreePort();
            File.WriteAllText(Path.Combine(_site, "Web.config"), Regex.Replace(File.ReadAllText(Path.Combine(site, "Web.config")), @"Server=127\.0\.0\.1,\d+", "Server=127.0.0.1," + sqlPort));
            File.WriteAllText(_site + ".sql", Seed);
            var schema = string.Join(" ", new[] { "Settings", "Profiles", "Jobs", "SystemStatus" }.Select(s => $"054_BrabefenCloudScmData/Schema/{s}.sql"));
            _sql = Process.Start(new ProcessStartInfo("mono", $"stubs/SqlServer/bin/Release/SqlServerStandIn.exe {sqlPort} \"{_site}.db\" {schema} \"{_site}.sql\"")
                { WorkingDirectory = WebHost.Root, UseShellExecute = false, RedirectStandardOutput = true });
            Assert.StartsWith("SQL Server stand-in on", _sql.StandardOutput.ReadLine());
            using (var cn = new SqlConnection($"Server=127.0.0.1,{sqlPort};User ID=sa;Password=;Connect Timeout=5"))
            using (var update = new SqlCommand("UPDATE [Settings] SET [KeyValue] = @origins WHERE [KeyName] = 'BrabefenOriginUri'", cn))
            {
                update.Parameters.AddWithValue("@origins", _origins.Uri + "api/v1.0/origins");
                cn.Open();
                update.ExecuteNonQuery();
            }
            Assert.Equal(0, WebHost.Run($"start \"{_site}\" {_port}"));
            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}/"), Timeout = TimeSpan.FromSeconds(60) };
        }

        public HttpClient Client { get; }

        public int SqlPort { get; }

        public void Dispose()
        {
            WebHost.Run("stop " + _port);
            _origins.Dispose();
            _sql.Kill();
            _sql.WaitForExit();
            Directory.Delete(_site, true);
            File.Delete(_site + ".db");
            File.Delete(_site + ".sql");
        }
    }

    public class HostedTests : IClassFixture<HostedPortal>
    {
        private readonly HostedPortal _host;

        public HostedTests(HostedPortal host) { _host = host; }

        [Fact]
        public void TheHostedSiteStartsOnPremAndAnswersApiRoutesAndTheIndexPage()
        {
            Assert.Contains("\"fullName\":\"Brabefen.Cloud.Scm.Portal,", _host.Client.GetStringAsync("api/v1.0/AppInfo/BuildVersion").Result);
            var date = _host.Client.GetAsync("api/v1.0/Utility/Date").Result;
            Assert.Equal(HttpStatusCode.OK, date.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _host.Client.GetAsync("api/v1.0/NoSuchThing").Result.StatusCode);
            var page = _host.Client.GetAsync("").Result;
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("<h1>Scm Portal</h1>", page.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ReadRoutesAnswerFromTheScmSchema()
        {
            Assert.Contains("\"KeyName\":\"Mode\",\"KeyValue\":\"OnPrem\"", Get("api/v1.0/Settings(1)"));
            Assert.Equal("{\"Severe\":1,\"Moderate\":0,\"Mild\":0,\"FilesAnalyzed\":2}", Get("api/v1.0/Dashboard/ThresholdCount"));
            Assert.Equal("{\"Key\":\"Job 1\",\"Value\":42.5}", Get("api/v1.0/Dashboard/RiskScore/1"));
            var jobs = Get("api/v1.0/Jobs");
            Assert.Contains("\"@odata.count\":1", jobs);
            Assert.Contains("\"JobId\":\"6f1c2a4e-0d7b-4c1e-9a55-3e2b8f0c1d77\",\"TenantJobId\":\"Job 1\"", jobs);
            Assert.Equal("[{\"RegexName\":\"Visa\",\"MatchCount\":3}]", Get("api/v1.0/SearchTerms/Regex/1"));
            Assert.Contains("\"Title\":\"Visa\",\"Description\":\"4[0-9]{15}\",\"SearchTermRegexType\":\"Regex\"", Get("api/v1.0/SearchTermRegex"));
            Assert.Equal("{\"Health\":\"Error\",\"Message\":\"No analysis server is running.\"}", Get("api/v1.0/SystemHealthStatus"));
        }

        [Fact]
        public void FileDetailsRegexAndContentTypesAreReadForAFileOfTheTenantOnly()
        {
            Assert.Contains("\"TenantFileId\":\"f-1\"", Get("api/v1.0/Files(1)"));
            Assert.DoesNotContain("f-3", Get("api/v1.0/Files(3)"));
            Assert.Equal("[]", Get("api/v1.0/SearchTerms/Regex/3"));
            Assert.Equal("[]", Get("api/v1.0/SearchTerms/ContentType/3"));
        }

        [Fact]
        public void WriteRoutesAreStoredInTheScmSchema()
        {
            var created = _host.Client.PostAsync("api/v1.0/Profiles(0)", Json("{}")).Result;
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var id = Regex.Match(created.Content.ReadAsStringAsync().Result, "\"ProfileId\":(\\d+)").Groups[1].Value;
            Assert.Contains($"\"ProfileId\":{id},", Get("api/v1.0/ProfileDetails/ListOnly"));
            Assert.Equal(HttpStatusCode.OK, _host.Client.DeleteAsync($"api/v1.0/Profiles({id})").Result.StatusCode);
            Assert.DoesNotContain($"\"ProfileId\":{id},", Get("api/v1.0/ProfileDetails/ListOnly"));

            Assert.True(_host.Client.PutAsync("api/v1.0/Settings(10)", Json("{\"SettingId\":10,\"KeyName\":\"DashboardTopSearchTermCount\",\"KeyValue\":\"3\"}")).Result.IsSuccessStatusCode);
            Assert.Contains("\"KeyValue\":\"3\"", Get("api/v1.0/Settings(10)"));

            Assert.Equal(HttpStatusCode.OK, _host.Client.PutAsync("api/v1.0/SubQuestions(1)", Json("{\"SubQuestionId\":1,\"Title\":\"Card numbers\",\"Description\":\"PAN\",\"Visibility\":0}")).Result.StatusCode);
            Assert.Contains("\"Title\":\"Card numbers\",\"Description\":\"PAN\"", Get("api/v1.0/SubQuestions(1)"));

            const string link = "{\"SearchTermId\":1,\"RegexId\":1,\"ModelRegexId\":0}";
            Assert.Equal(HttpStatusCode.OK, _host.Client.PostAsync("api/v1.0/ModelRegex/ScmService.PostModelRegex", Json(link)).Result.StatusCode);
            Assert.Contains("\"RegexId\":1,\"SearchTermId\":0,\"Name\":\"Visa\"", Get("api/v1.0/ModelRegex(1)"));
            Assert.Equal(HttpStatusCode.ExpectationFailed, _host.Client.PostAsync("api/v1.0/ModelRegex/ScmService.PostModelRegex", Json(link)).Result.StatusCode);
        }

        [Fact]
        public void ProfileSaveAndRevertThroughTheDataLayerAreReadByTheSite()
        {
            var config = Path.Combine(Path.GetTempPath(), "scm-data-" + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(config, $"<configuration><connectionStrings><add name=\"ScmDb\" connectionString=\"Server=127.0.0.1,{_host.SqlPort};Database=Scm;User ID=sa;Password=;Connect Timeout=5\" providerName=\"System.Data.SqlClient\" /></connectionStrings></configuration>");
            var domain = AppDomain.CreateDomain("scm-data", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                domain.DoCallBack(SaveChangeAndRevertAProfile);
                var id = (int)domain.GetData("id");
                Assert.Equal("PCI|Creation,Change,Revert", domain.GetData("result"));
                var profile = Get($"api/v1.0/ProfileDetails/GetProfile/{id}");
                Assert.Contains("\"Title\":\"PCI\",\"Description\":\"cards\",\"TenantId\":\"Brabefen\"", profile);
                Assert.Contains("\"ProfileThresholds\":{\"Mild\":10,\"Severe\":60}", profile);
                Assert.Matches("\"ProfileSearchTerms\":\\[\\{\"SubQuestionId\":1,[^}]*\"Weight\":5,", profile);
                Assert.Contains("\"Name\":\"Visa\",\"RegularExpression\":\"4[0-9]{15}\"", profile);
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        private static void SaveChangeAndRevertAProfile()
        {
            var data = new ProfileData();
            var id = data.InsertProfile("Brabefen");
            foreach (var (title, change) in new[] { ("PCI", ProfileModificationType.Creation), ("PCI 2", ProfileModificationType.Change) })
                data.SaveProfile(new ProfileInfo
                {
                    ProfileId = id, TenantId = "Brabefen", Title = title, Description = "cards", UserName = "alice", CreatedBy = "alice", ModificationType = change,
                    ProfileSearchTerms = new List<ProfileSubQuestionInfo> { new ProfileSubQuestionInfo { SubQuestionId = 1, Weight = 5, Title = "Cards" } },
                    ProfileRegex = new List<ProfileRegexInfo> { new ProfileRegexInfo { Name = "Visa", RegularExpression = "4[0-9]{15}" } },
                    ProfileThresholds = new Dictionary<string, int> { ["Mild"] = 10, ["Severe"] = 60 }
                });
            var created = data.GetProfilesHistory(id).Single(h => h.ModificationType == ProfileModificationType.Creation);
            data.RevertProfile(new ProfileInfo { ProfileHistoryId = created.ProfileHistoryId, ModificationType = ProfileModificationType.Revert, UserName = "alice", TenantId = "Brabefen" });
            AppDomain.CurrentDomain.SetData("id", id);
            AppDomain.CurrentDomain.SetData("result", data.GetProfileDetails(new ProfileInfo { ProfileId = id }).Title + "|"
                + string.Join(",", data.GetProfilesHistory(id).OrderBy(h => h.ProfileHistoryId).Select(h => h.ModificationType)));
        }

        private string Get(string route)
        {
            var response = _host.Client.GetAsync(route).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private static StringContent Json(string json) => new StringContent(json, System.Text.Encoding.UTF8, "application/json");
    }
}
