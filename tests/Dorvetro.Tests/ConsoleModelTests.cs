using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Melretro.Dorvetro.Application.ManagementModels;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.IO;
using Xunit;

namespace Dorvetro.Tests
{
    public class ConsoleModelTests
    {
        public ConsoleModelTests()
        {
            TestLog.Init();
        }

        [Fact]
        public void StatusFilterTurnsItsTimeFrameIntoQueuedDateConditions()
        {
            var filter = new ServerStatusFilter { TimeFrame = StatusTimeFrame.Last7Days };
            filter.Refresh();
            Assert.Equal(DateTime.Today.AddDays(-7), filter.FromDate);
            Assert.Equal(DateTime.Today.AddDays(1).AddSeconds(-1), filter.ToDate);

            var parameters = new Dictionary<string, IDataParameter>();
            foreach (var name in new[] { "@OperationQueuedDateStartOperator", "@OperationQueuedDateStartRange", "@OperationQueuedDateEndOperator", "@OperationQueuedDateEndRange", "@FarmId" })
                parameters[name] = new SqlParameter(name, DBNull.Value);
            var farm = Guid.NewGuid();
            foreach (var condition in filter.ToSearchConditions(farm))
                condition.EvaluateToParameters(parameters);

            Assert.Equal(">=", parameters["@OperationQueuedDateStartOperator"].Value);
            Assert.Equal(filter.FromDate.ToUniversalTime(), parameters["@OperationQueuedDateStartRange"].Value);
            Assert.Equal("<=", parameters["@OperationQueuedDateEndOperator"].Value);
            Assert.Equal(farm, parameters["@FarmId"].Value);
        }

        [Fact]
        public void TodayStatusCountsTheWebApplicationsBackupsSelected()
        {
            var backedUp = new LivePBWebApplication(Guid.NewGuid(), Guid.NewGuid(), "http://a", "A") { Selected = true };
            var farm = new PBSerializedObjectList<LivePBWebApplication>();
            farm.Add(backedUp);
            farm.Add(new LivePBWebApplication(Guid.NewGuid(), Guid.NewGuid(), "http://b", "B"));
            farm.Add(new LivePBWebApplication(Guid.NewGuid(), Guid.NewGuid(), "http://c", "C"));
            farm.Add(new LivePBWebApplication(Guid.NewGuid(), Guid.NewGuid(), "http://d", "D"));
            var trees = new PBSerializedObjectList<LivePBWebApplication>();
            trees.Add(backedUp);
            var request = new PartialBackupRequestConfig(trees, PartialBackupType.Full, new DiskStorageOptions(), @"C:\Backups", "admin", RequestSourceType.Console, Guid.NewGuid());
            var operations = new List<OperationConfig> { new PartialBackupOperationConfig(request, "127.0.0.1", 7484) };

            var model = new TodayStatusModel();
            model.SetBackupPercentage(farm, operations);

            Assert.Equal(25, model.PercentWebApplicationsBackedUp);
        }

        private static int serviceChanges;

        private static void CountServiceChange(object sender, EventArgs e)
        {
            serviceChanges++;
        }

        [Fact]
        public void ManagementServiceChangeReachesAStaticSubscriber()
        {
            serviceChanges = 0;
            ApplicationModel.Instance.ManagementServiceChanged += CountServiceChange;
            try
            {
                ApplicationModel.Instance.NotifyManagementServiceChange();
            }
            finally
            {
                ApplicationModel.Instance.ManagementServiceChanged -= CountServiceChange;
            }

            Assert.Equal(1, serviceChanges);
        }
    }
}
