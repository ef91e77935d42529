using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.AppInsights;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Configuration;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Repositories;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.EnvironmentSettings;
using Brabefen.Cloud.Retry.EnterpriseLibrary;
using Microsoft.Practices.Unity;
using Xunit;

namespace CloudCore.Tests
{
    /// <summary>The core as the services start it: ContainerBootstrapper over the test app.config, with the
    /// discovery service it reads at start on 127.0.0.1:47811 (the DiscoveryServiceUrl setting).</summary>
    public sealed class CoreFixture : IDisposable
    {
        public readonly TestHttpServer Discovery = new TestHttpServer((req, body) => (200,
            "{\"value\":[{\"Name\":\"IdentityService\",\"Url\":\"http://127.0.0.1:47811/identity\",\"IsActive\":true}," +
            "{\"Name\":\"MetricService\",\"Url\":\"http://127.0.0.1:47811/metrics\",\"IsActive\":true}," +
            "{\"Name\":\"OldService\",\"Url\":\"http://127.0.0.1:47811/old\",\"IsActive\":false}]}"), 47811);
        public readonly IUnityContainer Container = new UnityContainer();

        public CoreFixture()
        {
            // relative storage roots of the test app.config (fsroot, jsonroot) land beside the test assembly
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            ContainerBootstrapper.ConfigureTestContainer(Container);
        }

        public ICoreServiceFactory Factory => Container.Resolve<ICoreServiceFactory>();

        public void Dispose() => Discovery.Dispose();
    }

    [CollectionDefinition("core")]
    public class CoreCollection : ICollectionFixture<CoreFixture> { }

    [Collection("core")]
    public class CoreTests
    {
        private readonly CoreFixture _core;
        private static ITraceEventProvider Log => new AppInsightTraceEventProvider("tests", new AppInsightsClient());

        public CoreTests(CoreFixture core) { _core = core; }

