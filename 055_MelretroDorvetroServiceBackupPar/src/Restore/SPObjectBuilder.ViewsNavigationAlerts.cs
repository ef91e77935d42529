/*
 * Applies backed-up view, navigation, alert and site-collection data to live SharePoint objects
 * during a restore. Most URLs stored in the backup pass through GetRemappedUrl, which changes them
 * only for a web-level restore. It rewrites addresses under the backed-up web to point under the
 * target web held in SPDisposableObjectWrapper.Instance. Navigation is rebuilt recursively: each
 * collection matches or creates nodes in backup order, and each node then populates its own
 * children. Failures in individual fields, nodes, properties or alerts are mostly caught, logged
 * and, for several of them, added to OperationMessages, so the rest of the restore continues.
 */
namespace Melretro.Dorvetro.Service.Backup.Partial.Restore {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
    using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
    using Melretro.Dorvetro.Shared;
    using Melretro.Dorvetro.Shared.Helpers;
    using Melretro.Dorvetro.Shared.Service.Backup;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Navigation;

    internal sealed partial class SPObjectBuilder : IDisposable {
        /// <summary>
        /// Copies each stored view setting onto spView, then adds view fields and sets the content
        /// type. It writes everything with a single Update at the end, so nothing is saved if an
        /// earlier unguarded assignment throws.
        /// </summary>
        private void PopulateSPView(SPView spView, InternalPBView internalPBView) {
            spView.Aggregations = internalPBView.Aggregations;
            // An empty stored status is skipped, so the view keeps whatever AggregationsStatus it
            // already has.
            if (!string.IsNullOrEmpty(internalPBView.AggregationStatus)) {
                spView.AggregationsStatus = internalPBView.AggregationStatus;
            }

            spView.DefaultView = internalPBView.DefaultView;
            spView.DefaultViewForContentType = internalPBView.DefaultViewForContentType;
            spView.EditorModified = internalPBView.EditorModified;
            spView.Formats = internalPBView.Formats;
            spView.GroupByFooter = internalPBView.GroupByFooter;
            spView.GroupByHeader = internalPBView.GroupByHeader;
            spView.Hidden = internalPBView.Hidden;
            spView.IncludeRootFolder = internalPBView.IncludeRootFolder;
            spView.OpenApplicationExtension = internalPBView.OpenApplicationExtension;
            spView.Query = internalPBView.Query;
            spView.RowLimit = internalPBView.RowLimit;
            spView.RowLimitExceeded = internalPBView.RowLimitExceeded;
            spView.Scope = internalPBView.Scope;
            spView.Title = internalPBView.Title;
            spView.Toolbar = internalPBView.Toolbar;
            spView.ViewBody = internalPBView.ViewBody;
            spView.ViewData = internalPBView.ViewData;
            spView.ViewEmpty = internalPBView.ViewEmpty;
            spView.ViewFooter = internalPBView.ViewFooter;
            spView.ViewHeader = internalPBView.ViewHeader;
            spView.CalendarSettings = internalPBView.CalendarSettings;
            spView.InlineEdit = internalPBView.InlineEdit;
            spView.Joins = internalPBView.Joins;
            spView.Method = internalPBView.Method;
            spView.MobileItemLimit = internalPBView.MobileItemLimit;
            spView.MobileSimpleViewField = internalPBView.MobileSimpleViewField;
            spView.ParameterBindings = internalPBView.ParameterBindings;
            spView.ProjectedFields = internalPBView.ProjectedFields;
            spView.TabularView = internalPBView.TabularView;
            spView.Xsl = internalPBView.Xsl;
            spView.XslLink = internalPBView.XslLink;
            spView.JS = internalPBView.Js;
            spView.JSLink = internalPBView.JsLink;

            // MobileDefaultView is written only when MobileView is true; if either assignment
            // throws, the settings copied above are kept.
            try {
                spView.MobileView = internalPBView.MobileView;
                if (internalPBView.MobileView) {
                    spView.MobileDefaultView = internalPBView.MobileDefaultView;
                }
            }
            catch (Exception) {
                // When setting MobileView to false, the property MobileDefaultView cannot be set at the same time. Catching exceptions as this should not stop the changes above from being set.
            }

            try {
                spView.Paged = internalPBView.Paged;
            }
            catch (Exception) {
                // The Paged property raises exceptions under certain configurations even if they are not involved in the view being modified.
                // As Paged is set by default, we can safely ignore the exception.
            }

            // StyleId is stored as text and parsed to the numeric id that StyleByID expects; a
            // null id leaves the view's current style unchanged.
            if (internalPBView.StyleId != null) {
                SPViewStyleCollection viewStyles = spView.ParentList.ParentWeb.ViewStyles;
                spView.ApplyStyle(viewStyles.StyleByID(int.Parse(internalPBView.StyleId)));
            }

            // A field is added only when all of these hold: its name is non-empty, it is not
            // already in the view, the parent list has it, it is not a WorkflowStatus field, it
            // has a title, and no view field already exists under that title.
            foreach (string viewFieldInternalName in internalPBView.ViewFields) {
                if (!(string.IsNullOrEmpty(viewFieldInternalName) || spView.ViewFields.Exists(viewFieldInternalName))) {
                    try {
                        if (spView.ParentList.Fields.ContainsField(viewFieldInternalName)) {
                            SPField field = spView.ParentList.Fields.GetFieldByInternalName(viewFieldInternalName);
                            if (field != null && field.Type != SPFieldType.WorkflowStatus && !string.IsNullOrEmpty(field.Title) && !spView.ViewFields.Exists(field.Title)) {
                                spView.ViewFields.Add(viewFieldInternalName);
                            }
                        }
                    }
                    catch (Exception ex) {
                        // A failure for one field is reported as an alert-level operation message
                        // and logged, and the loop moves on to the next field.
                        string message = string.Format(ErrorMessages._1320088, viewFieldInternalName, spView.Title, spView.ParentList.Title, ex.Message);
                        this.OperationMessages.Add(new OperationMessage(1320088, message, OperationMessageLevel.ErrorWithAlert));
                        Logger.Instance.Debug(message, ex);
                    }
                }
            }

            // The content type is matched by name in the parent list rather than by stored id, and
            // nothing changes if no match is found.
            if (internalPBView.ContentType != null) {
                SPContentType contentTypeForView = SPObjectFinder.GetSPContentTypeByName(spView.ParentList.ContentTypes, internalPBView.ContentType.Name, false, null);
                if (contentTypeForView != null) {
                    spView.ContentTypeId = contentTypeForView.Id;
                }
            }

            spView.Update();
        }

