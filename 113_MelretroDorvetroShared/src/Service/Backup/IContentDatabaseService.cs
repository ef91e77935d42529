/*
 * Declares the WCF contract for browsing, searching and restoring SharePoint content held in
 * content databases. Most operations take an SpContentNode, which says where in the content tree
 * to look, and an SpContentMetadata, which says which source to read. They answer with
 * SpContentTree results, node lists, strings or raw bytes. Submitting a granular search returns
 * nothing, so the completion check, result, cancel and delete calls can name that search only by a
 * Guid the caller must already hold.
 */
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Partial;
using System.Collections.Generic;
using System.ServiceModel;
using Melretro.Dorvetro.Shared.SQL;
using Melretro.Dorvetro.Shared.Service.Management;
using System;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    /// <summary>
    /// SqlConnectionBuilder is listed as a known type because the two accessibility checks declare
    /// an ISqlConnectionDataProvider parameter. The data contract serializer cannot send an
    /// argument typed as an interface unless the concrete type carried is registered.
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(SqlConnectionBuilder))]
    public interface IContentDatabaseService : IServiceBase
    {
        [OperationContract]
        List<string> GetSiteCollectionsUrls(SpContentMetadata metadata);

        [OperationContract]
        IList<string> GetTemplates(SpContentNode spNode, SpContentMetadata metadata);

        [OperationContract]
        IDictionary<string, string> GetLanguages();

        [OperationContract]
        IList<string> GetContentDbs(SpContentNode spNode);

        [OperationContract]
        IList<ManagedPath> GetManagedPaths(SpContentNode spNode, bool loadAllManagedPaths);

        [OperationContract]
        SpContentTree GetSiteCollectionsTree(SpContentMetadata metadata);

        /// <summary>
        /// The call is void, so the tree is not returned here. It is read later through
        /// GetSearchResult, with IsSearchOperationCompleted checked under the same Guid.
        /// </summary>
        [OperationContract]
        void SubmitSearchOperation(GranularSearch granularSearch);

        [OperationContract]
        void CancelGranularSearchOperation(Guid granularSearhId);

        [OperationContract]
        bool IsSearchOperationCompleted(Guid searchOperationId);

        [OperationContract]
        SpContentTree GetSearchResult(Guid searchOperationId);

        [OperationContract]
        void DeleteGranularSearch(Guid searchOperationId);

        /// <summary>
        /// The regex string is passed through as text, so any pattern errors can only surface
        /// inside the service.
        /// </summary>
        [OperationContract]
        SpContentTree GetSPGranularObjectsForUI(SpContentNode searchNode, SpContentMetadata metadata, string regex);

        [OperationContract]
        SpContentTree GetSsrDocumentsForSite(SpContentNode searchNode, SpContentMetadata metadata, string regex, DateTime startDate, DateTime endDate);

        [OperationContract]
        SpContentTree GetWebApplicationsTree();

        [OperationContract]
        List<SpContentNode> LoadNodeContent(LoadSpNodeOptions loadOptions);

        [OperationContract]
        void RestoreInformation(ContentDB.RestoreModels.BasicRestoreModel restoreModel);

        [OperationContract]
        SpContentNode GetMatchingNode(SpContentNode spContentNode, SpContentMetadata spContentMetadata);

        [OperationContract]
        string GetSiteLanguageCode(SpContentNode spContentNode, SpContentMetadata spContentMetadata);

        /// <summary>
        /// Takes the node id and a connection string directly. RetrieveNodeBinaryContent reaches
        /// comparable bytes from SpContentMetadata instead, so use that overload when only metadata
        /// is at hand.
        /// </summary>
        [OperationContract]
        byte[] GetNodeBinaryContent(string nodeId, string connectionString);

        [OperationContract]
        string GetSiteUrl(SpContentNode node, SpContentMetadata metadata);

        [OperationContract]
        string GetLinkUrl(SpContentNode node, SpContentMetadata metadata);

        [OperationContract]
        byte[] RetrieveNodeBinaryContent(string spContentNodeId, SpContentMetadata spContentMetadata);

        [OperationContract]
        IList<string> GetOwnersList(SpContentNode spNode, SpContentMetadata contentMetadata);

        /// <summary>
        /// Check that the selected backup set is valid; check connection to the server and integrity of the files on disk.
        /// </summary>
        /// <returns>True if the selected backup set is valid.  False if the files are not valid.</returns>
        [OperationContract]
        bool CheckBackupSetAccessibility(ISqlConnectionDataProvider sqlConnectionDataProvider, IList<string> selectedFiles);

        /// <summary>
        /// Check that the selected backup set is valid; check for any missing backup files.
        /// </summary>
        [OperationContract]
        SqlValidationResult CheckSQLBackupSetAccessibility(ISqlConnectionDataProvider sqlConnectionDataProvider, SQLBackupSet sqlBackupSet);
    }
}
