using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;
using System.Web.Http.Dispatcher;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.EntityStorage;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common.Models;
using Brabefen.ContentAnalysis.CloudAuthentication;
using Brabefen.ContentAnalysis.FileSubmitService.Controllers;
using Brabefen.ContentAnalysis.Utility;
using Microsoft.Owin.Hosting;
using Microsoft.Practices.Unity;
using Newtonsoft.Json.Linq;
using Owin;
using ResultsService.Controllers;
using ScmPortal.Tests;
using Xunit;

namespace ContentAnalysisWeb.Tests
{
    public static class Tables
    {
        public static DataTable Of(string columns, params object[][] rows)
        {
            var table = new DataTable();
            foreach (var column in columns.Split(',')) table.Columns.Add(column);
            foreach (var row in rows) table.Rows.Add(row);
            return table;
        }

        /// <summary>The service catalogue the results service reads at start: the clients of the job service (journal), the
        /// hierarchical storage service and the identity service are made from it (none of them is called here).</summary>
        public const string Catalog = "{\"value\":[{\"Name\":\"JobsService\",\"Url\":\"http://127.0.0.1:9/jobs\",\"IsActive\":true},"
            + "{\"Name\":\"HierarchicalStorageService\",\"Url\":\"http://127.0.0.1:9/hss\",\"IsActive\":true},"
            + "{\"Name\":\"IdentityService\",\"Url\":\"http://127.0.0.1:9/identity\",\"IsActive\":true}]}";
    }

    /// <summary>Entity storage standing in for 012's SqlTableStorage (SQL Server): keeps each query as the SQL filter the storage
    /// would run and answers with the rows a test gives.</summary>
    public sealed class Rows<T> : IAsyncEntityStorageProvider<T>
    {
        public List<T> Items { get; } = new List<T>();
        public List<IQueryOptions> Queries { get; } = new List<IQueryOptions>();

        public Rows(params T[] items) { Items.AddRange(items); }

        public string Where(int query = 0)
        {
            var visitor = new SqlFilterVisitor();
            visitor.ParseWhereFilter(Queries[query].Where, typeof(T));
            var sql = visitor.FilterWhereClause.Replace(" ", "");
            foreach (var parameter in visitor.FilterParameters.OrderByDescending(p => p.ParameterName.Length)) sql = sql.Replace(parameter.ParameterName, "'" + parameter.Value + "'");
            return sql;
        }

