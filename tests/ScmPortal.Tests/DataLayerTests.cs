using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Data;
using Brabefen.ContentAnalysis.Utility;
using Xunit;

namespace ScmPortal.Tests
{
    [CollectionDefinition("Database", DisableParallelization = true)]
    public class DatabaseCollection { }

    public static class Tables
    {
        public static DataTable Of(string columns, params object[][] rows)
        {
            var table = new DataTable();
            foreach (var column in columns.Split(',')) table.Columns.Add(column);
            foreach (var row in rows) table.Rows.Add(row);
            return table;
        }

        public static RecordingCommand Only(string procedure) => (RecordingCommand)RecordingFactory.Executed.Single(c => c.CommandText == procedure);
    }

    [Collection("Database")]
    public class DataLayerTests
    {
        static DataLayerTests()
        {
            RecordingFactory.Procedures["proc_WS_GetFileAnalysisThresholdCount"] = new[] { "@TenantID" };
            RecordingFactory.Procedures["proc_WS_GetSearchTermsReportPaging"] = new[] { "@TenantID", "@SubQuestionID", "@UserName", "@Skip", "@Top" };
        }

        [Fact]
        public void DashboardThresholdCountCallsTheProcedureWithTheTenant()
        {
            RecordingFactory.Reset(Tables.Of("Severe,Moderate,Mild,FilesAnalyzed", new object[] { 5, 4, 3, 12 }));

            var counts = new DashboardData().GetFileAnalysisThresholdCount("tenant-1");

            Assert.Equal("tenant-1", Tables.Only("proc_WS_GetFileAnalysisThresholdCount").Value("@TenantID"));
            Assert.Equal(CommandType.StoredProcedure, RecordingFactory.Executed[0].CommandType);
            Assert.Equal(new Dictionary<string, long> { ["Severe"] = 5, ["Moderate"] = 4, ["Mild"] = 3, ["FilesAnalyzed"] = 12 }, counts);
        }

        [Fact]
        public void CustomExpressionsUploadPassesTheTableAsStructuredParameter()
        {
            var expressions = Tables.Of("ExpressionName,Expression", new object[] { "Card", "\\d{16}" });
            RecordingFactory.Reset(Tables.Of("Id,ExpressionName,SearchTermName,Result", new object[] { 7, "Card", "Cards", "Added" }));

            var results = new CustomExpressionsManager().UploadCustomExpressions(expressions, "tenant-1", "ann");

            var command = Tables.Only("proc_UploadCustomExpressions");
            var table = (System.Data.SqlClient.SqlParameter)command.Parameters["@CustomRegexType"];
            Assert.Equal(SqlDbType.Structured, table.SqlDbType);
            Assert.Same(expressions, table.Value);
            Assert.Equal(new object[] { "tenant-1", "1", "ann" }, new[] { "@TenantID", "@Visibility", "@CreatedBy" }.Select(command.Value));
            Assert.Equal(7, results.Single().ExpressionId);
            Assert.Equal("Added", results[0].Result);
        }

        [Fact]
        public void SearchTermReportNamesEachFileStatus()
        {
            RecordingFactory.Reset(Tables.Of("FileID,TenantFileID,FileName,AnalysisStatus,Message,ScoreLevel",
                new object[] { 1, "f1", "a.docx", 4, "Password protected", "None" },
                new object[] { 2, "f2", "b.docx", 0, "", "None" },
                new object[] { 3, "f3", "c.docx", 3, "", "Severe" },
                new object[] { 3, "f3", "c.docx", 3, "", "Mild" },
                new object[] { 4, "f4", "d.docx", 99, "", "None" }));

            var files = new SearchTermsService().GetSearchTerms("tenant-1", 9, "ann", 0, 10);

            Assert.Equal(new object[] { "tenant-1", 9, "ann", 0, 10 },
                new[] { "@TenantID", "@SubQuestionID", "@UserName", "@Skip", "@Top" }.Select(Tables.Only("proc_WS_GetSearchTermsReportPaging").Value));
            Assert.Equal(new[] { "Password protected", "In Progress", "Completed", "In Valid" }, files.Select(f => f.Status));
            Assert.Equal("Severe", files[2].Results.Single().Result);
        }

