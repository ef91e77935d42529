/*
 * Backs up one SharePoint list per instance, either in full or as a differential since the last
 * full backup set, with each run opening its own site, web and storage session. Both paths resolve
 * the list, build a full catalog object, recycle the list handle, walk its folder, file and item
 * hierarchy, then write the full and lightweight catalogs and add search index documents. The
 * differential path first pages through the list's change log in two passes, non-item changes and
 * then item changes, and stops early when nothing changed. Failures become warnings on the engine,
 * and the list id goes into failedLists.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using Melretro.IO;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
	/// <summary>
	/// Holds everything one list needs, so a single call to BackupListFull or
	/// BackupListDifferential does the whole job for that list.
	/// </summary>
	internal sealed class MultiThreadedListBackup
	{
		/// <summary>
		/// Shared engine that supplies the storage session pool, backup configuration, snapshot
		/// manager, index writer and the OperationMessages collection, which is locked before each
		/// write.
		/// </summary>
		private readonly PartialBackupEngine backupEngine;
		private readonly InternalPBWeb internalPBWeb;
		private readonly BackupSetPBWeb backupSetPBWeb;
		private readonly Guid listId;
		/// <summary>
		/// Collection owned by the caller; both backup paths append listId here on failure, and the
		/// differential path also appends it for an unchanged list.
		/// </summary>
		private readonly IList<Guid> failedLists;
		/// <summary>
		/// Passed unchanged to AddIndexDocuments so the list's index documents carry their parent
		/// ids.
		/// </summary>
		private readonly string allParentIds;
		/// <summary>
		/// Change records keyed by list id, read only by BackupListDifferential to find this list's
		/// own change type.
		/// </summary>
		private readonly Dictionary<Guid, SPChangeList> webChangeLists;
		/// <summary>
		/// Folder changes passed in from outside; the differential path hands these on together
		/// with the folder changes it fetches for this list.
		/// </summary>
		private readonly Dictionary<Guid, SPChangeFolder> webChangeFolders;

		/// <summary>
		/// The two dictionaries default to null and only the differential path reads them.
		/// BackupListDifferential calls ContainsKey on webChangeLists, so that path needs it
		/// supplied.
		/// </summary>
		internal MultiThreadedListBackup(PartialBackupEngine backupEngine, InternalPBWeb internalPBWeb, BackupSetPBWeb backupSetPBWeb, Guid listId, IList<Guid> failedLists, string allParentIds, Dictionary<Guid, SPChangeList> webChangeLists = null, Dictionary<Guid, SPChangeFolder> webChangeFolders = null)
		{
			this.backupEngine = backupEngine;
			this.internalPBWeb = internalPBWeb;
			this.backupSetPBWeb = backupSetPBWeb;
			this.listId = listId;
			this.failedLists = failedLists;
			this.allParentIds = allParentIds;
			this.webChangeLists = webChangeLists;
			this.webChangeFolders = webChangeFolders;
		}

		/// <summary>
		/// Builds and writes a complete catalog for the list with no change filtering.
		/// </summary>
		internal void BackupListFull()
		{
			// The site and web are opened before the try block, so an exception here escapes to
			// the caller and is not turned into an operation warning.
			SPDisposableObjectWrapper.Instance.SPSite = SPObjectFinder.GetSPSite(internalPBWeb.Site);
			SPDisposableObjectWrapper.Instance.SPWeb = SPObjectFinder.GetSPWeb(internalPBWeb.Id, internalPBWeb.ServerRelativeUrl);
			SPList sPList = null;
			StorageSession storageSession = null;

			try
			{
				// claim a session now since there is definitely work to do at this point
				storageSession = backupEngine.StorageSessionPool.GetStorageSession();

				SPListCollection lists = SPDisposableObjectWrapper.Instance.SPWeb.Lists;
				// Setting IncludeRootFolder before the indexer runs makes the root folder part of
				// the list that gets fetched.
				lists.IncludeRootFolder = true;
				sPList = lists[listId];

				Logger.Instance.Verbose(String.Format("Constructing full catalog for list {0} ({1})...", sPList.Title, sPList.ID));
				// The catalog object is built from the list handle as first fetched, before that
				// handle is recycled below.
				var internalPBList = new InternalPBList(backupEngine, sPList, internalPBWeb);

				// sPList is passed by ref, so the handle may be replaced here; every later step,
				// including the catch block, sees whatever value is left.
				if (backupEngine.BackupConfig.UseContentDatabaseSnapshots)
				{
					SPDisposableObjectWrapper.Instance.RecycleSPList(ref sPList, backupEngine.SnapshotManager);
				}
				else
				{
					SPDisposableObjectWrapper.Instance.RecycleSPList(ref sPList);
				}

				Logger.Instance.Verbose(String.Format("Processing folder/file and list item hierarchy for list {0} ({1})...", sPList.Title, sPList.ID));
				// The hierarchy walk uses the recycled handle, so it runs after the recycle step.
				internalPBList.ProcessFolderAndListItemHierarchy(backupEngine, sPList, internalPBWeb);

				Logger.Instance.Verbose(String.Format("Constructing lightweight catalog for list {0} ({1})...", sPList.Title, sPList.ID));
				// The lightweight catalog is derived from the full one, so it can only be built
				// after the hierarchy has filled the full catalog.
				var backupSetPBList = BackupSetPBObjectFactory.ConstructBackupSetPBList(internalPBList, internalPBWeb, backupSetPBWeb);

				Logger.Instance.Verbose(String.Format("Writing full catalog for list {0} ({1})...", sPList.Title, sPList.ID));
				PartialBackupSetHelper.WriteCatalogFile(backupEngine, storageSession, internalPBList);

				Logger.Instance.Verbose(String.Format("Writing lightweight catalog for list {0} ({1})...", sPList.Title, sPList.ID));
				PartialBackupSetHelper.WriteCatalogFile(backupEngine, storageSession, backupSetPBList);

				Logger.Instance.Verbose(String.Format("Building search index for list {0} ({1})...", sPList.Title, sPList.ID));
				// The null argument is passed as is; the web's absolute url completes the index
				// document data.
				backupSetPBList.AddIndexDocuments(backupEngine.IndexWriter, backupEngine.BackupConfig.OperationBackupSetGuid, null, allParentIds,
				                                 internalPBWeb.AbsoluteUrl);
			}
			catch (Exception ex)
			{
				string message;

				// sPList is still null when the failure happened before the lookup finished, for
				// example while claiming the session or indexing the list collection. In that case
				// only the list id can be reported, so a different message code is used.
				if (sPList != null)
				{
					message = String.Format(ErrorMessages._1310023, sPList.Title, sPList.ID, internalPBWeb.Name,
					                        internalPBWeb.ServerRelativeUrl, ex.Message);
					// The engine's message list is a shared collection, so each add is made under
					// its lock.
					lock (backupEngine.OperationMessages)
					{
						backupEngine.OperationMessages.Add(new OperationMessage(1310023, message, OperationMessageLevel.Warning));
					}
				}
				else
				{
					message = String.Format(ErrorMessages._1310024, listId, internalPBWeb.Name, internalPBWeb.ServerRelativeUrl,
					                        ex.Message);
					lock (backupEngine.OperationMessages)
					{
						backupEngine.OperationMessages.Add(new OperationMessage(1310024, message, OperationMessageLevel.Warning));
					}
				}

				Logger.Instance.Debug(message, ex);

				// record failure stats here (no need to defer a lock because we're on an isolated thread)
				failedLists.Add(listId);
			}
			finally
			{
				// The session is returned only if one was claimed, so a failure inside
				// GetStorageSession does not return a null session to the pool.
				if (storageSession != null)
				{
					backupEngine.StorageSessionPool.ReturnStorageSession(storageSession);
				}

				// The web and site are disposed on every exit from the try block, including
				// success, failure and an early return.
				SPDisposableObjectWrapper.Instance.SPWeb.Dispose();
				SPDisposableObjectWrapper.Instance.SPSite.Dispose();
			}
		}

		/// <summary>
		/// Backs up only what changed in the list between the last full backup set time and the
		/// operation start time. If the list itself is new, it processes the whole hierarchy
		/// instead.
		/// </summary>
		internal void BackupListDifferential()
		{
			SPDisposableObjectWrapper.Instance.SPSite = SPObjectFinder.GetSPSite(internalPBWeb.Site);
			SPDisposableObjectWrapper.Instance.SPWeb = SPObjectFinder.GetSPWeb(internalPBWeb.Id, internalPBWeb.ServerRelativeUrl);
			SPList sPList = null;
			StorageSession storageSession = null;

			try
			{
				// claim a session now since there is definitely work to do at this point
				storageSession = backupEngine.StorageSessionPool.GetStorageSession();

				SPListCollection lists = SPDisposableObjectWrapper.Instance.SPWeb.Lists;
				lists.IncludeRootFolder = true;
				sPList = lists[listId];

				// get this list's change type
				DifferentialChangeType listChangeType = 0;
				if (webChangeLists.ContainsKey(sPList.ID))
				{
					listChangeType = SPObjectHelper.ResolveChangeType(webChangeLists[sPList.ID].ChangeType);
				}

				// before continuing on to construct our lightweight and/or full catalog, fetch all of this list's changes
				//            from our operation's previous timespan to the operation start time

				// make sure dictionary keys are all unique
				var webChangeViews = new Dictionary<Guid, SPChangeView>();
				var webChangeContentTypes = new Dictionary<SPContentTypeId, SPChangeContentType>();
				var webChangeFields = new Dictionary<Guid, SPChangeField>();

				// construct timespan queries and execute them to find all changes from our operation's previous timespan
				//            to now for all of this list's changes
				// fetch the changes without item changes first in case one of the remaining items can't guarantee uniqueness
				// fetch things like views and fields before items to find out what's changed with our item attributes
				var allChanges = new List<SPChange>();
				// The first pass collects only content type, field and view changes, which feed
				// the full catalog's constructor.
				GetChangesForTimespanListNoItems(sPList, backupEngine.BackupConfig.LastFullBackupSetDateTime, backupEngine.Operation.OperationStartTime, allChanges);

				foreach (SPChange change in allChanges)
				{
					// Any other kind of change in this pass falls through all three tests and is
					// ignored.
					if (change is SPChangeView)
					{
						var changeView = (SPChangeView) change;
						// AddChangeToCollection keys each change by object id, so each view,
						// content type or field has at most one entry per dictionary.
						PartialBackupEngine.AddChangeToCollection(changeView.Id, changeView, webChangeViews);
					}
					else if (change is SPChangeContentType)
					{
						var changeContentType = (SPChangeContentType) change;
						PartialBackupEngine.AddChangeToCollection(changeContentType.Id, changeContentType, webChangeContentTypes);
					}
					else if (change is SPChangeField)
					{
						var changeField = (SPChangeField) change;
						PartialBackupEngine.AddChangeToCollection(changeField.Id, changeField, webChangeFields);
					}
				}

				Logger.Instance.Verbose(String.Format("Constructing full catalog (changes only) for list {0} ({1})...", sPList.Title, sPList.ID));
				InternalPBList internalPBList = new InternalPBList(backupEngine, listChangeType, sPList, internalPBWeb, webChangeFields, webChangeContentTypes, webChangeViews);

				// construct more timespan queries and execute them to find all changes from our operation's previous
				//            timespan to now for all of this list's items
				var webChangeFiles = new Dictionary<Guid, SPChangeFile>();
				// This local dictionary shadows the field of the same name. It holds only this
				// list's folder changes, while the field keeps the folders passed in from outside.
				var webChangeFolders = new Dictionary<Guid, SPChangeFolder>();
				InternalPBChangeItemList webChangeListItems = new InternalPBChangeItemList();

				// fetch the changes with item changes last in case the ones before it were missing new items
				// fetch things like files, folders, and list items to find out what's changed with our files, folders, and list items
				allChanges = new List<SPChange>();
				// The second pass covers files, folders and list items, and it starts a fresh
				// list, so no first-pass change is seen again here.
				GetChangesForTimespanListWithItems(sPList, backupEngine.BackupConfig.LastFullBackupSetDateTime, backupEngine.Operation.OperationStartTime, allChanges);

				foreach (SPChange change in allChanges)
				{
					if (change is SPChangeFile)
					{
						var changeFile = (SPChangeFile) change;
						PartialBackupEngine.AddChangeToCollection(changeFile.UniqueId, changeFile, webChangeFiles);
					}
					else if (change is SPChangeFolder)
					{
						var changeFolder = (SPChangeFolder) change;
						PartialBackupEngine.AddChangeToCollection(changeFolder.UniqueId, changeFolder, webChangeFolders);
					}
					else if (change is SPChangeItem)
					{
						// An item change is keyed by its web-relative url when it has one, and
						// otherwise by its unique id. Both branches below apply the same rules.
						var changeItem = new InternalPBChangeItem((SPChangeItem) change, sPList);
						if (changeItem.WebRelativeUrl != null) // root folder items have no web relative url
						{
							if (!webChangeListItems.ContainsKey(changeItem.WebRelativeUrl))
							{
								// Before a new-item change is added under a key not seen yet, any
								// entry with the same ordinal id is removed first.
								if (changeItem.ChangeType == DifferentialChangeType.NewItem)
								{
									webChangeListItems.RemoveAt(changeItem.OrdinalId);
								}

								// add change to list instead of dictionary
								webChangeListItems.Add(changeItem);
							}
							else if (!(webChangeListItems[changeItem.WebRelativeUrl].ChangeType == DifferentialChangeType.NewItem && changeItem.ChangeType == DifferentialChangeType.Update))
							{
								webChangeListItems.RemoveAt(changeItem.WebRelativeUrl);
								webChangeListItems.Add(changeItem);
							}
						}
						else
						{
							if (!webChangeListItems.ContainsKey(changeItem.UniqueId))
							{
								if (changeItem.ChangeType == DifferentialChangeType.NewItem)
								{
									webChangeListItems.RemoveAt(changeItem.OrdinalId);
								}

								// add change to list instead of dictionary
								webChangeListItems.Add(changeItem);
							}
							else if (!(webChangeListItems[changeItem.UniqueId].ChangeType == DifferentialChangeType.NewItem && changeItem.ChangeType == DifferentialChangeType.Update))
							{
								webChangeListItems.RemoveAt(changeItem.UniqueId);
								webChangeListItems.Add(changeItem);
							}
						}
					}
				}

				// The recycle comes after both change queries, which ran against the handle as
				// first fetched.
				if (backupEngine.BackupConfig.UseContentDatabaseSnapshots)
				{
					SPDisposableObjectWrapper.Instance.RecycleSPList(ref sPList, backupEngine.SnapshotManager);
				}
				else
				{
					SPDisposableObjectWrapper.Instance.RecycleSPList(ref sPList);
				}

				// A new list has no earlier catalog to diff against, so the collected file, folder
				// and item changes are not used for the hierarchy.
				if (listChangeType == DifferentialChangeType.NewItem)
				{
					// if this list is new, then generate entire hierarchy; we don't need to calculate changes because they won't be accurate
					Logger.Instance.Verbose(String.Format("Processing entire folder/file and list item hierarchy for new list {0} ({1})...",
					                                  sPList.Title, sPList.ID));
					internalPBList.ProcessFolderAndListItemHierarchy(backupEngine, sPList, internalPBWeb);
				}
				else
				{
					// if this list already exists, then use changes to only generate changed portions
					Logger.Instance.Verbose(String.Format("Processing folder/file and list item hierarchy (changes only) for list {0} ({1})...",
					                                  sPList.Title, sPList.ID));
					// Both folder dictionaries are passed: the local one from this list's query
					// and the field supplied through the constructor.
					internalPBList.ProcessFolderAndListItemHierarchy(backupEngine, sPList, internalPBWeb, webChangeFolders, this.webChangeFolders,
					                                                 webChangeFiles, webChangeListItems);
				}

				// A list that neither changed nor is referenced by the web produces no catalog.
				// Its id is tallied in failedLists, and any leftover archives from an earlier run
				// are removed.
				if (!internalPBList.IsListChanged() && !internalPBList.IsListReferenced(internalPBWeb))
				{
					// record tally of unmodified lists (no need to defer a lock because we're on an isolated thread)
					failedLists.Add(listId);

					if (sPList.BaseTemplate == SPListTemplateType.SolutionCatalog) // 121
					{
						// need to reinitialize solutions gallery
						internalPBWeb.SolutionsGalleryListId = Guid.Empty;
					}

					// get rid of any files that may still be on disk
					try
					{
						// Both archive names are the list id plus an extension, placed in the
						// backup set directory.
						string pbaFile = System.IO.Path.Combine(backupEngine.BackupConfig.BackupSetDirectory, internalPBList.Id + ".pba");
						storageSession.DeleteFile(pbaFile);

						string pboFile = System.IO.Path.Combine(backupEngine.BackupConfig.BackupSetDirectory, internalPBList.Id + ".pbo");
						storageSession.DeleteFile(pboFile);
					}
					catch (Exception ex)
					{
						// A failed delete is only logged, so a locked or missing file never aborts
						// the unchanged-list path.
						Logger.Instance.Debug(String.Format("Could not delete file data/file object archives for unchanged list {0} because of: {1}; this is OK", internalPBList.Name, ex.Message), ex);
					}

					// Returning here still runs the finally block, so the session goes back to the
					// pool and the web and site are disposed.
					return;
				}
				else
				{
					// Set without a lock, and it is only ever set to true here, so concurrent
					// lists can write the same value.
					backupEngine.AListHasChanged = true;
				}

				Logger.Instance.Verbose(String.Format("Constructing lightweight catalog for list {0} ({1})...", sPList.Title, sPList.ID));
				// Unlike the full path, the lightweight catalog here also receives the change type
				// and the collected changes, with the local folder dictionary rather than the
				// field.
				var backupSetPBList = BackupSetPBObjectFactory.ConstructBackupSetPBList(listChangeType, internalPBList, internalPBWeb,
				                                                                        backupSetPBWeb, webChangeFolders,
				                                                                        webChangeFiles, webChangeListItems);

				Logger.Instance.Verbose(String.Format("Writing full catalog for list {0} ({1})...", sPList.Title, sPList.ID));
				PartialBackupSetHelper.WriteCatalogFile(backupEngine, storageSession, internalPBList);

				Logger.Instance.Verbose(String.Format("Writing lightweight catalog for list {0} ({1})...", sPList.Title, sPList.ID));
				PartialBackupSetHelper.WriteCatalogFile(backupEngine, storageSession, backupSetPBList);

				Logger.Instance.Verbose(String.Format("Building search index for list {0} ({1})...", sPList.Title, sPList.ID));
				backupSetPBList.AddIndexDocuments(backupEngine.IndexWriter, backupEngine.BackupConfig.OperationBackupSetGuid, null, allParentIds,
				                                 internalPBWeb.AbsoluteUrl);
			}
			catch (Exception ex)
			{
				string message;

				// Same reporting as the full path: message 1310023 when the list handle exists,
				// otherwise message 1310024 with only the list id.
				if (sPList != null)
				{
					message = String.Format(ErrorMessages._1310023, sPList.Title, sPList.ID, internalPBWeb.Name,
					                        internalPBWeb.ServerRelativeUrl, ex.Message);
					lock (backupEngine.OperationMessages)
					{
						backupEngine.OperationMessages.Add(new OperationMessage(1310023, message, OperationMessageLevel.Warning));
					}
				}
				else
				{
					message = String.Format(ErrorMessages._1310024, listId, internalPBWeb.Name, internalPBWeb.ServerRelativeUrl,
					                        ex.Message);
					lock (backupEngine.OperationMessages)
					{
						backupEngine.OperationMessages.Add(new OperationMessage(1310024, message, OperationMessageLevel.Warning));
					}
				}

				Logger.Instance.Debug(message, ex);

				// record failure stats here (no need to defer a lock because we're on an isolated thread)
				failedLists.Add(listId);
			}
			finally
			{
				// The session is returned only if GetStorageSession succeeded before the failure.
				if (storageSession != null)
				{
					backupEngine.StorageSessionPool.ReturnStorageSession(storageSession);
				}

				SPDisposableObjectWrapper.Instance.SPWeb.Dispose();
				SPDisposableObjectWrapper.Instance.SPSite.Dispose();
			}
		}

		/// <summary>
		/// Turns the two times into list-scoped change tokens for this list before running the
		/// paged query.
		/// </summary>
		private static void GetChangesForTimespanListNoItems(SPList spList, DateTime startDateTime, DateTime endDateTime, ICollection<SPChange> allChanges)
		{
			var startChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.List, spList.ID, startDateTime);
			var endChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.List, spList.ID, endDateTime);
			GetChangesForTimespanListNoItems(spList, startChangeToken, endChangeToken, allChanges);
		}

		/// <summary>
		/// Requests add, delete, move, rename, restore, role assignment, system update and update
		/// changes, but only for content types, fields and views. The false, false constructor
		/// starts with all object and change types off, so only the flags set true below apply.
		/// </summary>
		private static void GetChangesForTimespanListNoItems(SPList spList, SPChangeToken startChangeToken, SPChangeToken endChangeToken, ICollection<SPChange> allChanges)
		{
			var spListQuery = new SPChangeQuery(false, false);
			spListQuery.ChangeTokenStart = startChangeToken;
			spListQuery.ChangeTokenEnd = endChangeToken;
			spListQuery.Add = true;
			spListQuery.Delete = true;
			spListQuery.Move = true;
			spListQuery.Navigation = false;
			spListQuery.Rename = true;
			spListQuery.Restore = true;
			spListQuery.RoleAssignmentAdd = true;
			spListQuery.RoleAssignmentDelete = true;
			spListQuery.RoleDefinitionAdd = false;
			spListQuery.RoleDefinitionUpdate = false;
			spListQuery.SystemUpdate = true;
			spListQuery.Update = true;
			spListQuery.Alert = false;
			spListQuery.ContentType = true;
			spListQuery.Field = true;
			spListQuery.File = false;
			spListQuery.Folder = false;
			spListQuery.Group = false;
			spListQuery.Item = false;
			spListQuery.List = false;
			spListQuery.Site = false;
			spListQuery.User = false;
			spListQuery.View = true;
			spListQuery.Web = false;

			SPChangeCollection spChanges;
			try
			{
				spChanges = spList.GetChanges(spListQuery);
			}
			catch (SPException ex)
			{
				// A start token older than the change log holds makes SharePoint throw. The query
				// is then retried with no start token, which reads from the earliest change still
				// logged.
				if (ex.Message == SPResource.GetString("ChangeTokenTooEarly"))
				{
					spListQuery.ChangeTokenStart = null;
					spChanges = spList.GetChanges(spListQuery);
				}
				else
				{
					throw;
				}
			}

			foreach (SPChange change in spChanges)
			{
				allChanges.Add(change);
			}

			// A page of exactly 1000 changes is taken to mean more may follow, so the query runs
			// again from the page's last token. For example, 2,500 changes are read as pages of
			// 1000, 1000 and 500, in three calls.
			if (spChanges.Count == 1000)
			{
				GetChangesForTimespanListNoItems(spList, spChanges.LastChangeToken, endChangeToken, allChanges);
			}
		}

		/// <summary>
		/// Same token setup as the no-items variant, feeding the file, folder and item query.
		/// </summary>
		private static void GetChangesForTimespanListWithItems(SPList spList, DateTime startDateTime, DateTime endDateTime, ICollection<SPChange> allChanges)
		{
			var startChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.List, spList.ID, startDateTime);
			var endChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.List, spList.ID, endDateTime);
			GetChangesForTimespanListWithItems(spList, startChangeToken, endChangeToken, allChanges);
		}

		/// <summary>
		/// Same change kinds as the no-items query, but the object types are files, folders and
		/// items instead of content types, fields and views.
		/// </summary>
		private static void GetChangesForTimespanListWithItems(SPList spList, SPChangeToken startChangeToken, SPChangeToken endChangeToken, ICollection<SPChange> allChanges)
		{
			var spListQuery = new SPChangeQuery(false, false);
			spListQuery.ChangeTokenStart = startChangeToken;
			spListQuery.ChangeTokenEnd = endChangeToken;
			spListQuery.Add = true;
			spListQuery.Delete = true;
			spListQuery.Move = true;
			spListQuery.Navigation = false;
			spListQuery.Rename = true;
			spListQuery.Restore = true;
			spListQuery.RoleAssignmentAdd = true;
			spListQuery.RoleAssignmentDelete = true;
			spListQuery.RoleDefinitionAdd = false;
			spListQuery.RoleDefinitionUpdate = false;
			spListQuery.SystemUpdate = true;
			spListQuery.Update = true;
			spListQuery.Alert = false;
			spListQuery.ContentType = false;
			spListQuery.Field = false;
			spListQuery.File = true;
			spListQuery.Folder = true;
			spListQuery.Group = false;
			spListQuery.Item = true;
			spListQuery.List = false;
			spListQuery.Site = false;
			spListQuery.User = false;
			spListQuery.View = false;
			spListQuery.Web = false;

			SPChangeCollection spChanges;
			try
			{
				spChanges = spList.GetChanges(spListQuery);
			}
			catch (SPException ex)
			{
				// Matches on the localized resource text for ChangeTokenTooEarly, so only that
				// specific SharePoint error triggers the retry without a start token. Any other
				// SPException is rethrown.
				if (ex.Message == SPResource.GetString("ChangeTokenTooEarly"))
				{
					spListQuery.ChangeTokenStart = null;
					spChanges = spList.GetChanges(spListQuery);
				}
				else
				{
					throw;
				}
			}

			foreach (SPChange change in spChanges)
			{
				allChanges.Add(change);
			}

			// Each recursive call appends to the same allChanges collection. If exactly 1000
			// changes exist, the extra call returns an empty page and the paging stops.
			if (spChanges.Count == 1000)
			{
				GetChangesForTimespanListWithItems(spList, spChanges.LastChangeToken, endChangeToken, allChanges);
			}
		}
	}
}
