using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.SearchConditions;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.IO;
using Xunit;

namespace Dorvetro.Tests
{
    /// <summary>The shared Logger needs one initialization per process before any logging code runs.</summary>
    static class TestLog
    {
        static TestLog()
        {
            Logger.Instance.InitializeWithoutAppConfig("Dorvetro.Tests", Path.GetTempPath(), false);
        }

        public static void Init() { }
    }

    public class SearchTests
    {
        public SearchTests()
        {
            TestLog.Init();
        }

        /// <summary>A backup set whose Lucene index holds the given file names, each indexed by the wrapper itself.</summary>
        static PartialBackupSet IndexedBackupSet(params string[] fileNames)
        {
            var set = new PartialBackupSet(Guid.NewGuid(), new DiskStorageOptions(), Path.GetTempPath(), "set") { Index = new RAMDirectory() };
            using (var writer = new IndexWriter(set.Index, new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48))))
                foreach (var name in fileNames)
                    new BackupSetPBFile(Guid.NewGuid(), Guid.NewGuid(), name, Guid.NewGuid(), false, 10).AddIndexDocuments(writer, set.BackupSetGuid, null, null, "/sites/a");
            return set;
        }

        [Fact]
        public void SearcherFindsBackupSetsWhoseIndexMatchesTheQuery()
        {
            var budget = IndexedBackupSet("budget 2024.xlsx", "minutes.docx");
            var other = IndexedBackupSet("holiday.png");
            var sets = new PartialBackupSetList { other, budget };

            using (var searcher = new BackupSetSearcher(sets))
            {
                var query = BackupSetSearcher.PreProcessSearchQuery("budg");
                Assert.Equal("*budg*", query);
                var found = searcher.Search_LoadBackupSetOnly(query, "user");
                Assert.Equal(new[] { budget.BackupSetGuid }, new[] { found[0].BackupSetGuid });
                Assert.Single(found);
                Assert.Empty(searcher.Search_LoadBackupSetOnly(BackupSetSearcher.PreProcessSearchQuery("invoice"), "user"));
                Assert.Throws<PBException>(() => searcher.Search_LoadBackupSetOnly("name:(", "user"));
            }
        }

        [Fact]
        public void DateConditionFillsTheRangeSideItsOperatorNames()
        {
            var parameters = new Dictionary<string, IDataParameter>();
            foreach (var name in new[] { "@OperationEndDateStartOperator", "@OperationEndDateStartRange", "@OperationEndDateEndOperator", "@OperationEndDateEndRange" })
                parameters[name] = new SqlParameter(name, DBNull.Value);
            var from = new DateTime(2024, 1, 1);
            var to = new DateTime(2024, 2, 1);

            new OperationEndDateSearchCondition(ConditionOperator.GreaterThanEqualTo, from).EvaluateToParameters(parameters);
            new OperationEndDateSearchCondition(ConditionOperator.LessThan, to).EvaluateToParameters(parameters);

            Assert.Equal(">=", parameters["@OperationEndDateStartOperator"].Value);
            Assert.Equal(from, parameters["@OperationEndDateStartRange"].Value);
            Assert.Equal("<", parameters["@OperationEndDateEndOperator"].Value);
            Assert.Equal(to, parameters["@OperationEndDateEndRange"].Value);
        }
    }
}
