/*
 * Forwards every IContentDatabaseService call to a remote implementation that Broker locates from
 * a fixed set of URIs. Callers get an instance only through GetProxy, which stores the URIs. Each
 * method then asks Broker.GetServiceInstance for a fresh service instance and makes the one
 * matching call with the same arguments. In a finally block it hands that instance to
 * Broker.CleanUpRemoteChannel. No instance is reused between calls, so calls that belong together
 * are linked only by the arguments the caller passes. Exceptions from either step reach the caller
 * unchanged.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.ContentDB.RestoreModels;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SQL;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    /// <summary>
    /// Implements the interface itself, so code that takes an IContentDatabaseService can be given
    /// this proxy in place of a local implementation.
    /// </summary>
    public class ContentDatabaseServiceBroker : IContentDatabaseService
    {
        /// <summary>
        /// These are the endpoints handed to Broker on every call. The array is kept by reference
        /// and not copied, so later changes to the caller's array affect later calls.
        /// </summary>
        private readonly Uri[] _uris;
        /// <summary>
        /// Holds the instance fetched by the most recent call. Every method assigns it at the start
        /// of its try block and passes it to cleanup in its finally block, so between calls it
        /// holds only what the last call left behind.
        /// </summary>
        IContentDatabaseService _service;

        /// <summary>
        /// This is the only way to create the proxy, since the constructor is private. No
        /// connection is made here; the URIs are first used when a method is called.
        /// </summary>
        public static IContentDatabaseService GetProxy(Uri[] uris)
        {
            return new ContentDatabaseServiceBroker(uris);
        }

        /// <summary>
        /// Convenience overload for a single endpoint. It delegates to the array overload, so both
        /// paths build the same kind of proxy.
        /// </summary>
        public static IContentDatabaseService GetProxy(Uri uri)
        {
            return GetProxy(new [] { uri });
        }

        private ContentDatabaseServiceBroker(Uri[] uris)
        {
            _uris = uris;
        }

        /// <summary>
        /// Every method below follows this pattern: fetch a new instance, forward the call, then
        /// clean up in finally.
        /// </summary>
        public byte[] GetNodeBinaryContent(string nodeId, string connectionString)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                // The remote call completes or throws before the finally block runs, so cleanup
                // never cuts off a call in progress.
                return _service.GetNodeBinaryContent(nodeId, connectionString);
            }
            finally
            {
                // Runs on both success and failure, so a failing remote call still reaches
                // cleanup.
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        /// <summary>
        /// Returns List&lt;string&gt;, while the other list calls return IList&lt;string&gt;. The
        /// proxy passes on whatever the remote side returns.
        /// </summary>
        public List<string> GetSiteCollectionsUrls(SpContentMetadata metadata)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetSiteCollectionsUrls(metadata);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public IList<string> GetTemplates(SpContentNode spNode, SpContentMetadata metadata)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetTemplates(spNode, metadata);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public IDictionary<string, string> GetLanguages()
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetLanguages();
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public IList<string> GetContentDbs(SpContentNode spNode)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetContentDbs(spNode);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public IList<ManagedPath> GetManagedPaths(SpContentNode spNode, bool loadAllManagedPaths)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetManagedPaths(spNode, loadAllManagedPaths);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public SpContentTree GetSiteCollectionsTree(SpContentMetadata metadata)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetSiteCollectionsTree(metadata);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        /// <summary>
        /// The search methods share no state in this class, and each takes its own instance. Any
        /// link between a submitted GranularSearch and the Guid passed to the later search methods
        /// is kept outside this proxy.
        /// </summary>
        public void SubmitSearchOperation(GranularSearch granularSearch)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                _service.SubmitSearchOperation(granularSearch);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public void CancelGranularSearchOperation(Guid granularSearchId)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                _service.CancelGranularSearchOperation(granularSearchId);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        /// <summary>
        /// Returns the remote answer directly. A caller that polls this method makes a new
        /// fetch-and-cleanup round trip on every call.
        /// </summary>
        public bool IsSearchOperationCompleted(Guid searchOperationId)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.IsSearchOperationCompleted(searchOperationId);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public SpContentTree GetSearchResult(Guid searchOperationId)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetSearchResult(searchOperationId);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public void DeleteGranularSearch(Guid searchOperationId)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                _service.DeleteGranularSearch(searchOperationId);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public SpContentTree GetSPGranularObjectsForUI(SpContentNode searchNode, SpContentMetadata metadata, string regex)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetSPGranularObjectsForUI(searchNode, metadata, regex);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        /// <summary>
        /// startDate and endDate are forwarded without any check of their order.
        /// </summary>
        public SpContentTree GetSsrDocumentsForSite(SpContentNode searchNode, SpContentMetadata metadata, string regex, DateTime startDate, DateTime endDate)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetSsrDocumentsForSite(searchNode, metadata, regex, startDate, endDate);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public SpContentTree GetWebApplicationsTree()
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetWebApplicationsTree();
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        /// <summary>
        /// The list comes straight from the remote instance; the proxy adds no copying or
        /// filtering.
        /// </summary>
        public List<SpContentNode> LoadNodeContent(LoadSpNodeOptions loadOptions)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.LoadNodeContent(loadOptions);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public string GetSiteUrl(SpContentNode node, SpContentMetadata metadata)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetSiteUrl(node, metadata);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public string GetLinkUrl(SpContentNode node, SpContentMetadata metadata)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetLinkUrl(node, metadata);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public SpContentNode GetMatchingNode(SpContentNode spContentNode, SpContentMetadata spContentMetadata)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetMatchingNode(spContentNode, spContentMetadata);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public string GetSiteLanguageCode(SpContentNode spContentNode, SpContentMetadata spContentMetadata)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetSiteLanguageCode(spContentNode, spContentMetadata);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        /// <summary>
        /// Takes a node id plus metadata, while GetNodeBinaryContent takes a node id plus a
        /// connection string. Both return the remote byte array as it arrives.
        /// </summary>
        public byte[] RetrieveNodeBinaryContent(string spContentNodeId, SpContentMetadata spContentMetadata)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.RetrieveNodeBinaryContent(spContentNodeId, spContentMetadata);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        /// <summary>
        /// Nothing is returned, so success is shown only by the absence of an exception.
        /// </summary>
        public void RestoreInformation(BasicRestoreModel restoreModel)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                _service.RestoreInformation(restoreModel);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public IList<string> GetOwnersList(SpContentNode spNode, SpContentMetadata contentMetadata)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetOwnersList(spNode, contentMetadata);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        /// <summary>
        /// The credentials object and the file list are forwarded as given; the proxy does not
        /// validate them before the remote call.
        /// </summary>
        public bool CheckBackupSetAccessibility(ISqlConnectionDataProvider sqlCredentials, IList<string> selectedFiles)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.CheckBackupSetAccessibility(sqlCredentials, selectedFiles);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        /// <summary>
        /// Returns the SqlValidationResult built by the remote instance, whereas
        /// CheckBackupSetAccessibility returns only a bool.
        /// </summary>
        public SqlValidationResult CheckSQLBackupSetAccessibility(ISqlConnectionDataProvider sqlCredentials,
            SQLBackupSet sqlBackupSet)
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.CheckSQLBackupSetAccessibility(sqlCredentials, sqlBackupSet);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        /// <summary>
        /// Reports the version returned by the remote instance, because it goes through the same
        /// fetch, forward and cleanup path as every other call.
        /// </summary>
        public Version GetVersion()
        {
            try
            {
                _service = Broker.GetServiceInstance<IContentDatabaseService>(_uris);
                return _service.GetVersion();
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }
    }
}