        /// <summary>
        /// Walks the backed-up nodes in order and reuses an existing child when both its URL and
        /// its title match the remapped backup URL and title; otherwise it creates the node.
        /// previousNode tracks the last node handled, so each new node is inserted right after it
        /// and the backup order is kept. A node that could not be created (null) is skipped, and
        /// the next new node goes after the last node that succeeded.
        /// </summary>
        internal void PopulateSPNavigationNodeCollection(SPNavigationNodeCollection nodes, InternalPBNavigationNodeCollection internalPBNavigationNodes, InternalPBWeb internalPBWeb) {
            SPNavigationNode previousNode = null;
            foreach (InternalPBNavigationNode internalPBNavigationNode in internalPBNavigationNodes) {
                SPNavigationNode node = null;
                foreach (SPNavigationNode childNode in nodes) {
                    if (childNode.Url == GetRemappedUrl(internalPBNavigationNode.Url, internalPBWeb) && childNode.Title == internalPBNavigationNode.Title) {
                        node = childNode;
                        break;
                    }
                }

                if (node == null) {
                    node = CreateSPNavigationNode(internalPBNavigationNode, previousNode, nodes, internalPBWeb);
                }

                if (node != null) {
                    PopulateSPNavigationNode(node, internalPBNavigationNode, internalPBWeb);
                    previousNode = node;
                }
            }
        }

