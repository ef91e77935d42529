using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Melretro.Dorvetro.Service.Backup;
using Melretro.Dorvetro.Service.Backup.Partial;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.ContentDB.RestoreModels;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.IO;
using Xunit;
using BackupServer = Melretro.Dorvetro.Service.Backup.BackupServer;

namespace Backup.Tests
{
    [Collection("service")]
    public class CdbTests
    {
        private readonly RunningService running;

        public CdbTests(RunningService running)
        {
            this.running = running;
        }

        /// <summary>The service loaded PBCdbBackup.dll by file name and started it, which serves IContentDatabaseService.</summary>
        [Fact]
        public void CdbProviderLoadedByFileNameServesIContentDatabaseService()
        {
            IContentDatabaseService cdb = ContentDatabaseServiceBroker.GetProxy(running.Host.Endpoint);
            SpContentTree farm = cdb.GetWebApplicationsTree();
            // The service's farm is the one the fixture's SharePointFarm.xml describes: the tree is the farm with its web application.
            Assert.True(farm.Root.IsFarm);
            Assert.Equal("SharePoint - " + new Uri(RunningService.FarmUrl).Port, farm.Root.SubNodes.Single().DisplayName);
        }

        /// <summary>
        /// A partial restore from a mounted content database goes from the provider through the restore engine and the
        /// database adapter to the SQL server holding the mounted database (SQL Server is a host not rebuilt: none listens on
        /// 127.0.0.1), and the operation's result tells what could not be restored.
        /// </summary>
        [Fact]
        public void CdbPartialRestoreReachesTheMountedDatabaseAndReportsTheElementItCouldNotRestore()
        {
            InProcessService.UseProvider(SPProtectionProviderType.CdbPartialRestore, CdbSPProtectionProvider.Instance);
            Brabefen.SharePoint.Adapters.AdapterConfigurationVariables.SQLQueryTimeoutTime = 2;

            var item = new SpContentNode("http://127.0.0.1:1/sites/mounted/Shared Documents/plan.docx", "plan.docx", true, SpContentType.ListItem)
                { Selected = true, ParentWebUrl = "http://127.0.0.1:1/sites/mounted", Path = "Shared Documents/plan.docx" };
            var library = new SpContentNode("http://127.0.0.1:1/sites/mounted/Shared Documents", "Shared Documents", true, SpContentType.DocLib);
            library.AddNode(item);
            var metadata = new SpContentMetadata(Guid.NewGuid(), "127.0.0.1,1", "ML_TEMP_DB_WSS_Content", "sa", "secret");
            var model = new BasicRestoreModel("mounted", "plan.docx", "live", "Shared Documents", "127.0.0.1,1", "ML_TEMP_DB_WSS_Content", CdbRestoreType.ListItem)
            {
                Source = new List<SpContentTree> { new SpContentTree(library, 15, metadata.Id) },
                TargetNode = new SpContentNode("http://127.0.0.1:1/sites/live/Shared Documents", "Shared Documents", false, SpContentType.DocLib),
                MetaDataInformation = metadata
            };
            var request = new CdbPartialRestoreRequestConfig(new DiskStorageOptions(), Path.GetTempPath(), "tester", RequestSourceType.Management,
                PartialRestoreType.InPlace, Guid.NewGuid(), "ML_TEMP_DB_WSS_Content", "127.0.0.1,1", "restore", Guid.Empty) { RestoreModel = model };

            // This process has no status queue: the statuses stay in the operation, whose result the end status carries.
            bool sendStatus = BackupServer.Instance.ServiceConfig.SendStatus;
            BackupServer.Instance.ServiceConfig.SendStatus = false;
            Operation operation;
            try
            {
                operation = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.CdbPartialRestore)
                    .CreateOperation(new CdbPartialRestoreOperationConfig(request, "127.0.0.1", RunningService.ManagementPort));
                operation.Execute();
            }
            finally
            {
                BackupServer.Instance.ServiceConfig.SendStatus = sendStatus;
            }

            Assert.Equal(OperationStatusCode.CompleteButFailed, operation.StatusCode);
            Assert.Contains(operation.OperationMessages, m => m.MessageLevel == OperationMessageLevel.Error && m.MessageText.Contains("'plan.docx'"));
        }
    }
}
