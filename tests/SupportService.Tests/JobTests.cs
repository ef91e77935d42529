using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.SupportService.BusinessLogic;
using Brabefen.ContentAnalysis.Utility;
using Xunit;
using Db = SupportService.Tests.RecordingFactory;

namespace SupportService.Tests
{
    /// <summary>Each job as the service runs it: the database hands it out (proc_SS_GetJob), ServiceManager resolves it through
    /// 038's JobManager and runs it on the thread pool. The service's licence check is not part of these runs (LicenceTests).</summary>
    [Collection("service")]
    public class JobTests
    {
        static JobTests()
        {
            foreach (var procedure in ("proc_SS_GetJob:3 proc_SS_UpdateJobState:2 proc_SS_UpdateJobDate:3 proc_SS_InsertJobHistory:3 proc_SS_UpsertServer:3 " +
                "proc_SS_UpdateHeartBeat:1 proc_SS_GetServer:1 proc_SS_InsertServersActivity:3 proc_SS_DeleteServersActivity:2 " +
                "proc_SS_UpdateServersActivityHeartBeat:4 proc_SS_GetActivityById:1 proc_SS_CheckMaintenanceJob:2 proc_SS_UpdateServerStatus:2 " +
                "proc_SS_UpdateAllServerStatus:1 proc_SS_UpdateServerTenantDetail:3 proc_SS_GetJobStatus:1 proc_SS_IsDeletedJob:1 " +
                "proc_FA_CleanModelData:1 proc_Model_SplitAllAnalyzedCorpusItems:2 proc_Model_GetTrainingItem:3 proc_FA_GenerateModelStats:3 " +
                "proc_FA_CalculateRatio:1 proc_Model_GetTestingItems:2 proc_Model_UpdateTestRecords:2 proc_Model_UpdateThreshold:1 " +
                "proc_FA_GetWellKnownWords:1 proc_Model_GetProfileRegex:1 proc_Model_GetFalsePositiveFalseNegative:3 proc_FA_Analysis:3 " +
                "proc_FA_RebuildIndex:0 proc_HMM_CleanModelData:1 proc_HMM_CheckFA:2 proc_HMM_InsertCalculatedValues:5 " +
                "proc_HMM_InsertInitialStates:3 proc_NN_CheckModelExists:1 proc_NN_CleanModelData:2 proc_WS_UpdateFileStatus:3 " +
                "proc_WS_GetFileData:2 proc_GetProfileList:1 proc_WS_UpdateLastFileAnalysedEndDate:2 proc_WS_DeleteJobsByJobID:2 " +
                "proc_WS_InsertJob:3 proc_WS_InsertFile:10 proc_SS_SubmitJob:8 proc_SS_GetImportInfo:1 proc_SS_GetImportFilesInfo:3 " +
                "proc_SS_DeleteTmpImportData:1 proc_InsertCorpus:2 proc_InsertCorpusImports:4 proc_InsertCorpusItemSource:5 " +
                "proc_UpdateCorpusImports:1 proc_UpdateCorpusItemSource:4 proc_WS_GetProfileModels:1 proc_WS_GetProfileSearchTerms:1 " +
                "proc_Model_GetModelData:1 proc_SS_UpdateFileStatusForOrphanJobs:1 proc_HMM_GetModel:1 proc_WS_InsertFileRegex:2 " +
                "proc_HMM_UpdateModel:2 proc_GetProfileQuestions:1 proc_Model_UpdateVersionInformation:2 proc_WS_CalculateRegexMatchCount:1 " +
                "proc_WS_CalculateThresholdCount:1 proc_WS_CalculateHighRiskSearchTermsCount:1 proc_WS_CalculateFilesCount:1 " +
                "proc_SS_UpsertSystemHealthStatus:2 proc_WS_UpdateFileScore:3 proc_Regex_EntireModel:1 proc_GetProfileTags:1 proc_FA_UpdateModel:1 " +
                "proc_SS_CheckJobExists:1 proc_NN_InitializeModel:7 proc_NN_GetModel:1 proc_NN_UpdateModel:3 proc_SS_CheckAnyJobRunning:1 " +
                "proc_Import_DisableConstraints:0 proc_Import_EnableConstraints:0 proc_Import_CleanModelData:0 proc_Import_CopyDataFromStaging:0 proc_Import_RebuildIndexes:0 proc_Import_DisableIndexes:0").Split(' '))
                Db.Procedures[procedure.Split(':')[0]] = int.Parse(procedure.Split(':')[1]);
        }

