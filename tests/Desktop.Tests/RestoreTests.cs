using Brabefen.Explorer;
using Brabefen.Permissions;
using Brabefen.SharePoint.Adapters.OM;
using Melretro.Dorvetro.Framework.ContentDB;
using Melretro.Dorvetro.Shared.ContentDB.RestoreModels;
using Microsoft.SharePoint;
using Xunit;

namespace Desktop.Tests
{
    // A restore job (paste action built from the restore model) rerun by the Runner copies through the adapters.
    public class RestoreTests
    {
        [Fact]
        public void RestoreListCopiesNewItemsAndKeepsNewerTargetItems()
        {
            var backup = Farm.Site("http://127.0.0.1:1/sites/mounted");
            var live = Farm.AnotherSite("http://127.0.0.1:1/sites/live");
            var source = Farm.List(backup, "Tasks", SPBaseType.GenericList, "Title", "Modified");
            var target = Farm.List(live, "Tasks", SPBaseType.GenericList, "Title", "Modified");
            foreach (var values in new[] { new[] { "Plan", "2020-01-01T00:00:00Z" }, new[] { "Build", "2020-01-01T00:00:00Z" } })
            {
                var item = source.Items.Add();
                item["Title"] = values[0]; item["Modified"] = values[1];
                item.Update();
            }
            var kept = target.Items.Add();
            kept["Title"] = "Plan"; kept["Modified"] = "2021-06-01T00:00:00Z";
            kept.Update();

            var action = ActionBuilder.GetPasteListAction(new BasicRestoreModel(Melretro.Dorvetro.Shared.SpContentType.GenericList) { CopyListItems = true, Overwrite = false });
            var from = new Brabefen.SharePoint.SPWeb(new OMAdapter("http://127.0.0.1:1/sites/mounted", new Credentials()));
            var to = new Brabefen.SharePoint.SPWeb(new OMAdapter("http://127.0.0.1:1/sites/live", new Credentials()));
            var job = new Brabefen.Jobs.Job(action, new NodeCollection { from.Lists["Tasks"] }, new NodeCollection { to });
            Melretro.Dorvetro.Framework.Framework.GetJobHistoryStore().AddJob(job);
            string logs = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "restore-logs");
            System.IO.Directory.CreateDirectory(logs);
            Melretro.Dorvetro.Shared.Logger.Instance.InitializeWithoutAppConfig("Desktop.Tests", logs, false);
            var runner = new Melretro.Dorvetro.Framework.Restore.Runner();
            runner.Submit(job.JobID, null, null, null, null, null, "mounted", "live");

            Assert.Empty(runner.operationMessages);

            Assert.Equal(2, target.Items.Count);
            Assert.Equal("2021-06-01T00:00:00Z", target.Items.Find(i => (string)i["Title"] == "Plan")["Modified"]);
            Assert.Contains(target.Items, i => (string)i["Title"] == "Build");
        }
    }
}
