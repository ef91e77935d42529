using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Melretro.Dorvetro.Application.SelfServiceCommon;
using Melretro.Dorvetro.Application.SelfServiceCommon.Properties;
using Melretro.Dorvetro.Service.Management;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.IO;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Management;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using SelfServiceHost;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using RAMDirectory = Lucene.Net.Store.RAMDirectory;
using Lucene.Net.Util;
using Xunit;
using SSR2010 = Melretro.Dorvetro.Application.SelfService;
using SSR2013 = Melretro.Dorvetro.Application.SelfService2013;

namespace Dorvetro.Tests
{
    /// <summary>Publishes the management service stand-in's console and agent in another AppDomain.</summary>
    public class ManagementStandInHost : MarshalByRefObject
    {
        public void Publish(int port)
        {
            var uri = new Uri(string.Format("tcp://127.0.0.1:{0}/", port));
            typeof(Broker).GetMethod("RegisterService").MakeGenericMethod(ManagementServiceConsole.Emit(), typeof(IManagementServiceConsole)).Invoke(null, new object[] { uri });
        }

        public void Mount(SpContentNode root) { ManagementServiceConsole.MountContent(root); }

        public void Hold(OperationConfig operation, PartialBackupSet backupSet, Dictionary<Guid, byte[]> files) { ManagementServiceConsole.HoldBackup(operation, backupSet, files); }
    }

    /// <summary>The management service stand-in on a free port for the whole test run: the pages read its port once per process.</summary>
    public sealed class ManagementServiceFixture : IDisposable
    {
        private static readonly Lazy<Tuple<AppDomain, int>> Server = new Lazy<Tuple<AppDomain, int>>(() =>
        {
            // the broker reads its provider from this test's configuration before the pages make the domain an ASP.NET one
            Assert.Equal(Melretro.Dorvetro.Shared.SoaProviderType.Remoting, Broker.ProviderType);
            int port = BrokerTests.FreePort();
            AppDomain domain = BrokerTests.NewDomain("management-service-stand-in");
            ((ManagementStandInHost)domain.CreateInstanceAndUnwrap(typeof(ManagementStandInHost).Assembly.FullName, typeof(ManagementStandInHost).FullName)).Publish(port);
            return Tuple.Create(domain, port);
        });

        public int Port { get { return Server.Value.Item2; } }

        public void Mount(SpContentNode root)
        {
            ((ManagementStandInHost)Server.Value.Item1.CreateInstanceAndUnwrap(typeof(ManagementStandInHost).Assembly.FullName, typeof(ManagementStandInHost).FullName)).Mount(root);
        }

        private ManagementStandInHost Host()
        {
            return (ManagementStandInHost)Server.Value.Item1.CreateInstanceAndUnwrap(typeof(ManagementStandInHost).Assembly.FullName, typeof(ManagementStandInHost).FullName);
        }

