using System;
using ConcurrentDictionary = System.Collections.Concurrent.ConcurrentDictionary<System.Guid, Melretro.Dorvetro.Shared.Service.Management.GranularSearch>;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using Melretro.Dorvetro.Framework.ContentDB;
using Melretro.Dorvetro.Framework.Restore;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.ContentDB.RestoreModels;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SQL;
using Microsoft.SharePoint.Administration;
using Logger = Melretro.Dorvetro.Shared.Logger;

namespace Melretro.Dorvetro.Service.Backup.Partial.Service
{
    /// <summary>
    /// Browses, searches and restores from mounted content databases: the source side is read from the
    /// database (SQL and the framework's database adapter), the target side from the farm this service runs in.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = Int32.MaxValue)]
    internal sealed class ContentDatabaseService : ServiceBase, IContentDatabaseService
    {
        private static readonly ConcurrentDictionary searches = new ConcurrentDictionary();

        #region Mounted content database (source)

        private static List<T> Query<T>(SpContentMetadata metadata, string sql, Func<SqlDataReader, T> read, params SqlParameter[] parameters)
        {
            var rows = new List<T>();
            using (var connection = SharedHelper.BackupSQLConnection(metadata.ServerName, metadata.UserName, metadata.Password, metadata.Database))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(read(reader));
            }
            return rows;
        }

        public List<string> GetSiteCollectionsUrls(SpContentMetadata metadata)
        {
            return Query(metadata, "SELECT FullUrl FROM Webs WHERE ParentWebId IS NULL ORDER BY FullUrl", r => "/" + r.GetString(0));
        }

        public SpContentTree GetSiteCollectionsTree(SpContentMetadata metadata)
        {
            var root = new SpContentNode(metadata.Database, metadata.Database, true, SpContentType.ContentDb);
            foreach (var url in GetSiteCollectionsUrls(metadata))
                root.AddNode(new SpContentNode(url, url, true, SpContentType.SiteCollection) { ParentWebUrl = url, Path = string.Empty });
            return new SpContentTree(root, 0, metadata.Id);
        }

        public IList<string> GetTemplates(SpContentNode spNode, SpContentMetadata metadata)
        {
            return Query(metadata, "SELECT DISTINCT WebTemplate, ProvisionConfig FROM Webs", r => r.GetInt32(0) + "#" + r.GetValue(1));
        }

        public string GetSiteLanguageCode(SpContentNode spContentNode, SpContentMetadata spContentMetadata)
        {
            return Query(spContentMetadata, "SELECT Language FROM Webs WHERE FullUrl = @url",
                r => r.GetValue(0).ToString(), new SqlParameter("@url", SiteRelative(GetSiteUrl(spContentNode, spContentMetadata)))).FirstOrDefault();
        }

        public IList<string> GetOwnersList(SpContentNode spNode, SpContentMetadata contentMetadata)
        {
            return SpObjectLoader.Instance.GetOwnersList(SpObjectLoader.Instance.GetWebNode(spNode, contentMetadata).XML);
        }

