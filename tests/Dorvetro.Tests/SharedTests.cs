using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Threading;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.Management.Alerting;
using Melretro.Dorvetro.Shared.Service.Management.Schedule;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Melretro.IO;
using Xunit;

namespace Dorvetro.Tests
{
    /// <summary>Helpers, schedules and background work of the shared layer (PBShared).</summary>
    public class SharedTests
    {
        [Fact]
        public void TextHelpersHandleOverlappingPatternsAndLargeSizes()
        {
            Assert.Equal("ba", SharedHelper.Replace("aaa", "aa", "b", StringComparison.Ordinal));
            Assert.Equal("1024TB", SharedHelper.FormatBytes(Math.Pow(1024, 5)));
        }

        [Fact]
        public void ContentDatabasePasswordWithSemicolonStaysOnePassword()
        {
            var metadata = new SpContentMetadata(Guid.NewGuid(), "127.0.0.1", "WSS_Content", "backup", "pa;ss");

            Assert.Equal("pa;ss", new SqlConnectionStringBuilder(metadata.ToConnectionString()).Password);
        }

        [Fact]
        public void GranularBackupTextListsEveryWebApplication()
        {
            var trees = new PBSerializedObjectList<LivePBWebApplication>();
            trees.Add(new LivePBWebApplication(Guid.NewGuid(), Guid.NewGuid(), "First", "First") { Selected = true });
            trees.Add(new LivePBWebApplication(Guid.NewGuid(), Guid.NewGuid(), "Second", "Second") { Selected = true });
            var request = new PartialBackupRequestConfig(trees, PartialBackupType.Full, new DiskStorageOptions(), "C:\\backup", "backup",
                RequestSourceType.Management, Guid.NewGuid());

            string text = ClientHelper.GetGranularBackupContentText(request);

            Assert.Contains("Web Application: First", text);
            Assert.Contains("Web Application: Second", text);
        }

        [Fact]
        public void PartialBackupSetsOperationReadsTheSetsItWritesAndRefusesOtherTypes()
        {
            var operation = new OperationDescription("GetPartialBackupSets", new ContractDescription(typeof(IContentBackupService).Name));
            operation.Behaviors.Add(new DataContractSerializerOperationBehavior(operation));
            new NetDataContractFormatAttribute().ApplyDispatchBehavior(operation, null);
            var serializer = operation.Behaviors.Find<DataContractSerializerOperationBehavior>().CreateSerializer(typeof(PartialBackupSetList), "sets", "urn:test", new List<Type>());
            var set = new PartialBackupSet(Guid.NewGuid(), new DiskStorageOptions(), "C:\\backup", "set") { BackupSetVersion = new Version(6, 0) };
            set.CompressedBackupSetObjects.Add(Guid.NewGuid(), new PBCompressedObject(Guid.NewGuid(), new byte[] { 1, 2 }));
            set.OperationData.Add(new LivePBWebApplication(Guid.NewGuid(), Guid.NewGuid(), "First", "First") { Selected = true });

            var stream = new MemoryStream();
            serializer.WriteObject(stream, new PartialBackupSetList { set });
            stream.Position = 0;
            var sets = (PartialBackupSetList)serializer.ReadObject(stream);
            Assert.Equal(set.BackupSetGuid, sets[0].BackupSetGuid);
            Assert.Equal("First", sets[0].OperationData[0].Name);

            stream = new MemoryStream();
            new NetDataContractSerializer("sets", "urn:test").WriteObject(stream, new System.Text.StringBuilder("text"));
            stream.Position = 0;
            Assert.Throws<SerializationException>(() => serializer.ReadObject(stream));
        }

        [Fact]
        public void MonthlyScheduleOnThe31stRunsOnTheLastDayOfShorterMonths()
        {
            var schedule = new MonthlySchedule(1, 31, new OneTimeFrequency(TimeSpan.FromHours(22)), new DateTime(2026, 1, 31), null);

            Assert.Equal(new DateTime(2026, 5, 31, 22, 0, 0), schedule.NextRunDate(new DateTime(2026, 5, 15)));
        }

