/*
 * Runs a granular restore. For each source SpContentTree in the model, it either recreates a
 * host-named site collection in place and pastes its content, or pastes the selected list items,
 * lists, folders, sites and site collections onto the model's target node. Each selected node
 * becomes a framework Node twice: the source is loaded from the backup metadata and the target is
 * fetched fresh from the farm. The paste action is then tuned from the model, and a Job is stored
 * in the job history and submitted to a Runner under elevated privileges. Failures are caught per
 * tree or per node and go into operationMessages, so one bad element does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Melretro.Dorvetro.Framework.ContentDB;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.ContentDB.RestoreModels;
using Melretro.Dorvetro.Shared.Encryption;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Utils;
using Brabefen;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Interfaces;
using Brabefen.Licensing;
using Brabefen.Permissions;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Actions;
using Brabefen.SharePoint.Actions.Migration;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Adapters.OM;
using Brabefen.SharePoint.Adapters.UnattachedDb;
using Brabefen.SharePoint.Options;
using Brabefen.SharePoint.Options.Migration;
using Brabefen.Core;
using Brabefen.DataStructures.Generic;
using Brabefen.Jobs;
using Brabefen.Logger;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Node = Brabefen.Explorer.Node;
using SPSite = Brabefen.SharePoint.SPSite;
using SPWeb = Brabefen.SharePoint.SPWeb;
using SPFolder = Brabefen.SharePoint.SPFolder;
using SPServer = Brabefen.SharePoint.SPServer;
using Log = Melretro.Dorvetro.Shared.Logger;

namespace Melretro.Dorvetro.Framework.Restore
{
    internal sealed class PasteSpObjectOptions
    {
        public static Func<string, string> CreateHostNamedSiteCollection;
        private static readonly PasteSpObjectOptions _instance;

        /// <summary>
        /// Repeats the ApplicationData setup so it holds even when this class is reached before
        /// SPRestoreEngine.
        /// </summary>
        static PasteSpObjectOptions()
        {
            _instance = new PasteSpObjectOptions();
            SPSecurity.RunWithElevatedPrivileges(
                delegate
                {
                    ApplicationData.MainAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                    ApplicationData.IsWeb = true;
                });
        }

        public static PasteSpObjectOptions Instance
        {
            get { return _instance; }
        }

        private PasteSpObjectOptions()
        {

        }

        /// <summary>
        /// Throws InvalidParameterException when source or target is missing. Otherwise each tree
        /// is restored inside its own try, so a failing tree is only counted and reported.
        /// </summary>
        public void Execute(BasicRestoreModel model, List<OperationMessage> operationMessages)
        {
            var source = model.Source;
            var target = model.TargetNode;

            if ((source == null) || (target == null))
                throw new InvalidParameterException(LocalizedStrings.Invalid_Parmeters_For_Restore);

            Melretro.Dorvetro.Shared.Logger.Instance.Info("Starting the granular restore request.");
            int cont = 0;
            CdbRestoreProgress.progress = 0;
            // The loop body runs only when source has items, so total is never zero in the
            // division below.
            int total = source.Count;
            int errors = 0;
            foreach (var spContentTree in source)
            {
                cont++;
                try
                {
                    // A null tree or a tree without a root throws here, inside the try, and is
                    // counted as an error with the generic message.
                    if (isAHNSCInPlaceRestore(spContentTree, model))
                        RestoreAHostNamedSiteCollections(model, operationMessages, spContentTree);
                    else
                        RestoreSelectedNodes(model, operationMessages, spContentTree);
                }
                catch (Exception exception)
                {
                    errors++;
                    var message = spContentTree != null && spContentTree.Root != null
                                      ? string.Format("A problem occurred restoring the element '{0}'.",
                                                      spContentTree.Root.DisplayName)
                                      : "A problem occurred on the granular restore for one element.";
                    Log.Instance.Error(message, exception);
                    operationMessages.Add(new OperationMessage(1, message, OperationMessageLevel.Error));
                }
                // Example with 3 trees: after the first, 33.3 gives 33; after the second, 66.7
                // gives 66; after the third, exactly 100 fails the check below and progress stays
                // 0.
                var fProgress = ((double)cont / total) * 100;
                var progress = 0;
                if (!fProgress.Equals(100))
                    progress = (int)fProgress;
                CdbRestoreProgress.progress = progress;
                Log.Instance.Info(string.Format("Progress: {0}%", progress));
            }

            if (errors > 0)
            {
                Log.Instance.Warn(string.Format(
                    "{0} of {1} elements not able to be restored, please review the operation details on the Management Console for more information",
                    errors, total));
            }

            // The outcome depends on any message being present, including warnings and runner
            // messages, not only the errors counted above.
            Log.Instance.Info(operationMessages.Count == 0 ? "The granular restore request was completed successfully" : "The granular restore request was completed with some warnings/errors.");
        }

        private void RestoreSelectedNodes(BasicRestoreModel model, List<OperationMessage> operationMessages, SpContentTree source)
        {
            // Each action is built once per tree and reused for every selected node of its content
            // type.
            var pasteListAction = ActionBuilder.GetPasteListAction(model);
            var pasteSiteCollectionAction = ActionBuilder.GetPasteSiteCollectionAction(model);
            var pasteWebSiteAction = ActionBuilder.GetPasteWebSiteAction(model);
            var pasteListItemAction = ActionBuilder.GetPasteItemsAction(model);
            var pasteListFolderAction = ActionBuilder.GetPasteFolderAction(model);

            // The order is fixed: list items first, then lists, folders, sites and, last, site
            // collections.
            ProcessSelectedNodes(model, source, model.TargetNode, pasteListItemAction, SpContentType.ListItem, operationMessages);
            ProcessSelectedNodes(model, source, model.TargetNode, pasteListAction, SpContentType.List, operationMessages);
            ProcessSelectedNodes(model, source, model.TargetNode, pasteListFolderAction, SpContentType.Folder, operationMessages);
            ProcessSelectedNodes(model, source, model.TargetNode, pasteWebSiteAction, SpContentType.Site, operationMessages);
            ProcessSelectedNodes(model, source, model.TargetNode, pasteSiteCollectionAction, SpContentType.SiteCollection, operationMessages);
        }

        /// <summary>
        /// Failures here are caught and reported as warnings, so they never reach the error count
        /// in Execute.
        /// </summary>
        private void RestoreAHostNamedSiteCollections(BasicRestoreModel model, List<OperationMessage> operationMessages, SpContentTree spContentTree)
        {
            var pasteSiteContentAction = ActionBuilder.GetPasteSiteContentAction(model);
            try
            {
                //gets host-named site collection information, copies the site content of the site collection.
                var siteInformation = SpObjectLoader.Instance.RetrieveSiteCollectionInformation(spContentTree.Root, model.MetaDataInformation);
                // A non-empty OwnerLogin from the model replaces the owner taken from the backup
                // metadata.
                siteInformation.OwnerAlias = String.IsNullOrEmpty(model.OwnerLogin)
                                                 ? siteInformation.OwnerAlias
                                                 : model.OwnerLogin;
                // Creates the host-named site collection with the source root's SSL flag. The
                // returned node becomes the paste target, and the source becomes the loader's
                // SourceTreeNode instead of the original tree.
                var spContentNode = SpObjectLoader.Instance.CreateHostNamedSiteCollection(siteInformation,
                                                                                           spContentTree.Root
                                                                                                        .HasSSLEnabled);
                this.ProcessSelectedNodes(model,
                                          siteInformation.SourceTreeNode,
                                          spContentNode,
                                          pasteSiteContentAction,
                                          SpContentType.SiteCollection,
                                          operationMessages);
            }
            catch (Exception ex)
            {
                var message = string.Format(LocalizedStrings.Skipping_SC_Restore, spContentTree.Root.DisplayName);
                Log.Instance.Warn(message, ex);
                operationMessages.Add(new OperationMessage(1, message, OperationMessageLevel.Warning));
            }
        }

        private bool isAHNSCInPlaceRestore(SpContentTree tree, BasicRestoreModel model)
        {
            // All four must hold: the root is selected, it is a site collection, it has a
            // host-named URL, and the restore is in place.
            return tree.Root.Selected && tree.Root.IsSiteCollection &&
                   !String.IsNullOrEmpty(tree.Root.HostNamedSiteUrl) && model.IsInPlaceRestore;
        }

        private void ProcessSelectedNodes<T>(BasicRestoreModel model, SpContentTree sourceTree, SpContentNode target, PasteAction<T> action, SpContentType contentType, List<OperationMessage> operationMessages)
                where T : PasteListItemOptions
        {
            // One SetupAction per selected node of the given type. Exceptions other than
            // PBException propagate to Execute and abort the rest of this tree.
            foreach (var spNode in sourceTree.GetSelectedNodes(contentType))
            {
                //gets the target node framework node, then dispatches the granular restore job
                SetupAction(model, action, spNode, target, operationMessages);
            }
        }

        /// <summary>
        /// Updates the parameters for pasting a site collection
        /// </summary>
        private void UpdateAction(object action, Node spNode, bool preserveSourceData)
        {
            // Without preserveSourceData, the options produced by ActionBuilder are left
            // untouched.
            if (!preserveSourceData)
            {
                return;
            }
            // Only a site collection source pasted with a site collection action is changed; every
            // other combination is ignored.
            if (spNode is SPSite && action is PasteSiteCollectionAction)
            {
                SPSite node = spNode as SPSite;
                PasteSiteCollectionAction pasteAction = action as PasteSiteCollectionAction;
                // The root site and /my are restored at the root path with no name.
                if (node.ServerRelativeUrl == "/my" || node.ServerRelativeUrl == "/")
                {
                    pasteAction.ActionOptions.Name = null;
                    pasteAction.ActionOptions.Path = "/";
                    pasteAction.ActionOptions.URL = "/";
                }
                else
                {
                    pasteAction.ActionOptions.Name = node.WebName;
                    // Example: a ServerRelativeUrl of "/sites/hr" splits into "", "sites" and
                    // "hr", giving Path "/sites/", URL "/sites/hr" and the node's WebName as Name.
                    pasteAction.ActionOptions.Path = string.Format("/{0}/", node.ServerRelativeUrl.Split('/')[1]);
                    pasteAction.ActionOptions.URL = node.ServerRelativeUrl;
                }
                pasteAction.ActionOptions.LanguageCode = node.Language.ToString();
                // The first owner becomes the primary owner and the second becomes the secondary
                // owner; any further owners are ignored.
                IList<string> ownersList = SpObjectLoader.Instance.GetOwnersList(spNode.XML);
                if (ownersList.Count > 0)
                {
                    pasteAction.ActionOptions.OwnerLogin = ownersList[0];
                    if (ownersList.Count > 1)
                        pasteAction.ActionOptions.SecondaryOwnerLogin = ownersList[1];
                }
                // A database name already set on the options wins over the one derived from the
                // source.
                if (pasteAction.ActionOptions.ContentDatabaseName == null)
                    pasteAction.ActionOptions.ContentDatabaseName = ParseDatabaseName(node.DatabaseName);

                if (pasteAction.ActionOptions.ContentDatabaseName == null)
                    pasteAction.ActionOptions.ContentDatabaseName = ParseDatabaseName(node.DatabaseName);
            }
        }

        private string ParseDatabaseName(string sourceDatabaseName)
        {
            // A null name yields an empty string. Any exception below is swallowed, and whatever
            // databaseName holds at that point is returned.
            var databaseName = sourceDatabaseName ?? string.Empty;
            try
            {
                if (sourceDatabaseName != null && sourceDatabaseName.ToUpper().StartsWith("ML_TEMP_DB_"))
                {
                    // Example: "ML_TEMP_DB_WSS_Content_x_1" becomes "WSS_Content_x_1". Its parts
                    // are WSS, Content, x and 1; dropping the last two joins back to
                    // "WSS_Content".
                    databaseName = sourceDatabaseName.Replace(@"ML_TEMP_DB_", string.Empty);
                    var nameParts = databaseName.Split('_').ToList();
                    // A name with two parts or fewer after the prefix is kept whole.
                    if (nameParts.Count > 2)
                    {
                        nameParts.RemoveRange(nameParts.Count - 2, 2);
                        databaseName = string.Join("_", nameParts.ToArray());
                    }
                }
            }
            catch
            {
            }

            return databaseName;
        }

        private void SetupAction<T>(BasicRestoreModel model, PasteAction<T> action, SpContentNode spSource,
                                    SpContentNode spTarget, List<OperationMessage> operationMessages)
                where T : PasteListItemOptions
        {
            // Sets a static connection string shared by HelperFunctions before each node, so every
            // node's lookups use this model's repository.
            HelperFunctions.RepositoryConnectionString =
                EncryptionHelper.QuickDecrypt(model.MetaDataInformation.RepositoryConnectionString);
            // Source and target are resolved inside the elevated delegate. On failure the message
            // is added first, then a PBException is thrown so the outer catch can log it.
            var code = new SPSecurity.CodeToRunElevated(
                delegate
                {
                    try
                    {
                        var sourceMessage = string.Format(
                            "Retrieving the source node, Server: '{0}', Database: '{1}', User: '{2}'.",
                            model.MetaDataInformation.ServerName, model.MetaDataInformation.Database,
                            model.MetaDataInformation.UserName);
                        Log.Instance.Verbose(sourceMessage);
                        var source = SpObjectLoader.Instance.GetFrameworkNode(spSource, model.MetaDataInformation);
                        // The target is re-fetched from the farm rather than taken from the model,
                        // so children created by earlier paste jobs are visible.
                        var target = GetNodeWithRefresh(spTarget);
                        this.DispatchAction(model, source, target, action, operationMessages);
                    }
                    catch (Exception ex)
                    {
                        var message =
                        string.Format("A problem occurred retrieving the source and target node. of '{0}'.",
                                                      spSource.DisplayName);
                        var exception = new PBException(message, ex);
                        operationMessages.Add(new OperationMessage(1, message, OperationMessageLevel.Error));
                        throw exception;
                    }
                });
            try
            {
                // The message count before the run shows whether this element added any warnings
                // or errors.
                var countOperationMessages = operationMessages.Count;
                Log.Instance.Verbose(string.Format("Starting the granular restore of the element: '{0}'", spSource.DisplayName));
                SPSecurity.RunWithElevatedPrivileges(code);
                if (operationMessages.Count > countOperationMessages)
                {
                    Log.Instance.Warn(string.Format("Some errors ocurred trying to restore the element '{0}'.",
                                       spSource.DisplayName));
                }
                else
                {
                    Log.Instance.Verbose(string.Format("The element {0} was restored successfully.", spSource.DisplayName));
                }
            }
            catch (PBException ex)
            {
                Log.Instance.Error(ex);
                var message = string.Format("The SharePoint object {0} was not able to be restored.",
                                            spSource.DisplayName);
                Log.Instance.Error(message, ex);
            }
        }

        private void UpdateTargetWebApplication(Node source, string targetUrl)
        {
            // Only a source backed by an UnattachedDbAdapter receives a target web application;
            // otherwise the method logs and returns.
            var spServer = source.Connection as SPServer;
            if (spServer == null)
            {
                Log.Instance.Verbose("Unable to set the target Web Application, the source connection property is null.");
                return;
            }

            var spAdapter = spServer.Adapter as UnattachedDbAdapter;
            if (spAdapter == null)
            {
                Log.Instance.Verbose("Unable to set the target Web Application, the connection adapter is not an instance of Brabefen.SharePoint.Adapters.UnattachedDb.UnattachedDbAdapter.");
                return;
            }
            var reg = new Regex(".*?//.*?/");
            var match = reg.Match(targetUrl);
            if (source is SPSite && match.Success && match.Groups.Count > 0)
            {
                targetUrl = targetUrl.Replace(match.Groups[0].Value, string.Empty);
            }
            spAdapter.TargetWebApplication = targetUrl;
        }

        private void DispatchAction<T>(BasicRestoreModel model, Node source, Node target, PasteAction<T> action,
                                       List<OperationMessage> operationMessages)
                where T : PasteListItemOptions
        {
            // The rename applies the same new name twice, as both arguments, on the source node's
            // rename tasks.
            if (model.RenameCurrentName)
            {
                HelperFunctions.SetRenameNodeOptions(source as SPNode, model.NewName, model.NewName, action.ActionOptions.TaskCollection);
            }

            action.ActionOptions.CopyMaxVersions = model.CopyMaxVersions;
            if (model.CopyMaxVersions)
            {
                action.ActionOptions.MaximumVersionCount = model.NumVersions;
            }

            // Source metadata (URL, owners, language, database) is kept when several trees are
            // restored, or when restoring in place with no explicit path.
            var preserveSourceData = model.Source.Count > 1 || (model.IsInPlaceRestore && string.IsNullOrEmpty(model.Path));
            UpdateAction(action, source, preserveSourceData);

            IXMLAbleList nodesToCopy = new NodeCollection { source };
            IXMLAbleList targetNodeList = new NodeCollection { target };
            // This runs before the job is built: for a web application target, it may create the
            // empty site collection that the paste fills.
            UpdateWebApplicationData(action, target);
            // The target URL is the model's target node Id, not the resolved target Node.
            UpdateTargetWebApplication(source, model.TargetNode.Id);
            // The single-node source and target lists are prepared before they go into the Job.
            OMMethodsPatcher.SetUpSourceTargetRestoreList(nodesToCopy, targetNodeList);
            var j = new Job(action, nodesToCopy, targetNodeList);
            SPSecurity.RunWithElevatedPrivileges(
                delegate
                {
                    // The job is stored in the history before submission. The runner's messages
                    // are then merged into the caller's list.
                    Framework.GetJobHistoryStore().AddJob(j);
                    var runner = new Runner { IsInPlaceRestore = model.IsInPlaceRestore };
                    Log.Instance.Verbose(string.Format(
                        "Submitting the granular restore operation to the framework. JobID: '{0}', Account: '{1}', Target: '{2}'.",
                        j.JobID,
                        model.UserAccountName, model.TargetDescription));
                    runner.Submit(j.JobID, model.UserAccountName, null, null, model.JobNotificationEmail,
                                  HelperFunctions.GetSPServer(model.SPServerId), model.SourceDescription,
                                  model.TargetDescription);
                    operationMessages.AddRange(runner.operationMessages);
                });
        }

        private static Node GetNodeWithRefresh(SpContentNode spTarget)
        {
            var path = spTarget.Path;
            var parentWeb = spTarget.ParentWebUrl;

            // A site collection or web is resolved as the web at its Id with an empty path.
            if (spTarget.IsSiteCollection || spTarget.IsWeb)
            {
                path = string.Empty;
                parentWeb = spTarget.Id;
            }

            // A web application target becomes an SPServer whose children are released and fetched
            // again, so its site list is current.
            if (spTarget.IsWebApplication)
            {
                var server = new SPServer(new OMAdapter(spTarget.Id, new Credentials()));
                server.ReleaseChildren();
                server.FetchChildren();
                return server;
            }

            var listTitle = string.Empty;
            if (spTarget.IsList)
            {
                // Lists are matched by title without the trailing parenthesised part; for example,
                // "Documents (12)" gives "Documents".
                listTitle = spTarget.DisplayName.Split('(')[0].TrimEnd();
            }
            Node node = GetNode(path, parentWeb.TrimEnd('/'), false, listTitle);
            // With an empty path the result is returned as is, even when null, with no fallback
            // and no exception.
            if ((node != null) || string.IsNullOrEmpty(path))
                return node;
            var nodeNames = path.Split('/');
            var i = nodeNames.Length;
            // Trims trailing segments until a node is found. Example: with "Lib/A/B", i starts at
            // 3 and tries "Lib/A/B", then "Lib/A". Because i was post-decremented, a hit on
            // "Lib/A" leaves i at 1, and "B" is then looked up below it. The retry passes
            // parentWeb untrimmed and without the list title.
            while ((node == null) && (i >= 0))
            {
                var partialName = string.Join("/", nodeNames, 0, i--);
                node = GetNode(partialName, parentWeb, false);
            }
            if (node != null)
            {
                // Children are reloaded, and a folder's items are loaded too, so the remaining
                // path can be resolved against current content.
                node.ReleaseChildren();
                node.FetchChildren();
                if (node is SPFolder)
                    ((SPFolder)node).GetItems(false);
                node =
                    node.GetNodeByPath(string.Join("/", nodeNames, i + 1,
                                                   (nodeNames.Length - (i + 1))));
            }
            // Throws when neither the direct lookup nor the partial-path walk finds a node.
            if (node == null)
                throw new InvalidOperationException(
                    string.Format(
                        "Framework Node representing a SharePoint element with Path:{0} at SiteUrl:{1} could not be found.",
                        path, parentWeb));
            return node;
        }

        private static Node GetNode(string path, string siteUrl, bool throwEx, string name = "")
        {
            // Without a site URL there is nothing to search, so null is returned regardless of
            // throwEx.
            if (string.IsNullOrEmpty(siteUrl))
                return null;
            path = path ?? string.Empty;
            var web = new SPWeb(new OMAdapter(siteUrl, new Credentials()));
            Node node = web;
            // An empty path returns the web itself. Otherwise three lookups are tried in turn: by
            // path, by URL under the site, then by URL under Lists. The first two are kept only
            // when the name matches; the third result is kept without that check.
            if (!string.IsNullOrEmpty(path))
            {
                node = null;
                node = web.GetNodeByPath(path);
                if (MatchingNodeNotFound(node, name))
                {
                    node = web.GetNodeByUrl(string.Format("{0}/{1}", siteUrl, path));
                    if (MatchingNodeNotFound(node, name))
                    {
                        node = web.GetNodeByUrl(string.Format("{0}/Lists/{1}", siteUrl, path));
                    }
                }
            }
            if ((node == null) && throwEx)
            {
                Uri absolutePath;
                // The message shows an absolute URL when the site URL and path combine into one;
                // otherwise the two are concatenated.
                throw new Exception("Could not find node at the following location: " +
                                    (Uri.TryCreate(new Uri(siteUrl), path, out absolutePath)
                                         ? absolutePath.AbsoluteUri
                                         : siteUrl + path));
            }
            return node;
        }

        private static bool MatchingNodeNotFound(Node node, string name)
        {
            // Not found means null, or, when a name is given, a display name that differs from it
            // once the parenthesised suffix is removed and case is ignored.
            return node == null ||
                   (!string.IsNullOrEmpty(name) &&
                    !string.Equals(name, node.DisplayName.Split('(')[0].TrimEnd(),
                                   StringComparison.CurrentCultureIgnoreCase));
        }

        private static void UpdateWebApplicationData<T>(PasteAction<T> action, Node target)
            where T : PasteListItemOptions
        {
            // Only a web application target is handled. The action is then treated as a site
            // collection paste, and its options supply the web application name, URL, owner and
            // database.
            if (target is SPServer)
            {
                var pasteSiteOptions = action as PasteSiteCollectionAction;
                var spWebApplication = SPFarm.Local.Services.GetValue<SPWebService>("").WebApplications[pasteSiteOptions.ActionOptions.WebApplicationName];
                // Every enumerated SPSite that does not match the URL is disposed in the
                // predicate; the matching one is disposed just below.
                var site = spWebApplication.Sites.FirstOrDefault(
                    s =>
                    {
                        var found = string.Equals(s.ServerRelativeUrl, pasteSiteOptions.ActionOptions.URL, StringComparison.InvariantCultureIgnoreCase);
                        if (!found)
                            s.Dispose();
                        return found;
                    });
                // When a site collection already exists at the URL, nothing is created.
                if (site != null)
                {
                    site.Dispose();
                    return;
                }
                try
                {
                    foreach (SPContentDatabase contentDatabase in spWebApplication.ContentDatabases)
                    {
                        // An empty database name accepts the first content database; otherwise the
                        // name must match, ignoring case.
                        if (string.IsNullOrEmpty(pasteSiteOptions.ActionOptions.ContentDatabaseName) || contentDatabase.Name.Equals(pasteSiteOptions.ActionOptions.ContentDatabaseName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            site =
                                contentDatabase.Sites.Add(pasteSiteOptions.ActionOptions.URL, pasteSiteOptions.ActionOptions.OwnerLogin, string.Empty);
                            break;
                        }
                    }
                    // When no database matched, the site is created in the first content database,
                    // and that database's name is written back to the options.
                    if (site == null)
                    {
                        site =
                                spWebApplication.ContentDatabases[0].Sites.Add(
                                    pasteSiteOptions.ActionOptions.URL,
                                    pasteSiteOptions.ActionOptions.OwnerLogin,
                                    string.Empty);
                        pasteSiteOptions.ActionOptions.ContentDatabaseName = spWebApplication.ContentDatabases[0].Name;
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.Error("A problem occurred creating the target site collection.", ex);
                    throw;
                }
                finally
                {
                    // The created SPSite is only disposed here; the paste job later fills the site
                    // through its own connection.
                    if (site != null)
                        site.Dispose();
                }
            }
        }
    }
}