        public byte[] GetNodeBinaryContent(string nodeId, string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand("SELECT TOP 1 Content FROM AllDocStreams WHERE Id = @id", connection))
            {
                command.Parameters.AddWithValue("@id", new Guid(nodeId));
                connection.Open();
                return command.ExecuteScalar() as byte[];
            }
        }

        public byte[] RetrieveNodeBinaryContent(string spContentNodeId, SpContentMetadata spContentMetadata)
        {
            return Query(spContentMetadata, "SELECT TOP 1 Content FROM AllDocStreams WHERE Id = @id",
                r => r.GetValue(0) as byte[], new SqlParameter("@id", new Guid(spContentNodeId))).FirstOrDefault();
        }

        public SpContentTree GetSPGranularObjectsForUI(SpContentNode searchNode, SpContentMetadata metadata, string regex)
        {
            return SearchDocuments(searchNode, metadata, regex, null, null);
        }

        public SpContentTree GetSsrDocumentsForSite(SpContentNode searchNode, SpContentMetadata metadata, string regex, DateTime startDate, DateTime endDate)
        {
            return SearchDocuments(searchNode, metadata, regex, startDate, endDate);
        }

        // Current documents below the search node whose name matches the expression, optionally modified in a period.
        private SpContentTree SearchDocuments(SpContentNode searchNode, SpContentMetadata metadata, string regex, DateTime? start, DateTime? end)
        {
            var pattern = new Regex(string.IsNullOrEmpty(regex) ? ".*" : regex, RegexOptions.IgnoreCase);
            var root = searchNode.Clone();
            var sql = "SELECT Id, DirName, LeafName, TimeLastModified FROM AllDocs WHERE IsCurrentVersion = 1 AND Type = 0 AND DeleteTransactionId = 0x AND DirName LIKE @under + '%'" +
                      (start.HasValue ? " AND TimeLastModified BETWEEN @start AND @end" : "");
            var parameters = new List<SqlParameter> { new SqlParameter("@under", SiteRelative(searchNode.ParentWebUrl ?? searchNode.Id)) };
            if (start.HasValue)
            {
                parameters.Add(new SqlParameter("@start", start.Value));
                parameters.Add(new SqlParameter("@end", end.Value));
            }
            foreach (var node in Query(metadata, sql, r => new SpContentNode(r.GetGuid(0).ToString(), r.GetString(2), true, SpContentType.File,
                         modifiedDate: r.GetDateTime(3)) { Path = r.GetString(1) + "/" + r.GetString(2) }, parameters.ToArray()))
            {
                if (pattern.IsMatch(node.DisplayName))
                    root.AddNode(node);
            }
            return new SpContentTree(root, 0, metadata.Id);
        }

        public List<SpContentNode> LoadNodeContent(LoadSpNodeOptions loadOptions)
        {
            var node = loadOptions.Node;
            if (!node.ContentFromDb)
                return LoadFarmNodeContent(node);
            var frameworkNode = SpObjectLoader.Instance.GetFrameworkNode(node, loadOptions.Metadata);
            return (frameworkNode.Children ?? Enumerable.Empty<Brabefen.Explorer.Node>())
                .Select(c => loadOptions.CreateSpContentNode(c.DisplayUrl ?? c.Url, c.DisplayName,
                    c is Brabefen.Explorer.Folder ? SpContentType.List : SpContentType.ListItem))
                .ToList();
        }

        public string GetSiteUrl(SpContentNode node, SpContentMetadata metadata)
        {
            return node.IsSiteCollection || node.IsWeb ? node.Id : node.ParentWebUrl;
        }

        public string GetLinkUrl(SpContentNode node, SpContentMetadata metadata)
        {
            if (!string.IsNullOrEmpty(node.UrlLink))
                return node.UrlLink;
            var site = GetSiteUrl(node, metadata) ?? string.Empty;
            return string.IsNullOrEmpty(node.Path) ? site : site.TrimEnd('/') + "/" + node.Path.TrimStart('/');
        }

        private static string SiteRelative(string url)
        {
            Uri absolute;
            var path = Uri.TryCreate(url, UriKind.Absolute, out absolute) ? absolute.AbsolutePath : (url ?? string.Empty);
            return path.Trim('/');
        }

        #endregion

        #region Granular search

        public void SubmitSearchOperation(GranularSearch granularSearch)
        {
            granularSearch.State = OperationStatusCode.InProgress;
            granularSearch.StartTime = DateTime.UtcNow;
            searches[granularSearch.Id] = granularSearch;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var result = SearchDocuments(granularSearch.SearchNode, granularSearch.Metadata, granularSearch.Regex,
                        granularSearch.StartTimeParameter, granularSearch.EndTimeParameter ?? DateTime.MaxValue);
                    if (granularSearch.State == OperationStatusCode.InProgress)
                    {
                        granularSearch.Result = result;
                        granularSearch.State = OperationStatusCode.Success;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("The granular search failed.", ex);
                    granularSearch.State = OperationStatusCode.Failed;
                }
                granularSearch.EndTime = DateTime.UtcNow;
            });
        }

        public void CancelGranularSearchOperation(Guid granularSearhId)
        {
            GranularSearch search;
            if (searches.TryGetValue(granularSearhId, out search) && search.State == OperationStatusCode.InProgress)
                search.State = OperationStatusCode.Aborted;
        }

        public bool IsSearchOperationCompleted(Guid searchOperationId)
        {
            GranularSearch search;
            return !searches.TryGetValue(searchOperationId, out search) || search.State != OperationStatusCode.InProgress;
        }

        public SpContentTree GetSearchResult(Guid searchOperationId)
        {
            GranularSearch search;
            return searches.TryGetValue(searchOperationId, out search) ? search.Result : null;
        }

        public void DeleteGranularSearch(Guid searchOperationId)
        {
            GranularSearch search;
            searches.TryRemove(searchOperationId, out search);
        }

        #endregion

        #region Farm (target)

        private static IEnumerable<SPWebApplication> WebApplications
        {
            get { return SPWebService.ContentService == null ? Enumerable.Empty<SPWebApplication>() : SPWebService.ContentService.WebApplications; }
        }

        public SpContentTree GetWebApplicationsTree()
        {
            var farm = new SpContentNode(SPFarm.Local == null ? string.Empty : SPFarm.Local.Id.ToString(), "Farm", false, SpContentType.Farm);
            foreach (var application in WebApplications)
                farm.AddNode(new SpContentNode(application.Name, application.Name, false, SpContentType.WebApplication));
            return new SpContentTree(farm, SPFarm.Local == null ? 0 : SPFarm.Local.BuildVersion.Major, Guid.Empty);
        }

        private static List<SpContentNode> LoadFarmNodeContent(SpContentNode node)
        {
            if (node.IsWebApplication)
            {
                var application = WebApplications.FirstOrDefault(a => a.Name == node.Id);
                return application == null ? new List<SpContentNode>() : application.Sites
                    .Select(s => new SpContentNode(s.Url, s.Url, false, SpContentType.SiteCollection) { ParentWebUrl = s.Url }).ToList();
            }
            using (var site = new Microsoft.SharePoint.SPSite(node.Id))
            using (var web = site.OpenWeb())
                return web.Lists.Cast<Microsoft.SharePoint.SPList>()
                    .Select(l => new SpContentNode(l.Title, l.Title, false, SpContentType.List) { ParentWebUrl = site.Url, Path = l.Title }).ToList();
        }

        public SpContentNode GetMatchingNode(SpContentNode spContentNode, SpContentMetadata spContentMetadata)
        {
            try
            {
                using (var site = new Microsoft.SharePoint.SPSite(GetLinkUrl(spContentNode, spContentMetadata)))
                    return new SpContentNode(site.Url, site.Url, false, SpContentType.SiteCollection) { ParentWebUrl = site.Url };
            }
            catch (System.IO.FileNotFoundException)
            {
                return null;
            }
        }

        public IList<string> GetContentDbs(SpContentNode spNode)
        {
            var application = WebApplications.FirstOrDefault(a => a.Name == spNode.Id);
            return application == null ? new List<string>() : application.ContentDatabases.Select(d => d.Name).ToList();
        }

        // The web application's paths: "/" explicitly, and the first segment of its other site collections as wildcards.
        public IList<ManagedPath> GetManagedPaths(SpContentNode spNode, bool loadAllManagedPaths)
        {
            var paths = new List<ManagedPath> { new ManagedPath(false, "/") };
            var application = WebApplications.FirstOrDefault(a => a.Name == spNode.Id);
            if (application != null)
                foreach (var segment in application.Sites.Select(s => SiteRelative(s.Url).Split('/')[0]).Where(s => s.Length > 0 && !s.Contains(".")).Distinct())
                    paths.Add(new ManagedPath(true, "/" + segment + "/"));
            return paths;
        }

        public IDictionary<string, string> GetLanguages()
        {
            var culture = CultureInfo.InstalledUICulture;
            return new Dictionary<string, string> { { culture.LCID.ToString(), culture.DisplayName } };
        }

        public void RestoreInformation(BasicRestoreModel restoreModel)
        {
            var messages = new List<OperationMessage>();
            SPRestoreEngine.Instance.SaveRestoreRequest(restoreModel, messages);
            if (messages.Any(m => m.MessageLevel == OperationMessageLevel.Error))
                throw new PBException(string.Join(Environment.NewLine, messages.Select(m => m.MessageText)));
        }

        #endregion

        #region Backup files

        public bool CheckBackupSetAccessibility(ISqlConnectionDataProvider sqlConnectionDataProvider, IList<string> selectedFiles)
        {
            return SQLHelper.ValidateFileAccessibility(sqlConnectionDataProvider, selectedFiles);
        }

        public SqlValidationResult CheckSQLBackupSetAccessibility(ISqlConnectionDataProvider sqlConnectionDataProvider, SQLBackupSet sqlBackupSet)
        {
            bool useStagingPath;
            return SQLHelper.ValidateFileAccessibility(sqlConnectionDataProvider, sqlBackupSet, out useStagingPath)
                ? new SqlValidationResult(sqlBackupSet, useStagingPath)
                : null;
        }

        #endregion
    }
}
