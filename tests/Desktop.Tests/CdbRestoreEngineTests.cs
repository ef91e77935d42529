using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.Dorvetro.Framework;
using Melretro.Dorvetro.Framework.Restore;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.ContentDB.RestoreModels;
using Melretro.Dorvetro.Shared.Service.Backup;
using Xunit;

namespace Desktop.Tests
{
    // The restore engine from a mounted content database, up to the SQL server that holds it.
    public class CdbRestoreEngineTests
    {
        private static BasicRestoreModel Model(CdbRestoreType type)
        {
            var item = new SpContentNode("http://127.0.0.1:1/sites/mounted/Lists/Tasks/1_.000", "Plan", true, SpContentType.ListItem)
            {
                Selected = true, ParentWebUrl = "http://127.0.0.1:1/sites/mounted", Path = "Lists/Tasks/1_.000"
            };
            var list = new SpContentNode("http://127.0.0.1:1/sites/mounted/Lists/Tasks", "Tasks", true, SpContentType.List);
            list.AddNode(item);
            // No SQL Server listens on this machine: the mounted database is unreachable, as SQL is a host not rebuilt here.
            var metadata = new SpContentMetadata(Guid.NewGuid(), "127.0.0.1,1", "ML_TEMP_DB_WSS_Content", "sa", "secret");
            return new BasicRestoreModel("mounted", "Tasks", "live", "Tasks", "127.0.0.1,1", "ML_TEMP_DB_WSS_Content", type)
            {
                Source = new List<SpContentTree> { new SpContentTree(list, 15, metadata.Id) },
                TargetNode = new SpContentNode("http://127.0.0.1:1/sites/live/Lists/Tasks", "Tasks", false, SpContentType.List),
                MetaDataInformation = metadata
            };
        }

        [Fact]
        public void RestoreGoesThroughTheLoaderToTheMountedDatabaseAndRecordsWhatFailedPerElement()
        {
            Logger.Instance.InitializeWithoutAppConfig("Desktop.Tests", System.IO.Path.GetTempPath(), false);
            Brabefen.SharePoint.Adapters.AdapterConfigurationVariables.SQLQueryTimeoutTime = 2;
            var messages = new List<OperationMessage>();
            CdbRestoreProgress.progress = 50;

            SPRestoreEngine.Instance.SaveRestoreRequest(Model(CdbRestoreType.ListItem), messages);

            var error = Assert.Single(messages);
            Assert.Equal(OperationMessageLevel.Error, error.MessageLevel);
            Assert.Contains("'Plan'", error.MessageText);
            Assert.Equal(0, CdbRestoreProgress.progress);
        }

        [Fact]
        public void InstantRestoreIsLeftToTheMountAndAModelWithoutSourceIsRefused()
        {
            var messages = new List<OperationMessage>();
            SPRestoreEngine.Instance.SaveRestoreRequest(Model(CdbRestoreType.InstantRestore), messages);
            Assert.Empty(messages);

            var model = Model(CdbRestoreType.ListItem);
            model.Source = null;
            Assert.Throws<InvalidParameterException>(() => SPRestoreEngine.Instance.SaveRestoreRequest(model, messages));
            Assert.Equal(OperationMessageLevel.Error, messages.Single().MessageLevel);
        }
    }
}
