using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.StorageOperations;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
	internal sealed partial class PartialBackupEngine
	{
		#region Methods

		/// <summary>
		///     Backs up the given web on the Site, updates the list of changed lists, and then recurses.
		///     In addition to building the list of lists, we need to build the list of changed folders
		///     and files as hashtables for easy access while processing lists.
		/// </summary>
		/// <param name="siteDeletedGroups">List of Security groups that the were deleted.</param>
		/// <param name="siteDeletedUsers">List of Users that the were deleted.</param>
		/// <param name="parentInternalPBWeb"></param>
		/// <param name="allParentIds"></param>
		private void BackupWebSiteDifferential(InternalPBWeb parentInternalPBWeb, IEnumerable<int> siteDeletedUsers,
		                                       IEnumerable<int> siteDeletedGroups, string allParentIds)
		{
			//Timestamp to help with site changes happening during the backup operation.
			var startDateTime = DateTime.Now;

			SPWebApplication spWebApplication = SPDisposableObjectWrapper.Instance.SPSite.WebApplication;

			TimeSpan timeSpanBetweenFullAndDifferential = Operation.OperationStartTime - backupConfig.LastFullBackupSetDateTime;

			if (spWebApplication.ChangeLogExpirationEnabled && timeSpanBetweenFullAndDifferential > spWebApplication.ChangeLogRetentionPeriod)
			{
				throw new
				PBException(string.Format(LocalizedStrings.Exception_ChangeLogRetentionPeriodNotEnough, timeSpanBetweenFullAndDifferential.Days,
				                          spWebApplication.ChangeLogRetentionPeriod.Days));
			}

			//Create dictionaries of changes for all entity types.
			var webChangeAlerts = new Dictionary<Guid, SPChangeAlert>();
			var webChangeContentTypes = new Dictionary<SPContentTypeId, SPChangeContentType>();
			var webChangeFields = new Dictionary<Guid, SPChangeField>();
			var webChangeFiles = new Dictionary<Guid, SPChangeFile>();
			var webChangeFolders = new Dictionary<Guid, SPChangeFolder>();
			var webChangeGroups = new Dictionary<int, SPChangeGroup>();
			var webChangeLists = new Dictionary<Guid, SPChangeList>();
			var webChangeUsers = new Dictionary<int, SPChangeUser>();
			var webChangeWebs = new Dictionary<Guid, SPChangeWeb>();

			var allChanges = new List<SPChange>();
			GetChangesForTimespanWeb(backupConfig.LastFullBackupSetDateTime, Operation.OperationStartTime, allChanges);

			bool reportedError = false;

			foreach (SPChange change in allChanges)
			{
				try
				{
					if (change is SPChangeAlert)
					{
						var changeAlert = (SPChangeAlert)change;
						AddChangeToCollection(changeAlert.Id, changeAlert, webChangeAlerts);
					}
					else if (change is SPChangeContentType)
					{
						var changeContentType = (SPChangeContentType)change;
						AddChangeToCollection(changeContentType.Id, changeContentType, webChangeContentTypes);
					}
					else if (change is SPChangeField)
					{
						var changeField = (SPChangeField)change;
						AddChangeToCollection(changeField.Id, changeField, webChangeFields);
					}
					else if (change is SPChangeFile)
					{
						var changeFile = (SPChangeFile)change;
						AddChangeToCollection(changeFile.UniqueId, changeFile, webChangeFiles);
					}
					else if (change is SPChangeFolder)
					{
						var changeFolder = (SPChangeFolder)change;
						AddChangeToCollection(changeFolder.UniqueId, changeFolder, webChangeFolders);
					}
					else if (change is SPChangeGroup)
					{
						var changeGroup = (SPChangeGroup)change;
						AddChangeToCollection(changeGroup.Id, changeGroup, webChangeGroups);
					}
					else if (change is SPChangeList)
					{
						var changeList = (SPChangeList)change;
						AddChangeToCollection(changeList.Id, changeList, webChangeLists);
					}
					else if (change is SPChangeUser)
					{
						var changeUser = (SPChangeUser)change;
						AddChangeToCollection(changeUser.Id, changeUser, webChangeUsers);
					}
					else if (change is SPChangeWeb)
					{
						SPChangeWeb changeWeb = (SPChangeWeb)change;
						AddChangeToCollection(changeWeb.Id, changeWeb, webChangeWebs);
					}
				}
				catch (Exception ex)
				{
					if (!reportedError)
					{
						string message = string.Format(ErrorMessages._1310029, SPDisposableObjectWrapper.Instance.SPWeb.Url);
						OperationMessages.Add(new OperationMessage(1310029, message, OperationMessageLevel.Warning));
						Logger.Instance.Debug(message, ex);
						reportedError = true;
					}
				}
			}

			DifferentialChangeType webChangeType = DifferentialChangeType.NoChanges;

			if (webChangeWebs.ContainsKey(SPDisposableObjectWrapper.Instance.SPWeb.ID))
			{
				//We're interested in the change for this web
				webChangeType = SPObjectHelper.ResolveChangeType(webChangeWebs[SPDisposableObjectWrapper.Instance.SPWeb.ID].ChangeType);

				//since changes are recorded incorrectly we must store the root site change in another variable.
				if (SPDisposableObjectWrapper.Instance.SPWeb.IsRootWeb)
				{
					//record the "top" level web that has changes in it.
					siteChangeType = webChangeType;
				}
			}

			InternalPBWeb internalPBWeb;
			BackupSetPBWeb backupSetPBWeb;
			try
			{
				//Create the minimal Internal NonMetadata version
				internalPBWeb = new InternalPBWeb(webChangeType, parentInternalPBWeb, webChangeLists, webChangeFields,
				                                  webChangeAlerts, webChangeContentTypes, webChangeUsers, webChangeGroups, siteDeletedUsers,
				                                  siteDeletedGroups);

				//Now we traverse the folders, starting with the root folder, if there is one
				internalPBWeb.ProcessFolderHierarchy(this, webChangeFolders, webChangeFiles);

				//Create the minimal BackupSet version minus lists, folders and files
				backupSetPBWeb = BackupSetPBObjectFactory.ConstructBackupSetPBWeb(
					webChangeType, internalPBWeb, SPSecurityHelper.GetSiteAdmins(SPDisposableObjectWrapper.Instance.SPWeb),
					SPSecurityHelper.GetWebAdmins(SPDisposableObjectWrapper.Instance.SPWeb),
					webChangeLists, webChangeFolders, webChangeFiles);
			}
			catch (Exception ex)
			{
				if (parentInternalPBWeb == null)
				{
					string message = string.Format(ErrorMessages._1310030, SPDisposableObjectWrapper.Instance.SPWeb.Title, SPDisposableObjectWrapper.Instance.SPWeb.ID, ex.Message);
					OperationMessages.Add(new OperationMessage(1310030, message, OperationMessageLevel.Warning));
					Logger.Instance.Debug(message);
					return;
				}

				//This exception was raised by a subweb so don't eat the exception.
				//This will allow the root web to error and the entire site collection will be skipped
				throw;
			}

			string webParentIds = backupSetPBWeb.AddParentId(allParentIds);

			BackupLists(internalPBWeb, backupSetPBWeb, webChangeLists, webChangeFolders, webParentIds);

			if (BackupConfig.LockType != SiteCollectionLockType.NoLocking && !BackupConfig.ChangesDuringBackup)
			{
				if (DidWebChangeDuringTimespan(startDateTime.ToUniversalTime(), DateTime.UtcNow))
				{
					BackupConfig.ChangesDuringBackup = true;
				}
			}

			OperationConfig.ProcessedWebs++;

			//keep track of webs that are defunct, that way we can remove child webs from the tree's.
			var childWebsToDelete = new List<Guid>();

			foreach (SPWeb web in SPDisposableObjectWrapper.Instance.SPWeb.Webs)
			{
				try
				{
					//Has to set on each pass through the for each iteration
					SPDisposableObjectWrapper.Instance.SPWeb = web;
					if (!SPObjectHelper.IsWebSiteValid(web))
					{
						string webName = "(unknown)";

						try
						{
							webName = web.Name;
						}
						catch
						{
						}

						string message = string.Format(ErrorMessages._1310027, webName);
						OperationMessages.Add(new OperationMessage(1310027, message, OperationMessageLevel.Warning));
						Logger.Instance.Debug(message);
					}
					else
					{
						BackupWebSiteDifferential(internalPBWeb, siteDeletedUsers, siteDeletedGroups, webParentIds);
					}
				}
				catch (Exception ex)
				{
					string message = string.Format(ErrorMessages._1310030, web.Title, web.ID, ex.Message);
					Logger.Instance.Debug(message, ex);
					OperationMessages.Add(new OperationMessage(1310030, message, OperationMessageLevel.Warning));
				}
			}

			//remove the bogus webs from the Web tree, cleaning up defunct (but not deleted from bag) webs.
			foreach (Guid guid in childWebsToDelete)
			{
				internalPBWeb.Webs.Remove(guid);
				internalPBWeb.AllSubwebsCount--; //also handles the case of a nested web tree.
			}

			//with the addition of list metadata on the backupsetpbweb, we can now properly track when we can remove a web catalog.
			if (!internalPBWeb.IsWebChanged() && !AListHasChanged && !anyWebHasChanges)
			{
				internalPBWeb.ChangeType = DifferentialChangeType.NoneAndNoChildChanges;
				backupSetPBWeb.ChangeType = DifferentialChangeType.NoneAndNoChildChanges;

				Logger.Instance.Verbose(string.Format("Web {0} has no changes and no child changes; setting DifferentialChangeType to NoneAndNoChildChanges",
				                                      internalPBWeb.Name));
			}
			else
			{
				//site, web or child web has change, need to record it.  Note that this setting is overwritten to truse starting
				//with the parent in the next iteration of the recursion of this method so no need to set it to false after child
				//web is no longer in scope.
				anyWebHasChanges = true;
				Logger.Instance.Verbose(string.Format("Web {0} has a change, or there is a change in a child web", internalPBWeb.Name));
			}

			//Serialize the InternalPBWeb
			PartialBackupSetHelper.WriteCatalogFile(this, StorageSession, internalPBWeb);

			//Serialize the BackupSetPBWeb
			PartialBackupSetHelper.WriteCatalogFile(this, StorageSession, backupSetPBWeb);

			backupSetPBWeb.AddIndexDocuments(indexWriter, BackupConfig.OperationBackupSetGuid, null, allParentIds,
			                                 internalPBWeb.GetAbsoluteParentUrl());
		}

		private static void GetChangesForTimespanSite(DateTime startDateTime, DateTime endDateTime, ICollection<SPChange> allChanges)
		{
			var startChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.Site, SPDisposableObjectWrapper.Instance.SPSite.ID, startDateTime);
			var endChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.Site, SPDisposableObjectWrapper.Instance.SPSite.ID, endDateTime);
			GetChangesForTimespanSite(startChangeToken, endChangeToken, allChanges);
		}

		private static void GetChangesForTimespanSite(SPChangeToken startChangeToken, SPChangeToken endChangeToken, ICollection<SPChange> allChanges)
		{
			var changeQuery = new SPChangeQuery(false, false);
			changeQuery.ChangeTokenStart = startChangeToken;
			changeQuery.ChangeTokenEnd = endChangeToken;

			changeQuery.Add = false; //Adding a web does not change the site.
			changeQuery.Delete = true;
			changeQuery.Move = false; //Moving a web does not change the site.
			changeQuery.Navigation = false; //Top Navigation changes do not change the site.
			changeQuery.Rename = false; //Renaming a web does not change the site.
			changeQuery.Restore = false; //Restoring a web does not change the site.
			changeQuery.RoleAssignmentAdd = false; //Add User, Group, Remove Group, Grant/Remove Permissions are all handled by User/Group.
			changeQuery.RoleAssignmentDelete = false; 
			changeQuery.RoleDefinitionAdd = false; //Adding Permission Levels does not change the site.
			changeQuery.RoleDefinitionUpdate = false; //Modifying, Creating or Deleting a Permission Level does not change the site.
			changeQuery.SecurityPolicy = false; //Not Required
			changeQuery.SystemUpdate = false; //Not Required
			changeQuery.Update = false; //No properties on the site scope are tracked on update.
			changeQuery.Alert = false;
			changeQuery.ContentType = false;
			changeQuery.Field = false;
			changeQuery.File = false;
			changeQuery.Folder = false;
			changeQuery.Group = true;
			changeQuery.Item = false;
			changeQuery.List = false;
			changeQuery.Site = false; //No properties on the site scope are tracked on update.
			changeQuery.User = true;
			changeQuery.View = false;
			changeQuery.Web = false;

			SPChangeCollection spChangeCollection;

			try
			{
				spChangeCollection = SPDisposableObjectWrapper.Instance.SPSite.GetChanges(changeQuery);
			}
			catch (SPException exception)
			{
				if (exception.Message == SPResource.GetString("ChangeTokenTooEarly"))
				{
					//temporal query fails because of "whittled" versions of ctmt changelog... but catching
					//the exception and retrying without the temporal constraint gives us the results we want.
					changeQuery.ChangeTokenStart = null;
					spChangeCollection = SPDisposableObjectWrapper.Instance.SPSite.GetChanges(changeQuery);
				}
				else
				{
					throw;
				}
			}

			foreach (SPChange change in spChangeCollection)
			{
				allChanges.Add(change);
			}

			if (spChangeCollection.Count == 1000)
			{
				GetChangesForTimespanSite(spChangeCollection.LastChangeToken, endChangeToken, allChanges);
			}
		}

		private static void GetChangesForTimespanWeb(DateTime startDateTime, DateTime endDateTime, ICollection<SPChange> allChanges)
		{
			var startChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.Web, SPDisposableObjectWrapper.Instance.SPWeb.ID, startDateTime);
			var endChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.Web, SPDisposableObjectWrapper.Instance.SPWeb.ID, endDateTime);
			GetChangesForTimespanWeb(startChangeToken, endChangeToken, allChanges);
		}


		private static void GetChangesForTimespanWeb(SPChangeToken startChangeToken, SPChangeToken endChangeToken, ICollection<SPChange> allChanges)
		{
			var changeQuery = new SPChangeQuery(false, false);
			changeQuery.ChangeTokenStart = startChangeToken;
			changeQuery.ChangeTokenEnd = endChangeToken;

			changeQuery.Add = true;
			changeQuery.Delete = true;
			changeQuery.Move = true;
			changeQuery.Navigation = true;
			changeQuery.Rename = true;
			changeQuery.Restore = true;
			changeQuery.RoleAssignmentAdd = true;
			changeQuery.RoleAssignmentDelete = true;
			changeQuery.RoleDefinitionAdd = true;
			changeQuery.RoleDefinitionUpdate = true;
			changeQuery.SecurityPolicy = true;
			changeQuery.SystemUpdate = true;
			changeQuery.Update = true;
			changeQuery.Alert = true;
			changeQuery.ContentType = true;
			changeQuery.Field = true;
			changeQuery.File = true;
			changeQuery.Folder = true;
			changeQuery.Group = true;
			changeQuery.Item = false;
			changeQuery.List = true;
			changeQuery.Site = false;
			changeQuery.User = true;
			changeQuery.View = false;
			changeQuery.Web = true;

			SPChangeCollection spChangeCollection;

			try
			{
				spChangeCollection = SPDisposableObjectWrapper.Instance.SPWeb.GetChanges(changeQuery);
			}
			catch (SPException exception)
			{
				if (exception.Message == SPResource.GetString("ChangeTokenTooEarly"))
				{
					//temporal query fails because of "whittled" versions of ctmt changelog... but catching
					//the exception and retrying without the temporal constraint gives us the results we want.
					changeQuery.ChangeTokenStart = null;
					spChangeCollection = SPDisposableObjectWrapper.Instance.SPWeb.GetChanges(changeQuery);
				}
				else
				{
					throw;
				}
			}

			foreach (SPChange change in spChangeCollection)
			{
				allChanges.Add(change);
			}

			if (spChangeCollection.Count == 1000)
			{
				GetChangesForTimespanWeb(spChangeCollection.LastChangeToken, endChangeToken, allChanges);
			}
		}

		internal static void AddChangeToCollection<T, U>(T id, SPChange change, IDictionary<T, U> collection)
			where U : SPChange
		{
			//This will simplify the change sets so that we don't include changes that are
			//changed more than once in the timeframe.
			if (collection.ContainsKey(id))
			{
				//Special case, if the deleted change appears after the add change then we
				//will record the deleted change since it should take precedence.
				if (collection[id].ChangeType == SPChangeType.Add)
				{
					if (change.ChangeType == SPChangeType.Delete)
					{
						//replace the change with current deleted change
						collection[id] = (U)change;
					}
				}
				else
				{
					//*never* replace an add change, could cause unnecessary backup.
					//if they really did something then the change will carry over from last changetoken
					//update so that won't happen now.
					collection[id] = (U)change;
				}
			}
			else
			{
				collection.Add(id, (U)change);
			}
		}

		

		private void BackupLists(InternalPBWeb internalPBWeb, BackupSetPBWeb backupSetPBWeb,
		                         Dictionary<Guid, SPChangeList> webChangeLists, Dictionary<Guid, SPChangeFolder> webChangeFolders,
		                         string allParentIds)
		{
			AListHasChanged = false;
			var removedListsDuringDifferential = new SynchronizedCollection<Guid>();

			int maxThreads = BackupServer.Instance.ServiceConfig.NumListBackupThreads;

			if (maxThreads == 1)
			{
				foreach (Guid id in internalPBWeb.Lists)
				{
					var multiThreadedListBackup = new MultiThreadedListBackup(this, internalPBWeb, backupSetPBWeb, id,
					                                                          removedListsDuringDifferential, allParentIds, webChangeLists,
					                                                          webChangeFolders);
					multiThreadedListBackup.BackupListDifferential();
				}
			}
			else
			{
				var threads = new List<Thread>(maxThreads);

				foreach (Guid id in internalPBWeb.Lists)
				{
					var multiThreadedListBackup = new MultiThreadedListBackup(this, internalPBWeb, backupSetPBWeb, id,
					                                                          removedListsDuringDifferential, allParentIds, webChangeLists,
					                                                          webChangeFolders);

					var listThread = new Thread(multiThreadedListBackup.BackupListDifferential) { IsBackground = true };
					listThread.Start();
					threads.Add(listThread);

					if (threads.Count == maxThreads)
					{
						bool isThreadFinished = false;

						while (!isThreadFinished)
						{
							for (int i = 0; i < threads.Count; i++)
							{
								if (threads[i].Join(TimeSpan.FromMilliseconds(1)))
								{
									threads.RemoveAt(i);
									isThreadFinished = true;
									break;
								}
							}
						}
					}
				}

				foreach (Thread thread in threads)
				{
					thread.Join();
				}
			}

			foreach (Guid id in removedListsDuringDifferential)
			{
				internalPBWeb.Lists.Remove(id);
				backupSetPBWeb.Lists.Remove(id);
			}
		}
		#endregion
	}
}
