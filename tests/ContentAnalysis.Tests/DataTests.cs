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
    }
}