        /// <summary>
        /// Builds the node URL from RelativeUrl when one is stored, and otherwise from the remapped
        /// absolute Url. It inserts the node as the first entry when no previous node exists, or
        /// after previousNode when one does. Returns the added node, or null on failure.
        /// </summary>
        internal SPNavigationNode CreateSPNavigationNode(InternalPBNavigationNode internalPBNavigationNode, SPNavigationNode previousNode, SPNavigationNodeCollection nodes, InternalPBWeb internalPBWeb) {
            // Need special handling to create a node
            string url;
            if (string.IsNullOrEmpty(internalPBNavigationNode.RelativeUrl)) {
                url = GetRemappedUrl(internalPBNavigationNode.Url, internalPBWeb);
            }
            else {
                // Replacing "//" handles the root web, whose ServerRelativeUrl is "/". For
                // example, "/" + "/Lists/Tasks" gives "//Lists/Tasks", which becomes
                // "/Lists/Tasks".
                url = (nodes.Navigation.Web.ServerRelativeUrl + internalPBNavigationNode.RelativeUrl).Replace("//", "/");
            }

            SPNavigationNode newNode = new SPNavigationNode(internalPBNavigationNode.Title, url, internalPBNavigationNode.IsExternal);
            try {
                if (previousNode == null) {
                    return nodes.AddAsFirst(newNode);
                }

                return nodes.Add(newNode, previousNode);
            }
            catch (Exception ex) {
                string message = string.Format(ErrorMessages._1320089, newNode.Title, newNode.Url, nodes.Parent.Title, nodes.Parent.Url, ex.Message);
                // The operation message is raised only when the restore has no related
                // differential; the failure is logged in every case.
                if (!this.restoreEngine.RestoreConfig.HasRelatedDifferential) {
                    this.OperationMessages.Add(new OperationMessage(1320089, message, OperationMessageLevel.ErrorWithAlert));
                }

                Logger.Instance.Debug(message, ex);
            }

            return null;
        }

        /// <summary>
        /// Sets the title, URL and optional visibility of an existing or newly created node, then
        /// recurses into its children through PopulateSPNavigationNodeCollection. An exception
        /// anywhere in this node or its subtree is caught at this level.
        /// </summary>
        internal void PopulateSPNavigationNode(SPNavigationNode node, InternalPBNavigationNode internalPBNavigationNode, InternalPBWeb internalPBWeb) {
            // These should never be null, only to be paranoid...
            if (internalPBNavigationNode != null && node != null) {
                try {
                    node.Title = internalPBNavigationNode.Title;
                    if (string.IsNullOrEmpty(internalPBNavigationNode.RelativeUrl)) {
                        node.Url = GetRemappedUrl(internalPBNavigationNode.Url, internalPBWeb);
                    }
                    else {
                        node.Url = (node.Navigation.Web.ServerRelativeUrl + internalPBNavigationNode.RelativeUrl).Replace("//", "/");
                    }

                    // A null IsVisible leaves the node's current visibility as it is.
                    if (internalPBNavigationNode.IsVisible.HasValue) {
                        node.IsVisible = internalPBNavigationNode.IsVisible.Value;
                    }

                    PopulateSPNavigationNodeCollection(node.Children, internalPBNavigationNode.Children, internalPBWeb);
                }
                catch (Exception ex) {
                    string message;
                    string parentNodeTitle = null;
                    string parentNodeUrl = null;
                    // The parent's title and URL are only extra context for the message. If
                    // reading them fails, the message with code 1320090, which has no parent
                    // details, is used instead of code 1320091.
                    try {
                        parentNodeTitle = node.Parent.Title;
                        parentNodeUrl = node.Parent.Url;
                    }
                    catch (Exception) {
                        // This is just additional information, if this fails we don't want to preclude the rest of the error message from being seen.
                    }

                    if (parentNodeTitle == null || parentNodeUrl == null) {
                        message = string.Format(ErrorMessages._1320090, internalPBNavigationNode.Title, internalPBNavigationNode.Url, ex.Message);
                        this.OperationMessages.Add(new OperationMessage(1320090, message, OperationMessageLevel.ErrorWithAlert));
                    }
                    else {
                        message = string.Format(ErrorMessages._1320091, internalPBNavigationNode.Title, internalPBNavigationNode.Url, parentNodeTitle, parentNodeUrl, ex.Message);
                        this.OperationMessages.Add(new OperationMessage(1320091, message, OperationMessageLevel.ErrorWithAlert));
                    }

                    Logger.Instance.Debug(message, ex);
                }
            }
        }

