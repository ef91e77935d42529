using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Threading;
using System.Security.Principal;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;
using Microsoft.Win32;

using Melretro.Dorvetro.Service.Backup.Partial.Backup;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore {
	internal sealed class OutOfPlaceRestore : RestoreTypeBase {
		readonly LivePBWeb targetPBWeb;
		readonly LivePBList targetPBList;

		// the target site collection and web, held (and disposed) by SPDisposableObjectWrapper as in the other restore types
		SPSite spSite {
			get { return SPDisposableObjectWrapper.Instance.SPSite; }
			set { SPDisposableObjectWrapper.Instance.SPSite = value; }
		}
		SPWeb spWeb {
			get { return SPDisposableObjectWrapper.Instance.SPWeb; }
			set { SPDisposableObjectWrapper.Instance.SPWeb = value; }
		}
		
		internal OutOfPlaceRestore(PartialRestoreEngine restoreEngine)
			: base(restoreEngine) {
			if(RestoreConfig.TargetParentTree.Sites.Count == 0 && RestoreConfig.TargetParentTree.Selected != true)
				throw new PBException("No site collections were included in target parent tree, so web app must be selected.");
			if(RestoreConfig.TargetParentTree.Sites.Count > 0) {
				LivePBSite targetSite = RestoreConfig.TargetParentTree.Sites[0];
				spSite = SPObjectFinder.GetSPSite(targetSite.Id);
				if(spSite == null) {
					throw new PBException(string.Format(BackupServiceResources.Exception_SiteCollectionDoesNotExist, targetSite.Name));
				}
				if(targetSite.Selected == true) {
					targetPBWeb = targetSite.RootWeb;
					targetPBWeb.Selected = true;
				} else {
					targetPBWeb = FindTargetWebWithSelectedObject(targetSite.RootWeb);
					if(targetPBWeb == null)
						throw new PBException("No webs were found with selected target locations!");

					targetPBList = FindTargetListWithSelectedObject(targetPBWeb);
				}

				spWeb = spSite.OpenWeb(targetPBWeb.ServerRelativeUrl);
				if(spWeb == null || !spWeb.Exists) {
					throw new PBException(string.Format(BackupServiceResources.Exception_WebSiteDoesNotExist, targetPBWeb.Name));
				}
			}
		}
		
		internal override void RestoreSiteCollection(BackupSetPBSite pbSite) {
			var spWebApp = SPObjectFinder.GetSPWebApplication(RestoreConfig.TargetParentTree.Id, RestoreConfig.TargetParentTree.Name);
			RestoreConfig.TargetParentObjectName = spWebApp.Name;

			Uri siteUrl = null;
			foreach(var altUrl in spWebApp.AlternateUrls) {
				if(altUrl.UrlZone != SPUrlZone.Default) continue;
				siteUrl = altUrl.Uri;
				break;
			}
			if(siteUrl == null)
				throw new PBException(string.Format("No default zone URLs were found for web application {0}", spWebApp.Name));

			using(var spBuilder = new SPObjectBuilder(RestoreEngine)) {
				var internalPBSite = (InternalPBSite)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, RestoreConfig.BackupSetDirectory, pbSite.Id);
				var internalPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbSite.RootWeb);
				spBuilder.CreateSPSite(spWebApp, internalPBSite);
				SPSite siteCollection = spSite;

				try {
					spBuilder.PopulateSPSite(internalPBSite, true, listItemTable);
					spWeb = spSite.RootWeb;
					spBuilder.PopulateSPWeb(internalPBWeb, null, true, listItemTable);

					foreach(Guid pbWebId in internalPBWeb.Webs) {
						RestoreWebSite(pbWebId, spSite.RootWeb);
					}

					spSite.RootWeb.Navigation.UseShared = internalPBWeb.Navigation.UseShared;
					spBuilder.PopulateSPNavigationNode(spSite.RootWeb.Navigation.Home, internalPBWeb.Navigation.Home, internalPBWeb);
					spBuilder.PopulateSPNavigationNodeCollection(spSite.RootWeb.Navigation.QuickLaunch, internalPBWeb.Navigation.QuickLaunch, internalPBWeb);
					if(!internalPBWeb.Navigation.UseShared)
						spBuilder.PopulateSPNavigationNodeCollection(spSite.RootWeb.Navigation.TopNavigationBar, internalPBWeb.Navigation.TopNavigationBar, internalPBWeb);
				} finally {
					if(siteCollection != null) siteCollection.Dispose();
				}
			}
		}
		
		internal override void RestoreWebSite(Guid pbWebId, bool pbWebSelected) {
			if(spWeb == null)
				throw new PBException("Target web site has not been found");
			RestoreWebSite(pbWebId, spWeb);
		}

		void RestoreWebSite(Guid pbWebId, SPWeb targetSPWeb) {
			using(var spBuilder = new SPObjectBuilder(RestoreEngine)) {
				if(RestoreConfig.TargetParentObjectName == null) {
					if(targetSPWeb.IsRootWeb)
						RestoreConfig.TargetParentObjectName = targetSPWeb.Site.Url;
					else
						RestoreConfig.TargetParentObjectName = targetSPWeb.Name;
				}

				var currPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbWebId);

				bool webExists = false;
				try {
					using(var existingWeb = spSite.OpenWeb(currPBWeb.ServerRelativeUrl))
						webExists = existingWeb != null && existingWeb.Exists;
				} catch(Exception) {}
				if(webExists) {
					throw new PBException(string.Format(BackupServiceResources.Exception_WebSiteExists, currPBWeb.ServerRelativeUrl));
				}

				spBuilder.CreateSPWeb(targetSPWeb, currPBWeb);
				string newWebUrl = spWeb.ServerRelativeUrl;
				spBuilder.PopulateSPWeb(currPBWeb, null, true, listItemTable);
				foreach(Guid subWebId in currPBWeb.Webs) {
					RestoreWebSite(subWebId, spWeb);
					// restoring the subweb made it the current web: reopen this one
					spWeb = spSite.OpenWeb(newWebUrl);
				}
				using(SPWeb newSPWeb = spWeb) {

					// copying a template site's starter content doesn't create correct quicklaunch & topLevelNav, so delete these and then copy from backup
					if(newSPWeb.Navigation.QuickLaunch != null)
						while(newSPWeb.Navigation.QuickLaunch.Count > 0)
							newSPWeb.Navigation.QuickLaunch.Delete(newSPWeb.Navigation.QuickLaunch[0]);
					if(newSPWeb.Navigation.TopNavigationBar != null)
						while(newSPWeb.Navigation.TopNavigationBar.Count > 0) 
							newSPWeb.Navigation.TopNavigationBar.Delete(newSPWeb.Navigation.TopNavigationBar[0]);

					newSPWeb.Navigation.UseShared = currPBWeb.Navigation.UseShared;
					spBuilder.PopulateSPNavigationNode(newSPWeb.Navigation.Home, currPBWeb.Navigation.Home, currPBWeb);
					spBuilder.PopulateSPNavigationNodeCollection(newSPWeb.Navigation.QuickLaunch, currPBWeb.Navigation.QuickLaunch, currPBWeb);
					if(!currPBWeb.Navigation.UseShared)
						spBuilder.PopulateSPNavigationNodeCollection(newSPWeb.Navigation.TopNavigationBar, currPBWeb.Navigation.TopNavigationBar, currPBWeb);
				}
			}
		}
		
		internal override void RecurseWebSite(BackupSetPBWeb pbWeb) {
			using(var spBuilder = new SPObjectBuilder(RestoreEngine)) {
				var internalPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbWeb.Id);
				RecurseWebSiteObjects(spBuilder, pbWeb, internalPBWeb, null);
			}
		}

		internal override void RestoreList(Guid pbListId) {
			using(var spBuilder = new SPObjectBuilder(RestoreEngine)) {
				var internalPBList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbListId);
				var internalPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, internalPBList.ParentWeb);

				if(spWeb.IsRootWeb) {
					RestoreConfig.TargetParentObjectName = spWeb.Site.Url;
				} else {
					RestoreConfig.TargetParentObjectName = spWeb.Name;
				}

				SPList targetList = SPObjectFinder.GetSPList(null, internalPBList.Id, internalPBList.Title);
				if(targetList == null) {
					// list doesn't exist, create it + populate its SP props
					targetList = spBuilder.CreateSPList(internalPBList, internalPBList.Title);
					if(targetList == null) // binary backup of list: no SP props or SP objects to restore
						return;
					spBuilder.PopulateSPList(targetList, internalPBList, null, true);
				} else {
					// cannot overwrite hidden lists
					if(targetList.Hidden) {
						Logger.Instance.Debug(string.Format("Cannot restore hidden list {0}; skipping this list", targetList.Title));
						return;
					}
					// out-of-place partial restore onto a destination web that already has a list with the same name, GUID id one in the backup
					throw new PBException(string.Format(BackupServiceResources.Exception_ListExists, targetList.Title));
				}

				// populate the SP list items
				spBuilder.PopulateSPListDependentObjects(ref targetList, internalPBList, null, internalPBWeb, true, listItemTable);
			}
		}

		internal override void RecurseList(BackupSetPBList pbList) {
			  using(var spBuilder = new SPObjectBuilder(RestoreEngine)) {
				var internalPBList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbList.Id);
				var internalPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, internalPBList.ParentWeb);

				RecurseListObjects(spBuilder, pbList, internalPBList, internalPBWeb, null);
			}
		}

		protected override void RecurseFolder(SPObjectBuilder spBuilder, SPFolder spFolder, BackupSetPBFolder pbFolder, InternalPBList internalPBList, InternalPBFolder internalPBFolder, InternalPBWeb internalPBWeb, InternalPBList diffInternalPBList, InternalPBFolder diffInternalPBFolder) {
			SPFolder targetSPFolder;

			if(targetPBWeb.Selected == true)
				targetSPFolder = spFolder;
			else if(targetPBWeb.RootFolder != null)
				targetSPFolder = FindMatchingSPFolderForOutOfPlaceTarget(spFolder, targetPBWeb.RootFolder);
			else if(targetPBList != null) {
				if(targetPBList.Selected == true)
					targetSPFolder = spFolder;
				else if(targetPBList.RootFolder != null)
					targetSPFolder = FindMatchingSPFolderForOutOfPlaceTarget(spFolder, targetPBList.RootFolder);
				else
					throw new PBException("No non-null root folder exists in the target list tree");
			} else
				throw new PBException("No non-null root folder exists in the target web site tree");

			foreach(BackupSetPBFile pbFile in pbFolder.Files) {
				if(pbFile.Selected != true)
					continue;
				RestoreConfig.TargetParentObjectName = targetSPFolder.Name;

				var internalPBFileLocator = internalPBFolder.FileLocators[pbFile.Id];
				RestoreFile(spBuilder, targetSPFolder, internalPBList, internalPBFolder, internalPBFileLocator, internalPBWeb);
			}
			foreach(BackupSetPBFolder subFolder in pbFolder.SubFolders) {
				var internalSubPBFolder = internalPBFolder.SubFolders[subFolder.Id];

				if(subFolder.Selected == true) {
					if(string.IsNullOrEmpty(targetSPFolder.Name))
						RestoreConfig.TargetParentObjectName = targetPBWeb.Name;
					else
						RestoreConfig.TargetParentObjectName = targetSPFolder.Name;

					RestoreFolder(spBuilder, targetSPFolder, internalSubPBFolder, internalPBList, internalPBWeb, null, diffInternalPBList);
				} else
					RecurseFolder(spBuilder, spFolder, subFolder, internalPBList, internalSubPBFolder, internalPBWeb, null, null);
			}
		}
		
		protected override SPList GetTargetSPList(BackupSetPBList unused) {
			foreach(LivePBList list in targetPBWeb.Lists) {
				if(list.Selected == true || list.RootFolder != null) {
					SPList targetList = SPObjectFinder.GetSPList(null, list.Id, list.Name);
					if(targetList == null)
						throw new PBException(string.Format(BackupServiceResources.Exception_ListDoesNotExist, list.Name));
					RestoreConfig.TargetParentObjectName = targetList.Title;
					return targetList;
				}
			}
			throw new PBException(BackupServiceResources.Exception_TargetListNotSelected);
		}

		static SPFolder FindMatchingSPFolderForOutOfPlaceTarget(SPFolder spFolder, LivePBFolder pbFolder) {
			if(pbFolder.Selected == true)
				return spFolder;
			if(pbFolder.SubFolders.Count == 0)
				return spFolder;
			var subFolder = pbFolder.SubFolders[0];
			return FindMatchingSPFolderForOutOfPlaceTarget(spFolder.SubFolders[subFolder.WebRelativeUrl], subFolder);

		}
		static LivePBWeb FindTargetWebWithSelectedObject(LivePBWeb web) {
			if(web.Selected == true || web.RootFolder != null)
				return web;
			foreach(LivePBList list in web.Lists) {
				if(list.Selected == true || list.RootFolder != null)
					return web;
			}
			foreach(LivePBWeb subWeb in web.Webs) {
				LivePBWeb found = FindTargetWebWithSelectedObject(subWeb);
				if(found != null)
					return found;
			}
			return null;
		}
		static LivePBList FindTargetListWithSelectedObject(LivePBWeb web) {
			foreach(LivePBList list in web.Lists) {
				if(list.Selected == true || list.RootFolder != null || list.ListItemFolders != null || list.Items != null)
					return list;
			}
			return null;
		}
	}

	internal sealed class PartialRestoreEngine : PartialEngineBase {
		readonly InternalPartialRestoreOperationConfig restoreConfig;
		readonly PBSerializedObjectList<PBSerializedObject> topLevelObjects;
		PartialBackupSetMetadata backupSetMetadata;
		internal InternalPartialRestoreOperationConfig RestoreConfig { get { return restoreConfig; } }

		/// <summary>The metadata of the backup set being restored, read from the backup set directory on first use.</summary>
		internal PartialBackupSetMetadata BackupSetMetadata {
			get {
				if(backupSetMetadata == null) {
					string metadataFile = StorageSession.GetFilesInDirectory(restoreConfig.BackupSetDirectory)
						.FirstOrDefault(f => f.EndsWith(".pbmd", StringComparison.OrdinalIgnoreCase));
					if(metadataFile == null)
						throw new PBException(string.Format(LocalizedStrings.Exception_CouldNotReadMetadataFile, restoreConfig.BackupSetDirectory));
					backupSetMetadata = PartialBackupSetHelper.ReadMetadataFile(StorageSession, Path.Combine(restoreConfig.BackupSetDirectory, metadataFile));
				}
				return backupSetMetadata;
			}
		}

		internal PartialRestoreEngine(PartialRestoreOperation restoreOperation)
			: base(restoreOperation) {
			restoreConfig = (InternalPartialRestoreOperationConfig)restoreOperation.OperationConfig;
			topLevelObjects = new PBSerializedObjectList<PBSerializedObject>();

			if(restoreConfig.ObjectTrees != null) {
				// copy the user-selected object tree(s) into local list; filter them later
				foreach(PBSerializedObject treeRootObject in restoreConfig.ObjectTrees)
					topLevelObjects.Add(treeRootObject);
			} else if(restoreConfig.SearchResults != null) {
				foreach(SearchResult result in restoreConfig.SearchResults)
					topLevelObjects.Add(result.TopLevelObject);
			} else {
				throw new PBException("Neither object trees nor search results were given for the restore");
			}

			if(topLevelObjects.Count == 0)
				throw new PBException("No top-level objects were available for parsing");
		}

		internal void RestoreSelectedObjects() {
			// item remappings of an earlier restore from the same backup set, so that lookups to items restored then resolve
			ListItemRemappingTable listItemTable = ListItemTableCache.Instance.GetListItemTable(restoreConfig.RequestBackupSetGuid) ?? new ListItemRemappingTable();
			foreach(PBSerializedObject restoreTopLevelObject in topLevelObjects) {
				BackupSetPBObjectHelper.PruneTopLevelObject(restoreTopLevelObject);

				RestoreTypeBase restoreOp;
				if(restoreConfig.RestoreType == PartialRestoreType.InPlace)
					restoreOp = new InPlaceRestore(this, listItemTable);
				else if(restoreConfig.RestoreType == PartialRestoreType.NewLocation || restoreConfig.RestoreType == PartialRestoreType.OutOfPlace)
					restoreOp = new OutOfPlaceRestore(this);
				else if(restoreConfig.RestoreType == PartialRestoreType.WriteFilesToLocal || restoreConfig.RestoreType == PartialRestoreType.LocalFile)
					restoreOp = new LocalFileRestore(this);
				else
					throw new PBException("Unsupported partial restore type");

				using(restoreOp) {
					// VERY important to note that these top-level objects have ALREADY been pruned, so only top-level objects that are either selected directly OR contain children that are selected remain in this list
					if(restoreTopLevelObject is BackupSetPBSite) {
						var pbSite = (BackupSetPBSite)restoreTopLevelObject;
						if(pbSite.Selected == true)
							restoreOp.RestoreSiteCollection(pbSite);
						continue;
					}
					if(restoreTopLevelObject is BackupSetPBWeb) {
						var pbWeb = (BackupSetPBWeb)restoreTopLevelObject;
						if(pbWeb.Selected == true) {
							restoreOp.RestoreWebSite(pbWeb.Id, true);
						} else {
							restoreOp.RecurseWebSite(pbWeb);
						}
						continue;
					}
					if(restoreTopLevelObject is BackupSetPBList) {
						var pbList = (BackupSetPBList)restoreTopLevelObject;
						if(pbList.Selected == true) {
							restoreOp.RestoreList(pbList.Id);
						} else {
							restoreOp.RecurseList(pbList);
						}
						continue;
					}
					throw new PBException("Invalid top-level object");
				} // using
			} // foreach
			ListItemTableCache.Instance.AddListItemTable(restoreConfig.RequestBackupSetGuid, listItemTable);
		}
	}

