using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using Brabefen.Cloud.Scm.Common.Enumerations;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ScmPortal.Tests
{
    /// <summary>The portal's routes through its own on-prem Startup (<see cref="ScmPortalHost"/>); the data layer's stored
    /// procedures run on the recording provider, which answers with the tables each test queues.</summary>
    [Collection("Portal")]
    public abstract class RouteTest
    {
        protected readonly ScmPortalHost Host;

        protected RouteTest(ScmPortalHost host)
        {
            Host = host;
            foreach (var procedure in new[]
            {
                "proc_WS_GetFileAnalysisThresholdCount:@TenantID", "proc_GetProfiles:@TenantID", "proc_InsertProfile:@TenantID",
                "proc_DeleteProfile:@ProfileID,@TenantID", "proc_RevertProfile:@ProfileHistoryID,@ModificationType,@UserName,@TenantID",
                "proc_GetProfileList:@TenantID", "proc_GetProfilesHistory:@ProfileID", "proc_GetProfileDetails:@ProfileID", "proc_GetTenantSubQuestions:@TenantID",
                "proc_WS_GetSearchTermsReport:@TenantID,@SubQuestionID,@UserName", "proc_WS_GetSearchTermsRegexDetail:@FileID,@TenantID",
                "proc_WS_GetFileContentTypes:@FileID,@TenantID", "proc_GetTenantRegex:@TenantID", "proc_WS_GetRegexModelsBySearchTerm:@SubQuestionID",
                "proc_WS_GetFileDetails:@FileID,@TenantID", "proc_GetSettingDetail:@SettingID", "proc_InsertTenantSearchTerm:@Title,@SubQuestionDesc,@TenantID,@Visibility,@CreatedBy,@RegexID",
                "proc_GetProfileHistoryDetail:@ProfileHistoryID,@TenantID",
            })
                RecordingFactory.Procedures[procedure.Split(':')[0]] = procedure.Split(':')[1].Split(',');
        }

        protected string Get(string path, HttpStatusCode status = HttpStatusCode.OK) => Send(new HttpRequestMessage(HttpMethod.Get, path), status);

        protected string Send(HttpMethod method, string path, string json, HttpStatusCode status = HttpStatusCode.OK) =>
            Send(new HttpRequestMessage(method, path) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") }, status);

        private string Send(HttpRequestMessage request, HttpStatusCode status)
        {
            var response = Host.Client.SendAsync(request).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(status == response.StatusCode, response.StatusCode + ": " + body);
            return body;
        }
    }

    public class DashboardRouteTests : RouteTest
    {
        public DashboardRouteTests(ScmPortalHost host) : base(host) { }

        [Fact]
        public void ThresholdCountReadsTheTenantsCounts()
        {
            RecordingFactory.Reset(Tables.Of("Severe,Moderate,Mild,FilesAnalyzed", new object[] { 5, 4, 3, 12 }));
            var counts = JObject.Parse(Get("api/v1.0/Dashboard/ThresholdCount"));
            Assert.Equal(5, (int)counts["Severe"]);
            Assert.Equal("Brabefen", Tables.Only("proc_WS_GetFileAnalysisThresholdCount").Value("@TenantID"));
        }
    }

    public class ProfileRouteTests : RouteTest
    {
        public ProfileRouteTests(ScmPortalHost host) : base(host) { }

        [Fact]
        public void ODataProfilesListCreateAndDeleteTheTenantsProfiles()
        {
            RecordingFactory.Reset(Tables.Of("ProfileID,Title,RegexCount,QuestionCount,ThresholdValue,Visibility,CreatedBy", new object[] { 5, "Finance", 2, 3, "30,60,90", 2, "bob" }));
            var profiles = JObject.Parse(Get("api/v1.0/Profiles"))["value"];
            Assert.Equal(5, (int)profiles.Single()["ProfileId"]);

            RecordingFactory.Reset(9);
            Assert.Equal(9, (int)JObject.Parse(Send(HttpMethod.Post, "api/v1.0/Profiles(0)", null, HttpStatusCode.Created))["ProfileId"]);
            Assert.Equal("Brabefen", Tables.Only("proc_InsertProfile").Value("@TenantID"));

            RecordingFactory.Reset();
            Send(HttpMethod.Delete, "api/v1.0/Profiles(9)", null);
            Assert.Equal(9, Tables.Only("proc_DeleteProfile").Value("@ProfileID"));
        }

        private static System.Data.DataTable Visible() => Tables.Of("ProfileID,Title,Visibility,CreatedBy", new object[] { 5, "Finance", 2, "bob" });

        [Fact]
        public void GetProfileReadsTheDetailsOfAnAccessibleProfileOnly()
        {
            RecordingFactory.Reset(Visible(), new[]
            {
                Tables.Of("TenantID,Title,Description,Visibility", new object[] { "Brabefen", "Finance", "money", 2 }),
                Tables.Of("Weight,Title,SubQuestionID,SubQuestionDesc,Visibility", new object[] { 3, "Cards", 4, "card numbers", 2 }),
                Tables.Of("Name,RegularExpression,Visibility"),
                Tables.Of("ThresholdName,StartRange", new object[] { "Severe", 90 }),
            });
            var profile = JObject.Parse(Get("api/v1.0/ProfileDetails/GetProfile/5"));
            Assert.Equal("Finance", (string)profile["Title"]);
            Assert.Equal(90, (int)profile["ProfileThresholds"]["Severe"]);
            RecordingFactory.Reset(Visible());
            Get("api/v1.0/ProfileDetails/GetProfile/6", HttpStatusCode.BadRequest);
        }

        [Fact]
        public void UpdateSavesTheProfileAsTheCaller()
        {
            RecordingFactory.Reset(Visible());
            Send(HttpMethod.Put, "api/v1.0/ProfileDetails/UpdateProfile", "{\"ProfileId\":5,\"Title\":\"Finance 2\",\"ModificationType\":2,\"ProfileSearchTerms\":[],\"ProfileRegex\":[],\"ProfileThresholds\":{}}");
            var update = Tables.Only("proc_UpdateProfile");
            Assert.Equal(new object[] { "Finance 2", WindowsIdentity.GetCurrent().Name, "Brabefen" }, new[] { "@Title", "@UserName", "@TenantID" }.Select(update.Value));
        }

        [Fact]
        public void RevertRestoresTheHistoryEntryAsTheCaller()
        {
            RecordingFactory.Reset((object)new[] { Tables.Of("Title,Description,ProfileID,Visibility", new object[] { "Finance", "d", 5, 2 }) }, Visible());
            Get("api/v1.0/ProfileDetails/RevertProfile/17");
            var revert = Tables.Only("proc_RevertProfile");
            Assert.Equal(17, revert.Value("@ProfileHistoryID"));
            Assert.Equal(ProfileModificationType.Revert, revert.Value("@ModificationType"));
            Assert.Equal(WindowsIdentity.GetCurrent().Name, revert.Value("@UserName"));
        }

        [Fact]
        public void RevertRefusesAHistoryEntryOfAProfileTheCallerCannotSee()
        {
            RecordingFactory.Reset((object)new[] { Tables.Of("Title,Description,ProfileID,Visibility", new object[] { "Payroll", "d", 6, 2 }) }, Visible());
            Get("api/v1.0/ProfileDetails/RevertProfile/18", HttpStatusCode.BadRequest);
            Assert.DoesNotContain(RecordingFactory.Executed, c => c.CommandText == "proc_RevertProfile");
        }

        [Fact]
        public void TestRegexAnswersTheMatchesLongestFirst()
        {
            var matches = Send(HttpMethod.Post, "api/v1.0/ProfileDetails/TestRegex", "{\"parameters\":{\"regularExpression\":\"\\\\d+\",\"sampleText\":\"a 12 b 345\"}}");
            Assert.Equal("[\"345\",\"12\"]", matches);
        }
    }

    public class SearchTermRouteTests : RouteTest
    {
        public SearchTermRouteTests(ScmPortalHost host) : base(host) { }

        private static System.Data.DataTable SearchTerms() =>
            Tables.Of("SubQuestionID,SubQuestionDesc,Title,Visibility,CreatedBy,TenantID", new object[] { 4, "card numbers", "Cards", 1, "bob", "Brabefen" });

        [Fact]
        public void ReportSumsTheSearchTermsScoresForTheCaller()
        {
            RecordingFactory.Reset(SearchTerms(), new[]
            {
                Tables.Of("FilesUploaded,FilesProcessed", new object[] { 10, 8 }),
                Tables.Of("ScoreLevel,Count", new object[] { "Severe", 3 }, new object[] { "Mild", 5 }),
                Tables.Of("RegexCheckMatches", new object[] { 7 }),
            });
            var report = JObject.Parse(Get("api/v1.0/SearchTerms/Report/Cards"));
            Assert.Equal(new[] { 10, 8, 3, 5, 7 }, new[] { "FilesUploaded", "FilesProcessed", "Severe", "Mild", "RegexCheckMatches" }.Select(k => (int)report[k]));
            Assert.Equal(4, Tables.Only("proc_WS_GetSearchTermsReport").Value("@SubQuestionID"));
            Get("api/v1.0/SearchTerms/Report/Unknown", HttpStatusCode.NotAcceptable);
        }

        [Fact]
        public void RegexAndContentTypesOfAFileAreRead()
        {
            RecordingFactory.Reset(Tables.Of("Regex,MatchCount", new object[] { "\\d{16}", 2 }), Tables.Of("ContentType", new object[] { "Invoice" }));
            Assert.Equal(2, (int)JArray.Parse(Get("api/v1.0/SearchTerms/Regex/12")).Single()["MatchCount"]);
            Assert.Equal("[\"Invoice\"]", Get("api/v1.0/SearchTerms/ContentType/12"));
            Assert.Equal(12, Tables.Only("proc_WS_GetFileContentTypes").Value("@FileID"));
        }

        [Fact]
        public void AddInsertsANewTitleAndRefusesADuplicate()
        {
            RecordingFactory.Reset(SearchTerms(), 8);
            Assert.Equal("8", Send(HttpMethod.Post, "api/v1.0/SearchTerms/Add", "{\"Title\":\"Passports\",\"Visibility\":1}"));
            Assert.Equal("Passports", Tables.Only("proc_InsertTenantSearchTerm").Value("@Title"));

            RecordingFactory.Reset(SearchTerms());
            Assert.Contains("Duplicate search term 'Cards'", Send(HttpMethod.Post, "api/v1.0/SearchTerms/Add", "{\"Title\":\"Cards\"}", HttpStatusCode.NotAcceptable));
            Assert.DoesNotContain(RecordingFactory.Executed, c => c.CommandText == "proc_InsertTenantSearchTerm");
        }
    }

    public class ODataRouteTests : RouteTest
    {
        public ODataRouteTests(ScmPortalHost host) : base(host) { }

        private static System.Data.DataTable Regexes() =>
            Tables.Of("RegexId,Name,RegularExpression,Visibility,CreatedBy", new object[] { 3, "Card", "\\d{16}", 1, "bob" });

        private static System.Data.DataTable SearchTerms() =>
            Tables.Of("SubQuestionID,SubQuestionDesc,Title,Visibility,CreatedBy,TenantID", new object[] { 4, "card numbers", "Cards", 1, "bob", "Brabefen" });

        private static JArray Values(string body) => (JArray)JObject.Parse(body)["value"];

        [Fact]
        public void RegexSubQuestionsAndSearchTermsListTheTenantsOwn()
        {
            RecordingFactory.Reset(Regexes());
            Assert.Equal(3, (int)Values(Get("api/v1.0/Regex")).Single()["RegexId"]);
            Assert.Equal("Brabefen", Tables.Only("proc_GetTenantRegex").Value("@TenantID"));
            RecordingFactory.Reset(SearchTerms());
            Assert.Equal(4, (int)Values(Get("api/v1.0/SubQuestions")).Single()["SubQuestionId"]);
            RecordingFactory.Reset(SearchTerms());
            Assert.Equal(4, (int)Values(Get("api/v1.0/SearchTermsOData")).Single()["SubQuestionId"]);
        }

        [Fact]
        public void SearchTermRegexListsRegexesThenSearchTerms()
        {
            RecordingFactory.Reset(Regexes(), SearchTerms());
            var items = Values(Get("api/v1.0/SearchTermRegex"));
            Assert.Equal(2, items.Count);
        }

        [Fact]
        public void ModelRegexListsTheSearchTermsModelRegexes()
        {
            RecordingFactory.Reset(Tables.Of("ModelRegexId,RegexId,Name,RegularExpression,Visibility", new object[] { 6, 3, "Card", "\\d{16}", 1 }));
            Assert.Equal(6, (int)Values(Get("api/v1.0/ModelRegex(4)")).Single()["ModelRegexId"]);
            Assert.Equal(4, Tables.Only("proc_WS_GetRegexModelsBySearchTerm").Value("@SubQuestionID"));
        }

        [Fact]
        public void SettingsListTheSettingsTable()
        {
            RecordingFactory.Reset(Tables.Of("SettingID,KeyName,KeyValue,Remarks", new object[] { 1, "RegexTimeout", "1000", "ms" }));
            Assert.Equal("RegexTimeout", (string)Values(Get("api/v1.0/Settings")).Single()["KeyName"]);
        }

        [Fact]
        public void FilesAndSettingsReadOneByKey()
        {
            RecordingFactory.Reset(Tables.Of("TenantFileID,Score", new object[] { 77, 42 }));
            Assert.Equal(77, (int)JObject.Parse(Get("api/v1.0/Files(12)"))["TenantFileId"]);
            Assert.Equal(12, Tables.Only("proc_WS_GetFileDetails").Value("@FileID"));
            RecordingFactory.Reset(Tables.Of("SettingID,KeyName,KeyValue,Remarks", new object[] { 3, "RegexTimeout", "1000", "ms" }));
            Assert.Equal("1000", (string)JObject.Parse(Get("api/v1.0/Settings(3)"))["KeyValue"]);
        }

        [Fact]
        public void ProfileHistoriesListAProfilesChanges()
        {
            RecordingFactory.Reset(Tables.Of("ProfileHistoryID,ProfileID,Title,ModificationType,ModifyDate,UserName", new object[] { 2, 5, "Finance", 3, "2026-12-01", "ann" }));
            Assert.Equal(2, (int)Values(Get("api/v1.0/ProfileHistories(5)")).Single()["ProfileHistoryId"]);
        }
    }

    public class SystemStatusRouteTests : RouteTest
    {
        public SystemStatusRouteTests(ScmPortalHost host) : base(host) { }

        [Fact]
        public void ServersAreListedForTheOperator()
        {
            RecordingFactory.Reset(Tables.Of("ServerID,HostName,IPAddress,HeartBeat,Active", new object[] { 1, "scan-1", "127.0.0.1", "2026-12-18 10:00", 1 }));
            Assert.Equal("scan-1", (string)JArray.Parse(Get("api/v1.0/Servers")).Single()["HostName"]);
        }
    }

    public class UtilityRouteTests : RouteTest
    {
        public UtilityRouteTests(ScmPortalHost host) : base(host) { }

        [Fact]
        public void EncryptProtectsTheTextForThisMachine()
        {
            var encrypted = JToken.Parse(Get("api/v1.0/Utility/Encrypt/secret")).ToString();
            Assert.Equal("secret", Brabefen.Cloud.Core.Server.Utilities.MachineKeyStringProtector.Unprotect(encrypted));
            Assert.Equal(System.DateTime.UtcNow.ToShortDateString(), Brabefen.Cloud.Core.Server.Utilities.MachineKeyStringProtector.Unprotect(JToken.Parse(Get("api/v1.0/Utility/Date")).ToString()));
        }

        [Fact]
        public void SettingValueAndSupportedTypesAnswerTheSignedInUser()
        {
            Assert.Equal("\"1000\"", Get("api/v1.0/Utility/SettingValue/RegexTimeout"));
            RecordingFactory.Reset(Tables.Of("FileType,Extension", new object[] { "Word", ".docx" }));
            Assert.Equal(".docx", (string)JArray.Parse(Get("api/v1.0/Utility/SupportedTypes")).Single()["Extension"]);
        }

        [Fact]
        public void TokenAnswersTheOnPremToken()
        {
            Assert.Contains("NTLM", Send(HttpMethod.Post, "Token", null));
        }
    }
}
