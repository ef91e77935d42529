using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Melretro.Dorvetro.Service.Backup;
using Melretro.Dorvetro.Service.Backup.Partial;
using Melretro.Dorvetro.Service.Backup.Partial.Service;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using BackupServer = Melretro.Dorvetro.Service.Backup.BackupServer;

namespace Backup.Tests
{
    public class ContentTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "pbcontent-" + Guid.NewGuid().ToString("N"));
        private static readonly string User = Environment.UserDomainName + "\\" + Environment.UserName;

        public ContentTests()
        {
            Directory.CreateDirectory(root);
            InProcessService.UseProvider(SPProtectionProviderType.Main, ContentSPProtectionProvider.Instance);
        }

        public void Dispose()
        {
            SPFarm.Local = null;
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>Runs the operation of the config in this process through the content provider, as the service does behind its licence check.</summary>
        private static Operation Execute(OperationConfig config)
        {
            ContentSPProtectionProvider.Instance.SetProviderConfiguration(BackupServer.Instance.ServiceConfig, User);
            bool sendStatus = BackupServer.Instance.ServiceConfig.SendStatus;
            BackupServer.Instance.ServiceConfig.SendStatus = false;
            try
            {
                Operation operation = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Main).CreateOperation(config);
                operation.Execute();
                return operation;
            }
            finally
            {
                BackupServer.Instance.ServiceConfig.SendStatus = sendStatus;
            }
        }

        /// <summary>The farm: a web application on 127.0.0.1 holding a team site of the tester, with a library holding a file and a list holding an item.</summary>
        private static SPWeb Site()
        {
            SPFarm.Local = new SPFarm(new Version(15, 0, 0, 0));
            var service = new SPWebService();
            SPFarm.Local.Services.Add(service);
            var application = new SPWebApplication("SharePoint - 80");
            service.WebApplications.Add(application);
            SPFarm.Local.AlternateUrlCollections.Add(new SPAlternateUrlCollection(application.Name) { new SPAlternateUrl("http://127.0.0.1:" + ServiceHost.FreePort()) });
            SPWeb web = application.Sites.Add("/sites/team", "Team", "", 1033, 15, "STS#0", User, "Tester", "tester@example.com", null, null, null).RootWeb;
            web.Lists[web.Lists.Add("Documents", "", SPListTemplateType.DocumentLibrary)].RootFolder.Files.Add("plan.txt", Bytes);
            SPList tasks = web.Lists[web.Lists.Add("Tasks", "to do", SPListTemplateType.GenericList)];
            tasks.Fields.AddFieldAsXml("<Field Name='Owner' DisplayName='Owner' Type='Text' />");
            SPListItem task = tasks.Items.Add();
            task["Owner"] = "ann";
            task.Update();
            return web;
        }

        private static readonly byte[] Bytes = { 1, 2, 3, 4, 5 };

        /// <summary>A full backup of the site collection, selected in the tree of its web application as the console shows it.</summary>
        private PartialBackupSetRequest Backup(SPWeb web)
        {
            LivePBWebApplication tree = ContentBackupService.Instance.GetLiveWebApplication(web.Site.WebApplication.WebService.Id, web.Site.WebApplication.Id, User);
            tree.Sites.Single().Selected = true;
            var request = new PartialBackupRequestConfig(new PBSerializedObjectList<LivePBWebApplication> { tree }, PartialBackupType.Full,
                new DiskStorageOptions(), root, User, RequestSourceType.Management, SPFarm.Local.Id);
            Operation backup = Execute(new PartialBackupOperationConfig(request, "127.0.0.1", 0));
            Assert.True(backup.StatusCode == OperationStatusCode.Success, backup.Output);
            return new PartialBackupSetRequest(backup.OperationConfig.OperationBackupSetGuid, new DiskStorageOptions(), root, backup.OperationConfig.BackupSetDirectoryName);
        }

        /// <summary>The object's catalog as the console reads it from the backup set, to select in it what to restore.</summary>
        private static PBSerializedObject Catalog(PartialBackupSetRequest backupSet, Guid id)
        {
            return ContentBackupService.Instance.GetPartialBackupSetCompressedObject(backupSet, id, null).UncompressObject(null);
        }

        /// <summary>An in-place restore of the catalog's selected objects, overwriting what is there.</summary>
        private Operation Restore(PartialBackupSetRequest backupSet, PBSerializedObject catalog)
        {
            var request = new PartialRestoreRequestConfig(PartialRestoreType.InPlace, PartialBackupType.Full, true, new PBSerializedObjectList<PBSerializedObject> { catalog },
                backupSet.BackupSetGuid, new DiskStorageOptions(), root, backupSet.BackupSetDirectoryName, User, RequestSourceType.Wizard, SPFarm.Local.Id);
            return Execute(new PartialRestoreOperationConfig(request, "127.0.0.1", 0));
        }

        /// <summary>A full backup of a site collection, then an in-place restore that brings back the list and the file deleted since.</summary>
        [Fact]
        public void SiteBackupThenInPlaceRestoreBringsBackTheDeletedListAndFile()
        {
            SPWeb web = Site();
            PartialBackupSetRequest backupSet = Backup(web);
            Assert.Single(Directory.GetFiles(backupSet.BackupSetDirectory, "*.pbmd"));
            Assert.Contains(Path.Combine(backupSet.BackupSetDirectory, web.Lists["Tasks"].ID + ".pbcl"), Directory.GetFiles(backupSet.BackupSetDirectory));

            web.Lists.Delete(web.Lists["Tasks"].ID);
            web.Lists["Documents"].RootFolder.Files.Delete("plan.txt");
            Assert.False(web.GetFile("Documents/plan.txt").Exists);
            PBSerializedObject site = Catalog(backupSet, web.Site.ID);
            site.Selected = true;
            Operation restore = Restore(backupSet, site);
            Assert.True(restore.StatusCode == OperationStatusCode.Success, restore.Output);

            SPList tasks = web.Lists["Tasks"];
            Assert.Equal("to do", tasks.Description);
            Assert.Equal("ann", tasks.Items.Cast<SPListItem>().Single()["Owner"]);
            Assert.Equal(Bytes, web.GetFile("Documents/plan.txt").OpenBinary());
        }

        /// <summary>The library's data archive in the backup set is damaged: the deleted file is not restored as an empty file under a plain success.</summary>
        [Fact]
        public void FileWhoseArchivedDataCannotBeReadIsNotRestoredEmpty()
        {
            SPWeb web = Site();
            PartialBackupSetRequest backupSet = Backup(web);
            string data = Path.Combine(backupSet.BackupSetDirectory, web.Lists["Documents"].ID + ".pba");
            File.WriteAllBytes(data, new byte[new FileInfo(data).Length]);

            web.Lists["Documents"].RootFolder.Files.Delete("plan.txt");
            PBSerializedObject site = Catalog(backupSet, web.Site.ID);
            site.Selected = true;
            Operation restore = Restore(backupSet, site);
            Assert.NotEqual(OperationStatusCode.Success, restore.StatusCode);
            Assert.False(web.GetFile("Documents/plan.txt").Exists);
        }

        /// <summary>A subweb that inherits its permission levels and role assignments, as most do, is backed up and, deleted, restored in place.</summary>
        [Fact]
        public void InheritingSubwebIsBackedUpAndRestoredInPlace()
        {
            SPWeb web = Site();
            SPWeb sub = web.Webs.Add("projects", "Projects", "", 1033, "STS#0", false, false);
            sub.Lists[sub.Lists.Add("Notes", "notes", SPListTemplateType.GenericList)].Items.Add().Update();
            PartialBackupSetRequest backupSet = Backup(web);
            Guid subId = sub.ID;
            web.Webs.RemoveAll(w => w.ID == subId);
            Assert.False(web.Site.OpenWeb("projects").Exists);
            PBSerializedObject catalog = Catalog(backupSet, subId);
            catalog.Selected = true;
            Operation restore = Restore(backupSet, catalog);
            Assert.True(restore.StatusCode == OperationStatusCode.Success, restore.Output);
            SPWeb back = web.Site.OpenWeb("projects");
            Assert.Equal("Projects", back.Title);
            Assert.Single(back.Lists["Notes"].Items.Cast<SPListItem>());
        }

        /// <summary>Deleting a backup set removes its folder and reports it deleted, not deleted with an error.</summary>
        [Fact]
        public void DeletedBackupSetIsReportedDeleted()
        {
            PartialBackupSetRequest backupSet = Backup(Site());
            Assert.Equal(DeleteBackupSetMessage.BackupSetDeleted, ContentBackupService.Instance.DeletePartialBackupSet(backupSet, false));
            Assert.False(Directory.Exists(backupSet.BackupSetDirectory));
        }

        /// <summary>A catalog file not named by its object's ID (a copy in the backup set) is listed with the ID the catalog holds.</summary>
        [Fact]
        public void CatalogNotNamedByItsIdIsListedWithTheIdItHolds()
        {
            SPWeb web = Site();
            PartialBackupSetRequest backupSet = Backup(web);
            Guid tasksId = web.Lists["Tasks"].ID;
            File.Copy(Path.Combine(backupSet.BackupSetDirectory, tasksId + ".pbcl"), Path.Combine(backupSet.BackupSetDirectory, "Tasks copy.pbcl"));
            List<PartialBackupSetObjectInfo> listed = ContentBackupService.Instance.GetPartialBackupSetCompressedObjectGuids(backupSet);
            Assert.Contains(listed, o => o.BackupSetFileName == "Tasks copy.pbcl" && o.ObjectGuid == tasksId);
            Assert.Contains(listed, o => o.BackupSetFileName == tasksId + ".pbcl" && o.ObjectGuid == tasksId);
        }

        /// <summary>Files selected in two folders of a web, the first folder deleted since: the file of the second folder still comes back.</summary>
        [Fact]
        public void FileOfALaterFolderIsRestoredWhenAnEarlierFolderIsGone()
        {
            SPWeb web = Site();
            web.RootFolder.SubFolders.Add("a").Files.Add("x.txt", Bytes);
            web.RootFolder.SubFolders.Add("b").Files.Add("y.txt", Bytes);
            PartialBackupSetRequest backupSet = Backup(web);
            web.RootFolder.SubFolders.Delete("a");
            web.GetFolder("b").Files.Delete("y.txt");
            var catalog = (BackupSetPBWeb)Catalog(backupSet, web.ID);
            foreach (BackupSetPBFolder folder in catalog.RootFolder.SubFolders.Cast<BackupSetPBFolder>().Where(f => f.Name == "a" || f.Name == "b"))
                folder.Files.Single().Selected = true;
            Operation restore = Restore(backupSet, catalog);
            Assert.True(restore.StatusCode == OperationStatusCode.Success, restore.Output);
            Assert.Equal(Bytes, web.GetFile("b/y.txt").OpenBinary());
        }

        /// <summary>A task list holds the workflow instance column, as every task list does, empty on an ordinary task: the deleted list comes back with its task.</summary>
        [Fact]
        public void OrdinaryTaskOfARestoredTaskListComesBack()
        {
            SPWeb web = Site();
            SPList work = web.Lists[web.Lists.Add("Work", "", SPListTemplateType.Tasks)];
            work.Fields.AddFieldAsXml("<Field ID='" + SPBuiltInFieldId.WorkflowInstanceID.ToString("B") + "' Name='WorkflowInstanceID' DisplayName='Workflow Instance ID' Type='Guid' />");
            work.Fields.AddFieldAsXml("<Field Name='Owner' DisplayName='Owner' Type='Text' />");
            SPListItem task = work.Items.Add();
            task["Owner"] = "ann";
            task.Update();
            PartialBackupSetRequest backupSet = Backup(web);
            web.Lists.Delete(work.ID);
            PBSerializedObject catalog = Catalog(backupSet, work.ID);
            catalog.Selected = true;
            Operation restore = Restore(backupSet, catalog);
            Assert.True(restore.StatusCode == OperationStatusCode.Success, restore.Output);
            Assert.Equal("ann", web.Lists["Work"].Items.Cast<SPListItem>().Single()["Owner"]);
        }

        /// <summary>An out-of-place restore of a list into the second of two subwebs, selected in the target tree: the list comes back there.</summary>
        [Fact]
        public void ListIsRestoredOutOfPlaceIntoTheSecondSubweb()
        {
            SPWeb web = Site();
            web.Webs.Add("one", "One", "", 1033, "STS#0", false, false);
            web.Webs.Add("two", "Two", "", 1033, "STS#0", false, false);
            PartialBackupSetRequest backupSet = Backup(web);
            PBSerializedObject catalog = Catalog(backupSet, web.Lists["Tasks"].ID);
            catalog.Selected = true;
            LivePBWebApplication target = ContentBackupService.Instance.GetLiveWebApplication(web.Site.WebApplication.WebService.Id, web.Site.WebApplication.Id, User);
            target.Sites[0].RootWeb.Webs.Single(w => w.Name == "two").Selected = true;
            var request = new PartialRestoreRequestConfig(PartialRestoreType.OutOfPlace, PartialBackupType.Full, true, new PBSerializedObjectList<PBSerializedObject> { catalog }, target,
                backupSet.BackupSetGuid, new DiskStorageOptions(), root, backupSet.BackupSetDirectoryName, User, RequestSourceType.Wizard, SPFarm.Local.Id);
            Operation restore = Execute(new PartialRestoreOperationConfig(request, "127.0.0.1", 0));
            Assert.True(restore.StatusCode == OperationStatusCode.Success, restore.Output);
            Assert.Equal("ann", web.Site.OpenWeb("two").Lists["Tasks"].Items.Cast<SPListItem>().Single()["Owner"]);
        }
    }
}