        /// <summary>
        /// Prunes the backed-up navigation tree in place so it keeps only nodes whose URL points
        /// into spList's root folder, plus any ancestors of such nodes. Children are pruned before
        /// their parent is checked, so a parent survives only if it is an anchor itself or still
        /// has a child left. Nodes to drop are collected first and removed after the enumeration
        /// ends.
        /// </summary>
        internal static void AddQuickLaunchNodesForList(InternalPBNavigationNodeCollection nodes, SPList spList, InternalPBList internalPBList) {
            List<InternalPBNavigationNode> nodesToDelete = new List<InternalPBNavigationNode>();
            foreach (InternalPBNavigationNode internalPBNav in nodes) {
                bool isListAnchor;
                // For example, with RootFolder.Url "Lists/Tasks", a stored Url of
                // "/Lists/Tasks/AllItems.aspx" counts as an anchor, because the check compares
                // against "/" + "Lists/Tasks".
                if (string.IsNullOrEmpty(internalPBNav.RelativeUrl)) {
                    isListAnchor = internalPBNav.Url.StartsWith("/" + spList.RootFolder.Url);
                }
                else {
                    // With a web at "/sites/a" and a RelativeUrl of "/Lists/Tasks/x", the two
                    // strings are "/sites/a/Lists/Tasks/x" and "/sites/a/Lists/Tasks", so the
                    // prefix test succeeds.
                    string relativeUrl = (spList.ParentWeb.ServerRelativeUrl + internalPBNav.RelativeUrl).Replace("//", "/");
                    string listUrl = (spList.ParentWeb.ServerRelativeUrl + "/" + spList.RootFolder.Url).Replace("//", "/");
                    isListAnchor = relativeUrl.StartsWith(listUrl);
                }

                AddQuickLaunchNodesForList(internalPBNav.Children, spList, internalPBList);
                if (!isListAnchor && internalPBNav.Children.Count == 0) {
                    nodesToDelete.Add(internalPBNav);
                }
            }

            foreach (InternalPBNavigationNode internalPBNode in nodesToDelete) {
                nodes.Remove(internalPBNode);
            }
        }

