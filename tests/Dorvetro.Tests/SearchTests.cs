using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.SearchConditions;
using Melretro.Dorvetro.Shared.SPWrappers;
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
        public void StoredParentChainIsKeptAfterAHitWithoutOne()
        {
            var set = new PartialBackupSet(Guid.NewGuid(), new DiskStorageOptions(), Path.GetTempPath(), "set") { Index = new RAMDirectory() };
            var web = new BackupSetPBWeb(Guid.NewGuid(), null, Guid.NewGuid(), "Team", "Team", "http://a/team", "/team", false, new string[0], new string[0], false, false);
            var oldList = new BackupSetPBList(Guid.NewGuid(), "alpha", "", "/team/alpha", false, web.Id, 101, false);
            var newList = new BackupSetPBList(Guid.NewGuid(), "beta", "", "/team/beta", false, web.Id, 101, false);
            var objects = new Dictionary<Guid, PBSerializedObject> { { web.Id, web }, { oldList.Id, oldList }, { newList.Id, newList } };
            string storedIds = string.Format("BackupSetPBWeb:{0},BackupSetPBList:{1}", web.Id, newList.Id);
            using (var writer = new IndexWriter(set.Index, new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48))))
            {
                foreach (var list in new[] { oldList, newList })
                {
                    var document = new Document
                    {
                        new StringField("objectId", list.Id.ToString(), Field.Store.YES),
                        new StringField("backupSetGuid", set.BackupSetGuid.ToString(), Field.Store.YES),
                        new StringField("parentIds", "BackupSetPBList:" + list.Id, Field.Store.YES),
                        new TextField("name", list.Name, Field.Store.YES)
                    };
                    if (list == newList)
                    {
                        document.Add(new StringField("allParentIds", storedIds, Field.Store.YES));
                        document.Add(new StringField("parentPath", "Team", Field.Store.YES));
                    }
                    writer.AddDocument(document);
                }
            }

            using (var searcher = new BackupSetSearcher(new PartialBackupSetList { set }))
            {
                searcher.GetBackupSetObjectHandler = (setGuid, root, id) => objects[id];
                var results = searcher.Search("alpha beta", "user", 0);

                var stored = results.Find(result => result.SearchResultObjectId == newList.Id);
                Assert.Equal(storedIds, stored.AllParentIds);
                Assert.Equal("Team", stored.ParentPath);
                Assert.Equal("Team", results.Find(result => result.SearchResultObjectId == oldList.Id).ParentPath);
            }
        }

        [Fact]
        public void RequestTypeConditionPassesItsTypesAsNumbers()
        {
            var parameters = new Dictionary<string, IDataParameter> { { "@RequestTypes", new SqlParameter("@RequestTypes", DBNull.Value) } };

            new RequestTypeSearchCondition(ConditionOperator.In, new List<RequestType> { RequestType.Web, RequestType.Backup }).EvaluateToParameters(parameters);
            Assert.Equal(string.Format("{0},{1}", (int)RequestType.Backup, (int)RequestType.Web), parameters["@RequestTypes"].Value);

            var allButOne = new List<RequestType>((RequestType[])Enum.GetValues(typeof(RequestType)));
            allButOne.Remove(RequestType.Granular);
            new RequestTypeSearchCondition(ConditionOperator.NotIn, allButOne).EvaluateToParameters(parameters);
            Assert.Equal(((int)RequestType.Granular).ToString(), parameters["@RequestTypes"].Value);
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
