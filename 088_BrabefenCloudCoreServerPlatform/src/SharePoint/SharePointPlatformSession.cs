/*
 * Implements a SharePoint Online session that lists, searches and recycles items through the
 * SharePoint client object model. Each public operation opens an OperationScope for the web that
 * owns its target, using GetSiteOperationScopeByResourceUrl. The helpers then read
 * OperationScope.Current.ClientContext, so they must run inside such a scope. Enumeration
 * dispatches on the container's runtime type and ResourceType, and search walks lists recursively
 * through subsites. Deletion groups entries by their owning web, recycles each group in one batch,
 * and reports per-item success through IsDeleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Platform.OneDrive.Mappers;
using Brabefen.Cloud.Core.Server.Platform.SharePoint.Common;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Metrics;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint
{
    public class SharePointPlatformSession : SharePointCommonPlatformSession
    {
        public SharePointPlatformSession(ICoreServiceFactory factory, IMetricServiceClient metricClient)
            : this(factory.GetRetryFactory(), factory.GetConnectionManager(), factory.GetConnectionManager(), 
                  factory.GetConfigurationManager(), metricClient, new RequestHandler(), factory.GetTraceEventProvider("PlatformComponent"))
        {
        }
        public SharePointPlatformSession(IRetryFactory retryFactory, ICloudConnectionRepository connectionManager, ICloudConnectionIssuerRepository issuerManager
            ,IConfigurationManager configManager, IMetricServiceClient metricClient, IRequestHandler handler, ITraceEventProvider logger) 
            : base(retryFactory, connectionManager, issuerManager, configManager, metricClient, handler, logger)
        {
            // A separate platform instance is built from exactly the same dependencies as this
            // session.
            _platform = new SharePointPlatform(retryFactory, logger, connectionManager, issuerManager, configManager, metricClient, handler);

            // The mappers turn client-object-model items, lists and webs into core locations, each
            // stamped with this session's PlatformType and the matching OneDrive resource type.
            _fileMapper = new FileFromOneDriveListItem(this.PlatformType, PlatformResourceType.OneDriveFile);
            _fileMapperFromFile = new FileFromOneDriveFile(this.PlatformType, PlatformResourceType.OneDriveFile);
            _folderMapper = new FolderFromOneDriveListItem(this.PlatformType, PlatformResourceType.OneDriveFolder);
            _listMapper = new FolderFromSharePointList(this.PlatformType, PlatformResourceType.OneDriveLibrary);
            _webMapper = new FolderFromSharePointWeb(this.PlatformType, PlatformResourceType.OneDriveWeb);
            _platformSecurityPrincipalMapper = new PlatformSecurityPrincipalFromRoleAssignment();
        }

        public override Brabefen.Cloud.Core.Interfaces.Constants.PlatformType PlatformType => Brabefen.Cloud.Core.Interfaces.Constants.PlatformType.SharePointOnline;

        public override async Task<IList<ILocation>> EnumerateResourceAsync(ILocation container = null, int limit = -1)
        {
            // A null _cn means the session was never opened, and the scope built below needs the
            // connection.
            if (_cn == null)
            {
                throw new InvalidOperationException(
                    "Session is not in Opened state. Please use OpenAsync method before calling this one");
            }
            // Default contain to OneDrive Site Root
            if (container == null)
            {
                // The default container carries only a ResourceType, which routes it into the web
                // branch so the scoped web's subsites and lists are returned.
                container = new CloudFolder
                {
                    ResourceType = PlatformResourceType.OneDriveWeb
                };
            }

            // The scope is not held in a variable; helpers reach it through
            // OperationScope.Current, and it is disposed when the block ends.
            using (GetSiteOperationScopeByResourceUrl(container.Id))
            {
                IList<ILocation> results = null;
                try
                {
                    // A container matching none of the three types leaves results null, and null
                    // is returned.
                    if (container is CloudFolder) //ResourceType: OD, OL, OF, OW
                    {
                        if (container.ResourceType.Equals(PlatformResourceType.OneDriveWeb))
                        {
                            results = EnumerateWebAsync(container, limit);
                        }
                        else
                        {
                            results = EnumerateFolder(container, limit);
                        }
                    }
                    else if (container is CloudUser) //ResourceType: SP
                    {
                        results = await this.EnumerateUsersAsync(limit, true);
                    }
                    else if (container is CloudFileVersion)
                    {
                        // The version container is stamped with this session's platform before its
                        // versions are listed.
                        container.Platform = PlatformType;
                        results = EnumerateFileVersions(container, limit);
                    }
                }
                catch (Exception e)
                {
                    // Errors are traced and then rethrown with their original stack trace.
                    _logger.TraceError(e);
                    throw;
                }

                


                return results;
            }
        }

        

        /// <summary>
        /// Unlike EnumerateResourceAsync, this method does not check _cn before building the scope.
        /// </summary>
        public override async Task<IContinuableList<ILocation>> EnumerateResourceWithContinuationAsync(ILocation container = null, int limit = -1
            , string continuationToken = "")
        {
            // Default contain to OneDrive Site Root
            if (container == null)
            {
                container = new CloudFolder
                {
                    ResourceType = PlatformResourceType.OneDriveWeb
                };
            }

            using (GetSiteOperationScopeByResourceUrl(container.Id))
            {
                IContinuableList<ILocation> results = null;
                try
                {
                    if (container is CloudFolder) //ResourceType: OD, OL, OF, OW
                    {
                        if (container.ResourceType.Equals(PlatformResourceType.OneDriveWeb))
                        {
                            // Web listing ignores the token and returns everything with a null
                            // ContinuationToken, so callers receive a single page.
                            results = EnumerateWebAsync(container, limit, continuationToken);
                        }
                        else
                        {
                            results = await EnumerateFolderAsync(container, limit, continuationToken);
                        }
                    }
                    else if (container is CloudUser) //ResourceType: SP
                    {
                        throw new NotImplementedException();
                    }
                    //Not implemented
                    else if (container is CloudFileVersion)
                    {
                        throw new NotImplementedException();
                    }
                }
                catch (Exception e)
                {
                    _logger.TraceError(e);
                    throw;
                }
                return results;
            }
        }

        public override Task<IContinuableList<ILocation>> EnumerateTrashedItemsAsync(CancellationToken cancellationToken, ILocation container = null,
            int pageSize = -1, string continuationToken = "")
        {
            throw new NotImplementedException();
        }

        public override async Task<IList<ILocation>> SearchResourceAsync(string searchText, ILocation container = null, int limit = -1)
        {
            IQueryOptions queryoptions = FilterBuilder.QueryOptions();
            // FileLeafRef is the SharePoint field that holds an item's file or folder name, so the
            // search matches names that contain the text.
            queryoptions.Where = FilterBuilder.Contains("FileLeafRef", searchText);

            return await SearchResourceAsync(queryoptions, container, limit).ConfigureAwait(false);
        }
        public override async Task<IList<ILocation>> SearchResourceAsync(IQueryOptions query, ILocation container = null, int limit = -1)
        {
            Guard.ArgumentNotNull(query, nameof(query));

            var searchResults = new List<ILocation>();
            // A null container yields an empty URL, which skips site resolution and opens a scope
            // with an empty site URL.
            using (GetSiteOperationScopeByResourceUrl(container?.Id ?? string.Empty))
            {
                // Lists are fetched lazily, web by web, so breaking out of this loop also stops
                // queries against deeper subsites.
                foreach (var list in EnumerateLibraries(OperationScope.Current.ClientContext.Web))
                {
                    IList<ILocation> results;
                    // The prefix test lowercases both sides; an Id of /sites/a/Docs/x matches a
                    // list whose RootFolder is /sites/a/Docs.
                    if (container != null && container.Id.ToLower().StartsWith(list.RootFolder.ServerRelativeUrl.ToLower()))
                    {
                        // The matching list is searched only under the container path and the loop
                        // stops; results already gathered from lists visited earlier stay in the
                        // output.
                        results = GetSearchResultFromList(list, query, limit, container.Id);
                        searchResults.AddRange(results);
                        break;
                    }
                    else
                    {
                        // Each list gets only the remaining budget: with limit 10 and 7 found, the
                        // next call asks for 3. With limit -1 the budget goes negative (-1 - 7 =
                        // -8), and the equality check below never matches, so every list is
                        // searched.
                        IList<ILocation> results1 = GetSearchResultFromList(list, query, limit - searchResults.Count, string.Empty);
                        searchResults.AddRange(results1);
                        if (searchResults.Count == limit)
                        {
                            break;
                        }
                    }
                }
            }
            return searchResults;
        }

        /// <summary>
        /// Recycles the entries site by site and returns them, each flagged by IsDeleted; a failure
        /// in one site's batch does not stop the remaining sites.
        /// </summary>
        public override async Task<List<ILocation>> DeleteResourceAsync(List<ILocation> entries)
        {
            try
            {
                var listItemsToDelete = new List<Microsoft.SharePoint.Client.ListItem>();
                // Group entries by SiteUrl

                var entriesGrouping = new List<KeyValuePair<string, ILocation>>();
                using (var scope2 = GetSiteOperationScopeByResourceUrl(string.Empty))
                {
                    // Each Id is resolved against the root scope's URL, so a server-relative Id
                    // keeps that URL's scheme and host; ResourceUrl is overwritten on the caller's
                    // objects.
                    var rootUri = new Uri(scope2.ClientContext.Url);
                    foreach (var location in entries)
                    {
                        location.ResourceUrl = new Uri(rootUri, location.Id).ToString();
                        // WebUrlFromFolderUrlDirect asks the server which web owns the URL, one
                        // call per entry, and that web URL becomes the grouping key.
                        var uri = Microsoft.SharePoint.Client.Web.WebUrlFromFolderUrlDirect(scope2.ClientContext, new Uri(location.ResourceUrl));
                        entriesGrouping.Add(new KeyValuePair<string, ILocation>(uri.ToString(), location));
                    }
                }

                // Every pair in a group shares the key, so g.First().Key is simply the group's
                // site URL.
                var groupedEntries = from x in entriesGrouping group x by x.Key into g select new
                {
                    siteUrl = g.First().Key,
                    items = g.Select(y => y.Value).ToList()
                };

                // Clear entries to make sure nothing is left in them
                entries.Clear();

                // Delete items from each site
                foreach (var info in groupedEntries)
                {
                    try
                    {
                        // The list is reused across sites, so it is emptied before each batch.
                        listItemsToDelete.Clear();

                        // Each site gets its own scope, using the session's retry policy in
                        // _retry.
                        using (var scope = new OperationScope(_retryFactory, _cn, _retry, info.siteUrl))
                        {
                            foreach (ILocation loc in info.items)
                            {
                                // This only queues the lookup in the client context; nothing is
                                // sent until ExecuteQuery.
                                listItemsToDelete.Add(scope.ClientContext.Web.GetListItemUsingPath(Microsoft.SharePoint.Client.ResourcePath.FromDecodedUrl(loc.ResourceUrl)));
                            }

                            foreach (Microsoft.SharePoint.Client.ListItem li in listItemsToDelete)
                            {
                                // Recycle moves the item to the recycle bin rather than deleting
                                // it permanently, and it is also only queued.
                                li.Recycle();
                            }

                            // Lookups and recycles for the whole site go to the server in one
                            // batched request, retried through _retry.
                            _retry.Execute(() => scope.ClientContext.ExecuteQuery());

                            // Mark items as deleted
                            info.items.ForEach(x => x.IsDeleted = true);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.TraceError(e);
                        // Only this site's batch is affected: its items are flagged as not deleted
                        // and the loop moves on to the next site.
                        info.items.ForEach(x => x.IsDeleted = false);
                    }
                    // Entries are re-added group by group, so the output order can differ from the
                    // input order.
                    entries.AddRange(info.items);
                }

                // Task.FromResult wraps an already computed list; the method does no asynchronous
                // work.
                return await Task.FromResult(entries).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.TraceError(e);
                throw;
            }
        }

        public override Task<ILocation> RequestQuotaInfoAsync(string id)
        {
            throw new NotImplementedException();
        }

        public override Task<IList<ILocation>> EnumerateUsersAsync(int limit = -1, bool fetchActiveOnly = true)
        {
            throw new NotImplementedException();
        }

        public override Task<ILocation> RequestUserResourceAsync(string id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Depth-first: yields the lists loaded for this web, then recurses into each subsite. A
        /// level's queries run only when iteration reaches it, so a caller that stops early never
        /// loads deeper webs.
        /// </summary>
        private IEnumerable<Microsoft.SharePoint.Client.List> EnumerateLibraries(Microsoft.SharePoint.Client.Web web)
        {
            var lists = GetDocLibsFromWeb(web);
            foreach (Microsoft.SharePoint.Client.List list in lists)
            {
                yield return list;
            }

            var sites = GetSitesFromWeb(web);
            foreach (var site in sites)
            {
                foreach (var list in EnumerateLibraries(site))
                {
                    yield return list;
                }
            }
        }

        /// <summary>
        /// Parent and limit are not used; the web of the current scope is listed, with subsites
        /// first and then its lists, each mapped to a core location.
        /// </summary>
        protected IList<ILocation> EnumerateWebAsync(ILocation parent, int limit)
        {
            IList<ILocation> results = new List<ILocation>();

            //ResourceType: OW
            var webs = GetSitesFromWeb(OperationScope.Current.ClientContext.Web);
            foreach (var w in webs)
            {
                ILocation child = MapToCore(w);
                results.Add(child);
            }

            //ResourceType: OL
            var docLibs = GetDocLibsFromWeb(OperationScope.Current.ClientContext.Web);
            foreach (var l in docLibs)
            {
                ILocation child = MapToCore(l);
                results.Add(child);
            }

            return results;
        }

        /// <summary>
        /// Produces the same listing as the two-argument overload; the token is unused, and the
        /// null ContinuationToken marks this as the last page.
        /// </summary>
        protected IContinuableList<ILocation> EnumerateWebAsync(ILocation parent, int limit, string continuationToken)
        {
            IList<ILocation> results = new List<ILocation>();

            //ResourceType: OW
            var webs = GetSitesFromWeb(OperationScope.Current.ClientContext.Web);
            foreach (var w in webs)
            {
                ILocation child = MapToCore(w);
                results.Add(child);
            }

            //ResourceType: OL
            var docLibs = GetDocLibsFromWeb(OperationScope.Current.ClientContext.Web);
            foreach (var l in docLibs)
            {
                ILocation child = MapToCore(l);
                results.Add(child);
            }

            return new CloudResources<ILocation>
            {
                Resources = results,
                ContinuationToken = null
            };
        }

        /// <summary>
        /// Loads only the listed web properties in one retried round trip; the collection returned
        /// is the same object that the load filled.
        /// </summary>
        private Microsoft.SharePoint.Client.WebCollection GetSitesFromWeb(Microsoft.SharePoint.Client.Web web)
        {
            Microsoft.SharePoint.Client.WebCollection webs = web.Webs;
            _retry.Execute(() =>
            {
                OperationScope.Current.ClientContext.Load(webs, iDocWebs => iDocWebs.Include(w => w.Created, w => w.Title, w => w.Id, w => w.LastItemModifiedDate, w => w.ServerRelativeUrl, w => w.Url));
                OperationScope.Current.ClientContext.ExecuteQuery();
            });
            return webs;
        }

        /// <summary>
        /// RootFolder.ServerRelativeUrl is loaded here because the search prefix test reads it.
        /// </summary>
        private Microsoft.SharePoint.Client.ListCollection GetDocLibsFromWeb(Microsoft.SharePoint.Client.Web web)
        {
            Microsoft.SharePoint.Client.ListCollection webLists = web.Lists;
            _retry.Execute(() =>
            {
                OperationScope.Current.ClientContext.Load(webLists, iDocLists => iDocLists.Include(l => l.BaseType, l => l.BaseTemplate, l => l.Id,l => l.Description, l => l.LastItemModifiedDate, l => l.Title, l => l.RootFolder.ServerRelativeUrl, l => l.Hidden));
                OperationScope.Current.ClientContext.ExecuteQuery();
            });

            return webLists;
        }

        /// <summary>
        /// Returns a new scope that the caller must dispose. An empty id or "0" skips resolution
        /// and yields a scope with an empty site URL.
        /// </summary>
        internal override OperationScope GetSiteOperationScopeByResourceUrl(string resourceUrl)
        {
            string siteUrl = string.Empty;
            if (!string.IsNullOrEmpty(resourceUrl) && !(resourceUrl.Equals("0")))
            {
                var connectionUri = new Uri(_cn.ResourceUri);
                // A relative id is resolved against the connection's ResourceUri; an absolute id
                // replaces that URI entirely.
                var absoluteUrl = new Uri(connectionUri, resourceUrl);

                // A temporary scope on _targetUrl supplies the ClientContext for the lookup and is
                // disposed before the returned scope is created.
                using (new OperationScope(_retryFactory, _cn, _retry, _targetUrl))
                {
                    try
                    {
                        _retry.Execute(() => siteUrl = Microsoft.SharePoint.Client.Web.WebUrlFromFolderUrlDirect(OperationScope.Current.ClientContext, absoluteUrl).ToString());
                    }
                    catch (Exception e)
                    {
                        // A WebException whose message contains "400" is reported as
                        // NameTooLongConflict; any other error propagates unchanged.
                        if (e is System.Net.WebException && e.Message.Contains("400"))
                        {
                            throw new NameTooLongConflict();
                        }
                        throw;
                    }
                }
            }

            return new OperationScope(_retryFactory, _cn, _retry, siteUrl);
        }

    }
}
