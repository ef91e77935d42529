using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Xunit;

namespace ContentAnalysis.Tests
{
    public class BusinessLogicTests
    {
        class Activity : IServerActivity
        {
            public int ServerId { get; set; }
            public Guid JobId { get; set; }
            public int JobType { get; set; }
            public string Remarks { get; set; }
            public void UpdateRemarks(string message, params object[] args) => Remarks = string.Format(message, args);
            public void DeleteServerActivity() { }
            public bool InsertServerActivity() => true;
            public void Dispose() { }
        }

        public BusinessLogicTests() { new CloudHelperTests(); }

        [Fact]
        public void FileAnalysisParsesTheFileThenScoresItsParagraphsThroughTheDataLayer()
        {
            var service = new FileAnalysisService();
            var activity = new Activity();
            Assert.Equal("Unable to Read", service.FileAnalysisProcess(1, "txt", new MemoryStream(), 1, activity, Guid.NewGuid(), "t1"));

            var text = string.Join(" ", Enumerable.Range(0, 80).Select(i => "word" + i));
            Assert.ThrowsAny<SqlException>(() => service.FileAnalysisProcess(2, "txt", new MemoryStream(Encoding.UTF8.GetBytes(text)), 1, activity, Guid.NewGuid(), "t1"));
            Assert.Contains("File parsing done for file Id 2", activity.Remarks);
        }

        [Fact]
        public void HealthCheckWarnsWhenTheGlobalQueueIsLongerThanItsThreshold()
        {
            Brabefen.ContentAnalysis.Utility.SettingHelper.Properties["GlobalQueueLength"] = "10";
            var check = typeof(MaintenanceService).GetMethod("GetGlobalQueueStatus", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var incidents = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IList<string>>();
            var args = new object[] { "", 11, incidents };
            Assert.Equal(SystemHealthStatus.Warning, check.Invoke(new MaintenanceService(), args));
            Assert.Equal("Processing Queue Size is high", args[0]);
            Assert.Equal(SystemHealthStatus.Operational.ToString(), check.Invoke(new MaintenanceService(), new object[] { "", 10, incidents }).ToString());
        }

        [Fact]
        public void AnalystStandingIsLeadingTrailingOrTiedAgainstTheNextInTheRanking()
        {
            Func<string, int, int, Brabefen.ContentAnalysis.Common.Entities.CorpusItemAnswersInfo> a = (n, r, c) => new Brabefen.ContentAnalysis.Common.Entities.CorpusItemAnswersInfo { AnswerBy = n, Ranking = r, AnalyzedCount = c };
            var ranking = new System.Collections.Generic.List<Brabefen.ContentAnalysis.Common.Entities.CorpusItemAnswersInfo> { a("ann", 1, 10), a("bob", 2, 7) };
            Func<string, Brabefen.ContentAnalysis.Common.Entities.CorpusItemAnswersInfo, object> standing = (m, who) => typeof(CorpusItemAnswersManager)
                .GetMethod(m, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(new CorpusItemAnswersManager(), new object[] { ranking, who });
            Assert.Equal(Tuple.Create(10, "bob", 3, Brabefen.ContentAnalysis.Common.AnalystStatus.Leading), standing("GetLeadingAnalyst", ranking[0]));
            Assert.Equal(Tuple.Create(7, "ann", 3, Brabefen.ContentAnalysis.Common.AnalystStatus.Trailing), standing("GetTrailingAnalyst", ranking[1]));
            ranking.Add(a("cy", 1, 10));
            Assert.Equal(Brabefen.ContentAnalysis.Common.AnalystStatus.TieRank, ((Tuple<int, string, int, Brabefen.ContentAnalysis.Common.AnalystStatus>)standing("GetLeadingAnalyst", ranking[0])).Item4);
        }
    }
}