        public Task<IEnumerable<T>> ExecuteQueryAsync(IQueryOptions queryOptions, CancellationToken cancellationToken) { Queries.Add(queryOptions); return Task.FromResult<IEnumerable<T>>(Items); }
        public Task<int> CountAsync(IQueryOptions queryOptions, CancellationToken cancellationToken) => Task.FromResult(Items.Count);
        public Task<T> CreateAsync(T entity, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<T> FetchAsync(T entity, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<T> UpdateAsync(T entity, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<T> UpdatePropertiesAsync(T entity, IEnumerable<string> properties, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<bool> DeleteAsync(T entity, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<int> DeleteAsync(IQueryOptions queryOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
        public bool HasCapability(StorageCapabilities toCheck) => true;

        public Rows<T> Register()
        {
            UnityConfig.GetConfiguredContainer().RegisterInstance<IAsyncEntityStorageProvider<T>>(this);
            return this;
        }
    }

    /// <summary>The CA Results Service's Startup, on-prem (the Settings table's "Mode"), self-hosted on 127.0.0.1 with 026's and
    /// 096's controllers; the test plays IIS's part (site name, Windows user) and WebActivatorEx's (the Unity activators).
    /// Stored procedures go to the recording provider (App.config), which answers with the tables a test queues.</summary>
    public sealed class ResultsServiceHost : IDisposable
    {
        private readonly IDisposable _app;
        private readonly IDisposable _catalog;

        public ResultsServiceHost()
        {
            Ports.KeepAppConfig();
            _catalog = WebApp.Start("http://127.0.0.1:47827/", app => app.Run(ctx => ctx.Response.WriteAsync(Tables.Catalog)));
            typeof(HostingEnvironment).GetField("site_name", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "ContentAnalysisResultsService");
            SettingHelper.Properties = new ConcurrentDictionary<string, string>
            {
                ["Mode"] = "OnPrem",
                ["Log4NetAppender"] = "FileSystem",
                ["LogLevel"] = "ALL",
                ["SqlRetryAttempts"] = "0",
                ["AnalysisServiceName"] = "CA Analysis Service",
                ["AppId"] = Guid.NewGuid().ToString(),
                ["ClientId"] = "ca",
                ["BrabefenTokenUri"] = "http://127.0.0.1:9/Token",
                ["LicenseServiceUri"] = "http://127.0.0.1:9/",
                ["UserName"] = string.Empty,
                ["Password"] = string.Empty,
                ["LicenseDTO"] = string.Empty,
                ["AnalysisServiceInstallationDate"] = string.Empty,
                ["NoOfWordsPerParagraph"] = "50",
                ["OverLappingWordsInParagraph"] = "25",
                ["RegexTimeout"] = "1000",
                ["DeadSeverDuration"] = "5",
                ["MaxPageSize"] = "100",
                ["IsHssEnabled"] = "false"
            };
            UnityConfig.GetConfiguredContainer().RegisterInstance<IAssembliesResolver>(
                new OwnAssemblies(typeof(ResultsController), typeof(FileSubmitController)));
            WebActivatorEx.ActivationManager.RunPreStartMethods(typeof(Startup).Assembly);
            var url = $"http://127.0.0.1:{Ports.Free()}/";
            _app = WebApp.Start(url, app =>
            {
                AppBuilderUseExtensions.Use(app, (ctx, next) =>
                {
                    ctx.Request.User = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                    return next();
                });
                new Startup().Configuration(app);
            });
            Client = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(20) };
        }

        public HttpClient Client { get; }

        public void Dispose()
        {
            Client.Dispose();
            _app.Dispose();
            _catalog.Dispose();
        }
    }

    [CollectionDefinition("ResultsService", DisableParallelization = true)]
    public class ResultsServiceCollection : ICollectionFixture<ResultsServiceHost> { }

    [Collection("ResultsService")]
    public class ResultsServiceTests
    {
        private const string Licence = "Client Access Licenses exceeded.";
        private readonly ResultsServiceHost _host;

        public ResultsServiceTests(ResultsServiceHost host)
        {
            _host = host;
            foreach (var procedure in new Dictionary<string, string[]>
            {
                ["proc_GetTenantTags"] = new[] { "@TenantID" },
                ["proc_GetTagDetail"] = new[] { "@TagID" },
                ["proc_InsertTenantTag"] = new[] { "@TagName", "@Operator", "@Tenant", "@SearchTermIDs" },
                ["proc_IsProfileTag"] = new[] { "@TagID" },
                ["proc_DeleteTag"] = new[] { "@TagID" },
                ["proc_WS_GetFileTenancy"] = new[] { "@FileID" },
                ["proc_WS_GetFileTags"] = new[] { "@FileID" },
                ["proc_WS_GetTagReportDetail"] = new[] { "@TenantID", "@TagID", "@UserName" },
                ["proc_WS_DeleteJobsByJobID"] = new[] { "@TenantID", "@TenantJobIDs" },
                ["proc_WS_GetJobResultWithContentType"] = new[] { "@TenantJobID", "@TenantID", "@IsSummary", "@UserName" },
                ["proc_SS_UpdateSuspendResumeJobs"] = new[] { "@JobID", "@Status" },
                ["proc_WS_InsertJob"] = new[] { "@TenantID", "@JobType", "@TenantJobID" },
                ["proc_GetProfiles"] = new[] { "@TenantID" },
                ["proc_InsertProfile"] = new[] { "@TenantID" },
                ["proc_GetProfileList"] = new[] { "@TenantID" },
                ["proc_DeleteProfile"] = new[] { "@ProfileID" },
                ["proc_GetTagProfiles"] = new[] { "@TagID" },
                ["proc_GetTenantRegex"] = new[] { "@TenantID" },
                ["proc_InsertTenantRegex"] = new[] { "@Name", "@RegularExpression", "@TenantID", "@Visibility", "@CreatedBy" },
                ["proc_IsProfileRegex"] = new[] { "@RegexID" },
                ["proc_DeleteRegex"] = new[] { "@RegexID" },
                ["proc_GetTenantSubQuestions"] = new[] { "@TenantID" },
                ["proc_UpdateTenantTag"] = new[] { "@TagID", "@TagName", "@Operator", "@SearchTermIDs" },
                ["proc_UpdateRegex"] = new[] { "@RegexID", "@Name", "@RegularExpression", "@Visibility" },
                ["proc_UpdateProfileByRegex"] = new[] { "@RegexID" },
                ["proc_InsertTenantSearchTerm"] = new[] { "@Title", "@Description", "@TenantID", "@Visibility", "@CreatedBy", "@RegexID" },
            }) RecordingFactory.Procedures[procedure.Key] = procedure.Value;
        }

        private static RecordingCommand Call(string procedure) => (RecordingCommand)RecordingFactory.Executed.Single(c => c.CommandText == procedure);

        private static DataTable Tags(int id) => Tables.Of("TagId,TagName,Operator,Tenant", new object[] { id, "PII", 1, "Brabefen" });

        private HttpResponseMessage Send(HttpMethod method, string path, string json = null) =>
            _host.Client.SendAsync(new HttpRequestMessage(method, path) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") }).Result;

        private static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        [Fact]
        public void Results_ResultsOData_SeverityDetail_AndTagResult_AreRefusedWithoutAClientAccessLicence()
        {
            RecordingFactory.Reset(Tags(5));
            var responses = new[]
            {
                Send(HttpMethod.Get, "api/v1.0/Results/J1/1"),
                Send(HttpMethod.Get, "api/v1.1/Results/J1/1"),
                Send(HttpMethod.Post, "api/v1.0/FileResults", "[\"F1\"]"),
                Send(HttpMethod.Get, "api/v1.1/JobSummary/J1"),
                Send(HttpMethod.Get, "api/v1.1/ResultsOData('J1')"),
                Send(HttpMethod.Get, "api/v1.1/SeverityDetailOData('J1')"),
                Send(HttpMethod.Get, "api/v1.1/TagResult(5)"),
            };

            Assert.All(responses, r => Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode));
            Assert.All(responses, r => Assert.Contains(Licence, Body(r)));
            Assert.DoesNotContain(RecordingFactory.Executed, c => c.CommandText.StartsWith("proc_WS_GetJobResult"));
        }

        [Fact]
        public void JobResults_BehindTheLicence_AreReadForTheTenantJobAndUser()
        {
            RecordingFactory.Reset();

            var result = new FileAnalysisService().GetJobResultsWithContentType("Brabefen", "J1", 1, "ann");

            var call = Call("proc_WS_GetJobResultWithContentType");
            Assert.Equal(new object[] { "J1", "Brabefen", 1, "ann" }, new[] { "@TenantJobID", "@TenantID", "@IsSummary", "@UserName" }.Select(call.Value));
        }

        [Fact]
        public void DeleteJobs_DeletesTheTenantsJobs()
        {
            RecordingFactory.Reset();

            var response = Send(HttpMethod.Delete, "api/v1.1/DeleteJobs/J1,J2");

            Assert.True(response.StatusCode == HttpStatusCode.OK, Body(response));
            Assert.Equal("J1,J2", Call("proc_WS_DeleteJobsByJobID").Value("@TenantJobIDs"));
            Assert.Equal("Brabefen", Call("proc_WS_DeleteJobsByJobID").Value("@TenantID"));
        }

        [Fact]
        public void Tags_ListsTheTenantsTagsFromTheDatabase()
        {
            RecordingFactory.Reset(Tags(3));

            var response = Send(HttpMethod.Get, "api/v1.1/Tags");

            Assert.True(response.IsSuccessStatusCode, Body(response));
            Assert.Equal("PII", (string)JObject.Parse(Body(response))["value"].Single()["TagName"]);
            Assert.Equal("Brabefen", Call("proc_GetTenantTags").Value("@TenantID"));
        }

        [Fact]
        public void Tags_AreCreatedWithTheirSearchTerms_AndADuplicateNameIsRefused()
        {
            RecordingFactory.Reset(Tags(3), 8, Tags(3));
            var tag = "{\"TagName\":\"Cards\",\"Operator\":1,\"SearchTerms\":[{\"SubQuestionId\":4},{\"SubQuestionId\":6}]}";

            var created = Send(HttpMethod.Post, "api/v1.1/Tags", tag);
            var duplicate = Send(HttpMethod.Post, "api/v1.1/Tags", tag.Replace("Cards", "PII"));

            Assert.True(created.IsSuccessStatusCode, Body(created));
            Assert.Equal("8", (string)JObject.Parse(Body(created))["value"]);
            Assert.Equal(new object[] { "Cards", 1, "Brabefen", "4,6" }, new[] { "@TagName", "@Operator", "@Tenant", "@SearchTermIDs" }.Select(Call("proc_InsertTenantTag").Value));
            Assert.Equal(HttpStatusCode.NotAcceptable, duplicate.StatusCode);
            Assert.Contains("Duplicate tag 'PII' found.", Body(duplicate));
        }

        [Fact]
        public void Tags_AreUpdated_AndAnotherTenantsTagIsNotFound()
        {
            RecordingFactory.Reset(Tags(3), Tags(3));
            var updated = Send(HttpMethod.Put, "api/v1.1/Tags(3)", "{\"TagName\":\"PII data\",\"Operator\":2,\"SearchTerms\":[{\"SubQuestionId\":4}]}");
            var update = Call("proc_UpdateTenantTag");
            RecordingFactory.Reset(Tags(3));
            var other = Send(HttpMethod.Put, "api/v1.1/Tags(9)", "{\"TagName\":\"PII data\",\"Operator\":2,\"SearchTerms\":[{\"SubQuestionId\":4}]}");

            Assert.True(updated.IsSuccessStatusCode, Body(updated));
            Assert.Equal(new object[] { 3, "PII data", 2, "4" }, new[] { "@TagID", "@TagName", "@Operator", "@SearchTermIDs" }.Select(update.Value));
            Assert.Equal(HttpStatusCode.Forbidden, other.StatusCode);
            Assert.DoesNotContain(RecordingFactory.Executed, c => c.CommandText == "proc_UpdateTenantTag");
        }

        [Fact]
        public void Tags_AreDeleted_UnlessAProfileUsesThem()
        {
            RecordingFactory.Reset(0, Tags(3));
            var deleted = Send(HttpMethod.Delete, "api/v1.1/Tags(3)");
            var deletedId = Call("proc_DeleteTag").Value("@TagID");
            RecordingFactory.Reset(1);
            var kept = Send(HttpMethod.Delete, "api/v1.1/Tags(3)");

            Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
            Assert.Equal(3, deletedId);
            Assert.Equal(HttpStatusCode.ExpectationFailed, kept.StatusCode);
            Assert.DoesNotContain(RecordingFactory.Executed, c => c.CommandText == "proc_DeleteTag");
        }

        [Fact]
        public void FileTags_AreReadForAFileOfTheTenant_AndRefusedForAnotherTenantsFile()
        {
            var user = WindowsIdentity.GetCurrent().Name;
            RecordingFactory.Reset(Tables.Of("TenantID,UserName", new object[] { "Brabefen", user }), Tags(3));
            var own = Send(HttpMethod.Get, "api/v1.1/Tags/CAService.FileTags(id=12)");
            var read = Call("proc_WS_GetFileTags").Value("@FileID");
            RecordingFactory.Reset(Tables.Of("TenantID,UserName", new object[] { "Contoso", user }));
            var other = Send(HttpMethod.Get, "api/v1.1/Tags/CAService.FileTags(id=12)");

            Assert.True(own.IsSuccessStatusCode, Body(own));
            Assert.Equal(12, read);
            Assert.Equal("PII", (string)JObject.Parse(Body(own))["value"].Single()["TagName"]);
            Assert.Equal(HttpStatusCode.Forbidden, other.StatusCode);
        }

        [Fact]
        public void TagReportDetail_IsReadForATagOfTheTenant_AndAnotherTenantsTagIsNotFound()
        {
            RecordingFactory.Reset(Tags(5), Tags(5));
            var report = Send(HttpMethod.Get, "api/v1.1/TagResult/CAService.TagReportDetail(id=5)");
            var call = Call("proc_WS_GetTagReportDetail");
            RecordingFactory.Reset(Tags(5));
            var other = Send(HttpMethod.Get, "api/v1.1/TagResult/CAService.TagReportDetail(id=6)");

            Assert.True(report.IsSuccessStatusCode, Body(report));
            Assert.Equal(new object[] { "Brabefen", 5, WindowsIdentity.GetCurrent().Name }, new[] { "@TenantID", "@TagID", "@UserName" }.Select(call.Value));
            Assert.Equal(HttpStatusCode.Forbidden, other.StatusCode);
            Assert.Contains("Tag not found.", Body(other));
        }

        [Fact]
        public void Profiles_AreListedCreatedAndDeleted_ButADefaultProfileIsKept()
        {
            RecordingFactory.Reset(Tables.Of("ProfileID,Title,RegexCount,QuestionCount,ThresholdValue,Visibility,CreatedBy", new object[] { 2, "Finance", 1, 3, "", 2, "ann" }));
            var list = Send(HttpMethod.Get, "api/v1.1/Profiles");
            var listed = Call("proc_GetProfiles").Value("@TenantID");
            RecordingFactory.Reset(9);
            var created = Send(HttpMethod.Post, "api/v1.1/Profiles(0)");
            var profiles = Tables.Of("ProfileID,Title,Visibility,CreatedBy,TenantID", new object[] { 2, "Finance", 2, "ann", "Brabefen" }, new object[] { 1, "Default", 2, "", "" });
            RecordingFactory.Reset(profiles, profiles.Copy());
            var deleted = Send(HttpMethod.Delete, "api/v1.1/Profiles(2)");
            var deletedId = Call("proc_DeleteProfile").Value("@ProfileID");
            RecordingFactory.Reset(profiles, profiles.Copy());
            var kept = Send(HttpMethod.Delete, "api/v1.1/Profiles(1)");

            Assert.True(list.IsSuccessStatusCode, Body(list));
            Assert.Equal("Brabefen", listed);
            Assert.Equal("Finance", (string)JObject.Parse(Body(list))["value"].Single()["Title"]);
            Assert.Equal(9, (int)JObject.Parse(Body(created))["ProfileId"]);
            Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
            Assert.Equal(2, deletedId);
            Assert.Equal(HttpStatusCode.BadRequest, kept.StatusCode);
            Assert.DoesNotContain(RecordingFactory.Executed, c => c.CommandText == "proc_DeleteProfile");
        }

        [Fact]
        public void TagProfiles_AreTheProfilesOfATagOfTheTenant()
        {
            RecordingFactory.Reset(Tags(5));

            var response = Send(HttpMethod.Get, "api/v1.1/Profiles/CAService.TagProfiles(id=5)");

            Assert.True(response.IsSuccessStatusCode, Body(response));
            Assert.Equal(5, Call("proc_GetTagProfiles").Value("@TagID"));
        }

        [Fact]
        public void Regex_IsListedAddedAndDeleted_ButADuplicateOrAProfilesRegexIsRefused()
        {
            var regex = Tables.Of("RegexID,Name,RegularExpression,Visibility,CreatedBy,TenantID", new object[] { 4, "Card", "[0-9]{16}", 2, "ann", "Brabefen" });
            RecordingFactory.Reset(regex);
            var list = Send(HttpMethod.Get, "api/v1.1/Regex");
            RecordingFactory.Reset(regex.Copy(), 11);
            var added = Send(HttpMethod.Post, "api/v1.1/Regex", "{\"Name\":\"Iban\",\"RegularExpression\":\"[A-Z]{2}[0-9]{2}\",\"Visibility\":1}");
            var insert = Call("proc_InsertTenantRegex");
            RecordingFactory.Reset(regex.Copy());
            var duplicate = Send(HttpMethod.Post, "api/v1.1/Regex", "{\"Name\":\"Card\",\"RegularExpression\":\"x\",\"Visibility\":1}");
            RecordingFactory.Reset(0, regex.Copy());
            var deleted = Send(HttpMethod.Delete, "api/v1.1/Regex(4)");
            var deletedId = Call("proc_DeleteRegex").Value("@RegexID");
            RecordingFactory.Reset(1);
            var used = Send(HttpMethod.Delete, "api/v1.1/Regex(4)");

            Assert.True(list.IsSuccessStatusCode, Body(list));
            Assert.Equal("Card", (string)JObject.Parse(Body(list))["value"].Single()["Name"]);
            Assert.True(added.IsSuccessStatusCode, Body(added));
            Assert.Equal("Iban", insert.Value("@Name"));
            Assert.Equal(HttpStatusCode.NotAcceptable, duplicate.StatusCode);
            Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
            Assert.Equal(4, deletedId);
            Assert.Equal(HttpStatusCode.ExpectationFailed, used.StatusCode);
        }

        [Fact]
        public void Regex_IsUpdatedAndItsProfilesWithIt_AndAnUnknownRegexIsRefused()
        {
            var regex = Tables.Of("RegexID,Name,RegularExpression,Visibility,CreatedBy,TenantID", new object[] { 4, "Card", "[0-9]{16}", 2, "ann", "Brabefen" });
            RecordingFactory.Reset(regex, null, 1);
            var updated = Send(HttpMethod.Put, "api/v1.1/Regex(4)", "{\"Name\":\"Card number\",\"RegularExpression\":\"[0-9]{15,16}\",\"Visibility\":2}");
            var update = Call("proc_UpdateRegex");
            var profiles = Call("proc_UpdateProfileByRegex").Value("@RegexID");
            RecordingFactory.Reset(regex.Copy());
            var unknown = Send(HttpMethod.Put, "api/v1.1/Regex(5)", "{\"Name\":\"Iban\",\"RegularExpression\":\"x\",\"Visibility\":2}");

            Assert.True(updated.IsSuccessStatusCode, Body(updated));
            Assert.Equal(new object[] { 4, "Card number", "[0-9]{15,16}" }, new[] { "@RegexID", "@Name", "@RegularExpression" }.Select(update.Value));
            Assert.Equal(4, profiles);
            Assert.Equal(HttpStatusCode.ExpectationFailed, unknown.StatusCode);
        }

        [Fact]
        public void SubQuestions_AreTheTenantsSearchTerms()
        {
            RecordingFactory.Reset(Tables.Of("SubQuestionID,Title,SubQuestionDesc,Visibility,CreatedBy,TenantID", new object[] { 7, "Salary", "", 2, "ann", "Brabefen" }));

            var response = Send(HttpMethod.Get, "api/v1.1/SubQuestions");

            Assert.True(response.IsSuccessStatusCode, Body(response));
            Assert.Equal("Brabefen", Call("proc_GetTenantSubQuestions").Value("@TenantID"));
            Assert.Equal("Salary", (string)JObject.Parse(Body(response))["value"].Single()["Title"]);
        }

        [Fact]
        public void SearchTermsAdd_InsertsTheSearchTermForTheUser_AndADuplicateTitleIsRefused()
        {
            var terms = Tables.Of("SubQuestionID,Title,SubQuestionDesc,Visibility,CreatedBy,TenantID", new object[] { 7, "Salary", "", 2, "ann", "Brabefen" });
            RecordingFactory.Reset(terms, 21);
            var added = Send(HttpMethod.Post, "api/v1.0/SearchTerms/Add", "{\"Title\":\"Bonus\",\"SubQuestionDesc\":\"bonus paid\",\"Visibility\":2}");
            var insert = Call("proc_InsertTenantSearchTerm");
            RecordingFactory.Reset(terms.Copy());
            var duplicate = Send(HttpMethod.Post, "api/v1.0/SearchTerms/Add", "{\"Title\":\"Salary\",\"Visibility\":2}");

            Assert.True(added.IsSuccessStatusCode, Body(added));
            Assert.Equal("21", Body(added));
            Assert.Equal(new object[] { "Bonus", "Brabefen", WindowsIdentity.GetCurrent().Name }, new[] { "@Title", "@TenantID", "@CreatedBy" }.Select(insert.Value));
            Assert.Equal(HttpStatusCode.NotAcceptable, duplicate.StatusCode);
        }

        [Fact]
        public void SearchTermRegex_ListsTheTenantsRegexAndSearchTerms()
        {
            RecordingFactory.Reset(Tables.Of("RegexID,Name,RegularExpression,Visibility,CreatedBy,TenantID", new object[] { 4, "Card", "x", 2, "ann", "Brabefen" }),
                Tables.Of("SubQuestionID,Title,SubQuestionDesc,Visibility,CreatedBy,TenantID", new object[] { 7, "Salary", "", 2, "ann", "Brabefen" }));

            var response = Send(HttpMethod.Get, "api/v1.1/SearchTermRegex");

            Assert.True(response.IsSuccessStatusCode, Body(response));
            Assert.Equal(new[] { "Card", "Salary" }, JObject.Parse(Body(response))["value"].Select(v => (string)v["Title"]));
        }

        [Fact]
        public void Servers_AreListed_AndARestartNeedsAnAddressAndTheWindowsLogonOfTheServer()
        {
            RecordingFactory.Reset(Tables.Of("ServerID,Active,HostName,HeartBeat,IPAddress,TenantId,TenantJobId,Remarks", new object[] { 1, 1, "ca1", DBNull.Value, "127.0.0.1", "", "", "" }));
            var servers = Send(HttpMethod.Get, "api/v1.1/Server");
            var restart = Send(HttpMethod.Post, "api/v1.1/Server/CAService.RestartServer", "{\"Domain\":\"\",\"Username\":\"ann\",\"Password\":\"pw\",\"IpAddress\":\"\"}");
            var remote = Send(HttpMethod.Post, "api/v1.1/Server/CAService.RestartServer", "{\"Domain\":\"lab\",\"Username\":\"ann\",\"Password\":\"pw\",\"IpAddress\":\"127.0.0.1\"}");

            Assert.True(servers.IsSuccessStatusCode, Body(servers));
            Assert.Equal("ca1", (string)JObject.Parse(Body(servers))["value"].Single()["HostName"]);
            Assert.Equal(HttpStatusCode.BadRequest, restart.StatusCode);
            // the service is controlled as the given Windows account (advapi32 LogonUser), which this machine does not have
            Assert.Equal(HttpStatusCode.InternalServerError, remote.StatusCode);
            Assert.Contains("Unable to restart the service.", Body(remote));
        }

        [Fact]
        public void ServerActivitiesSystemStatusAndServiceCatalog_AreReadFromTheDatabase()
        {
            RecordingFactory.Reset();
            var activities = Send(HttpMethod.Get, "api/v1.1/ServerActivities");
            var services = Send(HttpMethod.Get, "api/v1.0/Services");
            RecordingFactory.Reset(Tables.Of("ServiceID,ServiceEndpoint,ServiceName,ServiceHealth,RequestType,ServiceHealthDate,ServiceType",
                new object[] { 1, "http://127.0.0.1:8025/portal/api/v1.0", "SCMPortal", 1, "GET", DBNull.Value, 1 }));
            var catalog = JObject.Parse(Body(Send(HttpMethod.Get, "api/v1.0/ServiceCatalog")));

            Assert.True(activities.IsSuccessStatusCode, Body(activities));
            Assert.True(services.IsSuccessStatusCode, Body(services));
            Assert.Contains(RecordingFactory.Executed, c => c.CommandText == "proc_SS_GetWebServices");
            Assert.Equal(new[] { "SCMPortal", "IdentityService" }, catalog["value"].Select(v => (string)v["Name"]));
            Assert.Equal("http://127.0.0.1:8025/", (string)catalog["value"][1]["Url"]);
        }

        [Fact]
        public void TenantJobs_AreListed_AndPendingJobsAreThoseWithoutPendingFiles()
        {
            var jobs = new Rows<TenantJobsInfo>(new TenantJobsInfo { JobId = Guid.NewGuid(), TenantJobId = "Scan 1", PendingFilesCount = 0 }).Register();

            var all = Send(HttpMethod.Get, "api/v1.1/TenantJobs");
            var pending = Send(HttpMethod.Get, "api/v1.1/TenantJobs/CAService.GetPendingJobs");

            Assert.True(all.IsSuccessStatusCode, Body(all));
            Assert.Equal("Scan 1", (string)JObject.Parse(Body(all))["value"].Single()["TenantJobId"]);
            Assert.True(pending.IsSuccessStatusCode, Body(pending));
            Assert.Null(jobs.Queries[0].Where);
            Assert.Equal("WHERE[PendingFilesCount]='0'", jobs.Where(1));
        }

        [Fact]
        public void TenantWiseJobs_AreReadAPageAtATime()
        {
            var jobs = new Rows<TenantwiseJobInfo>(new TenantwiseJobInfo { JobId = Guid.NewGuid(), TenantJobId = "Scan 1", Status = "Running", Tenant = "Brabefen" }).Register();

            var response = Send(HttpMethod.Get, "api/v1.1/TenantJobs/CAService.GetTenantWiseJobs");

            Assert.True(response.IsSuccessStatusCode, Body(response));
            Assert.Equal("Scan 1", (string)JObject.Parse(Body(response))["value"].Single()["TenantJobId"]);
            Assert.Equal(100, jobs.Queries[0].Top);
        }

        [Fact]
        public void TenantFiles_AreListed()
        {
            new Rows<TenantFilesInfo>(new TenantFilesInfo { FileId = 12, FileName = "a.docx" }).Register();

            var response = Send(HttpMethod.Get, "api/v1.1/TenantFiles");

            Assert.True(response.IsSuccessStatusCode, Body(response));
            Assert.Equal("a.docx", (string)JObject.Parse(Body(response))["value"].Single()["FileName"]);
        }

        [Fact]
        public void Retention_IsTheFilesRetention_AndAnUnknownFileIsABadRequest()
        {
            var storage = Guid.NewGuid();
            var rows = new Rows<FileRetentionViewInfo>(new FileRetentionViewInfo { FileId = 7, StorageId = storage, FileType = "docx" }).Register();
            var found = Send(HttpMethod.Get, "api/v1.1/Retention(7)");
            rows.Items.Clear();
            var missing = Send(HttpMethod.Get, "api/v1.1/Retention(8)");

            Assert.True(found.IsSuccessStatusCode, Body(found));
            Assert.Equal(storage.ToString(), (string)JObject.Parse(Body(found))["StorageId"]);
            Assert.Equal("WHERE[FileId]='7'", rows.Where(0));
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        }

        [Fact]
        public void TenantJobs_SuspendOrResumeAJob_AndOtherStatesAreRefused()
        {
            var job = Guid.NewGuid();
            RecordingFactory.Reset();
            var suspended = Send(HttpMethod.Post, "api/v1.1/TenantJobs/CAService.PostSuspendResume", $"{{\"JobId\":\"{job}\",\"Status\":\"Suspend\"}}");
            var call = Call("proc_SS_UpdateSuspendResumeJobs");
            var running = Send(HttpMethod.Post, "api/v1.1/TenantJobs/CAService.PostSuspendResume", $"{{\"JobId\":\"{job}\",\"Status\":\"Running\"}}");

            Assert.True(suspended.IsSuccessStatusCode, Body(suspended));
            Assert.Equal(job, call.Value("@JobID"));
            Assert.Equal(6, call.Value("@Status"));
            Assert.Equal(HttpStatusCode.BadRequest, running.StatusCode);
        }

        [Fact]
        public void TenantJobs_JobSubmit_InsertsTheTenantsJob()
        {
            var job = Guid.NewGuid();
            RecordingFactory.Reset(job);

            var response = Send(HttpMethod.Post, "api/v1.1/TenantJobs/CAService.JobSubmit", "{\"tenantJobId\":\"Scan 1\"}");

            Assert.True(response.IsSuccessStatusCode, Body(response));
            Assert.Equal(job.ToString(), (string)JObject.Parse(Body(response))["value"]);
            Assert.Equal(new object[] { "Brabefen", 3, "Scan 1" }, new[] { "@TenantID", "@JobType", "@TenantJobID" }.Select(Call("proc_WS_InsertJob").Value));
        }

        /// <summary>The Windows user without any role.</summary>
        private sealed class WithoutRoles : WinUserContextProvider, IUserContextProvider
        {
            bool IUserContextProvider.IsUserInRole(Guid roleId) => false;
        }

        [Fact]
        public void TenantJobs_JobSubmit_IsRefusedWithoutTheJobsRole()
        {
            RecordingFactory.Reset(Guid.NewGuid());
            UnityConfig.GetConfiguredContainer().RegisterInstance<IUserContextProvider>(new WithoutRoles());
            try
            {
                var response = Send(HttpMethod.Post, "api/v1.1/TenantJobs/CAService.JobSubmit", "{\"tenantJobId\":\"Scan 1\"}");

                Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
                Assert.DoesNotContain(RecordingFactory.Executed, c => c.CommandText == "proc_WS_InsertJob");
            }
            finally
            {
                UnityConfig.GetConfiguredContainer().RegisterInstance<IUserContextProvider>(new WinUserContextProvider());
            }
        }
    }
}

namespace ContentAnalysisWeb.Tests
{
    /// <summary>The results service as README starts it (webhost/webhost.sh: nginx -> fastcgi-mono-server4) on a copy of its site
    /// whose connection string names the recording provider (in this assembly, beside the service's) and the Settings table's
    /// rows, with a service catalogue on 127.0.0.1.</summary>
    public sealed class HostedResultsService : IDisposable
    {
        private readonly string _site = Path.Combine(Path.GetTempPath(), "ca-results-site-" + Guid.NewGuid().ToString("N"));
        private readonly int _port = Ports.Free();
        private readonly IDisposable _catalog;

        public HostedResultsService()
        {
            var catalogUrl = $"http://127.0.0.1:{Ports.Free()}/";
            _catalog = WebApp.Start(catalogUrl, app => app.Run(ctx => ctx.Response.WriteAsync(Tables.Catalog)));
            var site = Path.Combine(WebHost.Root, "086_BrabefenContentAnalysisCloudAuth");
            Directory.CreateDirectory(Path.Combine(_site, "bin"));
            foreach (var file in Directory.GetFiles(Path.Combine(site, "bin")))
                File.Copy(file, Path.Combine(_site, "bin", Path.GetFileName(file)));
            File.Copy(typeof(HostedResultsService).Assembly.Location, Path.Combine(_site, "bin", Path.GetFileName(typeof(HostedResultsService).Assembly.Location)));
            File.Copy(Path.Combine(site, "Global.asax"), Path.Combine(_site, "Global.asax"));
            var config = Regex.Replace(File.ReadAllText(Path.Combine(site, "Web.config")), "<add name=\"ConnectionString\"[^>]*>",
                "<add name=\"ConnectionString\" connectionString=\"Data Source=127.0.0.1;Mode=OnPrem;Log4NetAppender=FileSystem;LogLevel=ALL;SqlRetryAttempts=0\" providerName=\"ContentAnalysisWeb.Tests.Recording\" />");
            config = Regex.Replace(config, "key=\"DiscoveryServiceUrl\" value=\"[^\"]*\"", $"key=\"DiscoveryServiceUrl\" value=\"{catalogUrl}\"");
            config = config.Replace("</connectionStrings>", "</connectionStrings>\n  <system.data><DbProviderFactories><add name=\"Recording\" invariant=\"ContentAnalysisWeb.Tests.Recording\" description=\"test\" type=\"ScmPortal.Tests.RecordingFactory, ContentAnalysisWeb.Tests\" /></DbProviderFactories></system.data>");
            File.WriteAllText(Path.Combine(_site, "Web.config"), config);
            Assert.Equal(0, WebHost.Run($"start \"{_site}\" {_port}"));
            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}/"), Timeout = TimeSpan.FromSeconds(60) };
        }

        public HttpClient Client { get; }

        public void Dispose()
        {
            WebHost.Run("stop " + _port);
            _catalog.Dispose();
            Directory.Delete(_site, true);
        }
    }

    public class HostedResultsServiceTests : IClassFixture<HostedResultsService>
    {
        private readonly HostedResultsService _host;

        public HostedResultsServiceTests(HostedResultsService host) { _host = host; }

        [Fact]
        public void TheHostedSiteStartsOnPremAndServesResultsAndFileSubmitRoutes()
        {
            var catalog = _host.Client.GetAsync("api/v1.0/ServiceCatalog").Result;
            Assert.True(catalog.StatusCode == HttpStatusCode.OK, catalog.Content.ReadAsStringAsync().Result);
            Assert.Empty(JObject.Parse(catalog.Content.ReadAsStringAsync().Result)["value"]);
            Assert.Equal(HttpStatusCode.NotFound, _host.Client.GetAsync("api/v1.1/NoSuchThing").Result.StatusCode);
            var health = _host.Client.PostAsync("api/v1.0/filesubmit",
                new StringContent("{\"ExtendedProperties\":{\"HealthCheck\":\"true\"}}", System.Text.Encoding.UTF8, "application/json")).Result;
            var healthBody = health.Content.ReadAsStringAsync().Result; Assert.True(healthBody == "\"Success\"", healthBody);
        }
    }
}