        [Fact]
        public void Bootstrapper_WiresTheCoreAndTheFactoryHandsOutItsServices()
        {
            Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("tenancy", "contoso"), new Claim(ClaimTypes.Name, "ann") }));
            var factory = _core.Factory;

            Assert.IsType<ApplicationConfigurationManager>(factory.GetConfigurationManager());
            Assert.Equal("test", factory.GetConfigurationManager().GetSetting("environment"));
            Assert.IsType<EnterpriseRetry>(factory.GetRetryPolicy("x"));
            Assert.Same(factory.GetTraceManager()["Tests"], factory.GetTraceManager()["Tests"]);
            Assert.IsType<SimpleEntityRepository<CloudConnectionIssuer>>(factory.GetRepository<CloudConnectionIssuer>("core"));
            Assert.IsType<FileSystemStorage>(factory.GetFileStorageProvider("core"));
            Assert.IsType<CloudConnectionManager>(factory.GetConnectionManager());
            Assert.Equal("http://127.0.0.1:47811/identity", factory.GetServiceCatalogProvider().GetService("IdentityService").Url);
            Assert.IsType<Brabefen.Cloud.Metrics.MetricServiceClient>(_core.Container.Resolve<IMetricServiceClient>());
        }

        [Fact]
        public void ServiceCatalogCache_ListsActiveServicesFromDiscovery()
        {
            var catalog = new ServiceCatalogCache(new LocalConfigurationManager());

            Assert.Equal(new[] { "IdentityService", "MetricService" }, catalog.GetServiceCatalog().Select(s => s.Name));
            Assert.Equal(3, catalog.GetServiceCatalog(true).Count);
            Assert.Null(catalog.GetService("OldService"));
        }

        [Fact]
        public void SqlFilterVisitor_TurnsAFilterIntoSqlWithParameters()
        {
            var visitor = new SqlFilterVisitor();
            visitor.ParseWhereFilter(FilterBuilder.And(
                FilterBuilder.IsEqual("Tenant", "contoso"),
                FilterBuilder.Or(FilterBuilder.IsEqual("Status", "Queued"), FilterBuilder.IsNotNull("AutoResume"))), typeof(JobMessage));
            visitor.ParseOrderByFilter(new OrderByExpression(new[] { new OrderExpression("Status", OrderByDirection.Desc) }), typeof(JobMessage));

            Assert.Equal("WHERE([Tenant]=@filterParam1AND([Status]=@filterParam2OR[AutoResume]ISNOTNULL))", visitor.FilterWhereClause.Replace(" ", ""));
            Assert.Equal(new object[] { "contoso", "Queued" }, visitor.FilterParameters.Select(p => p.Value));
            Assert.Contains("[Status]", visitor.FilterOrderByClause);
            Assert.Contains("Desc", visitor.FilterOrderByClause);
            Assert.Throws<InvalidOperationException>(() => visitor.ParseWhereFilter(FilterBuilder.IsEqual("NoSuchColumn", 1), typeof(JobMessage)));

            // the row SqlTableStorage writes: one parameter per stored property, [StorageIgnore] left out, times stamped
            var service = new Brabefen.Cloud.Core.Server.Interfaces.Models.ServiceCatalog { Id = Guid.NewGuid(), Name = "JobsService", Incidents = new List<Brabefen.Cloud.Core.Server.Interfaces.Models.ServiceIncident>() };
            var row = new ToSqlParameters<Brabefen.Cloud.Core.Server.Interfaces.Models.ServiceCatalog>().MapFrom(service).ToDictionary(p => p.SourceColumn, p => p.Value);
            Assert.Equal("JobsService", row["Name"]);
            Assert.False(row.ContainsKey("Incidents"));
            Assert.NotNull(service.Created);
        }

        [Fact]
        public void FromDataRecord_ReadsTheTypedJsonItStoresAndRefusesOtherTypes()
        {
            var job = new JobDefinition { FlowArgs = new Dictionary<string, object> { { "Route", "r1" }, { "Ids", new List<Guid> { Guid.NewGuid() } } } };
            job.UserContext.UserRoles = new List<Guid> { Guid.NewGuid() };
            var stored = new ToSqlParameters<JobDefinition>().MapFrom(job).ToDictionary(p => p.SourceColumn, p => p.Value);
            var table = new System.Data.DataTable();
            table.Columns.Add("FlowArgs");
            table.Columns.Add("UserContext");
            table.Rows.Add(stored["FlowArgs"], stored["UserContext"]);
            table.Rows.Add("{\"$type\":\"System.Collections.Generic.Dictionary`2[[System.String, mscorlib],[System.Object, mscorlib]], mscorlib\",\"Text\":{\"$type\":\"System.Text.StringBuilder, mscorlib\"}}", stored["UserContext"]);
            var mapper = new FromDataRecord<JobDefinition>(() => new JobDefinition(), Log);

            using (var reader = table.CreateDataReader())
            {
                reader.Read();
                var read = mapper.MapFrom(reader);
                Assert.Equal("r1", read.FlowArgs["Route"]);
                Assert.Equal(job.FlowArgs["Ids"], read.FlowArgs["Ids"]);
                Assert.Equal(job.UserContext.UserRoles, read.UserContext.UserRoles);
                reader.Read();
                Assert.Throws<Newtonsoft.Json.JsonSerializationException>(() => mapper.MapFrom(reader));
            }
        }

        [Fact]
        public void MigrationOptions_ComeBackFromTheConfigOptionsTheyAreSavedAs()
        {
            var options = new MigrationOptions { MigrateVersions = true, IncludeXMostRecentVersions = 3, BackupLocationId = Guid.NewGuid(), UserMapId = Guid.NewGuid() };
            var read = new IConfigOptionListToMigrationOptions(null).MapFrom(new MigrationOptionsToIConfigOptionList(null).MapFrom(options, null), null);
            Assert.True(read.MigrateVersions);
            Assert.Equal(3, read.IncludeXMostRecentVersions);
            Assert.Equal(options.BackupLocationId, read.BackupLocationId);
            Assert.Equal(options.UserMapId, read.UserMapId);

            read = new IConfigOptionListToMigrationOptions(null).MapFrom(new MigrationOptionsToIConfigOptionList(null).MapFrom(new MigrationOptions(), null), null);
            Assert.Null(read.BackupLocationId);
            Assert.Null(read.UserMapId);
        }

        [Fact]
        public void SqlTableStorage_PassesTheChecksOfItsRepositories()
        {
            var store = new SqlTableStorage<JobMessage>("core", "SqlStorage", new ToSqlParameters<JobMessage>(), _core.Factory);
            foreach (var check in new[] { StorageCapabilities.Create, StorageCapabilities.Read, StorageCapabilities.Update,
                                          StorageCapabilities.UpdatePropertiesSubset, StorageCapabilities.Delete, StorageCapabilities.Count })
                Assert.True(store.HasCapability(check), check.ToString());
        }

        public class Note : ITenantDataEntity
        {
            [JsonKey] public string Id { get; set; }
            public string Text { get; set; }
            public string Tenant { get; set; }
            public DateTime? Created { get; set; }
            public DateTime? LastModified { get; set; }
        }

        [Fact]
        public void JsonFileStorage_CreatesFetchesUpdatesAndDeletesByKey()
        {
            var store = new JsonFileStorage<Note>(new ToJson<Note>(_core.Factory), _core.Factory);
            var id = Guid.NewGuid().ToString("N");

            store.Create(new Note { Id = id, Text = "one", Tenant = "contoso" });
            Assert.Throws<InvalidOperationException>(() => store.Create(new Note { Id = id }));
            Assert.Equal("one", store.Fetch(new Note { Id = id }).Text);
            store.Update(new Note { Id = id, Text = "two", Tenant = "contoso" });
            Assert.Equal("two", store.Fetch(new Note { Id = id }).Text);
            Assert.False(store.HasCapability(StorageCapabilities.Searching));        // a key-value store: no queries
            Assert.True(store.Delete(new Note { Id = id }));
            Assert.Null(store.Fetch(new Note { Id = id }));
        }

        [Fact]
        public async Task FileSystemStorage_KeepsFilesAndFoldersUnderItsRoot()
        {
            var store = new FileSystemStorage("scope-" + Guid.NewGuid().ToString("N"), new LocalConfigurationManager(), Log);

            store.CreateFolder("docs");
            store.SaveStream(store.Combine("docs", "a.txt"), new MemoryStream(Encoding.UTF8.GetBytes("hello")));
            Assert.True(store.FileExists(store.Combine("docs", "a.txt")));
            Assert.Equal(new[] { "docs" }, store.ListFolders().Select(f => f.GetName()));
            store.RenameFile(store.Combine("docs", "a.txt"), store.Combine("docs", "b.txt"));
            var file = store.ListFiles("docs").Single();
            Assert.Equal("b.txt", file.GetName());
            Assert.Equal(5, file.GetSize());
            using (var reader = new StreamReader(await file.OpenReadAsync(CancellationToken.None)))
                Assert.Equal("hello", reader.ReadToEnd());
            Assert.Throws<ArgumentException>(() => store.FileExists(Path.Combine("..", "..", "etc", "passwd")));
            store.DeleteFolder("docs");
            Assert.False(store.FolderExists("docs"));
        }

        [Fact]
        public async Task Configuration_AppConfigThenAddIns_LocalAndEnvironmentSettingsService()
        {
            // without a SQL settings key: app.config, then the add-ins (the SQL EnvironmentSettings step needs SQL Server)
            var app = new ApplicationConfigurationManager(Log, new Brabefen.Cloud.Core.Web.NoRetryPolicy());
            Assert.Equal("test", app.GetSetting("environment"));              // app.config wins over the add-in
            Assert.Equal("from-add-in", app.GetSetting("AddInOnly"));
            Assert.Equal("test", app.EnvironmentProfile);

            var local = new LocalConfigurationManager();
            Assert.Equal("fsroot", local.GetSetting("FileSystemStorageRoot"));
            Assert.Null(local.GetSetting("AddInOnly"));

            using (var server = new TestHttpServer((req, body) =>
                req.HttpMethod == "GET" && req.Url.AbsolutePath.EndsWith("EnvironmentSettings")
                    ? (200, "{\"value\":[{\"Name\":\"DbConn\",\"Value\":\"x\"}]}")
                    : req.HttpMethod == "GET" ? (404, "") : (201, body)))
            {
                var remote = new EnvSettingsServiceConfigurationManager(
                    new EnvironmentSettingsServiceClient(new EnvironmentSettingsClientOptions(server.Uri, new StaticToken())));
                Assert.Equal("x", await remote.GetSettingAsync("dbconn"));
                Assert.True(remote.SaveSetting("NewKey", "v"));
                Assert.Contains(server.Requests, r => r.StartsWith("POST /api/v1.0/EnvironmentSettings") && r.Contains("\"NewKey\""));
            }
        }

        [Fact]
        public void TextWriterTraceListener_TracesAfterItWasClosedWithoutThrowing()
        {
            var folder = Path.Combine(Path.GetTempPath(), "trace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var listener = new TextWriterTraceListenerBase(Path.Combine(folder, "core.log"));
            listener.WriteLine("started");
            listener.Close();

            listener.WriteLine("after close");
            listener.Flush();

            Assert.Contains("started", File.ReadAllText(Directory.GetFiles(folder).Single()));
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task MessagePump_HandlesMessagesReportsErrorsAndPoisonMessages()
        {
            var queues = new MemoryQueueProvider();
            var queue = queues.CreateQueue<string>("work");
            foreach (var m in new[] { "ok1", "boom", "ok2" }) queue.Put(m);
            var handled = new List<string>();
            var errors = 0;
            var poison = new TaskCompletionSource<string>();

            using (var pump = new MessagePump<string>("work", new CancellationTokenSource(), Log, queues))
            {
                pump.MaxDegreeOfParallelism = 1;
                pump.ErrorPolicy = ErrorPolicy.LogAndNotify;
                pump.OnMessage = m =>
                {
                    if (m == "boom") throw new InvalidOperationException("bad message");
                    lock (handled) handled.Add(m);
                    return Task.FromResult(MessageDisposition.Finish);
                };
                pump.OnError = (s, e) => Interlocked.Increment(ref errors);
                pump.OnPoisonMessage = m => poison.TrySetResult(m);
                pump.Start();

                Assert.Same(poison.Task, await Task.WhenAny(poison.Task, Task.Delay(20000)));
            }
            Assert.Equal("boom", poison.Task.Result);
            Assert.Equal(new[] { "ok1", "ok2" }, handled);
            Assert.True(errors >= 1);
            Assert.Equal(0, queue.GetCount());
        }

        [Fact]
        public async Task MessagePump_AbandonAndThrowAndNotifyKeepsAFailedMessageForItsRetries()
        {
            var queues = new MemoryQueueProvider();
            queues.CreateQueue<string>("retry").Put("boom");
            var poison = new TaskCompletionSource<string>();

            using (var pump = new MessagePump<string>("retry", new CancellationTokenSource(), Log, queues))
            {
                pump.ErrorPolicy = ErrorPolicy.AbandonAndThrowAndNotify;
                pump.OnMessage = m => throw new InvalidOperationException("bad message");
                pump.OnPoisonMessage = m => poison.TrySetResult(m);
                pump.Start();

                Assert.Same(poison.Task, await Task.WhenAny(poison.Task, Task.Delay(20000)));
            }
            Assert.Equal("boom", poison.Task.Result);
        }

        [Fact]
        public void Schedule_MinutesScheduleWithoutAnIntervalGivesItsNextRun()
        {
            var begin = DateTime.UtcNow.Date.AddDays(-1);
            var schedule = new Schedule { BeginDate = begin, ScheduleType = ScheduleType.Minutes, LastExecuted = begin.AddMinutes(12) };

            Assert.Equal(begin.AddMinutes(15), schedule.GetNextExecution());
        }

        [Fact]
        public void JobManager_SubmitSuspendResumeAbort()
        {
            var child = _core.Container.CreateChildContainer();
            child.RegisterType(typeof(IEntityStorageProvider<>), typeof(MemoryStorage<>));
            var queues = new MemoryQueueProvider();
            child.RegisterInstance<IQueueProvider>(queues);
            var jobs = new JobManager("contoso", new CoreServiceFactory(child));
            var job = new JobMessage { Id = Guid.NewGuid(), FlowName = "Copy", FlowInstanceId = Guid.NewGuid(),
                UserContext = new UserContext { CurrentTenant = "contoso", UserName = "ann" } };

            Assert.True(jobs.Submit(job));
            Assert.Equal("Queued", jobs.GetJob(job.Id).Status);
            Assert.Equal("ann", jobs.GetJob(job.Id).SubmittedBy);
            Assert.Equal(1, queues.GetQueue<JobMessage>("jobs").GetCount());

            MemoryStorage<FlowInstance>.Rows.TryAdd(job.FlowInstanceId.ToString(), new FlowInstance { Id = job.FlowInstanceId });
            job.Status = "Running";
            Assert.True(jobs.Suspend(job.Id));
            Assert.Equal("Suspending", jobs.GetJob(job.Id).Status);
            Assert.Throws<InvalidOperationException>(() => jobs.Suspend(job.Id));
            job.Status = "Suspended";
            Assert.True(jobs.Resume(job.Id));
            Assert.True(jobs.Abort(job.Id));
            Assert.Equal("Aborting", jobs.GetJob(job.Id).Status);
        }
    }
}