        /// <summary>
        /// Fills spAlert from the backup and saves it with Update. For list and item alerts, it
        /// first loads the full catalog of the alert's list, finds the live list, and attaches the
        /// list or the remapped item. When the list or the backed-up item cannot be found, the
        /// method logs and returns early, so the remaining fields are not set and Update is not
        /// called.
        /// </summary>
        internal void PopulateSPAlert(SPAlert spAlert, InternalPBAlert internalPBAlert, InternalPBWeb internalPBWeb, ListItemRemappingTable listItemTable) {
            spAlert.AlertType = internalPBAlert.AlertType;
            if (internalPBAlert.AlertType == SPAlertType.List || internalPBAlert.AlertType == SPAlertType.Item) {
                InternalPBList internalPBList = null;
                try {
                    // The catalog list is disposed in the finally block on every path out of this
                    // try, including the early returns.
                    internalPBList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(
                        this.restoreEngine,
                        this,
                        this.restoreEngine.RestoreConfig.BackupSetDirectory,
                        internalPBAlert.ListId);

                    SPList spList = SPObjectFinder.GetSPList(internalPBList);
                    if (spList == null) {
                        Logger.Instance.Debug(string.Format(CultureInfo.CurrentCulture, "Could not find list {0} to associate with alert {1}", internalPBList.Name, internalPBAlert.Name));
                        return;
                    }

                    if (internalPBAlert.AlertType == SPAlertType.List) {
                        spAlert.List = spList;
                        // A list alert also takes the live list's alert template.
                        spAlert.AlertTemplate = spList.AlertTemplate;
                    }
                    else if (internalPBAlert.AlertType == SPAlertType.Item) {
                        InternalPBListItem internalPBListItem;
                        try {
                            internalPBListItem = internalPBList.GetInternalPBListItemObject(internalPBAlert.ItemId);
                        }
                        catch (Exception) {
                            Logger.Instance.Debug(string.Format(CultureInfo.CurrentCulture, "Could not associate alert {0} with item ID {1} because this item does not exist in the list anymore.", internalPBAlert.Name, internalPBAlert.ItemId));
                            return;
                        }

                        try {
                            // The backed-up item id is looked up in the remapping table, and the
                            // item is fetched by its new unique id. No entry means the alert stays
                            // without an item, and the failure is only logged.
                            ListItemRemappingEntry entry = listItemTable.FindEntry(internalPBListItem.Id);

                            if (entry != null) {
                                SPListItem spListItem = spList.GetItemByUniqueId(entry.NewGuid);
                                spAlert.Item = spListItem;
                            }
                            else {
                                Logger.Instance.Debug(string.Format(CultureInfo.CurrentCulture, "Could not add alert {0} because item {1} could not be found in the list item remapping table.", internalPBAlert.Name, internalPBAlert.Id));
                            }
                        }
                        catch (Exception ex) {
                            Logger.Instance.Debug(string.Format(CultureInfo.CurrentCulture, "Could not associate item {0} with alert {1} because of: {2}", internalPBListItem.Name, internalPBAlert.Name, ex.Message), ex);
                        }
                    }
                }
                finally {
                    if (internalPBList != null) {
                        internalPBList.Dispose();
                    }
                }
            }
            else if (internalPBAlert.AlertType == SPAlertType.Custom) {
                // A custom alert is tied to its target only through MatchId.
                spAlert.MatchId = internalPBAlert.MatchId;
            }

            spAlert.AlertFrequency = internalPBAlert.AlertFrequency;
            // AlertTime is written only for digest frequencies; an Immediate alert keeps its
            // current time.
            if (internalPBAlert.AlertFrequency != SPAlertFrequency.Immediate) {
                spAlert.AlertTime = internalPBAlert.AlertTime;
            }

            spAlert.AlwaysNotify = internalPBAlert.AlwaysNotify;
            spAlert.DynamicRecipient = internalPBAlert.DynamicRecipient;
            spAlert.EventType = internalPBAlert.EventType;
            spAlert.EventTypeBitmask = internalPBAlert.EventTypeBitmask;
            spAlert.Filter = internalPBAlert.Filter;
            spAlert.Status = internalPBAlert.Status;
            spAlert.Title = internalPBAlert.Title;
            try {
                // Both throws below are caught a few lines further down, so a user missing from
                // the backup, or one that is not an InternalPBUser, only produces a debug log
                // while the alert is still saved without a restored user.
                if (!internalPBWeb.Users.ContainsKey(internalPBAlert.UserId)) {
                    throw new PBException(string.Format(CultureInfo.CurrentCulture, "User with id of {0} not found within the backup set users collection.", internalPBAlert.UserId));
                }

                InternalPBUser acUser = internalPBWeb.Users[internalPBAlert.UserId] as InternalPBUser;
                if (acUser == null) {
                    throw new PBException(string.Format(CultureInfo.CurrentCulture, "User with id of {0} is of invalid type {1}", internalPBAlert.UserId, internalPBWeb.Users[internalPBAlert.UserId].GetType().Name));
                }

                // The user is resolved by login name among the site users of the current target
                // web.
                spAlert.User = SPDisposableObjectWrapper.Instance.SPWeb.SiteUsers[acUser.LoginName];
            }
            catch (Exception ex) {
                // An exception will only be thrown if there is a problem finding the acUser or if setting the alert user fails.
                // Either one is sufficient for us to write a debug message and continue.
                Logger.Instance.Debug(string.Format(CultureInfo.CurrentCulture, "Could not set user on alert {0} on web site {1} because of: ", internalPBAlert.Title, SPDisposableObjectWrapper.Instance.SPWeb.Name), ex);
            }

            spAlert.DeliveryChannels = internalPBAlert.DeliveryChannels;
            // Each property overwrites an existing key or is added as a new one. Casting a
            // non-string key or value throws, and that entry alone is reported and skipped.
            foreach (DictionaryEntry entry in internalPBAlert.Properties) {
                try {
                    string key = (string)entry.Key;
                    string val = (string)entry.Value;

                    if (spAlert.Properties.ContainsKey(key)) {
                        spAlert.Properties[key] = val;
                    }
                    else {
                        spAlert.Properties.Add(key, val);
                    }
                }
                catch (Exception ex) {
                    string message = string.Format(CultureInfo.CurrentCulture, ErrorMessages._1320092, entry.Key, entry.Value, internalPBAlert.Name, ex.Message);
                    this.OperationMessages.Add(new OperationMessage(1320092, message, OperationMessageLevel.ErrorWithAlert));
                    Logger.Instance.Debug(message, ex);
                }
            }

            // A failed save is reported as an alert-level operation message rather than passed up
            // to the caller.
            try {
                spAlert.Update();
            }
            catch (Exception ex) {
                string message = string.Format(CultureInfo.CurrentCulture, ErrorMessages._1320111, internalPBAlert.Name, SPDisposableObjectWrapper.Instance.SPWeb.Name, ex.Message);
                this.OperationMessages.Add(new OperationMessage(1320111, message, OperationMessageLevel.ErrorWithAlert));
                Logger.Instance.Debug(message, ex);
            }
        }