        public JobTests()
        {
            LicenceTests.LoadSettings();
            foreach (var setting in ("NoOfWordsPerParagraph=50 OverLappingWordsInParagraph=25 MaxParallelThreads=1 TenantOfAdminUser=admins " +
                "SecretKeyForEncryption=models ModelTrainingServerLimit=1 SCMTokenUri= ScmService= ParagraphsForHeartbeatUpdate=100 FunctionExecutionTimeout=5 " +
                "RegexTimeout=1000 TrainingSetBatchSize=1000 IsDebug=false SymbolDistributionBatchSize=1000 NumberOfVectorValuesForEachWord=10 " +
                "NumberOfFilesToProcces=100 NNTrainingBatchSize=100 HMMTrainingBatchSize=100 FATrainingBatchSize=1000 GradientClippingThreshold=5 " +
                "GlobalQueueLength=100 EpochCountLoop=1 CorpusWordLength=100 CanCollectMatches=false TrainingRateDecay=0.9 TrainingRate=0.1 " +
                "SpectralRadiusIterationCount=1 ResultServiceURL=http://127.0.0.1:1/results NumberOfTopRankingWords=10 NumberOfOutputNeurons=2 " +
                "NumberOfNeuronsInHiddenLayer=4 NumberOfInputNeurons=10 NumberOfHiddenLayers=1 NumberOfFilesInBatch=10 NoOfHMMState=2 NNInitializeNewModel=true " +
                "ModelServiceURL=http://127.0.0.1:1/models MaxHMMRandomNumber=100 MaxFileSizeSupported=1 LicenseValidatedOn= LicenseType= LicenseRevalidationPeriod=1 " +
                "LastGlobalQueueLength=0 IsSpectralRadiusEnable=false IsAllHiddenLayersConnectedToOutputNeurons=false HiddenNeuronTurnOffPercentage=0 " +
                "HealthNotification=false DeadSeverDuration=5 CopyFileScore=false BatchUploadSize=10 MemoryUsageLog=false").Split(' '))
                SettingHelper.Properties[setting.Split('=')[0]] = setting.Split('=')[1];
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Db.Reset();
            Db.Answers["proc_SS_UpsertServer"] = _ => 7;
            Db.Answers["proc_SS_InsertServersActivity"] = _ => true;
        }

        internal const string StorageRoot = "/tmp/SupportService.Tests/Storage";
        internal const string UserContext = "{\"CurrentTenant\":\"t1\",\"UserName\":\"ann\"}";

        /// <summary>Puts a file into the tenant's file storage (FileSystemStorageRoot) and returns its storage path.</summary>
        internal static string Store(string path, byte[] content, string tenant = "t1")
        {
            var file = Path.Combine(StorageRoot, tenant, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
            return path;
        }

        internal static byte[] Words(string text, int count = 80) =>
            System.Text.Encoding.UTF8.GetBytes(string.Join(" ", Enumerable.Range(0, count).Select(i => i % 10 == 0 ? text : "word" + i)));

        /// <summary>Hands the job out once and runs the dispatch loop until the job has ended; returns the states the job went through.</summary>
        internal static string Run(JobCode code, string tenantJob, params (CustomFields Field, object Value)[] fields) =>
            Run(new[] { Guid.NewGuid() }, code, tenantJob, fields);

        /// <summary>As above with a job for each id, handed out once each in order; waits for the last one to end and returns its states.</summary>
        internal static string Run(Guid[] ids, JobCode code, string tenantJob, params (CustomFields Field, object Value)[] fields)
        {
            var jobId = ids.Last();
            var customFields = CustomFieldsHelper.AssignCustomFieldsValue(fields.ToDictionary(f => f.Field.ToString(), f => Convert.ToString(f.Value)));
            int handedOut = -1;
            Db.Answers["proc_SS_GetJob"] = _ => { int n = Interlocked.Increment(ref handedOut); return n >= ids.Length ? null : Db.Table("JobID,Code,CustomFields,IsDeleted,TenantJob,CoreJobId,LeaseExpiryDate",
                new object[] { ids[n], (int)code, customFields, false, tenantJob, Guid.NewGuid(), DateTime.UtcNow.AddMinutes(5) }); };
            Db.Answers["proc_GetDefaultSearchTerms"] = _ => Db.Table("SubQuestionID,SubQuestionDesc,Title", new object[] { 1, "Person names", "Name" });
            using (var manager = new ServiceManager())
            {
                manager.LoadModelsInMemory();
                manager.InitiateJobsThread();
                Task.Run(() => manager.Execute());
                var until = DateTime.UtcNow.AddSeconds(30);
                while (!Db.Of("proc_SS_UpdateJobDate").Any(v => jobId.Equals(v[0]) && false.Equals(v[2])) && DateTime.UtcNow < until) Thread.Sleep(50);
            }
            Assert.Empty(Db.Unknown);
            return string.Join(" ", Db.Of("proc_SS_UpdateJobState").Where(v => jobId.Equals(v[0])).Select(v => (JobState)Convert.ToInt32(v[1])));
        }

        /// <summary>Runs body with the connection strings (ConnectionString, ConnectionString_Vectors) pointed at the SQL Server stand-in on a free
        /// port over a new database made by the given 061 schema scripts: plain SqlClient (SqlTableStorage, SqlBulkCopy, the vectors database)
        /// goes there, the data layer's provider stays the recording one. body gets a query on that database.</summary>
        internal static void WithSqlServer(Action<Func<string, object[][]>> body, params string[] scripts) => WithSqlServer(body, false, scripts);

        /// <summary>As above; dataLayer: the data layer's stored procedures go there too (the provider System.Data.SqlClient).</summary>
        internal static void WithSqlServer(Action<Func<string, object[][]>> body, bool dataLayer, params string[] scripts)
        {
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            var file = Path.Combine(Path.GetTempPath(), "SupportService.Tests", Guid.NewGuid().ToString("N") + ".db");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var port = CloudCore.Tests.TestHttpServer.FreePort();
            var sql = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"stubs/SqlServer/bin/Release/SqlServerStandIn.exe {port} \"{file}\" " +
                string.Join(" ", scripts.Select(s => $"061_BrabefenContentAnalysisData/Schema/{s}.sql"))) { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true });
            var settings = new[] { "ConnectionString", "ConnectionString_Vectors" }.Select(n => System.Configuration.ConfigurationManager.ConnectionStrings[n]).ToArray();
            var given = settings.Select(c => c.ConnectionString).ToArray();
            var provider = settings[0].ProviderName;
            var readOnly = typeof(System.Configuration.ConfigurationElement).GetField("readOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            try
            {
                Assert.StartsWith("SQL Server stand-in on", sql.StandardOutput.ReadLine());
                foreach (var setting in settings)
                {
                    readOnly.SetValue(setting, false);
                    setting.ConnectionString = System.Text.RegularExpressions.Regex.Replace(setting.ConnectionString, @"127\.0\.0\.1,\d+", "127.0.0.1," + port);
                }
                if (dataLayer) settings[0].ProviderName = "System.Data.SqlClient";
                body(query =>
                {
                    using (var connection = new System.Data.SqlClient.SqlConnection(settings[0].ConnectionString))
                    using (var command = new System.Data.SqlClient.SqlCommand(query, connection))
                    {
                        connection.Open();
                        using (var reader = command.ExecuteReader())
                        {
                            var rows = new List<object[]>();
                            while (reader.Read()) rows.Add(Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue).ToArray());
                            return rows.ToArray();
                        }
                    }
                });
            }
            finally
            {
                for (int i = 0; i < settings.Length; i++) settings[i].ConnectionString = given[i];
                settings[0].ProviderName = provider;
                sql.Kill();
                sql.WaitForExit();
                File.Delete(file);
            }
        }