#if OLD_PARTIAL_RESTORE_OPERATION // an older copy: 055's Restore/PartialRestoreOperation.cs is the one built
	internal sealed class PartialRestoreOperation : PartialOperation {
		readonly InternalPartialRestoreOperationConfig restoreConfig;
		readonly PartialRestoreEngine restoreEngine;
		
		internal PartialRestoreOperation(InternalPartialRestoreOperationConfig restoreConfig) : base(restoreConfig) {
			this.restoreConfig = restoreConfig;
			restoreEngine = new PartialRestoreEngine(this);
		}
		
		internal override void Execute() {
			try {
				if(Thread.CurrentThread.Name == null)
					Thread.CurrentThread.Name = restoreConfig.OperationBackupSetGuid.ToString();

				OperationStartTime = DateTime.UtcNow;
				ValidateRestoreOperationConfig();
				LogOperationStart();

				SendStartStatus();

				PartialBackupSetHelper.OpenBackupSetDirectory(restoreConfig.BackupSetDirectory);
				SPSecurity.RunWithElevatedPrivileges(restoreEngine.RestoreSelectedObjects);

				OperationEndTime = DateTime.UtcNow;
				if(AdditionalMessages.Count == 0)
					StatusCode = OperationStatusCode.Successful;
				else
					StatusCode = OperationStatusCode.SuccessfulWithComments;
				OperationSuccess = true;
				LogOperationSuccess();

				SendSuccessfulEndStatus();
			} catch(Exception ex) {
				HandleOperationException(ex);
			} finally {
				OperationQueueManager.Instance.CompleteOperation(this);
			}
		}

		protected override void LogOperationStart() {
			var sb = new StringBuilder();
			sb.AppendFormat(BackupServiceResources.EventLogPartialRestoreStarted, restoreConfig.BackupSetName, restoreConfig.BackupSetDirectory);
			Logger.Instance.Info(sb.ToString());
		}

		protected override void LogOperationSuccess() {
			var sb = new StringBuilder();
			if(restoreConfig.RestoreType == PartialRestoreType.NewLocation)
				sb.AppendFormat(BackupServiceResources.EventLogPartialRestoreSuccessOutOfPlace, restoreConfig.BackupSetName, restoreConfig.TargetParentObjectName);
			else
				sb.AppendFormat(BackupServiceResources.EventLogPartialRestoreSuccess, restoreConfig.BackupSetName);
			Output = sb.ToString();
			Logger.Instance.Info(sb.ToString());
		}

		protected override void LogOperationError(string errorText) {
			var sb = new StringBuilder();
			sb.AppendFormat(BackupServiceResources.EventLogPartialRestoreError, restoreConfig.BackupSetName, errorText);
			Output = sb.ToString();
			Logger.Instance.Info(sb.ToString());
		}

		void ValidateRestoreOperationConfig() {
			ValidateOperationConfigCommon(restoreConfig);

			// if SearchResults, check that all results share the same BackupSetGuid
			if(restoreConfig.SearchResults != null) {
				Guid currBackupSetGuid = restoreConfig.SearchResults[0].RequestBackupSetGuid;
				foreach(SearchResult result in restoreConfig.SearchResults) {
					if(!result.RequestBackupSetGuid.Equals(currBackupSetGuid))
						throw new PBException(BackupServiceResources.Exception_SearchResultsNotSameBackupSet);
				}
			}

			if(restoreConfig.RestoreType == PartialRestoreType.NewLocation) {
				// always overwrite existing objects for out-of-place restore
				restoreConfig.Overwrite = true;
			}
		}
	}
#endif
}