        /// <summary>Records a finished backup of the farm, queued days ago, whose backup set holds the library of the site's root web
        /// (compressed as backup sets store it, and in the set's search index as the backup engine writes it) and the files' data.</summary>
        public Guid Backup(int daysAgo, SPSite site, BackupSetPBList library, Dictionary<Guid, byte[]> files)
        {
            var request = new PartialBackupRequestConfig(new PBSerializedObjectList<LivePBWebApplication>(), PartialBackupType.Full, new DiskStorageOptions(), @"C:\Backups", "admin", RequestSourceType.Management, SPFarm.Local.Id);
            var operation = new PartialBackupOperationConfig(request, "127.0.0.1", Port)
            {
                RequestBackupSetGuid = Guid.NewGuid(), RequestType = RequestType.Backup, StatusCode = OperationStatusCode.Complete, QueuedDate = DateTime.UtcNow.AddDays(-daysAgo)
            };
            var compressed = new MemoryStream();
            using (var gzip = new GZipStream(compressed, CompressionMode.Compress)) { byte[] data = SharedHelper.Convert(library); gzip.Write(data, 0, data.Length); }
            var backupSet = new PartialBackupSet(operation.RequestBackupSetGuid, operation.StorageOptions, operation.RequestBackupSetRoot, operation.BackupSetDirectoryName) { Index = new RAMDirectory() };
            backupSet.CompressedBackupSetObjects[library.Id] = new PBCompressedObject(library.Id, compressed.ToArray());
            using (var index = new IndexWriter(backupSet.Index, new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48))))
                library.AddIndexDocuments(index, backupSet.BackupSetGuid, null, string.Format("BackupSetPBSite:{0},BackupSetPBWeb:{1}", site.ID, site.RootWeb.ID), site.RootWeb.Url);
            Host().Hold(operation, backupSet, files);
            return operation.RequestBackupSetGuid;
        }

        public void Dispose()
        {
            if (Server.IsValueCreated) AppDomain.Unload(Server.Value.Item1);
        }
    }

    public class SelfServiceTests : IClassFixture<ManagementServiceFixture>
    {
        private const SPBasePermissions Read = SPBasePermissions.Open | SPBasePermissions.ViewPages | SPBasePermissions.ViewFormPages | SPBasePermissions.ViewListItems;
        private readonly int m_port;
        private readonly ManagementServiceFixture m_management;

        public SelfServiceTests(ManagementServiceFixture fixture)
        {
            TestLog.Init();
            m_management = fixture;
            m_port = fixture.Port;
        }

        /// <summary>A farm with the feature added to its site collection: with the solution deployed (unless said not to), so that
        /// activation makes the users list and runs the receiver.</summary>
        private SPSite Farm(int version, out SPFeatureReceiverProperties properties, bool deployed = true)
        {
            SPSite site = SharePointHost.NewFarm(version, m_port);
            if (deployed) SharePointHost.DeploySolution(site);
            properties = new SPFeatureReceiverProperties { Feature = site.Features.Add(version == 14 ? Globals.RECOVERY_FEATURE_ID : Globals.RECOVERY_FEATURE_ID_2013) };
            return site;
        }

        [Fact]
        public void FeatureReceiversDeployTheTimerJobAndSecureTheUsersList()
        {
            SPFeatureReceiverProperties properties;
            SPSite site = Farm(14, out properties);
            var receiver = new SSR2010.FeatureReceiverClass();
            receiver.FeatureInstalled(properties);
            var job = SPFarm.Local.TimerService.JobDefinitions.OfType<UpdateLayoutsSitemapTimerJob>().Single();
            Assert.Same(SPWebService.ContentService, job.Parent);
            Assert.IsType<SPOneTimeSchedule>(job.Schedule);

            SPList users = site.RootWeb.Lists[Globals.RECOVERY_USER_LIST_TITLE];
            Assert.True(users.HasUniqueRoleAssignments);
            Assert.Empty(users.RoleAssignments);
            Assert.DoesNotContain(site.RootWeb.Lists.Cast<SPList>(), l => l.Title == Globals.DEPRECATED_USER_LIST_TITLE);

            site = Farm(15, out properties);
            SharePointHost.AddUser(site, "corp\\ann", Read);
            users = site.RootWeb.Lists[Globals.RECOVERY_USER_LIST_TITLE_2013];
            users.ResetRoleInheritance();
            site.Features.Remove(Globals.RECOVERY_FEATURE_ID_2013);
            Assert.True(users.HasUniqueRoleAssignments);
            Assert.Contains(users.RoleAssignments, a => a.Member.LoginName == "corp\\ann");
            new SSR2013.FeatureReceiverClass().FeatureInstalled(properties);
            Assert.Single(SPFarm.Local.TimerService.JobDefinitions.OfType<UpdateLayoutsSitemapTimerJob>());
        }

        [Fact]
        public void FeatureActivationFailsWithoutTheUsersList()
        {
            SPFeatureReceiverProperties properties;
            Farm(14, out properties, false);
            var error = Assert.Throws<Exception>(() => new SSR2010.FeatureReceiverClass().FeatureActivated(properties));
            Assert.Equal(Resources.EX_FEATURE_ACTIVATION, error.Message);
        }

        [Fact]
        public void TimerJobMergesTheSitemapAdditionsIntoEachWebApplication()
        {
            SPFeatureReceiverProperties properties;
            SPSite site = Farm(14, out properties);
            new SSR2010.FeatureReceiverClass().FeatureInstalled(properties);
            string layouts = SPUtility.GetGenericSetupPath(@"TEMPLATE\LAYOUTS");
            Directory.CreateDirectory(layouts);
            File.WriteAllText(Path.Combine(layouts, Globals.SITEMAP_ADDITIONS_FILE),
                "<siteMap><siteMapNode url='/_layouts/ssr.aspx' parentUrl='/_layouts/Settings.aspx' title='new'/></siteMap>");
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string sitemap = Path.Combine(root, @"_app_bin\layouts.sitemap");
            Directory.CreateDirectory(Path.GetDirectoryName(sitemap));
            File.WriteAllText(sitemap, "<siteMap><siteMapNode url='/_layouts/settings.aspx'><siteMapNode url='/_layouts/SSR.aspx' title='old'/></siteMapNode></siteMap>");
            site.WebApplication.IisSettings[SPUrlZone.Default] = new SPIisSettings { Path = new DirectoryInfo(root) };

            SPFarm.Local.TimerService.JobDefinitions.OfType<UpdateLayoutsSitemapTimerJob>().Single().RunNow();

            string merged = File.ReadAllText(sitemap);
            Assert.Contains("title=\"new\"", merged);
            Assert.DoesNotContain("title=\"old\"", merged);
            Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(sitemap)).Length); // the merged file and the backup of the one before
        }

        [Fact]
        public void SiteActionsEntryShowsOnlyForRecoveryUsersWithRights()
        {
            SPFeatureReceiverProperties properties;
            SPSite site = Farm(15, out properties);
            SPUser ann = SharePointHost.AddUser(site, "corp\\ann", Read);
            SharePointHost.AddUser(site, "corp\\bob", Read);
            SharePointHost.AddUser(site, "corp\\eve", SPBasePermissions.Open);
            Globals.UpdateSelfServiceRecoveryDelegations(site, new[] { "corp\\ann", "corp\\eve" }
                .Select(login => new RecoveryUserListItem { RecoveryUser = site.RootWeb.EnsureUser(login), RecoveryGranter = site.Owner }).ToList());

            Assert.Contains("_layouts/15/", MenuFor(site, "corp\\ann"));
            Assert.Equal("", MenuFor(site, "corp\\bob"));
            Assert.Equal("", MenuFor(site, "corp\\eve"));
        }

        private static string MenuFor(SPSite site, string login)
        {
            var output = new StringWriter();
            SharePointHost.Request(site, login, "settings.aspx", null, output);
            var menu = new SiteActionsMenuItemControl();
            foreach (string step in new[] { "OnInit", "OnLoad", "OnPreRender" }) SharePointHost.Call(menu, step, EventArgs.Empty);
            menu.RenderControl(new HtmlTextWriter(output));
            return output.ToString();
        }

        [Fact]
        public void DelegatePageLetsSiteAdministratorsAddAndRemoveRecoveryUsers()
        {
            foreach (int version in new[] { 14, 15 })
            {
                SPFeatureReceiverProperties properties;
                SPSite site = Farm(version, out properties);
                SharePointHost.AddUser(site, "corp\\ann", Read);
                SharePointHost.AddUser(site, "corp\\bob", Read);
                Func<Page> newPage = () => version == 14 ? (Page)SharePointHost.NewPage<SSR2010.DelegateRecoveryPage>() : SharePointHost.NewPage<SSR2013.Layouts.SPbu.DelegateRecovery2013>();

                foreach (string accounts in new[] { "corp\\ann, corp\\bob", "corp\\bob" })
                {
                    SharePointHost.Request(site, SharePointHost.Admin, "dorvetro/delegaterecovery.aspx", null, new StringWriter());
                    Page page = newPage();
                    SharePointHost.Run(page);
                    ((PeopleEditor)page.FindControl("RecoveryUsersPeopleEditor")).CommaSeparatedAccounts = accounts;
                    SharePointHost.Call(page, "OkButton_Click", page, EventArgs.Empty);
                    Assert.EndsWith("/settings.aspx", HttpContext.Current.Response.RedirectLocation);
                }
                var delegations = Globals.GetSelfServiceRecoveryDelegations(site);
                Assert.Equal(new[] { "corp\\bob" }, delegations.Select(d => d.RecoveryUser.LoginName));
                Assert.Equal(SharePointHost.Admin, delegations[0].RecoveryGranter.LoginName);

                SharePointHost.Request(site, SharePointHost.Admin, "dorvetro/delegaterecovery.aspx", null, new StringWriter());
                Page reopened = newPage();
                SharePointHost.Run(reopened);
                Assert.Equal("corp\\bob", ((PeopleEditor)reopened.FindControl("RecoveryUsersPeopleEditor")).CommaSeparatedAccounts);

                SharePointHost.Request(site, "corp\\bob", "dorvetro/delegaterecovery.aspx", null, new StringWriter());
                Assert.Throws<UnauthorizedAccessException>(() => SharePointHost.Run(newPage()));
            }
        }

        [Fact]
        public void RecoveryAndDownloaderPagesBlockWithoutALicence()
        {
            foreach (int version in new[] { 14, 15 })
            {
                SPFeatureReceiverProperties properties;
                SPSite site = Farm(version, out properties);
                SharePointHost.AddUser(site, "corp\\ann", Read);
                Globals.UpdateSelfServiceRecoveryDelegations(site, new[] { new RecoveryUserListItem { RecoveryUser = site.RootWeb.EnsureUser("corp\\ann"), RecoveryGranter = site.Owner } }.ToList());
                string refused = SPHttpUtility.HtmlEncode(string.Format(Resources.MSG_RECOVERY_LICENSING, "NotAssigned"));

                SharePointHost.Request(site, "corp\\ann", "dorvetro/dorvetrorecoveryselfservice.aspx", null, new StringWriter());
                Page recovery = version == 14 ? (Page)SharePointHost.NewPage<SSR2010.SelfServiceRecoveryPage>()
                    : SharePointHost.NewPage<SSR2013.Layouts.Melretro.Dorvetro.Application.SelfService2013.SelfServiceRecovery2013>();
                SharePointHost.Run(recovery);
                Assert.Equal(refused, ((Label)recovery.FindControl("ExceptionMessageLabel")).Text);
                Assert.False(recovery.FindControl("AppropriateAccessPanel").Visible);

                SharePointHost.Request(site, "corp\\ann", "dorvetro/downloadfilepage.aspx", "Name=a.txt", new StringWriter());
                Page download = version == 14 ? (Page)SharePointHost.NewPage<SSR2010.SelfServiceDownloaderPage>() : SharePointHost.NewPage<SSR2013.Layouts.SPbu.SelfServiceDownloader2013>();
                SharePointHost.Run(download);
                Assert.Equal(refused, ((Label)download.FindControl("ExceptionMessageLabel")).Text);
            }
        }

        [Fact]
        public void DownloaderPagesStreamTheRecoveredFileToTheResponse()
        {
            foreach (int version in new[] { 14, 15 })
            {
                SPFeatureReceiverProperties properties;
                SPSite site = Farm(version, out properties);
                SharePointHost.AddUser(site, "corp\\ann", Read);
                var output = new StringWriter();
                HttpContext request = SharePointHost.Request(site, "corp\\ann", "dorvetro/downloadfilepage.aspx", null, output);
                Page download = version == 14 ? (Page)SharePointHost.NewPage<SSR2010.SelfServiceDownloaderPage>() : SharePointHost.NewPage<SSR2013.Layouts.SPbu.SelfServiceDownloader2013>();
                SharePointHost.Run(download);

                SharePointHost.Call(download, "TransmiteContent", System.Text.Encoding.ASCII.GetBytes("plan of the week"), "notes.txt");
                Assert.Equal("text/plain", request.Response.ContentType);
                Assert.EndsWith("plan of the week", output.ToString());
            }
        }

        [Fact]
        public void RecoveryPageTurnsAwayUsersWithoutDelegation()
        {
            SPFeatureReceiverProperties properties;
            SPSite site = Farm(14, out properties);
            SharePointHost.AddUser(site, "corp\\bob", Read);
            SharePointHost.Request(site, "corp\\bob", "dorvetro/dorvetrorecoveryselfservice.aspx", null, new StringWriter());
            Page recovery = SharePointHost.NewPage<SSR2010.SelfServiceRecoveryPage>();
            SharePointHost.Run(recovery);
            Assert.Equal(SPHttpUtility.HtmlEncode(Resources.MSG_NOT_SELF_SERVICE_USER), ((Label)recovery.FindControl("ExceptionMessageLabel")).Text);

            site.Features.Remove(Globals.RECOVERY_FEATURE_ID);
            SharePointHost.Request(site, "corp\\bob", "dorvetro/dorvetrorecoveryselfservice.aspx", null, new StringWriter());
            recovery = SharePointHost.NewPage<SSR2010.SelfServiceRecoveryPage>();
            SharePointHost.Run(recovery);
            Assert.Equal(SPHttpUtility.HtmlEncode(Resources.MSG_FEATURE_NOT_ACTIVE), ((Label)recovery.FindControl("ExceptionMessageLabel")).Text);
        }

        [Fact]
        public void RecoveryPage2013ListsTheBackedUpSitesFoldersAndItemsAsATree()
        {
            var siteCollection = new SpContentNode("sc", "Team", true, SpContentType.SiteCollection, ImageType.Imgweb);
            var web = new SpContentNode("hr", "HR", true, SpContentType.Web, ImageType.Imgweb);
            var folder = new SpContentNode("docs", "Documents", true, SpContentType.Folder, ImageType.Imgfolder);
            folder.AddNode(new SpContentNode("plans", "Plans", true, SpContentType.Folder, ImageType.ImgfldrDown));
            folder.AddNode(new SpContentNode("form", "Leave form", true, SpContentType.Form));
            folder.AddNode(new SpContentNode("file", "notes.txt", true, SpContentType.File));
            web.AddNode(folder);
            web.AddNode(new SpContentNode("flow", "Approval", true, SpContentType.Workflow));
            siteCollection.AddNode(web);
            m_management.Mount(siteCollection);

            SPFeatureReceiverProperties properties;
            SPSite site = Farm(15, out properties);
            SharePointHost.AddUser(site, "corp\\ann", Read);
            Globals.UpdateSelfServiceRecoveryDelegations(site, new[] { new RecoveryUserListItem { RecoveryUser = site.RootWeb.EnsureUser("corp\\ann"), RecoveryGranter = site.Owner } }.ToList());
            SharePointHost.Request(site, "corp\\ann", "dorvetro/dorvetrorecoveryselfservice.aspx", null, new StringWriter());
            var page = SharePointHost.NewPage<SSR2013.Layouts.Melretro.Dorvetro.Application.SelfService2013.SelfServiceRecovery2013>();
            SharePointHost.Run(page);

            var root = new TreeNode("Team");
            page.IterateSites(root, siteCollection, null, Guid.Empty);
            Func<TreeNode, string> show = null;
            show = n => n.Text + (n.ChildNodes.Count == 0 ? "" : "(" + string.Join(",", n.ChildNodes.Cast<TreeNode>().Select(show)) + ")");
            Assert.Equal("Team(HR(Approval,Documents(Leave form,Plans)))", show(root));
        }
    
        /// <summary>The site's document library holding one file, as backed up; the file's own role assignments, when given, let only that user read it.</summary>
        private static BackupSetPBList Library(SPSite site, out BackupSetPBFile file, string reader = null)
        {
            SPList live = site.RootWeb.Lists[site.RootWeb.Lists.Add("Documents", "", SPListTemplateType.DocumentLibrary)];
            SPFile liveFile = live.RootFolder.Files.Add("plan.txt", System.Text.Encoding.ASCII.GetBytes("plan of the week"));
            var library = new BackupSetPBList(live.ID, "Documents", "", "Documents", false, site.RootWeb.ID, 101, false);
            library.RootFolder = new BackupSetPBFolder(live.RootFolder.UniqueId, site.RootWeb.ID, library.Id, null, library.Id, "Documents", "Documents");
            file = new BackupSetPBFile(liveFile.UniqueId, library.RootFolder.Id, "plan.txt", liveFile.Item.UniqueId, reader != null, 16);
            if (reader != null)
            {
                var assignment = new BackupSetPBRoleAssignment(new BackupSetPBUser(7, reader, reader, "", false, false));
                assignment.RoleDefinitionBindings.Add(new BackupSetPBRoleDefinition(1073741826, (int)Read, "Read", "", 1, PBRoleType.Reader));
                file.RoleAssignments.Add(assignment);
            }
            library.RootFolder.Files.Add(file);
            return library;
        }

        [Fact]
        public void RecoveryPage2010ListsTheBackedUpSitesListsAndFoldersAsATree()
        {
            var siteCollection = new SpContentNode("sc10", "Team", true, SpContentType.SiteCollection, ImageType.SiteCollection);
            var web = new SpContentNode("hr10", "HR", true, SpContentType.Web, ImageType.Site);
            var library = new SpContentNode("docs10", "Documents", true, SpContentType.DocLib, ImageType.DocumentLibrary);
            var folder = new SpContentNode("plans10", "Plans", true, SpContentType.Folder, ImageType.DocLibFolder);
            folder.AddNode(new SpContentNode("drafts10", "Drafts", true, SpContentType.Folder, ImageType.Folder));
            folder.AddNode(new SpContentNode("file10", "notes.txt", true, SpContentType.File));
            web.AddNode(library);
            web.AddNode(folder);
            web.AddNode(new SpContentNode("tasks10", "Tasks", true, SpContentType.List, ImageType.List));
            siteCollection.AddNode(web);
            m_management.Mount(siteCollection);

            SPFeatureReceiverProperties properties;
            SPSite site = Farm(14, out properties);
            SharePointHost.AddUser(site, "corp\\ann", Read);
            Globals.UpdateSelfServiceRecoveryDelegations(site, new[] { new RecoveryUserListItem { RecoveryUser = site.RootWeb.EnsureUser("corp\\ann"), RecoveryGranter = site.Owner } }.ToList());
            SharePointHost.Request(site, "corp\\ann", "dorvetro/dorvetrorecoveryselfservice.aspx", null, new StringWriter());
            var page = SharePointHost.NewPage<SSR2010.SelfServiceRecoveryPage>();
            SharePointHost.Run(page);

            var root = new TreeNode("Team");
            page.IterateSites(root, siteCollection, null, Guid.Empty);
            Func<TreeNode, string> show = null;
            show = n => n.Text + (n.ChildNodes.Count == 0 ? "" : "(" + string.Join(",", n.ChildNodes.Cast<TreeNode>().Select(show)) + ")");
            Assert.Equal("Team(HR(Documents,Tasks,Plans(Drafts)))", show(root));
        }

        [Fact]
        public void RecoveryRequestBringsBackTheFileFromTheBackupSetOfTheDateRange()
        {
            SPFeatureReceiverProperties properties;
            SPSite site = Farm(14, out properties);
            SharePointHost.AddUser(site, "corp\\ann", Read);
            BackupSetPBFile file;
            BackupSetPBList library = Library(site, out file);
            Guid backupSet = m_management.Backup(3, site, library, new Dictionary<Guid, byte[]> { { file.Id, System.Text.Encoding.ASCII.GetBytes("plan of the week") } });

            foreach (int daysBack in new[] { 7, 1 })
            {
                var output = new StringWriter();
                SharePointHost.Request(site, "corp\\ann", "dorvetro/downloadfilepage.aspx", null, output);
                var download = SharePointHost.NewPage<SSR2010.SelfServiceDownloaderPage>();
                SharePointHost.Run(download);
                SharePointHost.Call(download, "DownloadFileForRecovery", "plan.txt", file.Id, library.Id, backupSet, DateTime.Today.AddDays(-daysBack), DateTime.Today.AddDays(1));
                if (daysBack == 7) Assert.EndsWith("plan of the week", output.ToString());
                else Assert.Equal(SPHttpUtility.HtmlEncode(Resources.MSG_DOWNLOAD_FILE_NULL), ((Label)download.FindControl("ExceptionMessageLabel")).Text);
            }
        }

        [Fact]
        public void SecurityTrimmingShowsABackedUpFileOnlyToUsersWithRightsOnIt()
        {
            SPFeatureReceiverProperties properties;
            SPSite site = Farm(14, out properties);
            SPUser ann = SharePointHost.AddUser(site, "corp\\ann", Read);
            SPUser bob = SharePointHost.AddUser(site, "corp\\bob", Read);
            SharePointHost.Request(site, "corp\\ann", "dorvetro/dorvetrorecoveryselfservice.aspx", null, new StringWriter());
            BackupSetPBFile file;
            BackupSetPBList library = Library(site, out file, "corp\\ann");
            Type securityOps = typeof(Globals).Assembly.GetType("Melretro.Dorvetro.Application.SelfServiceCommon.SecurityOps");
            Type summary = typeof(Globals).Assembly.GetType("Melretro.Dorvetro.Application.SelfServiceCommon.SecurityCheckTrackingSummary");
            Func<SPUser, bool> exposed = user => (bool)securityOps.GetMethod("AreFileContentsExposed").Invoke(null,
                new[] { file, library, Guid.NewGuid(), user, Activator.CreateInstance(summary, user, site) });
            Assert.True(exposed(ann));
            Assert.False(exposed(bob));
            // With the live library gone, the check falls back to the backup.
            site.RootWeb.Lists.Delete(library.Id);
            Assert.True(exposed(ann));
        }

        [Fact]
        public void SpreadsheetsAreServedWithAFullContentType()
        {
            Assert.Equal("application/vnd.ms-excel", Globals.GetContentType("plan.xlsx"));
        }

        [Fact]
        public void DownloaderPage2010AsksAnAnonymousVisitorToSignIn()
        {
            SPFeatureReceiverProperties properties;
            SPSite site = Farm(14, out properties);
            SharePointHost.Request(site, null, "dorvetro/downloadfilepage.aspx", "Name=a.txt", new StringWriter());
            Assert.Throws<UnauthorizedAccessException>(() => SharePointHost.Run(SharePointHost.NewPage<SSR2010.SelfServiceDownloaderPage>()));
        }

        [Fact]
        public void RecoveryPage2010SearchFindsTheFilesBackedUpInTheDateRange()
        {
            SPFeatureReceiverProperties properties;
            SPSite site = Farm(14, out properties);
            SharePointHost.AddUser(site, "corp\\ann", Read);
            Globals.UpdateSelfServiceRecoveryDelegations(site, new[] { new RecoveryUserListItem { RecoveryUser = site.RootWeb.EnsureUser("corp\\ann"), RecoveryGranter = site.Owner } }.ToList());
            BackupSetPBFile file;
            BackupSetPBList library = Library(site, out file, "corp\\ann");
            m_management.Backup(3, site, library, new Dictionary<Guid, byte[]>());
            library.RootFolder.Files.Single().Name = "plan-2019.txt";
            m_management.Backup(60, site, library, new Dictionary<Guid, byte[]>());

            SharePointHost.Request(site, "corp\\ann", "dorvetro/dorvetrorecoveryselfservice.aspx", null, new StringWriter());
            var page = SharePointHost.NewPage<SSR2010.SelfServiceRecoveryPage>();
            SharePointHost.Run(page);
            var dates = (DropDownList)page.FindControl("DateFilterDropDown");
            foreach (string range in Globals.RECOVERY_DATE_RANGE_SELECTIONS) dates.Items.Add(range);
            dates.Text = Globals.RECOVERY_DATE_RANGE_SELECTIONS[1];
            SharePointHost.Call(page, "DateFilterDropDown_SelectedIndexChanged", page, EventArgs.Empty);
            ((TextBox)page.FindControl("SearchCriteriaTextBox")).Text = "plan";
            SharePointHost.Call(page, "SearchButton_Click", page, EventArgs.Empty);

            var results = (GridView)page.FindControl("SearchResultsGrid");
            Assert.True(results.Visible, ((TextBox)page.FindControl("ExceptionDetailTextbox")).Text);
            Assert.Equal(new[] { "plan.txt" }, results.Rows.Cast<GridViewRow>().Select(r => r.Cells[1].Text));
        }

        [Fact]
        public void ManagementCallsOfOnePageRunUnderItsOwnUserWhileAnotherUsersPageIsOpen()
        {
            SPFeatureReceiverProperties properties;
            SPSite site = Farm(14, out properties);
            SharePointHost.AddUser(site, "corp\\ann", Read);
            SharePointHost.AddUser(site, "corp\\bob", Read);
            BackupSetPBFile file;
            m_management.Backup(3, site, Library(site, out file, "corp\\ann"), new Dictionary<Guid, byte[]>());
            Exception failure;

            SharePointHost.Request(site, "corp\\ann", "dorvetro/dorvetrorecoveryselfservice.aspx", null, new StringWriter());
            var annsPage = new ManagementServiceInteractions(new StateBag());
            Assert.True(annsPage.TestManagementServiceConnection(out failure));
            SharePointHost.Request(site, "corp\\bob", "dorvetro/dorvetrorecoveryselfservice.aspx", null, new StringWriter());
            Assert.True(new ManagementServiceInteractions(new StateBag()).TestManagementServiceConnection(out failure));

            SharePointHost.Request(site, "corp\\ann", "dorvetro/dorvetrorecoveryselfservice.aspx", null, new StringWriter());
            annsPage.ExecuteBackupSetSearch("plan", DateTime.Today.AddDays(-7), DateTime.Today.AddDays(1), HttpContext.Current.Request.Url.Authority);
            // the backup set's objects were read for ann, not for the user of the page opened last
            Assert.Equal("corp\\ann", Melretro.Dorvetro.Application.ManagementModels.ApplicationModel.Instance.ActiveFarmConnection.Username);
        }
}
}