        internal static Func<object[], object> Once(object answer)
        {
            int given = 0;
            return _ => Interlocked.Exchange(ref given, 1) == 0 ? answer : null;
        }

        internal static readonly Func<object[], object> TrainingItems = v => Convert.ToInt32(v[1]) != 0 ? null : Db.Table("ItemID,ItemText,ItemAnswer,TrainedItemID",
            new object[] { 1, "card number leaked", 1, 1 }, new object[] { 2, "lunch menu today", 0, 2 });

        internal static IEnumerable<string> Texts(string procedure) => Db.Of(procedure).SelectMany(v => v)
            .SelectMany(v => v is System.Data.DataTable t ? t.Rows.Cast<System.Data.DataRow>().SelectMany(r => r.ItemArray) : new[] { v }).Select(Convert.ToString);

        [Fact]
        public void TrainFACompleteCountsTheWordsOfTheModelsTrainingItems()
        {
            Db.Answers["proc_Model_GetTrainingItem"] = TrainingItems;
            Assert.Equal("Starting Running Success", Run(JobCode.TrainFAComplete, "Training", (CustomFields.ModelID, 5)));
            Assert.Equal(5, Db.Of("proc_FA_CleanModelData").Single()[0]);
            Assert.Contains("leaked", Texts("proc_FA_GenerateWordList"));
        }

        [Fact]
        public void TrainHMMCompleteCleansAndTrainsTheModelOfTheJob()
        {
            Db.Answers["proc_Model_GetTrainingItem"] = TrainingItems;
            Assert.Equal("Starting Running Success", Run(JobCode.TrainHMMComplete, "Training", (CustomFields.ModelID, 6)));
            Assert.Equal(6, Db.Of("proc_HMM_CleanModelData").Single()[0]);
        }

