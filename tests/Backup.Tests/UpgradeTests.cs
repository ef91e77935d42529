using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.Dorvetro.Service.Backup;
using Melretro.Dorvetro.Service.Backup.Partial;
using Melretro.Dorvetro.Service.Backup.Partial.Backup;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.IO;
using UpgradeObjects.Internal;
using UpgradeObjects.Lightweight;
using UpgradeObjects.Service;
using Xunit;
using BackupServer = Melretro.Dorvetro.Service.Backup.BackupServer;

namespace Backup.Tests
{
    /// <summary>The export service of an older version, in-process: it serves the bytes of the files it was asked for by name.</summary>
    public class BytesExportService : IBackupSetExport
    {
        internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        internal readonly List<string> Asked = new List<string>();

        public byte[] GetFileBinaryData(string backupSetDirectory, Guid webGuid, UpgradeIArchivableObject archivableObject)
        {
            Asked.Add(backupSetDirectory + "|" + webGuid + "|" + archivableObject.Name);
            return Files[archivableObject.Name];
        }

        public Version GetVersion() { return new Version(3, 0); }
        public void EnableLogToDebugFile() { }
        public void ShutdownService() { }
        public UpgradePartialBackupSetMetadata GetBackupSetMetadata(Guid backupSetGuid, string backupSetRoot) { throw new NotSupportedException(); }
        public Dictionary<Guid, UpgradePBSerializedObject> GetLightweightObjects(Guid backupSetGuid, string backupSetRoot) { throw new NotSupportedException(); }
        public UpgradeInternalPBSerializedObject GetInternalObject(Guid backupSetGuid, string backupSetRoot, Guid objectId) { throw new NotSupportedException(); }
        public List<UpgradePBWebApplication> GetBackupOperationUpgradeObjectTree(byte[] objectTree) { throw new NotSupportedException(); }
        public List<UpgradePBSerializedObject> GetRestoreOperationUpgradeObjectTree(byte[] objectTree) { throw new NotSupportedException(); }
        public Dictionary<string, object> GetBackupRequestUpgradeObjectTree(byte[] objectTree) { throw new NotSupportedException(); }
        public Dictionary<string, object> GetRestoreRequestUpgradeObjectTree(byte[] objectTree) { throw new NotSupportedException(); }
    }

    public class UpgradeTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "pbupgrade-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        private static T SavedAndReadBack<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                stream.Position = 0;
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        private static UpgradeInternalPBList OlderList(string title, int baseTemplate, Guid rootFolder)
        {
            return new UpgradeInternalPBList
            {
                Id = Guid.NewGuid(), Name = title, Title = title, BaseTemplate = baseTemplate, RootFolder = rootFolder, RootFolderWebRelativeUrl = title,
                Fields = new List<UpgradeInternalPBField>(), ContentTypes = new List<UpgradeInternalPBContentType>(), Views = new List<UpgradeInternalPBView>(),
                EventReceivers = new List<UpgradeInternalPBEventReceiverDefinition>(), WorkflowAssociations = new List<UpgradeInternalPBWorkflowAssociation>(),
                Folders = new List<UpgradeInternalPBListItem>(), Items = new List<UpgradeInternalPBListItem>(),
            };
        }