        /// <summary>
        /// Rewrites the href targets of wiki links inside note HTML through GetRemappedUrl. It
        /// makes two passes, one for the unquoted class attribute form and one for the quoted form.
        /// A link with no closing quote ends its pass.
        /// </summary>
        private string GetNoteWithRemappedUrls(string note, InternalPBWeb internalPBWeb) {
            int startPos = 0;

            while (true) {
                int linkStartPos = note.IndexOf("<a class=ms-wikilink href=\"", startPos, StringComparison.InvariantCultureIgnoreCase);
                if (linkStartPos == -1) {
                    break;
                }

                // 27 is the length of the searched prefix <a class=ms-wikilink href=" so the
                // position moves to the first character of the URL.
                linkStartPos += 27;
                int linkEndPos = note.IndexOf("\"", linkStartPos, StringComparison.InvariantCultureIgnoreCase);
                if (linkEndPos == -1) {
                    break;
                }

                string url = note.Substring(linkStartPos, linkEndPos - linkStartPos);
                string normalizedUrl = GetRemappedUrl(url, internalPBWeb);
                if (normalizedUrl != url) {
                    // Replace changes every occurrence of the old URL in the note, not just this
                    // link, so later links with the same URL are already rewritten when the search
                    // reaches them.
                    note = note.Replace(url, normalizedUrl);
                }

                // The search resumes after the rewritten URL, so text that was just inserted is
                // never scanned again.
                startPos = linkStartPos + normalizedUrl.Length;
            }

            startPos = 0;
            while (true) {
                int linkStartPos = note.IndexOf("class=\"ms-wikilink\" href=\"", startPos, StringComparison.InvariantCultureIgnoreCase);
                if (linkStartPos == -1) {
                    break;
                }

                // 26 is the length of class="ms-wikilink" href=" so the position moves to the
                // first character of the URL.
                linkStartPos += 26;
                int linkEndPos = note.IndexOf("\"", linkStartPos, StringComparison.InvariantCultureIgnoreCase);
                if (linkEndPos == -1) {
                    break;
                }

                string url = note.Substring(linkStartPos, linkEndPos - linkStartPos);
                string normalizedUrl = GetRemappedUrl(url, internalPBWeb);
                if (normalizedUrl != url) {
                    note = note.Replace(url, normalizedUrl);
                }

                startPos = linkStartPos + normalizedUrl.Length;
            }

            return note;
        }

        /// <summary>
        /// Uses the backed-up web's absolute and server-relative URLs as the originals to replace.
        /// </summary>
        private string GetRemappedUrl(string url, InternalPBWeb internalPBWeb) {
            return GetRemappedUrl(url, internalPBWeb.AbsoluteUrl, internalPBWeb.ServerRelativeUrl);
        }