        [Fact]
        public void SearchTermReportShowsAFileWhoseAnalysisHasStartedAsInProgress()
        {
            RecordingFactory.Reset(Tables.Of("FileID,TenantFileID,FileName,AnalysisStatus,Message,ScoreLevel",
                new object[] { 5, "f5", "e.docx", 2, "", "None" }));

            Assert.Equal("In Progress", new SearchTermsService().GetSearchTerms("tenant-1", 9, "ann", 0, 10).Single().Status);
        }
    }

    [Collection("Database")]
    public class BusinessLogicTests
    {
        static BusinessLogicTests()
        {
            RecordingFactory.Procedures["proc_GetProfileHistoryDetail"] = new[] { "@ProfileHistoryID", "@TenantID" };
        }

        [Fact]
        public void SettingsLoadIntoTheSettingCache()
        {
            RecordingFactory.Reset(Tables.Of("SettingID,KeyName,KeyValue,Remarks",
                new object[] { 1, "GlobalQueueLength", "250", "" }, new object[] { 2, "GlobalQueueLength", "999", "" }));

            SettingManager.LoadSettingsValue();

            Assert.Equal("proc_GetSettings", RecordingFactory.Executed.Single().CommandText);
            Assert.Equal("250", SettingHelper.GetSettingValue("GlobalQueueLength"));
        }

        [Fact]
        public void SettingUpdateThatFailsInTheDatabaseIsReported()
        {
            SettingHelper.Properties = new System.Collections.Concurrent.ConcurrentDictionary<string, string> { ["Log4NetAppender"] = "FileSystem", ["LogLevel"] = "ALL" };
            RecordingFactory.Procedures["proc_UpdateSetting"] = new[] { "@SettingID", "@KeyValue" };
            RecordingFactory.Reset(new DataException("database unavailable"));

            Assert.Throws<DataException>(() => new SettingManager().UpdateSetting(new SettingInfo { SettingId = 3, KeyValue = "250" }));
        }

        [Fact]
        public void ProfileHistoryDetailsMarkPrivateSearchTermsAndRegexes()
        {
            RecordingFactory.Reset((object)new[]
            {
                Tables.Of("Title,Description,ProfileID,Visibility", new object[] { "Finance", "d", 5, 2 }),
                Tables.Of("Weight,Title,SubQuestionID,Visibility", new object[] { 3, "IBAN", 11, 1 }, new object[] { 1, "Invoice", 12, 2 }),
                Tables.Of("Name,RegularExpression,Visibility", new object[] { "Card", "\\d{16}", 1 }),
                Tables.Of("ThresholdName,StartRange", new object[] { "Severe", 80 }),
            });

            var profile = new ProfileService().GetProfileHistoryDetails(40, "tenant-1");

            Assert.Equal(new object[] { 40, "tenant-1" }, new[] { "@ProfileHistoryID", "@TenantID" }.Select(Tables.Only("proc_GetProfileHistoryDetail").Value));
            Assert.Equal(5, profile.ProfileId);
            Assert.Equal("Finance", profile.Title);
            Assert.Equal(new[] { "IBAN (Private)", "Invoice" }, profile.ProfileSearchTerms.Select(t => t.Title));
            Assert.Equal("Card (Private)", profile.ProfileRegex.Single().Name);
            Assert.Equal(80, profile.ProfileThresholds["Severe"]);
        }

        [Fact]
        public void DuplicateProfileTitleIsFoundOnlyOnAnotherProfile()
        {
            var profiles = new List<ProfileInfo> { new ProfileInfo { ProfileId = 1, Title = "Finance" } };
            var service = new ProfileService();

            Assert.True(service.CheckDuplicateProfile(new ProfileInfo { ProfileId = 2, Title = "Finance" }, profiles));
            Assert.False(service.CheckDuplicateProfile(new ProfileInfo { ProfileId = 1, Title = "Finance" }, profiles));
        }
    }
}