        /// <summary>A site, web, list, item and file as an older version saved them become today's catalog objects and archives.</summary>
        [Fact]
        public void OlderObjectsBecomeTodaysObjectsWithTheirValuesAndFileBytes()
        {
            InProcessService.UseProvider(SPProtectionProviderType.Main, ContentSPProtectionProvider.Instance);
            ContentSPProtectionProvider.Instance.SetProviderConfiguration(BackupServer.Instance.ServiceConfig, "tester");

            var admin = new UpgradeInternalPBUser { Id = 1, Sid = "S-1-5-21-1", LoginName = @"corp\admin", Name = "Admin" };
            var webId = Guid.NewGuid();
            var site = new UpgradeInternalPBSite
            {
                Id = Guid.NewGuid(), Url = "http://intranet/sites/hr", RootWeb = webId, Title = "HR", Owner = admin, SystemAccount = admin,
                Quota = new UpgradeInternalPBQuota(), Features = new List<UpgradeInternalPBFeature>(), Locale = 1033,
            };
            var library = OlderList("Documents", 101, Guid.NewGuid());
            var plan = new UpgradeInternalPBFile
            {
                Id = Guid.NewGuid(), Name = "plan.txt", WebRelativeUrl = "Documents/plan.txt", ParentFolder = library.RootFolder, VersionLabel = "2.0",
                Properties = new Hashtable(), Versions = new List<UpgradeInternalPBFileVersion> { new UpgradeInternalPBFileVersion { Name = "plan.txt v1", VersionLabel = "1.0" } },
            };
            var libraryRoot = new UpgradeInternalPBFolder
            {
                Id = library.RootFolder, Name = "Documents", WebRelativeUrl = "Documents", ParentWeb = webId, ParentListId = library.Id, ContainingDocumentLibrary = library.Id,
                Files = new List<UpgradeInternalPBFile> { plan }, SubFolders = new List<UpgradeInternalPBFolder>(),
            };
            library.Items.Add(new UpgradeInternalPBListItem
            {
                Id = Guid.NewGuid(), Name = "plan.txt", OrdinalId = 7, WebRelativeUrl = "Documents/plan.txt", WebRelativeFolderUrl = "Documents",
                FieldValues = new Hashtable { { "Title", "Plan" }, { "Owner", "HR" } }, Properties = new Hashtable(),
            });
            library.Items.Add(new UpgradeInternalPBListItem { Id = Guid.NewGuid(), Name = "draft", OrdinalId = 8, MissingRequiredFields = true });
            var web = new UpgradeInternalPBWeb
            {
                Id = webId, Name = "", Title = "HR", AbsoluteUrl = "http://intranet/sites/hr", ServerRelativeUrl = "/sites/hr", IsRootWeb = true, Site = site.Id,
                Locale = new CultureInfo("en-US"), Navigation = new UpgradeInternalPBNavigation(), RegionalSettings = new UpgradeInternalPBRegionalSettings(),
                Users = new List<UpgradeInternalPBUser> { admin }, Author = admin, Groups = new List<UpgradeInternalPBGroup>(), AssociatedGroups = new List<UpgradeInternalPBGroup>(),
                Features = new List<UpgradeInternalPBFeature>(), Fields = new List<UpgradeInternalPBField>(), ContentTypes = new List<UpgradeInternalPBContentType>(),
                Alerts = new List<UpgradeInternalPBAlert>(), EventReceivers = new List<UpgradeInternalPBEventReceiverDefinition>(), Webs = new List<Guid>(),
                Lists = new List<UpgradeInternalPBList> { library, OlderList("User Information List", 100, Guid.NewGuid()) },
                AllFolders = new List<UpgradeInternalPBFolder> { libraryRoot },
                RootFolder = new UpgradeInternalPBFolder
                {
                    Id = Guid.NewGuid(), Name = "", WebRelativeUrl = "", ParentWeb = webId, SubFolders = new List<UpgradeInternalPBFolder> { libraryRoot },
                    Files = new List<UpgradeInternalPBFile> { new UpgradeInternalPBFile { Id = Guid.NewGuid(), Name = "default.aspx", WebRelativeUrl = "default.aspx", Versions = new List<UpgradeInternalPBFileVersion>() } },
                },
            };
            site = SavedAndReadBack(site);
            web = SavedAndReadBack(web);

            var request = new PartialBackupRequestConfig(new PBSerializedObjectList<LivePBWebApplication>(), PartialBackupType.Full,
                new DiskStorageOptions(), root, "tester", RequestSourceType.Management, Guid.NewGuid());
            var operation = (PartialBackupOperation)ContentSPProtectionProvider.Instance.CreateOperation(new PartialBackupOperationConfig(request, "127.0.0.1", 0));
            var export = new BytesExportService { Files = { { "default.aspx", new byte[0] }, { "plan.txt", new byte[] { 2, 0 } }, { "plan.txt v1", new byte[] { 1, 0, 1 } } } };
            using (var engine = new PartialBackupEngine(operation) { ExportService = export })
            {
                // As the engine of the older design did: the site, the web, each of its lists, then each list's folders, files and items.
                var pbSite = new InternalPBSite(site);
                var pbWeb = new InternalPBWeb(web);
                pbWeb.ProcessFolderHierarchy(engine, web, engine.OperationMessages);
                var pbList = new InternalPBList(web.Lists[0], pbWeb);
                pbList.ProcessFolderAndListItemHierarchy(engine, web.Lists[0], web.AllFolders.Single(f => f.Id == web.Lists[0].RootFolder), pbWeb, engine.OperationMessages);

                Assert.Equal(new object[] { site.Url, webId, "HR", @"corp\admin" }, new object[] { pbSite.Url, pbSite.RootWeb, pbSite.Title, pbSite.Owner.LoginName });
                Assert.Equal(new object[] { webId, "HR", "http://intranet/sites/hr", site.Id }, new object[] { pbWeb.Id, pbWeb.Title, pbWeb.AbsoluteUrl, pbWeb.Site });
                // The root web's user information list is no content to back up.
                Assert.Equal(new[] { library.Id }, pbWeb.Lists);
                Assert.Equal(new object[] { library.Id, "Documents", webId }, new object[] { pbList.Id, pbList.Title, pbList.ParentWeb });
                // The web's own files are archived with the web, the list's files (below the web's root folder too) with the list.
                Assert.Equal(new[] { "default.aspx", "plan.txt", "plan.txt v1" }.Select(name => Path.Combine(root, request.RequestBackupSetGuid.ToString()) + "|" + webId + "|" + name), export.Asked);
                Assert.Equal(new object[] { true, false, true }, new object[] { pbWeb.FileLocators.ContainsKey("default.aspx"), pbWeb.FileLocators.ContainsKey("Documents/plan.txt"), pbList.FileLocators.ContainsKey("Documents/plan.txt") });
                // An item that misses required fields is not archived.
                Assert.Equal(new object[] { true, false }, new object[] { pbList.ListItemLocators.ContainsKey(7), pbList.ListItemLocators.ContainsKey(8) });

                // Read back from the archives written into the new backup set.
                string directory = operation.OperationConfig.BackupSetDirectory;
                using (pbList.FileObjectStream = new DecompressionInputStream(engine, null, File.OpenRead(Path.Combine(directory, library.Id + ".pbo")), false))
                using (pbList.FileDataStream = new DecompressionInputStream(engine, null, File.OpenRead(Path.Combine(directory, library.Id + ".pba")), false))
                {
                    InternalPBListItem item = pbList.GetInternalPBListItemObject(7);
                    Assert.Equal(new object[] { "Documents/plan.txt", "Plan", "HR" }, new object[] { item.WebRelativeUrl, item.FieldValues["Title"], item.FieldValues["Owner"] });
                    InternalPBFile file = pbList.GetInternalPBFileObject("Documents/plan.txt");
                    Assert.Equal(plan.Id, file.Id);
                    Assert.Equal(new byte[] { 2, 0 }, ((MemoryStream)file.GetFileBinaryStream(pbList.FileDataStream)).ToArray());
                    Assert.Equal(new byte[] { 1, 0, 1 }, ((MemoryStream)file.Versions.Cast<InternalPBFileVersion>().Single(v => v.VersionLabel == "1.0").GetFileBinaryStream(pbList.FileDataStream)).ToArray());
                }
            }
        }

        /// <summary>A group as an older version saved it keeps its membership settings.</summary>
        [Fact]
        public void OlderGroupKeepsItsMembershipSettings()
        {
            var group = new UpgradeInternalPBGroup
            {
                Id = 5, Name = "HR Members", Description = "HR", Users = new List<UpgradeInternalPBUser>(),
                AllowMembersEditMembership = true, AllowRequestToJoinLeave = false, AutoAcceptRequestToJoinLeave = true, OnlyAllowMembersViewMembership = false,
            };

            var pbGroup = new InternalPBGroup(group, new Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections.InternalPBUserList(), new Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections.InternalPBGroupList());
            Assert.Equal(new bool?[] { true, false, true, false },
                new[] { pbGroup.AllowMembersEditMembership, pbGroup.AllowRequestToJoinLeave, pbGroup.AutoAcceptRequestToJoinLeave, pbGroup.OnlyAllowMembersViewMembership });
        }
    }
}