        /// <summary>
        /// Remaps a URL only when the restore type is Web and the URL is non-empty; otherwise it
        /// returns the URL unchanged. Three checks run in order, and the first one that matches
        /// returns: absolute URL, absolute URL with a shared ending, then server-relative URL. A
        /// URL that matches none is returned as given.
        /// </summary>
        private string GetRemappedUrl(string url, string originalAbsoluteWebUrl, string originalServerRelativeUrl) {
            if (this.restoreEngine.RestoreConfig.RestoreType != PartialRestoreType.Web || string.IsNullOrEmpty(url)) {
                return url;
            }

            string upperUrl = url.ToUpperInvariant();

            string newServerRelativeUrl = SPDisposableObjectWrapper.Instance.SPWeb.ServerRelativeUrl;
            string newAbsoluteUrl = SPDisposableObjectWrapper.Instance.SPWeb.Url;

            // Check for absolute urls.
            if (upperUrl.Contains(originalAbsoluteWebUrl.ToUpperInvariant())) {
                string normalizedUrl = SharedHelper.Replace(url, originalAbsoluteWebUrl, newAbsoluteUrl, StringComparison.InvariantCultureIgnoreCase);
                Logger.Instance.Verbose(string.Format(CultureInfo.CurrentCulture, "Absolute URL check remapped {0} to {1}", url, normalizedUrl));
                return normalizedUrl;
            }

            // Check for absolute urls that differ only in their leading part.
            if (!url.StartsWith("/")) {
                string commonEndString = GetCommonEndString(originalAbsoluteWebUrl, newAbsoluteUrl, StringComparison.InvariantCultureIgnoreCase);
                if (!string.IsNullOrEmpty(commonEndString)) {
                    string originalComparisonString = SharedHelper.Replace(originalAbsoluteWebUrl, commonEndString, string.Empty, StringComparison.InvariantCultureIgnoreCase);

                    // Make sure we are not comparing empty strings...
                    if (!string.IsNullOrEmpty(originalComparisonString)) {
                        if (upperUrl.StartsWith(originalComparisonString.ToUpperInvariant())) {
                            string newComparisonString = SharedHelper.Replace(newAbsoluteUrl, commonEndString, string.Empty, StringComparison.InvariantCultureIgnoreCase);

                            // Only relevant if we are getting an all different site.
                            if (!string.IsNullOrEmpty(newComparisonString)) {
                                string normalizedUrl = SharedHelper.Replace(url, originalComparisonString, newComparisonString, StringComparison.InvariantCultureIgnoreCase);
                                Logger.Instance.Verbose(string.Format(CultureInfo.CurrentCulture, "End-string Absolute URL check remapped {0} to {1}", url, normalizedUrl));
                                return normalizedUrl;
                            }
                        }
                    }
                }
            }

            // Check for server relative urls.
            if (newServerRelativeUrl.ToUpperInvariant() != originalServerRelativeUrl.ToUpperInvariant()) {
                if (upperUrl.StartsWith(originalServerRelativeUrl.ToUpperInvariant())) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(newServerRelativeUrl);
                    // For example, with an original path of "/sites/a" and a new path of
                    // "/sites/b", "/sites/a/Lists/X" has the trailing part "/Lists/X" and becomes
                    // "/sites/b/Lists/X". With an original of "/", "/Lists/X" has the trailing
                    // part "Lists/X", and the middle branch inserts the slash.
                    string trailingUrl = url.Substring(originalServerRelativeUrl.Length);

                    // Remove double '/'s
                    if (newServerRelativeUrl.EndsWith("/") && trailingUrl.StartsWith("/")) {
                        sb.Append(trailingUrl.Substring(1));
                    }
                    else if (!newServerRelativeUrl.EndsWith("/") && !trailingUrl.StartsWith("/")) {
                        sb.Append("/");
                        sb.Append(trailingUrl);
                    }
                    else {
                        sb.Append(trailingUrl);
                    }

                    string normalizedUrl = sb.ToString();

                    Logger.Instance.Verbose(string.Format(CultureInfo.CurrentCulture, "Server Relative URL check remapped {0} to {1}", url, normalizedUrl));
                    return normalizedUrl;
                }
            }

            return url;
        }

