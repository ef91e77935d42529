/*
 * Builds and trims a selection over a tree of serialized objects: a web application holds site
 * collections, a site holds a root web, a web holds a root folder, lists and child webs, a folder
 * holds files and subfolders, and a list holds folders and items. MarkObjectSelected searches the
 * tree depth-first for one Guid and sets that object's Selected flag. UnmarkAllSelectedObjects
 * resets every flag to null. PruneTopLevelObject then changes the tree in place: it removes each
 * branch with no selected object, and clears the contents under a selected object so that object
 * stands for its whole subtree. Marking and unmarking accept only a site or a web, but pruning
 * also accepts a web application.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers;

namespace Melretro.Dorvetro.Shared.Partial
{
	public static class BackupSetHelper
	{
		public static void PruneTopLevelObject(PBSerializedObject topLevelObject)
		{
			bool objectSelected;

			// Each branch returns whether anything under it survived pruning, and the check below
			// relies on that result.
			if (topLevelObject is PBWebApplication)
			{
				objectSelected = PruneWebApplication((PBWebApplication) topLevelObject);
			}
			else if (topLevelObject is PBSite)
			{
				objectSelected = PruneSiteCollection((PBSite) topLevelObject);
			}
			else if (topLevelObject is PBWeb)
			{
				objectSelected = PruneWebSite((PBWeb) topLevelObject, null);
			}
			else
			{
				throw new Exception("Top-level object must be PBWebApplication, PBSite or PBWeb");
			}

			// The tree has already been pruned in place by the time this throws.
			if (!objectSelected)
			{
				throw new Exception("No objects were selected in the object tree");
			}
		}

		private static bool PruneWebApplication(PBWebApplication webApp)
		{
			// The loop runs backwards so that removing entry i does not shift the entries that are
			// still to be visited.
			for (int i = webApp.Sites.Count - 1; i >= 0; i--)
			{
				PBSite site = webApp.Sites[i];

				if (!PruneSiteCollection(site))
				{
					webApp.Sites.Remove(site);
				}
			}

			// Selected is compared with true, so null counts as not selected. A selected web
			// application keeps its pruned sites and does not have them cleared.
			return webApp.Selected == true || webApp.Sites.Count > 0;
		}

		private static bool PruneSiteCollection(PBSite site)
		{
			//Prune the whole site
			if (site.Selected == true)
			{
				// The web objects stay, but the root folder and lists of every web in AllWebs are
				// dropped.
				RemoveSiteChildObjects(site);
				return true;
			}

			//Prune subwebs
			if (!PruneWebSite(site.RootWeb, site))
			{
				return false;
			}

			return true;
		}

		private static bool PruneWebSite(PBWeb web, PBSite site)
		{
			//Prune the whole web
			if (web.Selected == true)
			{
				// The subtree is emptied because the selected web covers everything below it.
				RemoveWebChildObjects(web);
				return true;
			}

			//Prune root folder
			if (web.RootFolder != null && !PruneFolder(web.RootFolder))
			{
				// The root folder is dropped when nothing in it is selected.
				web.RootFolder = null;
			}

			//Prune lists
			for (int i = web.Lists.Count - 1; i >= 0; i--)
			{
				PBList list = web.Lists[i];

				if (!PruneList(list))
				{
					web.Lists.Remove(list);
				}
			}

			//Prune subwebs
			for (int i = web.Webs.Count - 1; i >= 0; i--)
			{
				PBWeb childWeb = web.Webs[i];

				// A child web with nothing selected under it is removed from both Webs and, when
				// there is a site, AllWebs, so the two collections stay consistent.
				if (!PruneWebSite(childWeb, site))
				{
					web.Webs.Remove(childWeb);

					//Also remove the subweb from site collection's list of all webs
					if (site != null)
					{
						site.AllWebs.Remove(childWeb);
					}
				}
			}

			// For example, a web with no selection anywhere under it ends with a null root folder,
			// no lists and no webs, so this returns false and its parent removes it.
			return (web.RootFolder != null || web.Lists.Count > 0 || web.Webs.Count > 0);
		}

		private static bool PruneList(PBList list)
		{
			//Prune the whole list
			if (list.Selected == true)
			{
				RemoveListChildObjects(list);
				return true;
			}

			//Prune folders
			for (int i = list.Folders.Count - 1; i >= 0; i--)
			{
				PBListItem folder = list.Folders[i];

				if (!PruneListItem(folder))
				{
					list.Folders.Remove(folder);
				}
			}

			//Prune list items
			for (int i = list.Items.Count - 1; i >= 0; i--)
			{
				PBListItem item = list.Items[i];

				if (!PruneListItem(item))
				{
					list.Items.Remove(item);
				}
			}

			// Folders and items are leaves here, so a list survives only if at least one of them
			// is flagged.
			return (list.Folders.Count > 0 || list.Items.Count > 0);
		}

		private static bool PruneFolder(PBFolder folder)
		{
			//Prune the whole folder
			if (folder.Selected == true)
			{
				RemoveFolderChildObjects(folder);
				return true;
			}

			//Prune files
			for (int i = folder.Files.Count - 1; i >= 0; i--)
			{
				PBFile file = folder.Files[i];

				if (!PruneFile(file))
				{
					folder.Files.Remove(file);
				}
			}

			//Prune subfolders
			for (int i = folder.SubFolders.Count - 1; i >= 0; i--)
			{
				PBFolder subFolder = folder.SubFolders[i];

				if (!PruneFolder(subFolder))
				{
					folder.SubFolders.Remove(subFolder);
				}
			}

			// A folder whose files and subfolders were all removed is reported as empty and its
			// parent drops it.
			return (folder.Files.Count > 0 || folder.SubFolders.Count > 0);
		}

		private static bool PruneFile(PBFile file)
		{
			// Only true keeps a file; both false and null drop it.
			return file.Selected == true;
		}

		private static bool PruneListItem(PBListItem listItem)
		{
			return listItem.Selected == true;
		}

		private static void RemoveSiteChildObjects(PBSite site)
		{
			foreach (PBWeb web in site.AllWebs)
			{
				RemoveWebChildObjects(web);
			}
		}

		private static void RemoveWebChildObjects(PBWeb web)
		{
			// Child webs are cleared recursively but kept in Webs, so the web hierarchy survives
			// while its root folders and lists go.
			foreach (PBWeb subWeb in web.Webs)
			{
				RemoveWebChildObjects(subWeb);
			}

			web.RootFolder = null;
			web.Lists.Clear();
		}

		private static void RemoveFolderChildObjects(PBFolder folder)
		{
			folder.Files.Clear();
			folder.SubFolders.Clear();
		}

		private static void RemoveListChildObjects(PBList list)
		{
			list.Folders.Clear();
			list.Items.Clear();
		}



		/// <summary>
		/// Returns false when no object has this Id. The search stops at the first match, so at
		/// most one flag is set per call.
		/// </summary>
		public static bool MarkObjectSelected(PBSerializedObject topLevelObject, Guid objectId)
		{
			bool objectFound;

			if (topLevelObject is PBSite)
			{
				objectFound = SelectObjectInSite((PBSite) topLevelObject, objectId);
			}
			else if (topLevelObject is PBWeb)
			{
				objectFound = SelectObjectInWeb((PBWeb) topLevelObject, objectId);
			}
			else
			{
				throw new Exception("Top level object must be PBSite or PBWeb");
			}

			return objectFound;
		}
		
		private static bool SelectObjectInSite(PBSite site, Guid objectId)
		{
			// The site's own Id is checked before anything in its root web.
			if (objectId.Equals(site.Id))
			{
				site.Selected = true;
				return true;
			}

			return SelectObjectInWeb(site.RootWeb, objectId);
		}

		private static bool SelectObjectInWeb(PBWeb web, Guid objectId)
		{
			//Attempt to select the web
			if (objectId.Equals(web.Id))
			{
				// The search order is the web itself, then its root folder, then its lists, then
				// its child webs.
				web.Selected = true;
				return true;
			}

			//Attempt to select the root folder
			if (web.RootFolder != null && SelectObjectInFolder(web.RootFolder, objectId))
				return true;

			//Attempt to select lists
			foreach (PBList list in web.Lists)
			{
				if (SelectObjectInList(list, objectId))
					return true;
			}

			//Attempt to select child webs
			foreach (PBWeb childWeb in web.Webs)
			{
				if (SelectObjectInWeb(childWeb, objectId))
					return true;
			}

			return false;
		}

		private static bool SelectObjectInList(PBList list, Guid objectId)
		{
			//Attempt to select the list
			if (objectId.Equals(list.Id))
			{
				list.Selected = true;
				return true;
			}

			//Attempt to select folders
			foreach (PBListItem folder in list.Folders)
			{
				// Folders in a list are matched by Id only, and the search does not go into their
				// contents.
				if (objectId.Equals(folder.Id))
				{
					folder.Selected = true;
					return true;
				}
			}

			//Attempt to select items
			foreach (PBListItem item in list.Items)
			{
				if (objectId.Equals(item.Id))
				{
					item.Selected = true;
					return true;
				}
			}

			return false;
		}

		private static bool SelectObjectInFolder(PBFolder folder, Guid objectId)
		{
			//Attempt to select the folder
			if (objectId.Equals(folder.Id))
			{
				folder.Selected = true;
				return true;
			}

			//Attempt to select files
			foreach (PBFile file in folder.Files)
			{
				if (objectId.Equals(file.Id))
				{
					file.Selected = true;
					return true;
				}
			}

			//Attempt to select subfolders
			foreach (PBFolder subfolder in folder.SubFolders)
			{
				// Subfolders are searched recursively, so a match at any depth ends the search.
				if (SelectObjectInFolder(subfolder, objectId))
					return true;
			}

			return false;
		}


		/// <summary>
		/// Unselect all selected objects in the selection tree
		/// </summary>
		public static void UnmarkAllSelectedObjects(PBSerializedObject topLevelObject)
		{
			// Flags are reset to null, not false, and pruning treats both the same way.
			if (topLevelObject is PBSite)
			{
				UnselectObjectsInSite((PBSite) topLevelObject);
			}
			else if (topLevelObject is PBWeb)
			{
				UnselectObjectsInWeb((PBWeb) topLevelObject);
			}
			else
			{
				throw new Exception("Top level object must be PBSite or PBWeb");
			}
		}

		private static void UnselectObjectsInSite(PBSite site)
		{
			// Only the site flag and its root web's subtree are reset, and the web tree is reached
			// through RootWeb, not AllWebs.
			site.Selected = null;
			UnselectObjectsInWeb(site.RootWeb);
		}

		private static void UnselectObjectsInWeb(PBWeb web)
		{
			web.Selected = null;
			if (web.RootFolder != null)
				UnselectObjectsInFolder(web.RootFolder);

			foreach (PBList list in web.Lists)
			{
				UnselectObjectsInList(list);
			}

			foreach (PBWeb childWeb in web.Webs)
			{
				UnselectObjectsInWeb(childWeb);
			}
		}

		private static void UnselectObjectsInList(PBList list)
		{
			list.Selected = null;

			foreach (PBListItem folder in list.Folders)
			{
				folder.Selected = null;
			}

			foreach (PBListItem item in list.Items)
			{
				item.Selected = null;
			}
		}

		private static void UnselectObjectsInFolder(PBFolder folder)
		{
			folder.Selected = null;

			foreach (PBFile file in folder.Files)
			{
				file.Selected = null;
			}

			foreach (PBFolder subfolder in folder.SubFolders)
			{
				UnselectObjectsInFolder(subfolder);
			}
		}
	}
}