        /// <summary>A model of two states and no symbols yet: every word is unknown, the training words and "beta" once, "alpha" twice,
        /// so the unknown word's probability (Good-Turing: 2 * words seen twice / words seen once / all words) is not 0.</summary>
        [Fact]
        public void TrainHMMCompleteGivesTheUnknownWordAProbability()
        {
            Db.Answers["proc_Model_GetTrainingItem"] = TrainingItems;
            Db.Answers["proc_Model_GetTestingItems"] = Once(Db.Table("ItemID,ItemText,ItemAnswer,TestedItemID,ModelResult,ModelResult2", new object[] { 3, "alpha alpha beta", 1, 3, 0.0, 0.0 }));
            Db.Answers["proc_HMM_GetModel"] = _ => Db.Table("StateID", new object[] { 1 }, new object[] { 2 });
            Run(JobCode.TrainHMMComplete, "Training", (CustomFields.ModelID, 6));
            var unknown = Db.Of("proc_HMM_InsertUnKnownSymbol").SelectMany(v => ((System.Data.DataTable)v[0]).Rows.Cast<System.Data.DataRow>()).ToArray();
            Assert.NotEmpty(unknown);
            Assert.All(unknown, r => Assert.True(Convert.ToDouble(r["Prob"]) > 0));
        }

        [Fact]
        public void TrainNNCompleteKeepsItsBookmarkInTheSqlTableStore()
        {
            WithSqlServer(query =>
            {
                Assert.Equal("Starting Running Success", Run(JobCode.TrainNNComplete, "Training", (CustomFields.ModelID, 7)));
                var bookmark = Assert.Single(query("SELECT [Code], [BookmarkState] FROM [JobsBookmark]"));
                Assert.Equal((int)JobCode.TrainNNComplete, bookmark[0]);
                Assert.Equal((int)Brabefen.ContentAnalysis.Common.Enumerations.ModelTrainingStage.Completed,
                    Newtonsoft.Json.Linq.JObject.Parse((string)bookmark[1]).Value<int>("TrainingStage"));
                Assert.Equal(10, Convert.ToInt32(query("SELECT COUNT(*) FROM [NN-WordToVector] WHERE [Word] = '[[Unknown Word]]'").Single()[0]));
            }, "JobsBookmark", "Vectors");
        }

        /// <summary>The file submitted as the file-submit service does, then handed out and analysed by the dispatch loop, all on the SQL
        /// Server stand-in with 061's schema (which holds the default search term "Name" the analysis reads). The profile weighs the
        /// search term "Secret" 5 (Mild from 5) and has one regular expression;
        /// the FA model of the search term is answered by a procedure the test makes (README).</summary>
        [Fact]
        public void FileAnalysisScoresTheStoredFileByItsProfileInTheDatabase()
        {
            var location = Store(Path.Combine("in", "b.txt"), System.Text.Encoding.UTF8.GetBytes("Please keep the password of ann@example.com safe today"));
            SettingHelper.Properties["CanCollectMatches"] = "true";
            WithSqlServer(query =>
            {
                foreach (var sql in new[] {
                    "INSERT INTO [SubQuestions] ([Title]) VALUES ('Secret')",
                    "INSERT INTO [Profiles] ([TenantID], [Title], [Visibility], [CreatedBy]) VALUES ('t1', 'PII', 1, 'ann')",
                    "INSERT INTO [ProfileSubQuestions] VALUES (1, 2, 5)",
                    "INSERT INTO [ProfileRegex] VALUES (1, 9, 'Email', '[a-z]+@example[.]com', 1)",
                    "INSERT INTO [ProfileThresholds] VALUES (1, 'None', 0, 4), (1, 'Mild', 5, 9), (1, 'Severe', 10, NULL)",
                    "INSERT INTO [Models] ([SubQuestionID], [ModelTypeID], [MinThreshold], [MaxThreshold], [ExpectedAccuracy]) VALUES (2, 1, 0.5, 1.1, 0.9)",
                    "CREATE PROCEDURE [dbo].[proc_FA_GetModel] @ModelID int AS SELECT 'password' AS [Word], 5.0 AS [Ratio]" })
                    query(sql);
                using (var manager = new ServiceManager())
                {
                    var factory = Brabefen.ContentAnalysis.CloudHelper.CoreFactory.Instance.GetCoreFactory();
                    Assert.True(new Brabefen.ContentAnalysis.BusinessLogic.FileAnalysisService().SubmitFileForAnalysis(
                        new Brabefen.ContentAnalysis.Common.Entities.JobQueueInfo { Tenant = "t1", TenantJobId = "Scan 1", UserContext = UserContext },
                        new Brabefen.ContentAnalysis.Common.Entities.FileQueueInfo { FileName = "b.txt", TenantFileId = "f1", Username = "ann", ProfileId = 1, FileLocation = location },
                        factory.GetFileStorageProvider("t1"), factory.GetTraceEventProvider("WebAppComponent")));
                    manager.LoadModelsInMemory();
                    manager.InitiateJobsThread();
                    Task.Run(() => manager.Execute());
                    var until = DateTime.UtcNow.AddSeconds(60);
                    while (query("SELECT [EndDate] FROM [Jobs] WHERE [Code] = 8").Single()[0] is DBNull && DateTime.UtcNow < until) Thread.Sleep(200);
                }
                Assert.Equal((int)JobState.Success, Convert.ToInt32(query("SELECT [State] FROM [Jobs] WHERE [Code] = 8").Single()[0]));
                Assert.Equal(new object[] { (int)FileAnalysisStatus.Success, 5, "Mild" }, query("SELECT [AnalysisStatus], [Score], [ScoreLevel] FROM [TenantFiles]").Single()
                    .Select((v, i) => i < 2 ? Convert.ToInt32(v) : v));
                Assert.Equal(new object[] { "Email", 1 }, query("SELECT [Name], [RegexMatchCount] FROM [FileRegexMatches]").Single());
                Assert.Equal("Secret", query("SELECT [ContentType] FROM [FileContentTypes]").Single()[0]);
                Assert.Equal(2, query("SELECT [Matches] FROM [FileMatches] WHERE [Matches] IS NOT NULL").Length);
            }, true, "Settings", "Servers", "SearchTerms", "Regex", "Tags", "Profiles", "SystemStatus", "Jobs", "Results", "SupportJobs", "Models");
            Assert.False(File.Exists(Path.Combine(StorageRoot, "t1", location)));
        }

