using System;
using System.Collections.Generic;

using Microsoft.SharePoint;

using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
	/// <summary>
	/// Acts as the base class for the different types of restore possible, both
	/// SharePoint native and non-native.
	/// </summary>
	internal abstract class RestoreTypeBase : IDisposable
	{
		#region Member Variables

		/// <summary>
		/// The engine running this restore operation.
		/// </summary>
		private readonly PartialRestoreEngine restoreEngine = null;

		/// <summary>
		/// Tracks remapping between pbListItems and their associated spListItems.
		/// </summary>
		protected readonly ListItemRemappingTable listItemTable = null;

		/// <summary>
		/// Tracks whether the target site collection lock was already validated.
		/// </summary>
		private bool siteCollectionLockValidated = false;

		#endregion

		#region Abstract Restore Root Object Methods

		/// <summary>
		/// Restores a SharePoint site collection into the currently connected
		/// SharePoint object model.  Also recurses into the object's children.
		/// </summary>
		/// <param name="pbSite">The DorveTro SharePoint site collection to
		/// restore and process children.</param>
		/// <exception cref="PBException" />
		internal abstract void RestoreSiteCollection(BackupSetPBSite pbSite);

		/// <summary>
		/// Restores a SharePoint web site into the currently connected
		/// SharePoint object model.
		/// </summary>
		/// <param name="pbWebId">The Id of the DorveTro SharePoint web 
		/// site to restore and process children.</param>
		/// <param name="pbWebSelected">The Point Backup SharePoint web is selected for restore</param>
		/// <exception cref="PBException" />
		internal abstract void RestoreWebSite(Guid pbWebId, bool pbWebSelected);

		/// <summary> 
		/// Restores the child objects for a SharePoint web site into the currently
		/// connected SharePoint object model.
		/// </summary>
		/// <param name="pbWeb">The DorveTro SharePoint web site with populated
		/// child objects.</param>
		/// <exception cref="PBException" />
		internal abstract void RecurseWebSite(BackupSetPBWeb pbWeb);

		/// <summary>
		/// Restores a SharePoint list into the currently connected SharePoint
		/// object model.
		/// </summary>
		/// <param name="pbListId">The Id of the DorveTro SharePoint list to
		/// restore and process children.</param>
		/// <exception cref="PBException" />
		internal abstract void RestoreList(Guid pbListId);

		/// <summary>
		/// Restores the child objects for a SharePoint list into the currently
		/// connected SharePoint object model.
		/// </summary>
		/// <param name="pbList">The DorveTro SharePoint list with populated
		/// child objects.</param>
		/// <exception cref="PBException" />
		internal abstract void RecurseList(BackupSetPBList pbList);

		/// <summary>
		/// Gets the SharePoint list object associated with the given
		/// DorveTro SharePoint list object.
		/// </summary>
		/// <param name="pbList">The DorveTro SharePoint list to find the 
		/// associated SharePoint list object for.</param>
		/// <returns>The object associated with the pbList parameter.</returns>
		/// <exception cref="PBException" />
		protected abstract SPList GetTargetSPList(BackupSetPBList pbList);

		/// <summary>
		/// Restores a folder into the currently connected SharePoint 
		/// object model including any of its nested objects.
		/// </summary>
		/// <param name="spBuilder">The SPObjectBuilder instance to use to 
		/// restore the folder.</param>
		/// <param name="spFolder">The SharePoint folder to restore.</param>
		/// <param name="pbFolder">The DorveTro SharePoint folder to restore
		/// their contents from.</param>
		/// <param name="internalPBList">The internal wrapper for the list 
		/// containing these folders.</param>
		/// <param name="internalPBFolder">The internal wrapper for the folder 
		/// owning the folders to restore.</param>
		/// <param name="internalPBWeb">The internal wrapper for the web site 
		/// containing these folders.</param>
		/// <param name="diffInternalPBList">The internal wrapper for the diff list</param>
		/// <param name="diffInternalPBFolder">The internal wrapper for the diff folder</param>
		/// <exception cref="PBException" />
		protected abstract void RecurseFolder(SPObjectBuilder spBuilder, SPFolder spFolder,
			BackupSetPBFolder pbFolder, InternalPBList internalPBList,
			InternalPBFolder internalPBFolder, InternalPBWeb internalPBWeb, InternalPBList diffInternalPBList, InternalPBFolder diffInternalPBFolder);

		#endregion
		
		#region Member Properties

		/// <summary>
		/// The engine running this restore operation.
		/// </summary>
		protected PartialRestoreEngine RestoreEngine
		{
			get { return restoreEngine; }
		}

		/// <summary>
		/// The configuration for the restore.
		/// </summary>
		protected InternalPartialRestoreOperationConfig RestoreConfig
		{
			get { return restoreEngine.RestoreConfig; }
		}

		/// <summary>
		/// Collection of messages created by the restore operation
		/// for reporting to the user.
		/// </summary>
		protected IList<OperationMessage> OperationMessages
		{
			get { return restoreEngine.OperationMessages; }
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Contructor, initialize global(member) variables to values 
		/// from restore engine.  
		/// </summary>
		internal RestoreTypeBase(PartialRestoreEngine restoreEngine)
			: this(restoreEngine, new ListItemRemappingTable())
		{
		}

		internal RestoreTypeBase(PartialRestoreEngine restoreEngine, ListItemRemappingTable listItemTable)
		{
			this.restoreEngine = restoreEngine;
			this.listItemTable = listItemTable;
		}
		#endregion

		#region Methods

		#region Restore Without Root Objects

		/// <summary>
		/// Restores a SharePoint web site into the currently connected
		/// SharePoint object model including any objects nested within
		/// the site.
		/// </summary>
		/// <param name="spBuilder">The SPObjectBuilder instance to use to 
		/// restore the web site.</param>
		/// <param name="pbWeb">The DorveTro SharePoint web site to restore.</param>
		/// <param name="internalPBWeb">The internal wrapper of the web site
		/// to restore.</param>
		/// <param name="diffInternalPBWeb">The internal wrapper for the diff web</param>
		/// <exception cref="PBException" />
		protected void RecurseWebSiteObjects(SPObjectBuilder spBuilder,
			BackupSetPBWeb pbWeb, InternalPBWeb internalPBWeb, InternalPBWeb diffInternalPBWeb)
		{
			if (pbWeb.RootFolder != null)
			{
				if (pbWeb.RootFolder.Selected == true)
				{
					// Can't populate or add a selected root web folder, it already exists.
					throw new PBException(LocalizedStrings.Exception_CannotRestoreWebRootFolder);
				}

				InternalPBFolder diffInternalPBFolder = null;
				if (diffInternalPBWeb != null)
				{
					diffInternalPBFolder = diffInternalPBWeb.RootFolder;
				}

				// Need to all RecurseFolder without any parent list or file since
				//the web page does not have a list and files do not apply to web sites.
				RecurseFolder(spBuilder, SPDisposableObjectWrapper.Instance.SPWeb.RootFolder,
					pbWeb.RootFolder, null, internalPBWeb.RootFolder, internalPBWeb, null, diffInternalPBFolder);
			}
		}

		/// <summary>
		/// Populates or adds a SharePoint folder into the currently
		/// connected SharePoint object model.
		/// </summary>
		/// <param name="spBuilder">The SPObjectBuilder instance to use to 
		/// restore the folder.</param>
		/// <param name="spParentFolder">The SharePoint parent folder
		/// containing the folder to restore.</param>
		/// <param name="internalPBFolder">The internal wrapper of the sharepoint
		/// folder to restore its contents from.</param>
		/// <param name="internalPBList">The internal wrapper for the list 
		/// containing this folder.</param>
		/// <param name="internalPBWeb">The internal wrapper for the web site 
		/// containing this folder.</param>
		/// <param name="diffInternalPBFolder">The internal wrapper for the diff folder</param>
		/// <param name="diffInternalPBList">The internal wrapper for the diff list</param>
		/// <exception cref="PBException" />
		protected void RestoreFolder(SPObjectBuilder spBuilder, SPFolder spParentFolder,
			InternalPBFolder internalPBFolder, InternalPBList internalPBList,
			InternalPBWeb internalPBWeb, InternalPBFolder diffInternalPBFolder, InternalPBList diffInternalPBList)
		{
			if (internalPBFolder.IsSpecialListsFolder)
			{
				return;
			}

			// Attempt to get an sp folder that matches the internal one.
			SPFolder spFolder = SPObjectFinder.GetSPFolder(spParentFolder, internalPBFolder);
			bool createdSPFolder = RestoreConfig.Overwrite;

			if (spFolder == null)
			{
				createdSPFolder = true;

				if (internalPBList != null
					&& internalPBList.IsSlideLibrary
					&& internalPBFolder.ListItemUniqueId != Guid.Empty
					&& internalPBList.ListItemFolderLocators.ContainsKey(internalPBFolder.ListItemUniqueId))
				{
					SPList spList = SPObjectFinder.GetSPList(internalPBList);
					InternalPBListItemLocator internalPBListItemLocator
					  = internalPBList.ListItemFolderLocators[internalPBFolder.ListItemUniqueId];
					InternalPBListItem internalPBListItem
					  = internalPBList.GetInternalPBListItemObject(internalPBListItemLocator.Id, true);
					SPListItem spListItem = spBuilder.TryToCreateSPListItem(spList, internalPBList, internalPBListItem);
					if (spListItem == null)
					{
						return;
					}
					spFolder = spListItem.Folder;
				}
				else
				{
					// If there wasn't an sp folder, create it.
					spFolder = SPObjectBuilder.CreateSPFolder(spParentFolder, internalPBFolder);
				}
			}

			if (internalPBList != null && internalPBList.IsDocumentLibrary)
			{
				if (!internalPBFolder.ListItemUniqueId.Equals(Guid.Empty))
				{
					// Populate the SharePoint document library list items.
					spBuilder.PopulateSPFolderDocLibListItems(spFolder, internalPBFolder,
						internalPBList, diffInternalPBList, internalPBWeb, createdSPFolder, this.listItemTable, true);
					return;
				}
			}

			// Populate the folder's non list item contents.
			spBuilder.PopulateSPFolderNonListItems(spFolder, internalPBFolder, diffInternalPBFolder, internalPBList, createdSPFolder);
		}

		/// <summary>
		/// Restores the child objects of a SharePoint list into the
		/// currently connected SharePoint object model.
		/// </summary>
		/// <param name="spBuilder">The SPObjectBuilder instance to use to 
		/// restore the child objects.</param>
		/// <param name="pbList">The DorveTro SharePoint list with
		/// child objects to restore.</param>
		/// <param name="internalPBList">The internal wrapper for the list 
		/// containing these objects.</param>
		/// <param name="internalPBWeb">The internal wrapper of the web site
		/// containing these objects.</param>
		/// <param name="diffInternalPBList">The internal wrapper for the diff list</param>
		/// <exception cref="PBException" />
		protected void RecurseListObjects(SPObjectBuilder spBuilder, BackupSetPBList pbList,
					InternalPBList internalPBList, InternalPBWeb internalPBWeb, InternalPBList diffInternalPBList)
		{
			// Recurse the folders within the web page.
			SPList spList = GetTargetSPList(pbList);
			if (pbList.RootFolder != null)
			{
				if (pbList.RootFolder.Selected == true)
				{
					// Can't populate or add a selected root web folder, it already exists.
					throw new PBException(LocalizedStrings.Exception_CannotRestoreWebRootFolder);
				}

				InternalPBFolder diffInternalPBFolder = null;
				if (diffInternalPBList != null)
				{
					diffInternalPBFolder = diffInternalPBList.RootFolder;
				}

				// Find the folders contained in this list.
				RecurseFolder(spBuilder, spList.RootFolder, pbList.RootFolder, internalPBList,
					internalPBList.RootFolder, internalPBWeb, diffInternalPBList, diffInternalPBFolder);
			}

			// Find the list items and list item folders.
			RecurseListItems(spBuilder, ref spList, pbList, internalPBList, internalPBWeb);
		}

		/// <summary>
		/// Recurses a SharePoint list in the currently connected SharePoint
		/// object model and populates or adds their contents to the list.
		/// </summary>
		/// <param name="spBuilder">The SPObjectBuilder instance to use to 
		/// restore the list.</param>
		/// <param name="spList">The SharePoint list to restore contents into.</param>
		/// <param name="pbList">The DorveTro SharePoint list with contents
		/// to restore.</param>
		/// <param name="internalPBList">The internal wrapper for the list 
		/// containing these folders.</param>
		/// <param name="internalPBWeb">The internal wrapper for the web site 
		/// containing the list.</param>
		/// <exception cref="PBException" />
		private void RecurseListItems(SPObjectBuilder spBuilder, ref SPList spList,
		  BackupSetPBList pbList, InternalPBList internalPBList, InternalPBWeb internalPBWeb)
		{
			// Find if there are any selected objects that should cause an update of the children
			bool restoreFolders = false;
			foreach (BackupSetPBListItem pbListItemFolder in pbList.ListItemFolders)
			{
				if (pbListItemFolder.Selected == true)
				{
					restoreFolders = true;
					break;
				}
			}
			bool restoreItems = false;
			foreach (BackupSetPBListItem pbListItem in pbList.Items)
			{

				if (pbListItem.Selected == true)
				{
					restoreItems = true;
					break;
				}
			}

			// No update needed we are done.  
			if (!restoreFolders && !restoreItems)
			{
				return;
			}

			#region Restore list item Id list and list item dictionaries
			List<Guid> listItemIds = new List<Guid>();
			if (restoreFolders)
			{
				SPListItemCollection listItemFolders = spList.Folders;
				Dictionary<string, Guid> listItemFoldersMap = new Dictionary<string, Guid>(listItemFolders.Count);
				foreach (SPListItem spListItemFolder in listItemFolders)
				{
					listItemFoldersMap.Add(spListItemFolder.Url, spListItemFolder.UniqueId);
				}

				// Recurse through folders inside this list
				foreach (BackupSetPBListItem pbListItemFolder in pbList.ListItemFolders)
				{
					if (pbListItemFolder.Selected == true
						&& internalPBList.ListItemFolderLocators.ContainsKey(pbListItemFolder.Id))
					{
						InternalPBListItemLocator internalPBListItemFolderLocator
							= internalPBList.ListItemFolderLocators[pbListItemFolder.Id];
						listItemIds.Add(internalPBListItemFolderLocator.Id);
						SPListItem spListItemFolder = SPObjectFinder.GetSPListItem(spList,
							internalPBListItemFolderLocator, listItemFoldersMap);
						if (spListItemFolder == null)
						{
							InternalPBListItem internalPBListItemFolder
								= internalPBList.GetInternalPBListItemObject(internalPBListItemFolderLocator);

							// Create the skeleton folder.  (No need to call SPListItem.Update() because
							//the data is populated next in SPObjectBuilder.PopulateSPListItem()).
							spListItemFolder = spBuilder.TryToCreateSPListItem(spList, internalPBList,
							  internalPBListItemFolder);

							if (spListItemFolder != null)
							{
								// Populate the folder's other fields.
								spBuilder.PopulateSPListItem(spList, spListItemFolder, internalPBList,
								  internalPBListItemFolder, internalPBWeb, true, this.listItemTable);

								// Associate the folder to its new id in a remapping
								if (!this.listItemTable.ContainsGuid(internalPBListItemFolder.Id))
								{
									Guid uniqueId = Guid.Empty;
									try
									{
										uniqueId = spListItemFolder.UniqueId;
									}
									catch
									{
									}

									if (uniqueId != Guid.Empty)
									{
										this.listItemTable.Add(new ListItemRemappingEntry(internalPBList.Id, internalPBListItemFolder.OrdinalId, spListItemFolder.ID, internalPBListItemFolder.Id, uniqueId, true));
									}
								}
							}
						}
						else
						{
							InternalPBListItem internalPBListItemFolder
								= internalPBList.GetInternalPBListItemObject(internalPBListItemFolderLocator);

							// Populate the folder's other fields.
							spBuilder.PopulateSPListItem(spList, spListItemFolder, internalPBList,
							  internalPBListItemFolder, internalPBWeb, RestoreConfig.Overwrite, this.listItemTable);
						}
					}
				}
			}

			if (restoreItems)
			{
				// Add or populate all of the PBListItems choosen (for this list) into the sp model
				SPQuery query = new SPQuery();
				query.ViewAttributes = "Scope=\"Recursive\"";
				query.ViewFields = "<FieldRef Name='UniqueID'/><FieldRef Name='URL'/>";
				SPListItemCollection listItems = spList.GetItems(query);
				Dictionary<string, Guid> listItemsMap = new Dictionary<string, Guid>(listItems.Count);
				foreach (SPListItem spListItem in listItems)
				{
					listItemsMap.Add(spListItem.Url, spListItem.UniqueId);
				}

				// Re/Create each list item inside the list
				foreach (BackupSetPBListItem pbListItem in pbList.Items)
				{
					InternalPBListItemLocator internalPBListItemLocator = internalPBList.ListItemLocators[pbListItem.Id];
					if (internalPBListItemLocator.ChangeType != DifferentialChangeType.Deleted)
					{
						listItemIds.Add(internalPBListItemLocator.Id);
						SPListItem spListItem = SPObjectFinder.GetSPListItem(spList, internalPBListItemLocator, listItemsMap);
						if (spListItem == null)
						{
							InternalPBListItem internalPBListItem
							  = internalPBList.GetInternalPBListItemObject(internalPBListItemLocator);

							// Create the skeleton item.  (No need to call SPListItem.Update() because
							//the data is populated next in SPObjectBuilder.PopulateSPListItem()).
							spListItem = spBuilder.TryToCreateSPListItem(spList, internalPBList,
							  internalPBListItem);

							if (spListItem != null)
							{


								// Populate the item's other fields.
								spBuilder.PopulateSPListItem(spList, spListItem, internalPBList,
								  internalPBListItem, internalPBWeb, true, this.listItemTable);

								// Associate the item to its new id in a remapping
								if (!this.listItemTable.ContainsGuid(internalPBListItem.Id))
								{
									Guid uniqueId = Guid.Empty;
									try
									{
										uniqueId = spListItem.UniqueId;
									}
									catch
									{
									}

									if (uniqueId != Guid.Empty)
									{
										this.listItemTable.Add(new ListItemRemappingEntry(internalPBList.Id, internalPBListItem.OrdinalId, spListItem.ID, internalPBListItem.Id, uniqueId, true));
									}
								}
							}
						}
						else
						{
							InternalPBListItem internalPBListItem
							  = internalPBList.GetInternalPBListItemObject(internalPBListItemLocator);

							// Populate the item's other fields.
							spBuilder.PopulateSPListItem(spList, spListItem, internalPBList,
							  internalPBListItem, internalPBWeb, RestoreConfig.Overwrite, this.listItemTable);

							// Associate the item to its new id in a remapping
							if (!this.listItemTable.ContainsGuid(internalPBListItem.Id))
							{
								this.listItemTable.Add(new ListItemRemappingEntry(internalPBList.Id, internalPBListItem.OrdinalId, spListItem.ID, internalPBListItem.Id, spListItem.UniqueId, false));
							}
						}
					}
				}
			}

			// Populate Dependent (1:N) Objects
			spBuilder.PopulateSPListItemDependentObjects(ref spList, internalPBList,
			  RestoreConfig.Overwrite, this.listItemTable, listItemIds, internalPBWeb);
			#endregion
		}

		/// <summary>
		/// Restores a SharePoint file into the currently connected
		/// SharePoint object model.
		/// </summary>
		/// <param name="spBuilder">The SPObjectBuilder instance to use to 
		/// restore the file.</param>
		/// <param name="spFolder">The SharePoint folder containing the 
		/// file to restore.</param>
		/// <param name="internalPBList">The internal wrapper for the list 
		/// containing this file.</param>
		/// <param name="internalPBFolder">The internal wrapper for the folder 
		/// containing the file to restore.</param>
		/// <param name="internalPBFileLocator">The file in the DorveTro
		/// SharePoint folder to restore.</param>
		/// <param name="internalPBWeb">The internal wrapper of the web site
		/// containing these objects.</param>
		/// <exception cref="PBException" />
		protected void RestoreFile(SPObjectBuilder spBuilder, SPFolder spFolder,
			InternalPBList internalPBList, InternalPBFolder internalPBFolder,
			InternalPBFileLocator internalPBFileLocator, InternalPBWeb internalPBWeb)
		{
			// Find out if the file already exists
			bool createdSPFile = RestoreConfig.Overwrite;
			SPFile spFile = SPObjectFinder.GetSPFile(spFolder, internalPBFileLocator);
			InternalPBFile internalPBFile = internalPBFolder.GetInternalPBFileObject(internalPBFileLocator);

			if (spFile == null || spFile.Exists == false)
			{
				createdSPFile = true;
				spFile = spBuilder.CreateSPFile(spFolder, internalPBFile, internalPBFolder.FileDataStream);
			}
			else
			{
				// Populate the sp file with the version we want
				spBuilder.PopulateSPFile(spFile, internalPBFile, internalPBFolder.FileDataStream, RestoreConfig.Overwrite);
			}

			// add file contents to file.
			spBuilder.PopulateAssociatedListItem(spFile, internalPBFile, internalPBList,
			  internalPBWeb, createdSPFile, this.listItemTable, true);

			// Add files and folders with WebParts into the file.
			spBuilder.AddWebPartsToFile(spFolder, internalPBFolder, internalPBList, internalPBFileLocator,
				internalPBWeb, createdSPFile);
		}
		#endregion

		#region Support Methods

		/// <summary>
		/// Releases the site collection and web this restore opened (held by SPDisposableObjectWrapper).
		/// </summary>
		public void Dispose()
		{
			SPDisposableObjectWrapper.Instance.DisposeSPObjects();
		}

		/// <summary>
		/// Validate that the target site collection is not locked else throw a 
		/// PbException
		/// </summary>
		/// <exception cref="PBException" />
		protected void ValidateSiteCollectionUnlocked()
		{
			// Will only be validated once per restore operation no matter how many times
			// this method is called
			if (siteCollectionLockValidated)
			{
				return;
			}

			if (SPDisposableObjectWrapper.Instance.SPSite.WriteLocked)
			{
				throw new PBException(string.Format(LocalizedStrings.Exception_CannotRestoreToLockedSiteCollection,
					SPDisposableObjectWrapper.Instance.SPSite.Url));
			}

			siteCollectionLockValidated = true;
		}

		/// <summary>
		/// Determines if an unsupported site template is being restored.
		/// </summary>
		/// <param name="internalPBSite">A pointer to a pb site.</param>
		/// <returns>True if supported, false otherwise.</returns>
		protected bool IsSiteCollectionSupportedForRestore(InternalPBSite internalPBSite)
		{
			if (!String.IsNullOrEmpty(internalPBSite.WebTemplateName) && internalPBSite.WebTemplateName.Equals("OFFILE#0"))
			{
				string message = string.Format(ErrorMessages._1320036, internalPBSite.Name);
				Logger.Instance.Debug(message);
				this.OperationMessages.Add(new OperationMessage(1320036, message, OperationMessageLevel.Warning));

				return false;
			}

			if (SharePointVersion.MOSS == SharedHelper.GetSharePointVersion(this.RestoreEngine.BackupSetMetadata.SharePointFarmBuildVersion))
			{
				if (!String.IsNullOrEmpty(internalPBSite.WebTemplateName))
				{
					if (internalPBSite.WebTemplateName.Equals("SPSPERS#0") || internalPBSite.WebTemplateName.Equals("SPSMSITE#0") || internalPBSite.WebTemplateName.Equals("SPSMSITEHOST#0"))
					{
						string message = string.Format(ErrorMessages._1320037, internalPBSite.Name);
						Logger.Instance.Debug(message);
						this.OperationMessages.Add(new OperationMessage(1320037, message, OperationMessageLevel.Warning));

						return false;
					}

					if (internalPBSite.WebTemplateName.Equals("BLANKINTERNET#0"))
					{
						string message = string.Format(ErrorMessages._1320038, internalPBSite.Name);
						Logger.Instance.Debug(message);
						this.OperationMessages.Add(new OperationMessage(1320038, message, OperationMessageLevel.Warning));

						return false;
					}

					if (internalPBSite.WebTemplateName.Equals("WIKI#0"))
					{
						string message = string.Format(ErrorMessages._1320039, internalPBSite.Name);
						Logger.Instance.Debug(message);
						this.OperationMessages.Add(new OperationMessage(1320039, message, OperationMessageLevel.Warning));

						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Determines if an unsupported web site template is being restored.
		/// </summary>
		/// <param name="internalPBWeb">A pointer to a pb web site.</param>
		/// <returns>True if supported, false otherwise.</returns>
		protected bool IsWebSiteSupportedForRestore(InternalPBWeb internalPBWeb)
		{
			if (!String.IsNullOrEmpty(internalPBWeb.WebTemplateName) && internalPBWeb.WebTemplateName.Equals("OFFILE#0"))
			{
				string message = string.Format(ErrorMessages._1320040, internalPBWeb.Name);
				Logger.Instance.Debug(message);
				this.OperationMessages.Add(new OperationMessage(1320040, message, OperationMessageLevel.Warning));

				return false;
			}

			if (SharePointVersion.MOSS == SharedHelper.GetSharePointVersion(this.RestoreEngine.BackupSetMetadata.SharePointFarmBuildVersion))
			{
				if (!String.IsNullOrEmpty(internalPBWeb.WebTemplateName) && internalPBWeb.WebTemplateName.Equals("WIKI#0"))
				{
					string message = string.Format(ErrorMessages._1320041, internalPBWeb.Name);
					Logger.Instance.Debug(message);
					this.OperationMessages.Add(new OperationMessage(1320041, message, OperationMessageLevel.Warning));

					return false;
				}
			}

			return true;
		}

		#endregion

		#endregion
	}
}