        /// <summary>
        /// Returns the characters in reverse order; an empty string gives an empty string.
        /// </summary>
        private static string ReverseString(string stringToReverse) {
            // Storage for new string
            char[] reverseChars = new char[stringToReverse.Length];
            // Get length - 1 as we start at 0 and initalize our counter
            int reverseCnt = stringToReverse.Length - 1;
            foreach (char c in stringToReverse) {
                // Place passed in character in to our reversed array
                reverseChars[reverseCnt] = c;
                // Decrement our counter
                reverseCnt--;
            }
            // Return our new reveresed string
            return new string(reverseChars);
        }

        private static string GetCommonEndString(string string1, string string2, StringComparison stringComparison) {
            return ReverseString(GetCommonStartString(ReverseString(string1), ReverseString(string2), stringComparison));
        }

        /// <summary>
        /// Compares the strings one character at a time, with each character turned into a
        /// one-character string so the given comparison, such as ignoring case, applies. Stops at
        /// the first mismatch or at the end of the shorter string. The returned prefix is taken
        /// from string1.
        /// </summary>
        private static string GetCommonStartString(string string1, string string2, StringComparison stringComparison) {
            int minCount = string1.Length < string2.Length ? string1.Length : string2.Length;

            int x = 0;
            for (; x < minCount; x++) {
                if (!string.Equals(string1[x].ToString(), string2[x].ToString(), stringComparison)) {
                    break;
                }
            }

            return string1.Substring(0, x);
        }

        internal void CreateSPSite(SPWebApplication spWebApp, InternalPBSite internalPBSite) {
            Uri uri = new Uri(internalPBSite.Url);
            string spSitePath = Uri.UnescapeDataString(uri.AbsolutePath);

            Logger.Instance.Verbose(string.Format(CultureInfo.CurrentCulture, "Creating site collection {0}...", spSitePath));
            this.CreateSiteCollectionSP2013(spWebApp, internalPBSite, spSitePath);
        }

        /// <summary>
        /// Creates the site collection with the backed-up owner and optional secondary contact, and
        /// stores the new site in the shared SPDisposableObjectWrapper instance.
        /// </summary>
        private void CreateSiteCollectionSP2013(SPWebApplication spWebApp, InternalPBSite internalPBSite, string sitePath) {
            string secondaryLogin = null, secondaryName = null, secondaryEmail = null;
            // Only compatibility levels 14 and 15 are passed on; any other stored level, such as
            // 0, becomes 14.
            int site2013CompatibilityLevel = (internalPBSite.CompatibilityLevel == 14 || internalPBSite.CompatibilityLevel == 15) ? internalPBSite.CompatibilityLevel : 14;

            // Without a secondary contact, all three secondary values stay null.
            if (internalPBSite.SecondaryContact != null) {
                secondaryLogin = internalPBSite.SecondaryContact.LoginName;
                secondaryName = internalPBSite.SecondaryContact.Name;
                secondaryEmail = internalPBSite.SecondaryContact.Email;
            }

            try {
                // If this throws an SPException, the catch below retries with the same path,
                // title, template and compatibility level. The retry uses the configured service
                // username as both owner login and owner name, and sets no owner email and no
                // secondary contact. An exception from the retry is not caught here.
                SPDisposableObjectWrapper.Instance.SPSite = spWebApp.Sites.Add(
                    sitePath,
                    internalPBSite.Title,
                    internalPBSite.Description,
                    internalPBSite.Language,
                    site2013CompatibilityLevel,
                    internalPBSite.WebTemplateName,
                    internalPBSite.Owner.LoginName,
                    internalPBSite.Owner.Name,
                    internalPBSite.Owner.Email,
                    secondaryLogin,
                    secondaryName,
                    secondaryEmail,
                    internalPBSite.HostHeaderIsSiteName);
            }
            catch (SPException) {
                // Fall back to creating the site collection with the service account as owner
                SPDisposableObjectWrapper.Instance.SPSite = spWebApp.Sites.Add(
                    sitePath,
                    internalPBSite.Title,
                    internalPBSite.Description,
                    internalPBSite.Language,
                    site2013CompatibilityLevel,
                    internalPBSite.WebTemplateName,
                    ContentSPProtectionProvider.ProviderConfig.ServiceUsername,
                    ContentSPProtectionProvider.ProviderConfig.ServiceUsername,
                    null,
                    null,
                    null,
                    null);
            }
        }
    }
}