        [Fact]
        public void DiscoverManifestSubmitsEachCloudFileOfTheManifestForAnalysis()
        {
            const string models = "http://schemas.datacontract.org/2004/07/Brabefen.Cloud.Core.Server.Models";
            var manifest = $@"<ArrayOfEntity xmlns:i=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:d2p1=""http://schemas.datacontract.org/2004/07/Brabefen.Cloud.Core.Server.Interfaces"">
              <d2p1:Entity i:type=""d3p1:CloudFile"" xmlns:d3p1=""{models}""><d3p1:Id>f1</d3p1:Id><d3p1:Name>a.txt</d3p1:Name><d3p1:WorkingStoragePath>in/a.txt</d3p1:WorkingStoragePath></d2p1:Entity>
              <d2p1:Entity i:type=""d3p1:CloudFolder"" xmlns:d3p1=""{models}""><d3p1:Id>d1</d3p1:Id><d3p1:Name>in</d3p1:Name><d3p1:WorkingStoragePath>in</d3p1:WorkingStoragePath></d2p1:Entity>
              <d2p1:Entity i:type=""d3p1:CloudFile"" xmlns:d3p1=""{models}""><d3p1:Id>f2</d3p1:Id><d3p1:Name>b.txt</d3p1:Name><d3p1:WorkingStoragePath>in/b.txt</d3p1:WorkingStoragePath></d2p1:Entity>
              </ArrayOfEntity>";
            var location = Store(Path.Combine("manifests", "m.xml"), System.Text.Encoding.UTF8.GetBytes(manifest));
            Db.Answers["proc_WS_InsertFile"] = _ => Db.Table("JobID,FileID", new object[] { Guid.NewGuid(), 21 });
            Assert.Equal("Starting Running Success", Run(JobCode.DiscoverManifest, "tj1", (CustomFields.CAJobId, Guid.NewGuid()), (CustomFields.ProfileId, 3),
                (CustomFields.JobID, "tj1"), (CustomFields.FileLocation, location), (CustomFields.CorrelationID, "c1"), (CustomFields.ReplyQueue, "rq"), (CustomFields.UserContext, UserContext)));
            Assert.Equal(new[] { "a.txt", "b.txt" }, Db.Of("proc_WS_InsertFile").Select(v => v[0]));
            Assert.Equal(2, Texts("proc_SS_SubmitJob").Count(t => t.Contains("in/a.txt") || t.Contains("in/b.txt")));
        }

