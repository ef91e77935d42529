/*
 * Restores backed-up site collections, webs, lists, folders and files to their original locations.
 * Missing sites, webs and lists are created, and existing ones are populated. Each entry point
 * reads catalog files from the backup set directory. When a related differential set exists, it
 * also reads the matching catalog from the differential directory. It then finds the target
 * through SPObjectFinder and passes both catalogs to a short-lived SPObjectBuilder. The current
 * site and web are shared through SPDisposableObjectWrapper.Instance: methods set them before
 * building, and child web restores replace them. Catalog objects are disposed in finally blocks,
 * and RestoreConfig collects ProcessedWebs and TargetObjectUrls as results.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.BackupSource;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.Base;
using Melretro.Dorvetro.Shared.SPWrappers.BackupObjects;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Navigation;
using Melretro.Dorvetro.Shared.SPWrappers.Permissions;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
	/// <summary>
	/// Restore strategy that writes back into the locations recorded in the backup, overriding the
	/// RestoreTypeBase entry points.
	/// </summary>
	internal sealed class InPlaceRestore : RestoreTypeBase
	{
		internal InPlaceRestore(PartialRestoreEngine restoreEngine, ListItemRemappingTable listItemTable)
			: base(restoreEngine, listItemTable) { }

		/// <summary>
		/// Builds or populates the site collection from its catalog, then restores its root web
		/// and, through recursion, the web tree below it.
		/// </summary>
		internal override void RestoreSiteCollection(BackupSetPBSite pbSite)
		{
			InternalPBSite internalPbSite = (InternalPBSite)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, RestoreConfig.BackupSetDirectory, pbSite.Id);

			// An empty root web id in the catalog is replaced by the one recorded in the backup
			// set entry before the support check and the builder see the object.
			if (internalPbSite.RootWeb.Equals(Guid.Empty))
			{
				internalPbSite.RootWeb = pbSite.RootWeb;
			}

			// Check whether the site collection needs to be restored
			if (!IsSiteCollectionSupportedForRestore(internalPbSite)) return;

			using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
			{
				// Storing the site in the shared wrapper lets RestoreWebSite reuse it instead of
				// looking it up again.
				SPDisposableObjectWrapper.Instance.SPSite = SPObjectFinder.GetSPSite(pbSite.Id, pbSite.Url);
				// A site whose root web does not exist is rebuilt in the same way as a site that
				// is not found.
				if (SPDisposableObjectWrapper.Instance.SPSite == null || !SPDisposableObjectWrapper.Instance.SPSite.RootWeb.Exists)
				{
					// Check if the target web application exists
					SPWebApplication spWebApplication = SPObjectFinder.GetSPWebApplication(pbSite.WebApplicationId, pbSite.WebApplicationName);
					// A new site is populated with overwrite set to true, because it holds nothing
					// that could conflict.
					spBuilder.CreateSPSite(spWebApplication, internalPbSite);
					spBuilder.PopulateSPSite(internalPbSite, true, listItemTable);
				}
				else
				{
					// An existing site is only touched when the calling user is a site collection
					// admin and the site is not locked; otherwise an exception stops the restore.
					if (!SPSecurityHelper.IsUserSiteCollectionAdmin(SPDisposableObjectWrapper.Instance.SPSite, RestoreEngine.OperationConfig.Username))
					{
						throw new PBException(string.Format(LocalizedStrings.Exception_CallingUserIsNotSiteCollectionOwner, RestoreEngine.OperationConfig.Username, SPDisposableObjectWrapper.Instance.SPSite.Url));
					}
					ValidateSiteCollectionUnlocked();
					spBuilder.PopulateSPSite(internalPbSite, RestoreConfig.Overwrite, listItemTable);
				}
				// The site URL is recorded only when the wrapper holds a site after building.
				if (SPDisposableObjectWrapper.Instance.SPSite != null)
				{
					RestoreConfig.TargetObjectUrls.Add(SPDisposableObjectWrapper.Instance.SPSite.Url);
				}
			}
			// Passes false so the root web's URL is not added to TargetObjectUrls a second time
			// after the site's own URL.
			RestoreWebSite(pbSite.RootWeb, false);
		}

		/// <summary>
		/// Restores one web and, recursively, its child webs. Returns silently when the catalog is
		/// missing with a differential, when the catalog cannot be read, or when the web is not
		/// supported. The web is counted in ProcessedWebs only when it reaches the end.
		/// </summary>
		internal override void RestoreWebSite(Guid pbWebId, bool pbWebSelected)
		{
			using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
			{
				if (RestoreConfig.HasRelatedDifferential)
				{
					// With a differential set, a web that has no catalog in the full set is
					// skipped.
					if (!PartialBackupSetHelper.CatalogFileExists(RestoreEngine.StorageSession, RestoreConfig.BackupSetDirectory, pbWebId)) return;
				}
				InternalPBWeb internalRootPBWeb = null;
				InternalPBWeb internalDiffPBWeb = null;
				
				try
				{
					try
					{
						internalRootPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine,
							spBuilder, RestoreConfig.BackupSetDirectory, pbWebId);
					}
					catch
					{
						// This is the case when the restore point was made on the site collection level and the sub webs
						// do not exist actually - they are partial webs
						return;
					}
						
					// The differential catalog is optional; internalDiffPBWeb stays null when it
					// is absent.
					if (RestoreConfig.HasRelatedDifferential && PartialBackupSetHelper.CatalogFileExists(RestoreEngine.StorageSession, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbWebId))
					{
						internalDiffPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine
							, spBuilder, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbWebId);
					}

					if (!IsWebSiteSupportedForRestore(internalRootPBWeb))
					{
						// Web site should not be restored so continue restore from the next web site
						return;
					}

					// The site is still unset when the restore starts at web level instead of
					// through RestoreSiteCollection.
					if (SPDisposableObjectWrapper.Instance.SPSite == null)
					{
						SPDisposableObjectWrapper.Instance.SPSite = SPObjectFinder.GetSPSite(internalRootPBWeb.Site);
						if (SPDisposableObjectWrapper.Instance.SPSite == null)
						{
							throw new PBException(string.Format(ErrorMessages._1310025, internalRootPBWeb.Site));
						}
					}
					SPDisposableObjectWrapper.Instance.SPWeb = SPDisposableObjectWrapper.Instance.SPSite.OpenWeb(internalRootPBWeb.ServerRelativeUrl);
					// isNewWeb also decides, further down, whether navigation is rebuilt as for a
					// new web.
					bool isNewWeb = (SPDisposableObjectWrapper.Instance.SPWeb == null || !SPDisposableObjectWrapper.Instance.SPWeb.Exists);
						
					if (isNewWeb)
					{
						// The parent web is disposed after the new web and all its children are
						// built.
						using (SPWeb spParentWeb = SPDisposableObjectWrapper.Instance.SPSite.OpenWeb(internalRootPBWeb.GetParentUrl()))
						{
							if ((spParentWeb == null) || !spParentWeb.Exists)
							{
								// A new web cannot be created under a missing parent, so the
								// parent must already exist or be restored first.
								throw new PBException(string.Format(ErrorMessages._1310027, internalRootPBWeb.GetParentUrl()));
							}
							if (!SPSecurityHelper.IsUserWebSiteAdmin(spParentWeb, RestoreEngine.OperationConfig.Username))
							{
								throw new PBException(string.Format(ErrorMessages._1310028, RestoreEngine.OperationConfig.Username, spParentWeb.Name));
							}
							spBuilder.CreateSPWeb(spParentWeb, internalRootPBWeb);
							spBuilder.PopulateSPWeb(internalRootPBWeb, internalDiffPBWeb, true, listItemTable);
							// For a newly created web, every child web in the full catalog is
							// restored with no differential filtering. Each child still returns
							// early if its own catalog is missing.
							foreach (Guid id in internalRootPBWeb.Webs)
							{
								RestoreWebSite(id, false);
							}
						}
					}
					else
					{
						// No need to check the site collection admin status since it was already checked
						if (!SPDisposableObjectWrapper.Instance.SPWeb.IsRootWeb && !SPSecurityHelper.IsUserWebSiteAdmin(SPDisposableObjectWrapper.Instance.SPWeb, RestoreEngine.OperationConfig.Username))
						{
							throw new PBException(string.Format(ErrorMessages._1310028, RestoreEngine.OperationConfig.Username, SPDisposableObjectWrapper.Instance.SPWeb.Name));
						}
						// Populate the existing web
						spBuilder.PopulateSPWeb(internalRootPBWeb, internalDiffPBWeb, RestoreConfig.Overwrite, listItemTable);
						// For an existing web with a differential, a child is restored only when
						// the differential catalog lists it. For example, full Webs {A, B} and
						// differential Webs {A} restore only A. No differential catalog for this
						// web restores no children.
						foreach (Guid id in internalRootPBWeb.Webs)
						{
							if (RestoreConfig.HasRelatedDifferential)
							{
								// Restore the sub web only it exists in the differential backup set
								if ((internalDiffPBWeb != null) && internalDiffPBWeb.Webs.Contains(id))
								{
									RestoreWebSite(id, false);
								}
							}
							else RestoreWebSite(id, false);
						}
					}

					// It's necessary to update the reference since SPWeb is disposed in RestoreWebSite method of a child web
					SPDisposableObjectWrapper.Instance.SPWeb = SPDisposableObjectWrapper.Instance.SPSite.OpenWeb(internalRootPBWeb.ServerRelativeUrl);
					// if there was a change in permissions or a new web site was created,
					// navigation should be repopulated
					spBuilder.RecreateNavigationNodes(internalRootPBWeb, isNewWeb);
					// Early returns above bypass this, so skipped or unreadable webs are not
					// counted.
					RestoreConfig.ProcessedWebs++;
					// Only a web the user selected directly has its URL reported; webs reached
					// through recursion pass false.
					if (pbWebSelected) RestoreConfig.TargetObjectUrls.Add(SPDisposableObjectWrapper.Instance.SPWeb.Url);
				}
				finally
				{
					// Runs on exceptions and early returns alike, so the catalogs read above are
					// always released.
					if (internalRootPBWeb != null) internalRootPBWeb.Dispose();
					if (internalDiffPBWeb != null) internalDiffPBWeb.Dispose();
				}
			}
		}

		/// <summary>
		/// Handles a web that is walked rather than restored as a whole. It reads the same
		/// catalogs, then hands selected content below the web to RecurseWebSiteObjects.
		/// </summary>
		internal override void RecurseWebSite(BackupSetPBWeb pbWeb)
		{
			using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
			{
				InternalPBWeb internalRootPBWeb = null;
				InternalPBWeb internalDiffPBWeb = null;
				
				try
				{
					internalRootPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine,
						spBuilder, RestoreConfig.BackupSetDirectory, pbWeb.Id);
					
					// Read the catalog file of the differential backup set only it exists
					if (RestoreConfig.HasRelatedDifferential && PartialBackupSetHelper.CatalogFileExists(RestoreEngine.StorageSession, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbWeb.Id))
					{
						internalDiffPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine,
							spBuilder, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbWeb.Id);
					}
					// Unlike RestoreWebSite, the web must already exist; GetTargetSPWeb throws
					// instead of creating it, and it sets the shared wrapper's web used by the
					// builder.
					GetTargetSPWeb(internalRootPBWeb);
					ValidateSiteCollectionUnlocked();
					RecurseWebSiteObjects(spBuilder, pbWeb, internalRootPBWeb, internalDiffPBWeb);
					RestoreConfig.ProcessedWebs++;
				}
				finally
				{
					if (internalRootPBWeb != null) internalRootPBWeb.Dispose();
					if (internalDiffPBWeb != null) internalDiffPBWeb.Dispose();
				}
			}
		}

		/// <summary>
		/// Restores one list into its parent web. It creates or populates the list, then its
		/// dependent objects, items, web parts and quick launch entries, and reports its absolute
		/// URL.
		/// </summary>
		internal override void RestoreList(Guid pbListId)
		{
			using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
			{
				if(RestoreConfig.HasRelatedDifferential)
				{
					if (!PartialBackupSetHelper.CatalogFileExists(RestoreEngine.StorageSession, RestoreConfig.BackupSetDirectory, pbListId)) return;
				}
				InternalPBWeb internalPBWeb = null;
				// Filled only from the differential set's catalog of the parent web; it is used
				// just for its navigation.
				InternalPBWeb internalRootParentPBWeb = null;
				InternalPBList internalRootPBList = null;
				InternalPBList internalDiffPBList = null;

				try
				{
					internalRootPBList = (InternalPBList) PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine,
						spBuilder, RestoreConfig.BackupSetDirectory, pbListId);
					// The parent web catalog always comes from the full set, because the list
					// catalog names its parent web.
					internalPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, internalRootPBList.ParentWeb);

					// Read the catalog file of the differential backup set only it exists
					if (RestoreConfig.HasRelatedDifferential)
					{
						if (PartialBackupSetHelper.CatalogFileExists(RestoreEngine.StorageSession, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbListId))
						{
							internalDiffPBList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine,
								spBuilder, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbListId);
						}
						if (PartialBackupSetHelper.CatalogFileExists(RestoreEngine.StorageSession, RestoreConfig.RelatedDifferentialBackupSetDirectory, internalPBWeb.Id))
						{
							internalRootParentPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine,
							spBuilder, RestoreConfig.RelatedDifferentialBackupSetDirectory, internalPBWeb.Id);
						}
					}

					GetTargetSPWeb(internalPBWeb);
					ValidateSiteCollectionUnlocked();
					// A title from the differential catalog takes precedence, so the list is
					// looked up and created under the later title.
					string targetListTitle = (internalDiffPBList != null) ? internalDiffPBList.Title : internalRootPBList.Title;

					// Check if the list already exists
					SPList targetList = SPObjectFinder.GetSPList(SPObjectHelper.GenerateServerRelativeListUrl(internalRootPBList), internalRootPBList.Id, 
						targetListTitle);

					bool overwrite;
					// No match by URL, id or title means the list is created, and all later
					// populate steps run with overwrite set to true.
					if (targetList == null)
					{
						targetList = spBuilder.CreateSPList(internalRootPBList, targetListTitle);
						if (targetList == null) return; // list type is not supported
						overwrite = true;
						spBuilder.PopulateSPList(targetList, internalRootPBList, internalDiffPBList, true);
					}
					else
					{
						// Hidden lists other than the master page gallery are left untouched.
						if (targetList.Hidden && targetList.BaseTemplate != SPListTemplateType.MasterPageCatalog)
						{
							Logger.Instance.Debug("Cannot restore hidden list " + targetList.Title + "; skipping this list");
							return;
						}
						overwrite = RestoreConfig.Overwrite;
						spBuilder.PopulateSPList(targetList, internalRootPBList, internalDiffPBList, overwrite);
					}
					// Populate the permissions of items first since the item relationships like hierarchy and lookup fields
					// will be set in the context of current permission (which vary from one user to another)
					spBuilder.PopulateSPListDependentObjects(ref targetList, internalRootPBList, internalDiffPBList, internalPBWeb, overwrite, listItemTable);
					// targetList is passed by reference, so the builder may replace it, and the
					// following lines use whatever reference it leaves.
					spBuilder.PopulateSPListItemDependentObjects(ref targetList, internalRootPBList, overwrite, listItemTable, null, internalPBWeb);
					spBuilder.AddWebPartsToFolderFiles(targetList.RootFolder, internalRootPBList.RootFolder, internalRootPBList, internalPBWeb, overwrite);

					// Create quick launch nodes for the list
					InternalPBNavigation internalNavigation = null;
					// Navigation from the differential parent web is preferred; the full catalog's
					// navigation is used when the differential has none.
					if ((internalRootParentPBWeb != null) && (internalRootParentPBWeb.Navigation != null))
					{
						internalNavigation = internalRootParentPBWeb.Navigation;
					}
					else
						internalNavigation = internalPBWeb.Navigation;
					// No quick launch entries are written when the chosen navigation has no quick
					// launch data.
					if ((internalNavigation != null
						&& (internalNavigation.QuickLaunch != null)))
					{
						SPObjectBuilder.AddQuickLaunchNodesForList(internalNavigation.QuickLaunch, targetList,
						internalRootPBList);
						// Writes into the shared wrapper's web, which GetTargetSPWeb set to the
						// list's parent web.
						spBuilder.PopulateSPNavigationNodeCollection(SPDisposableObjectWrapper.Instance.SPWeb.Navigation.QuickLaunch,
							internalNavigation.QuickLaunch, internalPBWeb);
					}
					

					// Reported both for newly created and for existing lists.
					RestoreConfig.TargetObjectUrls.Add(SPObjectHelper.GenerateAbsoluteListUrl(internalRootPBList));
				}
				finally
				{
					if (internalRootPBList != null) internalRootPBList.Dispose();
					if (internalDiffPBList != null) internalDiffPBList.Dispose();
					if (internalPBWeb != null) internalPBWeb.Dispose();
					if (internalRootParentPBWeb != null) internalRootParentPBWeb.Dispose();
				}
			}
		}

		/// <summary>
		/// Walks a list that is not restored as a whole. It requires the parent web to exist, then
		/// hands the selected content to RecurseListObjects.
		/// </summary>
		internal override void RecurseList(BackupSetPBList pbList)
		{
			using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
			{
				InternalPBWeb internalRootPBWeb = null;
				InternalPBList internalRootPBList = null;
				InternalPBList internalDiffPBList = null;
				InternalPBWeb internalDiffPBWeb = null;

				try
				{
					internalRootPBList = (InternalPBList) PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine,
						spBuilder, RestoreConfig.BackupSetDirectory, pbList.Id);
					internalRootPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine,
						spBuilder, RestoreConfig.BackupSetDirectory, internalRootPBList.ParentWeb);

					// Read the catalog file of the differential backup set only it exists
					if (RestoreConfig.HasRelatedDifferential)
					{
						// The differential parent web is read only when the differential also
						// holds this list's catalog.
						if (PartialBackupSetHelper.CatalogFileExists(RestoreEngine.StorageSession, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbList.Id))
						{
							internalDiffPBList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine,
								spBuilder, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbList.Id);
							internalDiffPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine,
									spBuilder, RestoreConfig.RelatedDifferentialBackupSetDirectory, internalRootPBList.ParentWeb);
						}
					}
					GetTargetSPWeb(internalRootPBWeb);
					ValidateSiteCollectionUnlocked();
					RecurseListObjects(spBuilder, pbList, internalRootPBList, internalRootPBWeb, internalDiffPBList);
				}
				finally
				{
					if (internalRootPBList != null) internalRootPBList.Dispose();
					if (internalDiffPBList != null) internalDiffPBList.Dispose();
					if (internalRootPBWeb != null) internalRootPBWeb.Dispose();
					if (internalDiffPBWeb != null) internalDiffPBWeb.Dispose();
				}
			}
		}
		/// <summary>
		/// Walks the backup folder tree beside the live folder. Selected files are restored
		/// individually, selected subfolders are restored whole, and unselected subfolders are
		/// descended into to reach selected content below them.
		/// </summary>
		protected override void RecurseFolder(SPObjectBuilder spBuilder, SPFolder spFolder, BackupSetPBFolder pbFolder,
			InternalPBList internalPBList, InternalPBFolder internalPBFolder, InternalPBWeb internalPBWeb,
			InternalPBList diffInternalPBList, InternalPBFolder diffInternalPBFolder)
		{
			foreach (BackupSetPBFile pbFile in pbFolder.Files)
			{
				if (pbFile.Selected == true)
				{
					// The file locator is looked up by the backup file id in the full catalog's
					// folder.
					InternalPBFileLocator internalPBFileLocator = internalPBFolder.FileLocators[pbFile.Id];
					RestoreFile(spBuilder, spFolder, internalPBList, internalPBFolder, internalPBFileLocator, internalPBWeb);
				}
			}
			foreach (BackupSetPBFolder subPBFolder in pbFolder.SubFolders)
			{
				// Subfolders missing from the full catalog are skipped entirely.
				if (internalPBFolder.SubFolders.ContainsKey(subPBFolder.Id))
				{
					// This value comes from the full catalog folder; the differential counterpart
					// is the one computed on the next line, which is null when the differential
					// lacks it.
					InternalPBFolder diffSubInternalPBFolder = internalPBFolder.SubFolders[subPBFolder.Id];
					InternalPBFolder subDiffInternalPBFolder = (diffInternalPBFolder != null && diffInternalPBFolder.SubFolders.ContainsKey(subPBFolder.Id)) ? diffInternalPBFolder.SubFolders[subPBFolder.Id] : null;
					if (subPBFolder.Selected == true)
					{
						RestoreFolder(spBuilder, spFolder, diffSubInternalPBFolder, internalPBList, internalPBWeb, subDiffInternalPBFolder, diffInternalPBList);
					}
					else
					{
						// An unselected subfolder is never created; if it is missing in the
						// target, its selected descendants are skipped.
						SPFolder spSubFolder = SPObjectFinder.GetSPFolder(spFolder, diffSubInternalPBFolder);

						if (spSubFolder == null)
						{
							continue;
						}
						RecurseFolder(spBuilder, spSubFolder, subPBFolder, internalPBList, diffSubInternalPBFolder,
							internalPBWeb, diffInternalPBList, subDiffInternalPBFolder);
					}
				}
			}
		}

		/// <summary>
		/// Fills the shared wrapper with the web's site, reusing one already set, and opens the
		/// web. It throws when the site or the web cannot be found.
		/// </summary>
		private static void GetTargetSPWeb(InternalPBWeb pbWeb)
		{
			if (SPDisposableObjectWrapper.Instance.SPSite == null)
			{
				SPDisposableObjectWrapper.Instance.SPSite = SPObjectFinder.GetSPSite(pbWeb.Site, pbWeb.AbsoluteUrl);
				if (SPDisposableObjectWrapper.Instance.SPSite == null)
				{
					throw new PBException(string.Format(ErrorMessages._1310025, pbWeb.Site));
				}
			}
			SPDisposableObjectWrapper.Instance.SPWeb = SPDisposableObjectWrapper.Instance.SPSite.OpenWeb(pbWeb.ServerRelativeUrl);
			if (SPDisposableObjectWrapper.Instance.SPWeb == null || !SPDisposableObjectWrapper.Instance.SPWeb.Exists)
			{
				throw new PBException(string.Format(ErrorMessages._1310027, pbWeb.Name));
			}
		}

		/// <summary>
		/// An existing list is required here; a missing one raises a localized exception instead of
		/// being created.
		/// </summary>
		protected override SPList GetTargetSPList(BackupSetPBList pbList)
		{
			SPList spList = SPObjectFinder.GetSPList(pbList);
			if (spList == null)
			{
				throw new PBException(string.Format(LocalizedStrings.Exception_ListDoesNotExist, pbList.Name));
			}
			return spList;
		}
	}
}
