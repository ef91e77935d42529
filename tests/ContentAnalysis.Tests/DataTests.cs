using System;
using System.Data.SqlClient;
using System.Diagnostics;
using Brabefen.ContentAnalysis.Data;
using Xunit;

namespace ContentAnalysis.Tests
{
    public class DataTests
    {
        public DataTests() { Settings.Load(); }

        [Fact]
        public void StoredProcedureCallGoesToTheConfiguredSqlServer()
        {
            var watch = Stopwatch.StartNew();
            Assert.ThrowsAny<SqlException>(() => new SettingData().GetSetting(7));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
        }
    
        [Fact]
        public void SettingsKeepTheirValuesAndTheErrorIsLoggedWhenTheSettingsTableCannotBeRead()
        {
            Brabefen.ContentAnalysis.BusinessLogic.SettingManager.LoadSettingsValue();
            Assert.Equal("1000", Brabefen.ContentAnalysis.Utility.SettingHelper.GetSettingValue("RegexTimeout"));
            var logs = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Assert.Contains(System.IO.Directory.GetFiles(logs, "*.log"), f => System.IO.File.ReadAllText(f).Contains("SqlException"));
        }

        [Fact]
        public void FileStatusTextFollowsTheAnalysisStatusOfTheRow()
        {
            var table = new System.Data.DataTable();
            table.Columns.Add("AnalysisStatus", typeof(int));
            table.Columns.Add("Message");
            foreach (var s in new[] { 4, 2, 5, 9 }) table.Rows.Add(s, "parse failed");
            var method = typeof(FileAnalysisData).GetMethod("GetFileStatus", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var texts = new System.Collections.Generic.List<object>();
            using (var reader = table.CreateDataReader())
                while (reader.Read()) texts.Add(method.Invoke(new FileAnalysisData(), new object[] { reader }));
            Assert.Equal(new object[] { "parse failed", "In Progress", "Completed", "In Valid" }, texts);
        }
    }
}
