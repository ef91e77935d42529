/*
 * Trims, marks, clears and compares selection flags on a tree of live portal objects: web
 * applications, site collections, a root web per site, nested webs, lists, folders, list item
 * folders and items. Selected is a tri-state value. Only an explicit true counts as chosen, and
 * clearing writes null rather than false. MarkObjectSelected sets one flag by id,
 * PruneTopLevelObject then cuts the tree down to the chosen objects plus the parents that lead to
 * them, and UnmarkAllSelectedObjects resets every flag. AreDifferentObjectsSelected compares two
 * web application lists, but only down to web level.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Shared.Partial
{
    /// <summary>
    /// Contains methods that deal with <see cref="Live"/> SharePoint objects
    /// </summary>
    public static class LivePBObjectHelper
    {
        #region TopLevelObject methods
        /// <summary>
        /// Removes all unselected objects from the <see cref="Live"/> <see cref="PBSerializedObject"/>, except for parent objects of selected objects.
        /// </summary>
        /// <param name="topLevelObject">The object tree to prune.</param>
        public static void PruneTopLevelObject(PBSerializedObject topLevelObject)
        {
            // If the tree contains a selected object, it will be returned, otherwise it throws an exception  
            bool foundSelectedObject = false;

            // Check if the top level object is a web application
            LivePBWebApplication webApp = topLevelObject as LivePBWebApplication;

            // An object that is none of the three wrapper types leaves foundSelectedObject false,
            // so it always ends in the exception below.
            if(webApp != null)
            {
                // The web application's Sites collection is pruned in place; the return value only
                // signals whether anything selected was found.
                foundSelectedObject = PruneWebApplication(webApp);
            }

            // Check if the top level object is a site collection
            LivePBSite site = topLevelObject as LivePBSite;

            if(site != null)
            {
                // The site's root web tree is changed in place whether or not a selected object
                // turns up.
                foundSelectedObject = PruneSiteCollection(site);
            }

            // Check if the top level object is a web site
            LivePBWeb web = topLevelObject as LivePBWeb;

            if(web != null)
            {
                foundSelectedObject = PruneWebSite(web);
            }

            // If no object was selected, there is a programming error somewhere
            if(foundSelectedObject == false)
            {
                // By this point the tree has already been pruned in place, so a tree with nothing
                // selected (for example a web whose flags are all null or false) is left partly or
                // fully emptied when this throws.
                throw new PBException("No objects were selected in the object tree");
            }
        }

        /// <summary>
        /// Prunes the <see cref="LivePBWebApplication"/>
        /// </summary>
        /// <param name="webApp">The web application</param>
        /// <returns>True when the web application contains selected objects; false otherwise</returns>
        private static bool PruneWebApplication(LivePBWebApplication webApp)
        {
            // Iterate all site collections in the web application and remove the ones without selected objects
            for(int i = webApp.Sites.Count - 1; i >= 0; --i)
            {
                // Walking from the last index down lets Remove shrink the collection without
                // shifting the indices still to be visited. For example, with 3 sites, removing
                // the one at index 2 leaves indices 0 and 1 unchanged.
                LivePBSite site = webApp.Sites[i];

                if(PruneSiteCollection(site) == false)
                {
                    // Sites with nothing selected beneath them are dropped from the web
                    // application.
                    webApp.Sites.Remove(site);
                }
            }

            // At this point, only selected objects or nested parent objects exist in the web application, so it is safe to mark the web app if necessary
            if((webApp.Selected != true) && (webApp.Sites.Count == 0))
            {
                // Remove web app
                return false;
            }

            // A web application is kept when it is selected, even with every site removed, or when
            // at least one site survived. Unlike sites and webs, a selected web application still
            // has its sites pruned rather than cleared.
            return true;
        }

        /// <summary>
        /// Prunes the <see cref="LivePBSite"/>
        /// </summary>
        /// <param name="site">The site collection</param>
        /// <returns>True when the site contains selected objects; false otherwise</returns>
        private static bool PruneSiteCollection(LivePBSite site)
        {
            // If a child element is selected, there is no point in iterating the child elements
            if(site.Selected == true)
            {
                // Remove all child objects
                RemoveSiteChildObjects(site);
                // A selected site keeps its root web as a shell. The lists and root folders of the
                // root web and of every nested web are dropped, but the nested web objects
                // themselves stay in place.
                return true;
            }

            // Prune the top level web
            if((site.RootWeb == null) || (PruneWebSite(site.RootWeb) == false))
            {
                // Remove web
                return false;
            }

            // An unselected site survives only through its root web. A null root web, or a root
            // web with nothing selected, makes the caller remove the site.
            return true;
        }

        /// <summary>
        /// Prunes the <see cref="LivePBWeb"/>
        /// </summary>
        /// <param name="web">The web</param>
        /// <returns>True when the website contains selected objects; false otherwise</returns>
        private static bool PruneWebSite(LivePBWeb web)
        {
            // If a child element is selected, there is no point in iterating the child elements
            if(web.Selected == true)
            {
                // Remove all child objects
                RemoveWebChildObjects(web);
                // Returning early skips the per-child checks, because a selected web covers
                // everything under it. Its lists and root folder are cleared, and its nested webs
                // stay as empty shells.
                return true;
            }

            // Check if the root folder has selected objects
            if((web.RootFolder != null) && (PruneFolder(web.RootFolder) == false))
            {
                // Remove folder
                web.RootFolder = null;
            }

            // Iterate lists and remove the ones that don't have selected objects
            for(int i = web.Lists.Count - 1; i >= 0; --i)
            {
                // Backward iteration keeps the remaining indices valid while Lists shrinks.
                LivePBList list = web.Lists[i];

                // A list survives when it is selected or when it holds a selected folder, list
                // item folder or item.
                if(PruneList(list) == false)
                {
                    // Remove list
                    web.Lists.Remove(list);
                }
            }

            // Iterate child websites and remove the ones that don't have selected objects
            for(int i = web.Webs.Count - 1; i >= 0; --i)
            { 
                // Subwebs are visited from the end for the same index reason as the lists above.
                LivePBWeb subWeb = web.Webs[i];
                
                // Recursion applies the same rules to each subweb, so removal happens bottom up: a
                // leaf web is decided before its parent checks Webs.Count.
                if(PruneWebSite(subWeb) == false)
                {
                    // Remove web
                    web.Webs.Remove(subWeb);
                }
            }
            
            // At this point, only selected objects or nested parent objects exist in the web, so it is safe to mark the web if necessary
            if((web.RootFolder == null) && (web.Lists.Count == 0) && (web.Webs.Count == 0))
            {
                // An unselected web is removed only when its root folder, all its lists and all
                // its subwebs were pruned away. For example, one surviving list is enough to keep
                // the web.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prunes the <see cref="LivePBList"/>
        /// </summary>
        /// <param name="list">The list</param>
        /// <returns>True when the list contains selected objects; false otherwise</returns>
        private static bool PruneList(LivePBList list)
        {
            // If a child element is selected, there is no point in iterating the child elements
            if(list.Selected == true)
            {
                // Remove all child objects
                RemoveListChildObjects(list);
                // A selected list drops its root folder, list item folders and items, so only the
                // list object itself remains to stand for the whole list.
                return true;
            }

            // Check if the root folder has selected objects
            if((list.RootFolder != null) && (PruneFolder(list.RootFolder) == false))
            {
                // Remove folder
                list.RootFolder = null;
            }

            // Iterate list item folders and remove the ones that don't have selected objects
            for(int i = list.ListItemFolders.Count - 1; i >= 0; --i)
            {
                // List item folders are not searched below; each one is kept only when its own
                // Selected is true.
                LivePBListItem listItemFolder = list.ListItemFolders[i];
                
                // Null and false both count as unselected here.
                if(listItemFolder.Selected != true)
                {
                    // Remove list item folder
                    list.ListItemFolders.Remove(listItemFolder);
                }
            }

            // Iterate list items and remove the ones that don't have selected objects
            for(int i = list.Items.Count - 1; i >= 0; --i)
            {
                // Items follow the same flat rule as list item folders.
                LivePBListItem item = list.Items[i];

                if(item.Selected != true)
                {
                    // Remove item
                    list.Items.Remove(item);
                }
            }
            
            // At this point, only selected objects or nested parent objects exist in the lst, so it is safe to mark the list if necessary
            if((list.RootFolder == null) && (list.ListItemFolders.Count == 0) && (list.Items.Count == 0))
            {
                // Example: take an unselected list whose root folder was set to null, with 0 list
                // item folders and 2 unselected items. All three are empty after pruning, so the
                // caller removes the list.
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Prunes the <see cref="LivePBFolder"/>
        /// </summary>
        /// <param name="folder">The folder</param>
        /// <returns>True when the folder contains selected objects; false otherwise</returns>
        private static bool PruneFolder(LivePBFolder folder)
        {
            // If a child element is selected, there is no point in iterating the child elements
            if(folder.Selected == true)
            {
                // Remove all child objects
                RemoveFolderChildObjects(folder);
                // A selected folder keeps itself but loses its subfolders.
                return true;
            }

            // Iterate folders and remove the ones that don't have selected objects
            for(int i = folder.SubFolders.Count - 1; i >= 0; --i)
            {
                // Subfolders are visited from the end so removals do not disturb the indices still
                // to be checked.
                LivePBFolder subFolder = folder.SubFolders[i];
                
                // A subfolder is kept when it, or some folder beneath it, is selected.
                if(PruneFolder(subFolder) == false)
                {
                    // Remove folder
                    folder.SubFolders.Remove(subFolder);
                }
            }
            
            // At this point, only selected objects or nested parent objects exist in the folder, so it is safe to mark the folder if necessary
            if(folder.SubFolders.Count == 0)
            {
                // Remove folder
                return false;
            }
            
            // An unselected folder survives only through a surviving subfolder. An unselected
            // folder with no subfolders is always reported as empty, so the caller drops it.
            return true;
        }
        #endregion

        #region RemoveChildObjects methods
        /// <summary>
        /// Remove child objects from the <paramref name="site"/> object
        /// </summary>
        /// <param name="site">The parent object</param>
        private static void RemoveSiteChildObjects(LivePBSite site)
        {
            // A site's only child here is its root web, so clearing the site means clearing that
            // web tree.
            if(site.RootWeb != null)
            {
                RemoveWebChildObjects(site.RootWeb);
            }
        }

        /// <summary>
        /// Remove child objects from the <paramref name="web"/> object
        /// </summary>
        /// <param name="web">The parent object</param>
        private static void RemoveWebChildObjects(LivePBWeb web)
        {
            // Recurse the sub websites and remove child objects from each one
            foreach(LivePBWeb sub in web.Webs)
            {
                // Subwebs are cleared first but stay in Webs; only their lists and root folders
                // are removed.
                RemoveWebChildObjects(sub);
            }

            // A null RootFolder is the state that PruneWebSite and PruneList test for, meaning
            // nothing in that folder is kept.
            web.RootFolder = null;
            web.Lists.Clear();
        }

        /// <summary>
        /// Remove child objects from the <paramref name="folder"/> object
        /// </summary>
        /// <param name="folder">The parent object</param>
        private static void RemoveFolderChildObjects(LivePBFolder folder)
        {
            // Only the direct subfolders are removed; everything beneath them goes with them.
            folder.SubFolders.Clear();
        }

        /// <summary>
        /// Remove child objects from the <paramref name="list"/> object
        /// </summary>
        /// <param name="list">The parent object</param>
        private static void RemoveListChildObjects(LivePBList list)
        {
            // The list keeps no contents at all, matching the selected-list case in PruneList.
            list.RootFolder = null;
            list.ListItemFolders.Clear();
            list.Items.Clear();
        }
        #endregion

        #region MarkObjectSelected methods
        /// <summary>
        /// Marks an object as selected in the partial backup tree browser
        /// </summary>
        /// <param name="topLevelObject">The object tree in which to search</param>
        /// <param name="objectId">The id of the object to search</param>
        /// <returns>True if the object was found and selected; false otherwise</returns>
        public static bool MarkObjectSelected(PBSerializedObject topLevelObject, Guid objectId)
        {
            // Only site and web roots are searched. Any other root type, including a web
            // application, returns false and changes no flag.
            bool foundObject = false;

            // Check if the top level object is a site collection
            LivePBSite site = topLevelObject as LivePBSite;

            if(site != null)
            {
                // The site's own id is checked first, then the search moves into its root web.
                foundObject = SelectObjectInSite(site, objectId);
            }

            // Check if the top level object is a web
            LivePBWeb web = topLevelObject as LivePBWeb;

            if (web != null)
            {
                foundObject = SelectObjectInWeb(web, objectId);
            }

            // The search stops at the first match, so only one object gets Selected = true even if
            // an id appears more than once in the tree.
            return foundObject;
        }

        /// <summary>
        /// Evaluates whether a site collection has a particular object as itself or one of its children
        /// </summary>
        /// <param name="site">The site collection</param>
        /// <param name="objectId">The id of the object to search</param>
        /// <returns>True if the site collection has the object as itself or one of its children; false otherwise</returns>
        private static bool SelectObjectInSite(LivePBSite site, Guid objectId)
        {
            // Check if the site resource id matches the object id we are searching for
            if (objectId.Equals(site.Id))
            {
                // A match on the site's own id marks the whole site and stops before the root web
                // is searched.
                site.Selected = true;
                return true;
            }

            // Otherwise the root web is searched, in the same order the web method uses below.
            return SelectObjectInWeb(site.RootWeb, objectId);
        }

        /// <summary>
        /// Evaluates whether a website has a particular object as itself or one of its children
        /// </summary>
        /// <param name="web">The web</param>
        /// <param name="objectId">The id of the object to search</param>
        /// <returns>True if the website has the object as itself or one of its children; false otherwise</returns>     
        private static bool SelectObjectInWeb(LivePBWeb web, Guid objectId)
        {
            // Check if the web resource id matches the object id we are search
            if (objectId.Equals(web.Id))
            {
                // A matching web is marked and its children are not searched.
                web.Selected = true;
                return true;
            }

            // Check if any of the objects in the root folder is the one we are searching for
            if (SelectObjectInFolder(web.RootFolder, objectId) == true)
            {
                // The search order is the web itself, then its root folder, then its lists, then
                // its subwebs depth first. The first hit wins.
                return true;
            }
            
            // Check if any of the objects in the lists is the one we are searching for
            foreach (LivePBList list in web.Lists)
            {
                if (SelectObjectInList(list, objectId) == true)
                {
                    return true;
                }
            }

            // Check if any of the objects in the subwebs is the one we are searching for
            foreach(LivePBWeb subweb in web.Webs)
            {
                if (SelectObjectInWeb(subweb, objectId) == true)
                {
                    return true;
                }
            }
            
            // False means the id occurs nowhere under this web, and no flag was changed.
            return false;
        }

        /// <summary>
        /// Evaluates whether a list has a particular object as itself or one of its children
        /// </summary>
        /// <param name="list">The list collection</param>
        /// <param name="objectId">The id of the object to search</param>
        /// <returns>True if the list has the object as itself or one of its children; false otherwise</returns>
        private static bool SelectObjectInList(LivePBList list, Guid objectId)
        {
            // The list's own id is checked before its folder, list item folders and items.
            if(objectId.Equals(list.Id))
            {
                list.Selected = true;
                return true;
            }
            
            // Check if any of the objects in the root folder is the one we are searching for
            if(SelectObjectInFolder(list.RootFolder, objectId) == true)
            {
                return true;
            }

            // Search the list item folders for the object we are searching for
            foreach(LivePBListItem listItemFolder in list.ListItemFolders)
            {
                // List item folders and items are matched by id only; nothing below them is
                // searched.
                if(objectId.Equals(listItemFolder.Id))
                {
                    listItemFolder.Selected = true;
                    return true;
                }
            }

            // Search the list items for the object we are searching for
            foreach(LivePBListItem item in list.Items)
            {
                if(objectId.Equals(item.Id))
                {
                    item.Selected = true;
                    return true;
                }
            }

            // No match in this list, so no flag was changed.
            return false;
        }

        /// <summary>
        /// Evaluates whether a folder has a particular object as itself or one of its children
        /// </summary>
        /// <param name="folder">The folder</param>
        /// <param name="objectId">The id of the object to search</param>
        /// <returns>True if the folder has the object as itself or one of its children; false otherwise</returns>
        private static bool SelectObjectInFolder(LivePBFolder folder, Guid objectId)
        {
            if(folder == null)
            {
                return false;
            }

            // Check if the folder resource id matches the object id we are search
            if(objectId.Equals(folder.Id))
            {
                folder.Selected = true;
                return true;
            }

            // Search the sub folders for the object
            foreach(LivePBFolder subFolder in folder.SubFolders)
            {
                // Subfolders are searched depth first, and the loop returns on the first subtree
                // that reports a match.
                if(SelectObjectInFolder(subFolder, objectId) == true)
                { 
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region UnmarkAllSelectedObjects methods
        /// <summary>
        /// Unmarks all selected objects in the partial backup tree browser
        /// </summary>
        /// <param name="topLevelObject">The object tree in which to search</param>
        public static void UnmarkAllSelectedObjects(PBSerializedObject topLevelObject)
        {
            // Check if the top level object is a site collection
            LivePBSite site = topLevelObject as LivePBSite;

            // As with marking, only site and web roots are handled; other root types are left
            // unchanged.
            if (site != null)
            {
                UnselectObjectsInSite(site);
            }

            // Check if the top level object is a web
            LivePBWeb web = topLevelObject as LivePBWeb;

            if (web != null)
            {
                UnselectObjectsInWeb(web);
            }
        }

        /// <summary>
        /// Unmarks all selected objects within a site collection
        /// </summary>
        /// <param name="site">The site collection</param>
        private static void UnselectObjectsInSite(LivePBSite site)
        {
            // Flags are reset to null, the same unset state that the prune methods treat as not
            // selected.
            site.Selected = null;
            UnselectObjectsInWeb(site.RootWeb);
        }

        /// <summary>
        /// Unmarks all selected objects within a web
        /// </summary>
        /// <param name="web">The web</param>
        private static void UnselectObjectsInWeb(LivePBWeb web)
        {
            web.Selected = null;
            // Every node visited is reset, including all list item folders and items, so no
            // earlier choice remains selected.
            UnselectObjectsInFolder(web.RootFolder);

            foreach(LivePBList list in web.Lists)
            {
                UnselectObjectsInList(list);
            }

            foreach(LivePBWeb subweb in web.Webs)
            {
                UnselectObjectsInWeb(subweb);
            }
        }

        /// <summary>
        /// Unmarks all selected objects within a list
        /// </summary>
        /// <param name="list">The list</param>
        private static void UnselectObjectsInList(LivePBList list)
        {
            list.Selected = null;
            UnselectObjectsInFolder(list.RootFolder);

            foreach(LivePBListItem listItemFolder in list.ListItemFolders)
            {
                listItemFolder.Selected = null;
            }

            foreach(LivePBListItem item in list.Items)
            {
                item.Selected = null;
            }
        }

        /// <summary>
        /// Unmarks all selected objects within a folder
        /// </summary>
        /// <param name="folder">The folder</param>
        private static void UnselectObjectsInFolder(LivePBFolder folder)
        {
            if(folder == null)
            {
                return;
            }

            // Folders are reset recursively through every level of subfolders.
            folder.Selected = null;

            foreach(LivePBFolder subFolder in folder.SubFolders)
            {
                UnselectObjectsInFolder(subFolder);
            }
        }
        #endregion
        
        #region AreDifferentObjectsSelected methods
        /// <summary>
        /// Compares 2 object trees and evaluates if there are selection differences in objects defined in the source tree
        /// </summary>
        /// <param name="sourceObjectTree">Original object base</param>
        /// <param name="targetObjectTree">Derived object tree</param>
        /// <returns>True if objects are selected differently in the object trees; false otherwise</returns>
        public static bool AreDifferentObjectsSelected(PBSerializedObjectList<LivePBWebApplication> sourceObjectTree, PBSerializedObjectList<LivePBWebApplication> targetObjectTree)
        {
            // If either tree is null the result is false, meaning no difference is reported.
            if(sourceObjectTree != null && targetObjectTree != null)
            {
                // Check objects and mark selection
                foreach(LivePBWebApplication sourceWebApplication in sourceObjectTree)
                {
                    LivePBWebApplication targetWebApplication = null;
                    // Target objects are looked up by the source's Id. Objects that exist only in
                    // the target are never visited, so the comparison runs one way, from source to
                    // target.
                    if(targetObjectTree.ContainsKey(sourceWebApplication.Id))
                    {
                        targetWebApplication = targetObjectTree[sourceWebApplication.Id];
                    }
                    else // Doesn't exist yet
                    {
                        // A source web application that is missing from the target counts as a
                        // difference.
                        return true;
                    }

                    // Check object and children selection
                    if(targetWebApplication != null)
                    {
                        // If compare selected, then test if different
                        if(sourceWebApplication.Selected != targetWebApplication.Selected)
                        {
                            // The flags are nullable, so null and false compare as different. For
                            // example, source null against target false returns true.
                            return true;
                        }

                        // If selected, children inherit selection, skip children
                        if(sourceWebApplication.Selected == true)
                        {
                            // A selected web application is treated as covering its sites, so its
                            // sites are skipped.
                            continue;
                        }

                        foreach(LivePBSite sourceSite in sourceWebApplication.Sites)
                        {
                            LivePBSite targetSite = null;
                            if(targetWebApplication.Sites.ContainsKey(sourceSite.Id))
                            {
                                targetSite = targetWebApplication.Sites[sourceSite.Id];
                            }
                            else // Doesn't exist yet
                            {
                                // Selection changed (old deeper level was proactively marked, new isn't anymore)
                                return true;
                            }

                            if(targetSite != null)
                            {
                                // If compare selected, then test if different
                                if(sourceSite.Selected != targetSite.Selected)
                                {
                                    // Site flags are compared with the same null versus false rule
                                    // as web applications.
                                    return true;
                                }

                                // If selected, children inherit selection, skip children
                                if(sourceSite.Selected == true)
                                {
                                    continue;
                                }

                                // Below site level only webs are compared, through the private
                                // overload; lists, folders and items are not part of this
                                // comparison.
                                if(AreDifferentObjectsSelected(sourceSite.RootWeb, targetSite.RootWeb))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            // No difference detected, allow overwriting old tree if admin changed any object's selected state
            return false;
        }

        /// <summary>
        /// Compares 2 webs and evaluates if there are selection differences in objects defined in the source tree
        /// </summary>
        /// <param name="sourceParentWeb">The original parent website</param>
        /// <param name="targetParentWeb">The derived parent website</param>
        /// <returns>True if objects are selected differently in the webs; false otherwise</returns>
        private static bool AreDifferentObjectsSelected(LivePBWeb sourceParentWeb, LivePBWeb targetParentWeb)
        {
            // A null web on either side yields false.
            if(sourceParentWeb != null && targetParentWeb != null)
            {
                // This overload compares only the children of the two parents, never the parents'
                // own flags.
                foreach(LivePBWeb sourceWeb in sourceParentWeb.Webs)
                {
                    LivePBWeb targetWeb = null;
                    if(targetParentWeb.Webs.ContainsKey(sourceWeb.Id))
                    {
                        targetWeb = targetParentWeb.Webs[sourceWeb.Id];
                    }
                    else // Doesn't exist yet
                    {
                        // Selection changed (old deeper level was proactively marked, new isn't anymore)
                        return true;
                    }

                    // Check object and children selection
                    if(targetWeb != null)
                    {
                        // If compare selected, then test if different
                        if(sourceWeb.Selected != targetWeb.Selected)
                        {
                            // A flag mismatch on any subweb ends the search with true.
                            return true;
                        }

                        // If selected, children inherit selection, skip children
                        if(sourceWeb.Selected == true)
                        {
                            continue;
                        }

                        // Each call descends one web level, until a difference is found or the
                        // source subwebs run out.
                        if(AreDifferentObjectsSelected(sourceWeb, targetWeb))
                        {
                            return true;
                        }
                    }
                }
            }

            // No difference detected, allow overwriting old tree if admin changed any object's selected state
            return false;
        }
        #endregion
    }
}