        [Fact]
        public void OperationDurationTriggerKeepsItsConfiguredHours()
        {
            var trigger = new OperationDurationTooLongAlertTrigger(true, false, 36, DateTimeUnit.Hour);

            Assert.Equal(36, trigger.UIDurationInterval);
            Assert.Equal(DateTimeUnit.Hour, trigger.UIDurationUnit);
        }

        [Fact]
        public void OnlyTheTrailingMachineNameIsCutFromAComponentName()
        {
            string machine = "_" + Environment.MachineName.ToUpper();

            Assert.Equal("WSS_Content" + machine, VssWriterComponent.RemoveMachineNameFromComponentName("WSS_Content" + machine + machine));
        }

        [Fact]
        public void TimedOutRequestStaysFailed()
        {
            Logger.Instance.InitializeWithoutAppConfig("Dorvetro.Tests", System.IO.Path.GetTempPath(), false);
            var request = new SlowRequest();

            request.Execute();

            Assert.Equal(AsyncRequestStatus.Failed, request.Status.SyncValue);
            Assert.IsType<PBException>(request.Result);
            Thread.Sleep(2500);
            Assert.IsType<PBException>(request.Result);
        }

        [Fact]
        public void CancelledRequestStopsItsWork()
        {
            Logger.Instance.InitializeWithoutAppConfig("Dorvetro.Tests", System.IO.Path.GetTempPath(), false);
            var request = new SlowRequest();
            var caller = new Thread(request.Execute);
            caller.Start();
            Thread.Sleep(300);

            request.CancelRequest();
            Thread.Sleep(2500);

            Assert.Equal(AsyncRequestStatus.Failed, request.Status.SyncValue);
            Assert.False(request.Finished);
        }

        [Fact]
        public void UnknownFarmConfigurationFileIsStillListed()
        {
            var organizer = new VssFarmConfigurationOrganizer(new[] { "Get-SPFarm.xml", "Get-SPNewSetting.xml" });

            Assert.Equal("Get-SPNewSetting.xml", organizer.Entries[1].FileName);
        }

        [Fact]
        public void DisposedTaskStopsWithoutRunning()
        {
            var task = new CountingTask();

            task.Dispose();
            task.Execute();

            Assert.Equal(0, task.Runs);
        }

        [Fact]
        public void StopMadeBeforeTheLoopStartsIsKept()
        {
            var control = new LoopControl();

            control.Stop();
            control.Run();

            Assert.True(control.Stopping);
        }

        [Fact]
        public void EachAccessServiceTypeIsScannedUnderItsOwnName()
        {
            var services = ApplicationServicesConstants.GetApplicationServices();

            Assert.Equal(ApplicationServicesConstants.Access2010Service, services[new Guid(ApplicationServicesConstants.AccessServerWebServiceAppId)]);
            Assert.Equal(ApplicationServicesConstants.AccessServiceStr, services[new Guid(ApplicationServicesConstants.AccessServicesWebServiceApplicationId)]);
        }

        [Fact]
        public void TypedPruneKeepsOnlySelectedNodesOfThatType()
        {
            var root = new SpContentNode("farm", "Farm", true, SpContentType.Farm);
            var web = new SpContentNode("web", "Team", true, SpContentType.Web) { Selected = true };
            var site = new SpContentNode("site", "Site", true, SpContentType.SiteCollection);
            var list = new SpContentNode("list", "Docs", true, SpContentType.List) { Selected = true };
            site.AddNode(list);
            root.AddNode(web);
            root.AddNode(site);

            var trees = new SpContentTree(root, 15, Guid.NewGuid()).PruneTree(SpContentType.List);

            Assert.Equal(new[] { "list" }, trees.ConvertAll(tree => tree.Root.Id));
        }

        private sealed class LoopControl : ThreadControl
        {
            public void Run() { SetRunning(); }
        }

        private sealed class SlowRequest : AsyncRequest
        {
            public SlowRequest() : base(1) { }

            public override string Name { get { return "slow"; } }

            public volatile bool Finished;

            protected override object PerformRequest()
            {
                Thread.Sleep(2000);
                Finished = true;
                return "late";
            }
        }

        private sealed class CountingTask : AsyncTask
        {
            public int Runs;

            public CountingTask() : base(60) { }

            public override string GetName() { return "counting"; }

            protected override void DoTask() { Runs++; }
        }
    }
}