        [Fact]
        public void BatchUploadSendsTheFilesOfTheFolderToTheFileUploadService()
        {
            var folder = Path.Combine(Path.GetDirectoryName(StorageRoot), "batch" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllBytes(Path.Combine(folder, "a.txt"), Words("first"));
            File.WriteAllBytes(Path.Combine(folder, "sub", "b.txt"), Words("second"));
            Db.Answers["proc_WS_InsertJob"] = _ => Guid.NewGuid();
            using (var service = new CloudCore.Tests.TestHttpServer((request, body) => (200, "[]")))
            {
                SettingHelper.Properties["FileUploadServiceUri"] = service.Uri.ToString().TrimEnd('/');
                Assert.Equal("Starting Running Success", Run(JobCode.BatchUpload, "tj2", (CustomFields.FolderLocation, folder.Replace('/', '\\')), (CustomFields.ProfileId, 3),
                    (CustomFields.CoreJobID, "tj2"), (CustomFields.UserContext, UserContext)));
                var upload = Assert.Single(service.Requests);
                Assert.Contains("Manifest.txt", upload);
                Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(upload, "[0-9a-f]{32}[.]txt").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).Distinct().Count());
            }
        }

        [Fact]
        public void FileFolderUploadParsesTheImportedFilesIntoTheCorpus()
        {
            Db.Answers["proc_SS_GetImportInfo"] = _ => Db.Table("SourceName,UploadType,TotalFiles", new object[] { "docs", 1, 1 });
            Db.Answers["proc_SS_GetImportFilesInfo"] = Once(Db.Table("FileID,FileName,Stream", new object[] { 31, "a.txt", Words("corpus") }));
            Db.Answers["proc_InsertCorpusImports"] = _ => 41;
            Db.Answers["proc_InsertCorpusItemSource"] = _ => 51;
            Db.Answers["proc_InsertCorpus"] = _ => 1;
            Assert.Equal("Starting Running Success", Run(JobCode.FileFolderUpload, "FileFolderUpload", (CustomFields.ImportID, 9)));
            Assert.Equal(3, Db.Of("proc_InsertCorpus").Count(v => 51.Equals(v[0])));
            Assert.Equal(9, Db.Of("proc_SS_DeleteTmpImportData").Single()[0]);
        }

        [Fact]
        public void AFileUploadWhoseRecordCannotBeWrittenIsReportedAsAnException()
        {
            Db.Answers["proc_InsertCorpusItemSource"] = _ => throw new InvalidOperationException("The database is unavailable.");
            using (var stream = new MemoryStream(Words("corpus")))
                Assert.Equal(Brabefen.ContentAnalysis.Common.FileUploadStatus.Exception, new Brabefen.ContentAnalysis.BusinessLogic.FileParserManager()
                    .UploadFiles("a.txt", stream, Brabefen.ContentAnalysis.Common.FileUploadedType.File, false, false, "docs"));
        }

        [Fact]
        public void CorpusDirectoryUploadParsesEachFileOfTheFolderIntoTheCorpus()
        {
            var folder = Path.Combine(Path.GetDirectoryName(StorageRoot), "corpus" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "a.txt"), Words("first"));
            File.WriteAllBytes(Path.Combine(folder, "b.txt"), Words("second", 40));
            Db.Answers["proc_InsertCorpusImports"] = _ => 42;
            Db.Answers["proc_InsertCorpusItemSource"] = v => v[0].Equals("a.txt") ? 61 : 62;
            Db.Answers["proc_InsertCorpus"] = _ => 1;
            Assert.Equal("Starting Running Success", Run(JobCode.CorpusDirectoryUpload, "Corpus", (CustomFields.FolderLocation, folder.Replace('/', '\\')), (CustomFields.UserContext, UserContext)));
            Assert.Equal(new[] { 61, 61, 61, 62 }, Db.Of("proc_InsertCorpus").Select(v => Convert.ToInt32(v[0])).OrderBy(i => i));
            Assert.Equal(42, Db.Of("proc_UpdateCorpusImports").Single()[0]);
        }

        [Fact]
        public void CorpusFileUploadParsesTheStoredFileIntoTheCorpusAndDeletesIt()
        {
            var location = Store(Path.Combine("Corpus", "43", "f1"), Words("corpus"));
            Db.Answers["proc_InsertCorpus"] = _ => 1;
            Assert.Equal("Starting Running Success", Run(JobCode.CorpusFileUpload, "Corpus", (CustomFields.ImportID, 43), (CustomFields.CorpusSourceId, 63),
                (CustomFields.FileLocation, location), (CustomFields.FileExtension, "txt"), (CustomFields.UserContext, UserContext)));
            Assert.Equal(3, Db.Of("proc_InsertCorpus").Count(v => 63.Equals(v[0])));
            Assert.False(File.Exists(Path.Combine(StorageRoot, "t1", location)));
        }

        [Fact]
        public void ExportModelsWritesTheManifestAndItsFilesIntoAnEncryptedArchive()
        {
            var folder = Path.Combine(StorageRoot, "admins", "ContentAnalysisModels", "1");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Db.Answers["proc_Model_GetAllModelTypes"] = _ => Db.Table("ModelTypeID,Name,LastTrainingDate", new object[] { 4, "Regex", DateTime.UtcNow });
            string archive = null;
            WithSqlServer(query =>
            {
                Assert.Equal("Starting Running Success", Run(JobCode.ExportModels, "Export"));
                archive = Assert.Single(Directory.GetFiles(folder, "*.zip"));
                var version = Assert.Single(query("SELECT [VersionNumber], [FileLocation] FROM [ModelVersion]"));
                Assert.Equal(1, Convert.ToInt32(version[0]));
                Assert.EndsWith(Path.GetFileName(archive), (string)version[1]);
            }, "Vectors");
            using (var zip = Ionic.Zip.ZipFile.Read(archive))
            {
                zip.Password = "models_1";
                var manifest = new MemoryStream();
                zip["Manifest.xml"].Extract(manifest);
                var root = System.Xml.Linq.XElement.Parse(System.Text.Encoding.UTF8.GetString(manifest.ToArray()).TrimStart('\uFEFF'));
                Assert.Equal("1", root.Attribute("Version").Value);
                Assert.Equal(new[] { "ModelType", "Models", "Questions", "Replacements", "WordToVector", "Model" }, root.Elements().Select(e => e.Name.LocalName));
                Assert.All(root.Descendants("FileName").Where(f => f.Value != ""), f => Assert.NotNull(zip[f.Value]));
            }
        }

        [Fact]
        public void NNExportExportsTheNeuralNetworkModels()
        {
            Db.Procedures["proc_Export_Models"] = 0;
            Db.Procedures["proc_NN_EntireModel"] = 1;
            Db.Answers["proc_Export_Models"] = _ => Db.Table("ModelID,ModelTypeID", new object[] { 11, (int)ModelTypes.HMM }, new object[] { 12, (int)ModelTypes.NN });
            new Brabefen.ContentAnalysis.Data.Export.NNExport { ModelType = ModelTypes.NN, ModelVersionNumber = 1 }.Export();
            Assert.Equal(new object[] { 12 }, Db.Of("proc_NN_EntireModel").Select(v => v[0]));
        }

        [Fact]
        public void ImportModelsDownloadsAndExtractsTheNewVersionThenFillsTheStagingTables()
        {
            var folder = Path.Combine(StorageRoot, "admins", "ContentAnalysisModels", "2");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            var archive = new MemoryStream();
            using (var zip = new Ionic.Zip.ZipFile { Password = "models_2", Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256 })
            {
                zip.AddEntry("Manifest.xml", "<Manifest Version=\"2\"><ModelType><FileName>types.csv</FileName></ModelType></Manifest>");
                zip.AddEntry("types.csv", "ModelTypeID\u2563ModelTypeName\n4\u2563Regex\n");
                zip.Save(archive);
            }
            var listener = new System.Net.HttpListener();
            var port = CloudCore.Tests.TestHttpServer.FreePort();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    var path = context.Request.Url.AbsolutePath;
                    var body = path == "/token" ? System.Text.Encoding.UTF8.GetBytes("{\"access_token\":\"t\"}")
                        : path == "/models/GetVersionNumber" ? System.Text.Encoding.UTF8.GetBytes("2") : archive.ToArray();
                    if (path == "/models/GetFileLocation") context.Response.AddHeader("Content-Disposition", "attachment; filename=models.zip");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            try
            {
                SettingHelper.Properties["BrabefenTokenUri"] = $"http://127.0.0.1:{port}/Token";
                SettingHelper.Properties["ModelServiceURL"] = $"http://127.0.0.1:{port}/models";
                WithSqlServer(query =>
                {
                    Assert.Equal("Starting Running Success", Run(JobCode.ImportModels, "Import"));
                    Assert.True(File.Exists(Path.Combine(folder, "types.csv")));
                    Assert.Single(Db.Of("proc_Import_CreateStagingTables"));
                    Assert.Equal(new object[] { 4, "Regex" }, Assert.Single(query("SELECT [ModelTypeID], [Name] FROM [CA-ModelTypes_Staging]")));
                    Assert.Single(Db.Of("proc_Import_CopyDataFromStaging"));
                    Assert.Single(Db.Of("proc_Import_DropStagingTables"));
                    Assert.Equal(2, Convert.ToInt32(Assert.Single(query("SELECT [VersionNumber] FROM [ModelVersion]"))[0]));
                }, "ImportStaging", "Vectors");
            }
            finally { listener.Close(); }
        }

        [Fact]
        public void MaintenanceJobResetsOrphanAnalysisJobsAndRecordsTheHealthOfTheWebServices()
        {
            Db.Answers["proc_SS_CheckOrphanJobs"] = _ => Db.Table("TmpJobID,TmpCode,TmpCustomFields",
                new object[] { Guid.NewGuid(), (int)JobCode.FileAnalysis, CustomFieldsHelper.AssignCustomFieldsValue(new Dictionary<string, string> { ["FileID"] = "71" }) });
            // behind the licence check: the licence was validated a moment ago, so the job does not revalidate it
            SettingHelper.Properties["LicenseValidatedOn"] = DateTime.UtcNow.ToString("o");
            using (var services = new CloudCore.Tests.TestHttpServer((request, body) => (200, "{\"access_token\":\"t\"}")))
            {
                SettingHelper.Properties["SCMTokenUri"] = services.Uri.ToString().TrimEnd('/');
                Db.Answers["proc_SS_GetWebServices"] = _ => Db.Table("ServiceID,ServiceEndpoint,ServiceName,ServiceHealth,RequestType,ServiceHealthDate,ServiceType",
                    new object[] { 1, services.Uri.ToString(), "RedactionService", 0, "get", DateTime.UtcNow, 1 },
                    new object[] { 2, "http://127.0.0.1:1/", "HierarchicalStorageService", 1, "get", DateTime.UtcNow, 1 });
                Assert.Equal("Starting Running Success", Run(JobCode.MaintenanceJob, "Maintenance"));
                Assert.Contains(services.Requests, r => r.StartsWith("GET /api/service-version"));
            }
            Assert.Equal(71, Db.Of("proc_SS_UpdateFileStatusForOrphanJobs").Single()[0]);
            var health = (System.Data.DataTable)Db.Of("proc_SS_UpdateWebServices").Single()[0];
            Assert.Equal(new[] { "1:1", "2:0" }, health.Rows.Cast<System.Data.DataRow>().Select(r => r["ServiceID"] + ":" + r["ServiceHealth"]));
        }

        [Fact]
        public void CompleteTrainingIsSubmittedAsTheTrainingJobOfEachModelOfTheType()
        {
            Db.Answers["proc_Model_GetModelData"] = _ => Db.Table("ModelID", new object[] { 5 }, new object[] { 8 });
            Assert.False(new Brabefen.ContentAnalysis.BusinessLogic.CommonTrainingService().SubmitJobForCompleteTraining(ModelTypes.FA));
            var jobs = Db.Of("proc_SS_SubmitJob");
            Assert.All(jobs, v => Assert.IsType<Brabefen.ContentAnalysis.SupportService.Jobs.TrainFAComplete>(
                Brabefen.ContentAnalysis.SupportService.Jobs.Unity.JobManager.GetJobCommand(((JobCode)Convert.ToInt32(v[0])).ToString())));
            Assert.Equal(new[] { "5", "8" }, jobs.Select(v => CustomFieldsHelper.GetCustomFieldsValue((string)v[1])[CustomFields.ModelID.ToString()]));

            Db.Reset();
            Db.Answers["proc_SS_CheckJobExists"] = v => (int)JobCode.TrainHMMComplete == Convert.ToInt32(v[0]) ? 1 : 0;
            Assert.True(new Brabefen.ContentAnalysis.BusinessLogic.CommonTrainingService().SubmitJobForCompleteTraining(ModelTypes.HMM));
            Assert.Empty(Db.Of("proc_SS_SubmitJob"));
        }

        /// <summary>Two jobs whose server activity is not recorded (MaxParallelThreads 2) give their slots back: the third job is fetched and runs.</summary>
        [Fact]
        public void AJobWhoseServerActivityIsNotRecordedGivesItsSlotBack()
        {
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
            Db.Answers["proc_SS_InsertServersActivity"] = v => ids[2].Equals(v[1]);
            Db.Answers["proc_Model_GetTrainingItem"] = TrainingItems;
            Assert.Contains("Success", Run(ids, JobCode.TrainFAComplete, "Training", (CustomFields.ModelID, 5)));
        }

        [Fact]
        public void JobExitStrategyStopsAJobOnlyOnceItIsBeingSuspended()
        {
            Db.Answers["proc_SS_GetJobStatus"] = _ => (int)JobState.Running;
            using (var running = new Brabefen.ContentAnalysis.SupportService.Jobs.Resiliency.JobExitStrategy(Guid.NewGuid()))
                running.ThrowOnAbortOrSuspend();
            Db.Answers["proc_SS_GetJobStatus"] = _ => (int)JobState.Suspending;
            using (var suspending = new Brabefen.ContentAnalysis.SupportService.Jobs.Resiliency.JobExitStrategy(Guid.NewGuid()))
                Assert.Equal(JobState.Suspended, Assert.Throws<AbortSuspendException>(() => suspending.ThrowOnAbortOrSuspend()).State);
        }

        [Fact]
        public void JobExitStrategyStopsAJobThatIsBeingAborted()
        {
            Db.Answers["proc_SS_GetJobStatus"] = _ => (int)JobState.Aborting;
            using (var aborting = new Brabefen.ContentAnalysis.SupportService.Jobs.Resiliency.JobExitStrategy(Guid.NewGuid()))
                Assert.Equal(JobState.Aborted, Assert.Throws<AbortSuspendException>(() => aborting.ThrowOnAbortOrSuspend()).State);
        }

        /// <summary>The NN training finds its job being suspended after its first item (a one-layer network, the words' vectors from
        /// the vectors database) and stops; the service keeps the state the job ended in.</summary>
        [Fact]
        public void ASuspendedJobStaysSuspendedOnceTheServiceHasRunIt()
        {
            Db.Answers["proc_SS_GetJobStatus"] = _ => (int)JobState.Suspending;
            Db.Answers["proc_Model_GetTrainingItem"] = TrainingItems;
            Db.Answers["proc_NN_GetModel"] = _ => Db.Table("NeuronLayer,NeuronID,Bias", new object[] { 0, 1, 0.1 }, new object[] { 0, 2, 0.1 });
            WithSqlServer(query =>
            {
                query("CREATE PROCEDURE [dbo].[proc_NN_GetWord2Vectors] @NumberOfVectors int, @WordList nvarchar(max) AS SELECT [Word], [Vector] FROM [NN-WordToVector]");
                Assert.Equal("Starting Running Suspended", Run(JobCode.TrainNNComplete, "Training", (CustomFields.ModelID, 7)));
            }, "JobsBookmark", "Vectors");
        }
    }
}
