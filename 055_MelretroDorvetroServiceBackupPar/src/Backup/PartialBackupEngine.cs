/*
 * Runs a partial backup of SharePoint content. It walks the selected web applications, site
 * collections and webs, writes a full and a lightweight catalog file for each site and web through
 * the storage session, and adds documents to a Lucene search index stored with the backup set.
 * ConstructIndex must run before BackupSelectedObjects, which writes to the index writer, merges
 * it and disposes it. The current SPSite and SPWeb are passed between methods through
 * SPDisposableObjectWrapper.Instance rather than as parameters, so each step sets the wrapper
 * before calling the next. The fields selectedObject, anyWebWasBackedUp, anyWebHasChanges and
 * siteChangeType carry state across the recursive web walk and are reset or checked at the end of
 * each site and of the operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.IO;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.StorageOperations;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Version = Lucene.Net.Util.LuceneVersion;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
	internal sealed partial class PartialBackupEngine : PartialEngineBase
	{
		#region Fields

		/// <summary>
		/// Cast from the operation's config. It supplies the selection trees, lock type, storage
		/// type, snapshot switch and the last full backup time that differential queries start
		/// from.
		/// </summary>
		private readonly InternalPartialBackupOperationConfig backupConfig;

		/// <summary>
		/// Null until ConstructIndex creates it, so every path that adds index documents depends on
		/// ConstructIndex having run first; BackupSelectedObjects disposes it when done.
		/// </summary>
		private Lucene.Net.Index.IndexWriter indexWriter;

		/// <summary>
		/// Set whenever a web application, site collection or web in the trees is marked selected;
		/// if it is still false after the walk, BackupSelectedObjects throws.
		/// </summary>
		private bool selectedObject;
		/// <summary>
		/// Cleared at the start of BackupSelectedObjects and set at the end of every BackupWebSite
		/// call, including calls where the root web was skipped with a warning.
		/// </summary>
		private bool anyWebWasBackedUp;

		//set to true if any web has changes in it.
		private bool anyWebHasChanges;

		/// <summary>
		/// Written only by the differential walk when the root web itself has a change;
		/// BackupSiteCollection copies it into the site catalogs and then resets it to NoChanges
		/// for the next site collection.
		/// </summary>
		private DifferentialChangeType siteChangeType = DifferentialChangeType.NoChanges;

		/// <summary>
		/// Exists only when UseContentDatabaseSnapshots is true. Every use tests that flag first,
		/// and the short-circuit of || and &amp;&amp; keeps the null manager from being touched
		/// when snapshots are off.
		/// </summary>
		private readonly ContentDatabaseSnapshotManager snapshotManager;

		/// <summary>
		/// Set by ConstructIndex. For TSM storage it is a local temp path whose contents
		/// CopyIndexesToTsm uploads after the writer is closed.
		/// </summary>
		private string luceneIndexDirectory;

		#endregion

		#region Constructor

		/// <summary>
		/// Creates a new instance of PartialEngine.
		/// </summary>
		/// <param name="backupOperation">PartialBackupOperation instance.</param>
		internal PartialBackupEngine(PartialBackupOperation backupOperation)
			: base(backupOperation)
		{
			// Initialize fields
			backupConfig = (InternalPartialBackupOperationConfig)backupOperation.OperationConfig;

			if (backupConfig.UseContentDatabaseSnapshots)
			{
				snapshotManager = new ContentDatabaseSnapshotManager();
			}

			// The backup set directory is created here, before any catalog or metadata file is
			// written into it.
			Operation.CreateBackupSetDirectory(StorageSession);
		}

		#endregion

		#region Properties

		internal ContentDatabaseSnapshotManager SnapshotManager => snapshotManager;

		internal InternalPartialBackupOperationConfig BackupConfig => backupConfig;

		internal Lucene.Net.Index.IndexWriter IndexWriter
		{
			get { return indexWriter; }
		}

		/// <summary>
		/// The export service that hands out the objects of an older backup set being upgraded (the upgrade path
		/// of the wrappers reads file data through it); null for a backup of live SharePoint.
		/// </summary>
		internal UpgradeObjects.Service.IBackupSetExport ExportService { get; set; }

		internal string RequestBackupSetRoot => backupConfig.RequestBackupSetRoot;

		internal Guid RequestBackupSetGuid => backupConfig.RequestBackupSetGuid;

		#endregion

		#region Methods

		/// <summary>
		/// A selected web application backs up every one of its site collections except the one
		/// whose ID GetSSPSiteCollectionId returns. An unselected one is handed to
		/// BackupSelectedSiteCollections, which looks further down the tree for selected items.
		/// After the walk it throws if nothing was selected or no web was backed up; an exception
		/// from the walk itself propagates before those checks run.
		/// </summary>
		internal void BackupSelectedObjects()
		{
			// Fills OperationConfig.TotalWebs from the same selection rules before any web is
			// processed.
			CountWebsInOperation();

			try
			{
				anyWebWasBackedUp = false;

				foreach (LivePBWebApplication webApp in BackupConfig.ObjectTrees)
				{
					try
					{
						// Any value other than true takes the else branch, which looks for
						// selected items deeper in the tree.
						if (webApp.Selected == true)
						{
							selectedObject = true;

							SPWebApplication spWebApp = SPObjectFinder.GetSPWebApplication(webApp.Id, webApp.Name);

							// Either full control by policy on this web application or farm
							// administrator rights is enough. Otherwise a PBException ends the
							// whole operation.
							if (!SPSecurityHelper.IsUserFullControlByPolicy(spWebApp, BackupConfig.Username)
							    && !SPSecurityHelper.IsUserSPFarmAdmin(OperationConfig.Username))
							{
								throw new PBException(string.Format(LocalizedStrings.Exception_CallingUserIsNotFarmAdministrator, BackupConfig.Username));
							}

							//skip if the Site is a Central Admin site
							Guid centralAdminSiteId = SPObjectHelper.GetSSPSiteCollectionId(spWebApp);

							foreach (SPSite spSite in spWebApp.Sites)
							{
								bool wasSiteLocked = false;

								// BackupSiteCollection reads the site from the wrapper, so the
								// wrapper must be set before the skip test and the backup.
								SPDisposableObjectWrapper.Instance.SPSite = spSite;

								//skip if the Site is a Central Admin site
								if (centralAdminSiteId != Guid.Empty)
								{
									if (spSite.ID.Equals(centralAdminSiteId))
									{
										continue;
									}
								}

								try
								{
									// Locks only when snapshots are off or the content database
									// cannot take one. The finally block repeats the same test so
									// that unlocking matches locking, and wasSiteLocked tells the
									// unlock whether a lock was actually taken.
									if (!BackupConfig.UseContentDatabaseSnapshots || !snapshotManager.ContentDatabaseSupportsSnapshots(OperationMessages))
									{
										SPObjectHelper.LockSiteCollectionForBackup(BackupConfig.LockType, OperationMessages, ref wasSiteLocked);
									}
									BackupSiteCollection();

									// The site is recorded as selected in the web application's
									// tree only after BackupSiteCollection returns without an
									// exception.
									LivePBSite site = new LivePBSite(spSite.ID, spSite.WebApplication.Id, spSite.WebApplication.Name, spSite.Url)
									{ Selected = true };

									webApp.Sites.Add(site);
								}
								finally
								{
									if (!BackupConfig.UseContentDatabaseSnapshots || !snapshotManager.ContentDatabaseSupportsSnapshots(OperationMessages))
									{
										SPObjectHelper.UnlockSiteCollectionForBackup(BackupConfig.LockType, wasSiteLocked);
									}
								}
							}
						}
						else
						{
							BackupSelectedSiteCollections(webApp);
						}
					}
					finally
					{
						// Dispose any COM objects created.
						SPDisposableObjectWrapper.Instance.DisposeSPObjects();
						// The snapshot manager is disposed once per web application, after all of
						// its site collections have been processed.
						if (BackupConfig.UseContentDatabaseSnapshots)
						{
							snapshotManager.Dispose();
						}
					}
				}

				// Runs only when every web application finished without an exception. It merges
				// the index into a single segment.
				indexWriter.ForceMerge(1);
			}
			finally
			{
				// Dispose index writter
				indexWriter.Dispose();

				// Copy the indexes to Tsm
				if (BackupConfig.StorageOptions.StorageType == StorageDevice.Tsm)
				{
					// Runs after the writer is disposed, so the index files on local disk are
					// closed before they are uploaded.
					CopyIndexesToTsm(luceneIndexDirectory);
				}
			}

			if (!selectedObject)
			{
				throw new PBException(LocalizedStrings.Exception_NoObjectsSelectedForBackup);
			}

			if (!anyWebWasBackedUp)
			{
				throw new PBException(LocalizedStrings.Exception_NoWebsBackedUp);
			}
		}

		/// <summary>
		/// For disk storage the index goes in an "indexes" folder inside the backup set directory.
		/// For TSM it goes under the local temp directory, in the backup set name plus "indexes".
		/// Any other storage type throws NotSupportedException. OpenMode.CREATE replaces any index
		/// already at that path.
		/// </summary>
		internal void ConstructIndex()
		{
			if (BackupConfig.StorageOptions.StorageType == StorageDevice.Disk)
			{
				luceneIndexDirectory = Path.Combine(BackupConfig.BackupSetDirectory, "indexes");
			}
			else if (BackupConfig.StorageOptions.StorageType == StorageDevice.Tsm)
			{
				// Write the indexes to local disk and then send them to TSM
				luceneIndexDirectory = Path.Combine(BackupServer.Instance.ServiceConfig.SpFileRestoreTempFileDirectory, Path.Combine(BackupConfig.BackupSetDirectoryName, "indexes"));
			}
			else
			{
				throw new NotSupportedException();
			}

			var indexSearchDirInfo = new DirectoryInfo(luceneIndexDirectory);

			// Create index writer
			indexWriter = new Lucene.Net.Index.IndexWriter(
				FSDirectory.Open(indexSearchDirInfo),
				new Lucene.Net.Index.IndexWriterConfig(Version.LUCENE_48, new StandardAnalyzer(Version.LUCENE_48)) { OpenMode = Lucene.Net.Index.OpenMode.CREATE });

			// Set max buffered docs
			if (BackupServer.Instance.ServiceConfig.IndexMaxBufferedDocs != 0)
			{
				// A configured value of 0 leaves the Lucene default in place.
				indexWriter.Config.MaxBufferedDocs = BackupServer.Instance.ServiceConfig.IndexMaxBufferedDocs;
			}

			// Set RAM buffer size
			if (BackupServer.Instance.ServiceConfig.IndexRamBufferSizeMB != 16)
			{
				// 16 is treated as the default and left alone; any other value is applied,
				// including 0.
				indexWriter.Config.RAMBufferSizeMB = BackupServer.Instance.ServiceConfig.IndexRamBufferSizeMB;
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// A selected site collection that cannot be found is reported as a warning (1310026 for
		/// differential, 1310025 for any other type) and the loop moves on. One that is found
		/// requires the user to be a site collection admin, or the operation throws. An unselected
		/// site is searched from its root web for selected webs.
		/// </summary>
		private void BackupSelectedSiteCollections(LivePBWebApplication pbWebApp)
		{
			foreach (LivePBSite pbSite in pbWebApp.Sites)
			{
				if (pbSite.Selected == true)
				{
					selectedObject = true;
					bool wasSiteLocked = false;

					SPDisposableObjectWrapper.Instance.SPSite = SPObjectFinder.GetSPSite(pbSite.Id, pbSite.Url);

					if (SPDisposableObjectWrapper.Instance.SPSite == null)
					{
						string message;

						if (BackupConfig.PartialBackupType == PartialBackupType.Differential)
						{
							message = string.Format(ErrorMessages._1310026, pbSite.Url);
							OperationMessages.Add(new OperationMessage(1310026, message, OperationMessageLevel.Warning));
						}
						else
						{
							message = string.Format(ErrorMessages._1310025, pbSite.Url);
							OperationMessages.Add(new OperationMessage(1310025, message, OperationMessageLevel.Warning));
						}

						Logger.Instance.Debug(message);
					}
					else
					{
						if (!SPSecurityHelper.IsUserSiteCollectionAdmin(SPDisposableObjectWrapper.Instance.SPSite, BackupConfig.Username))
						{
							throw new PBException(string.Format(LocalizedStrings.Exception_CallingUserIsNotSiteCollectionOwner, BackupConfig.Username,
							                                    SPDisposableObjectWrapper.Instance.SPSite.Url));
						}

						// Get the Site ID, which may change after a restore with Overwrite.
						pbSite.Id = SPDisposableObjectWrapper.Instance.SPSite.ID;

						try
						{
							if (!BackupConfig.UseContentDatabaseSnapshots || !snapshotManager.ContentDatabaseSupportsSnapshots(OperationMessages))
							{
								SPObjectHelper.LockSiteCollectionForBackup(BackupConfig.LockType, OperationMessages, ref wasSiteLocked);
							}

							BackupSiteCollection();
						}
						finally
						{
							if (!BackupConfig.UseContentDatabaseSnapshots || !snapshotManager.ContentDatabaseSupportsSnapshots(OperationMessages))
							{
								SPObjectHelper.UnlockSiteCollectionForBackup(BackupConfig.LockType, wasSiteLocked);
							}
						}
					}
				}
				else
				{
					BackupSelectedWebs(pbSite, pbSite.RootWeb);
				}
			}
		}

		/// <summary>
		/// Recurses down the web tree until it reaches selected webs. Unlike
		/// BackupSelectedSiteCollections, a site that cannot be found here throws instead of
		/// warning.
		/// </summary>
		private void BackupSelectedWebs(LivePBSite pbSite, LivePBWeb pbWeb)
		{
			if (pbWeb == null)
			{
				return;
			}

			if (pbWeb.Selected == true)
			{
				selectedObject = true;

				SPDisposableObjectWrapper.Instance.SPSite = SPObjectFinder.GetSPSite(pbSite.Id, pbSite.Url);

				if (SPDisposableObjectWrapper.Instance.SPSite == null)
				{
					throw new PBException(string.Format(ErrorMessages._1310025, pbSite.Url));
				}

				bool wasSiteLocked = false;
				SPSite snapshotSite = null;

				try
				{
					if (!BackupConfig.UseContentDatabaseSnapshots || !snapshotManager.ContentDatabaseSupportsSnapshots(OperationMessages))
					{
						SPObjectHelper.LockSiteCollectionForBackup(BackupConfig.LockType, OperationMessages, ref wasSiteLocked);
					}

					// With snapshots, the web is opened from the snapshot site. If its template is
					// not supported from a snapshot, it is reopened from the live farm instead.
					if (BackupConfig.UseContentDatabaseSnapshots && snapshotManager.ContentDatabaseSupportsSnapshots(OperationMessages))
					{
						snapshotSite = snapshotManager.GetSPSiteFromSnapshot();
						SPDisposableObjectWrapper.Instance.SPWeb = SPObjectFinder.GetSPWeb(pbWeb.Id, pbWeb.ServerRelativeUrl, snapshotSite);

						//this accounts for the case when the site we're supposed to snapshot is actually a PWA site.
						//this is okay since PWA sites are in fact unique (because we only support them if they are in their own
						//content database).  PWA sites cannot be auto-backed up without providing an "exception" in the configuration settings.

						if (SPDisposableObjectWrapper.Instance.SPWeb != null
						    && !SPObjectHelper.IsWebSiteSupportedFromSnapshot(SPDisposableObjectWrapper.Instance.SPWeb.WebTemplate))
						{
							SPDisposableObjectWrapper.Instance.SPWeb = SPObjectFinder.GetSPWeb(pbWeb.Id, pbWeb.ServerRelativeUrl);
						}
					}
					else
					{
						SPDisposableObjectWrapper.Instance.SPWeb = SPObjectFinder.GetSPWeb(pbWeb.Id, pbWeb.ServerRelativeUrl);
					}

					if (SPDisposableObjectWrapper.Instance.SPWeb == null)
					{
						// Sub web may exist in a different Web Application than the Root Web so log a message instead of exception
						string message = string.Format(ErrorMessages._1310027, pbWeb.Name);
						OperationMessages.Add(new OperationMessage(1310027, message, OperationMessageLevel.Warning));
						Logger.Instance.Debug(message);
						return;
					}

					// A missing permission on a single web only produces a warning and a return.
					// The finally block still unlocks the site and disposes the snapshot.
					if (!SPSecurityHelper.IsUserWebSiteAdmin(SPDisposableObjectWrapper.Instance.SPWeb, BackupConfig.Username))
					{
						string message = string.Format(ErrorMessages._1310028, BackupConfig.Username, SPDisposableObjectWrapper.Instance.SPWeb.Name);
						OperationMessages.Add(new OperationMessage(1310028, message, OperationMessageLevel.Warning));
						Logger.Instance.Debug(message);
						return;
					}

					// Get the Web ID, which may change after a restore with Overwrite.
					pbWeb.Id = SPDisposableObjectWrapper.Instance.SPWeb.ID;

					// A null parent makes this web the top of its walk: failures while cataloging
					// it become warnings instead of exceptions, and its parent ID chain starts
					// empty.
					BackupWebSite(null, null);
				}
				finally
				{
					if (!BackupConfig.UseContentDatabaseSnapshots || !snapshotManager.ContentDatabaseSupportsSnapshots(OperationMessages))
					{
						SPObjectHelper.UnlockSiteCollectionForBackup(BackupConfig.LockType, wasSiteLocked);
					}

					// The snapshot site is opened per selected web, so it is disposed here on
					// every exit path, including the early returns.
					snapshotSite?.Dispose();
				}
			}
			else
			{
				foreach (LivePBWeb web in pbWeb.Webs)
				{
					BackupSelectedWebs(pbSite, web);
				}
			}
		}

		/// <summary>
		/// Points the wrapper's SPWeb at the root web, from the snapshot or the live site. It
		/// builds the site catalogs, walks the webs through BackupWebSite, and then fills in the
		/// change type. Both catalog files and the index documents are written after the web walk,
		/// and the shared change flags are reset at the end.
		/// </summary>
		private void BackupSiteCollection()
		{
			//store start time
			var startDateTime = DateTime.Now;

			SPSite snapshotSite = null;

			try
			{
				if (BackupConfig.UseContentDatabaseSnapshots && snapshotManager.ContentDatabaseSupportsSnapshots(OperationMessages))
				{
					snapshotSite = snapshotManager.GetSPSiteFromSnapshot();
					SPDisposableObjectWrapper.Instance.SPWeb = snapshotSite.RootWeb;
				}
				else
				{
					SPDisposableObjectWrapper.Instance.SPWeb = SPDisposableObjectWrapper.Instance.SPSite.RootWeb;
				}

				Logger.Instance.Verbose($"Constructing full catalog for site collection {SPDisposableObjectWrapper.Instance.SPSite.Url}...");
				InternalPBSite internalPBSite = new InternalPBSite();

				Logger.Instance.Verbose($"Constructing lightweight catalog for site collection {internalPBSite.Url}...");

				// AllWebs.Count records how many webs the site collection has at this moment.
				BackupSetPBSite backupSetPBSite = BackupSetPBObjectFactory.ConstructBackupSetPBSite(
					internalPBSite,
					SPDisposableObjectWrapper.Instance.SPSite.RootWeb.ID,
					SPDisposableObjectWrapper.Instance.SPSite.WebApplication.Id,
					SPDisposableObjectWrapper.Instance.SPSite.WebApplication.Name,
					SPDisposableObjectWrapper.Instance.SPSite.AllWebs.Count,
					SPSecurityHelper.GetSiteAdmins(SPDisposableObjectWrapper.Instance.SPWeb));

				// Need to call the method that increments the implicit sequence
				string allParentIds = backupSetPBSite.AddParentId(null);

				// The parent ID string from the site seeds the ID chain of every web below it.
				BackupWebSite(null, allParentIds);

				// For a full backup, siteChangeType stays NoChanges and anyWebHasChanges stays
				// false, so the site catalogs always end up marked NoneAndNoChildChanges. For a
				// differential backup, that mark is set only when neither the root web nor any web
				// below it changed.
				internalPBSite.ChangeType = siteChangeType;

				backupSetPBSite.ChangeType = internalPBSite.ChangeType;

				if (internalPBSite.ChangeType == DifferentialChangeType.NoChanges && !anyWebHasChanges)
				{
					internalPBSite.ChangeType = DifferentialChangeType.NoneAndNoChildChanges;
					backupSetPBSite.ChangeType = DifferentialChangeType.NoneAndNoChildChanges;
				}

				Logger.Instance.Verbose($"Writing full catalog to disk for site collection {internalPBSite.Url}...");
				PartialBackupSetHelper.WriteCatalogFile(this, StorageSession, internalPBSite);

				Logger.Instance.Verbose($"Writing lightweight catalog to disk for site collection {internalPBSite.Url}...");
				PartialBackupSetHelper.WriteCatalogFile(this, StorageSession, backupSetPBSite);

				Logger.Instance.Verbose($"Building search index for site collection {internalPBSite.Url}...");
				backupSetPBSite.AddIndexDocuments(indexWriter, BackupConfig.OperationBackupSetGuid, null, allParentIds, null);

				//now store the finish time in UTC.
				if (BackupConfig.LockType != SiteCollectionLockType.NoLocking && !BackupConfig.ChangesDuringBackup)
				{
					// Runs only with locking on and no change detected yet. Once
					// ChangesDuringBackup is true, later sites and webs skip the query.
					if (DidSiteChangeDuringTimespan(startDateTime.ToUniversalTime(), DateTime.UtcNow))
					{
						BackupConfig.ChangesDuringBackup = true;
					}
				}

				//reset value since "recursion" out of site collection.
				anyWebHasChanges = false;
				// Both flags are reset so that the next site collection starts clean.
				siteChangeType = DifferentialChangeType.NoChanges;
			}
			finally
			{
				snapshotSite?.Dispose();
			}
		}

		/// <summary>
		///     Finds all webs and calls the appropriate BackupWebSite method.
		/// </summary>
		/// <param name="parentInternalPBWeb">The parent PBWeb web.</param>
		/// <param name="allParentIds"></param>
		private void BackupWebSite(InternalPBWeb parentInternalPBWeb, string allParentIds)
		{
			// Full backups go straight to the full walk. Differential backups first gather
			// site-scope user and group changes between the last full backup and the operation
			// start, with duplicate IDs removed. For example, changes for user 5, user 5 and group
			// 3 give the lists [5] and [3].
			if (backupConfig.PartialBackupType == PartialBackupType.Full)
			{
				BackupWebSiteFull(parentInternalPBWeb, allParentIds);
			}
			else if (backupConfig.PartialBackupType == PartialBackupType.Differential)
			{
				//Get a list of the created users to pass down to the individual webs, so separate group and user changes can compensated for
				var changes = new List<SPChange>();
				GetChangesForTimespanSite(backupConfig.LastFullBackupSetDateTime, Operation.OperationStartTime, changes);
				var addedUserIds = new List<int>();
				var deletedGroupIds = new List<int>();

				foreach (SPChange change in changes)
				{
					var spChangeUser = change as SPChangeUser;
					if (spChangeUser != null)
					{
						if (!addedUserIds.Contains(spChangeUser.Id))
						{
							addedUserIds.Add(spChangeUser.Id);
						}
					}
					else
					{
						var spChangeGroup = change as SPChangeGroup;
						if (spChangeGroup != null)
						{
							if (!deletedGroupIds.Contains(spChangeGroup.Id))
							{
								deletedGroupIds.Add(spChangeGroup.Id);
							}
						}
					}
				}

				BackupWebSiteDifferential(parentInternalPBWeb, addedUserIds, deletedGroupIds, allParentIds);

				if (parentInternalPBWeb != null)
				{
					//reset value since "recursion" out of web totally.
					anyWebHasChanges = false;
				}
			}

			// Set even when the walk returned early after a warning, as long as no exception
			// escaped.
			anyWebWasBackedUp = true;
		}

		/// <summary>
		/// Writes the backup set GUID plus ".pbmd" into the backup set directory, holding
		/// PartialBackupSetMetadata built from the operation and serialized with BinaryFormatter.
		/// </summary>
		internal void WriteBackupSetMetadata()
		{
			Logger.Instance.Verbose("Writing backup set metadata to disk...");

			string metadataPath = Path.Combine(BackupConfig.BackupSetDirectory,
			                                   string.Concat(BackupConfig.OperationBackupSetGuid, ".pbmd"));

			using (var fileStream = StorageSession.ConstructWriteStream(metadataPath, false))
			{
				var backupSetMetadata = new PartialBackupSetMetadata((PartialBackupOperation)Operation);

				var formatter = new BinaryFormatter();
				formatter.Serialize(fileStream, backupSetMetadata);
			}
		}

		/// <summary>
		/// Asks the site change log for changes of every type between the two UTC times; any change
		/// at all counts as true.
		/// </summary>
		private static bool DidSiteChangeDuringTimespan(DateTime startDateTime, DateTime endDateTime)
		{
			SPChangeToken startChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.Site, SPDisposableObjectWrapper.Instance.SPSite.ID, startDateTime);
			SPChangeToken endChangeToken = new SPChangeToken(SPChangeCollection.CollectionScope.Site, SPDisposableObjectWrapper.Instance.SPSite.ID, endDateTime);
			SPChangeQuery changeQuery = new SPChangeQuery(true, true);
			changeQuery.ChangeTokenStart = startChangeToken;
			changeQuery.ChangeTokenEnd = endChangeToken;

			SPChangeCollection changes;

			try
			{
				changes = SPDisposableObjectWrapper.Instance.SPSite.GetChanges(changeQuery);
			}
			catch (SPException exception)
			{
				// The error is recognized by comparing its text with SPResource's string for
				// ChangeTokenTooEarly. The retry drops the start token, so the query then covers
				// everything up to the end time.
				if (exception.Message == SPResource.GetString("ChangeTokenTooEarly"))
				{
					//temporal query fails because of "whittled" versions of ctmt changelog... but catching
					//the exception and retrying without the temporal constraint gives us the results we want.
					changeQuery.ChangeTokenStart = null;
					changes = SPDisposableObjectWrapper.Instance.SPSite.GetChanges(changeQuery);
				}
				else
				{
					throw;
				}
			}

			if (changes.Count > 0)
			{
				Logger.Instance.Verbose($"{changes.Count} changes detected during backup of site {SPDisposableObjectWrapper.Instance.SPSite.Url}");
				return true;
			}

			return false;
		}

		/// <summary>
		/// Queries the web's change log first. If that finds nothing, it also queries the
		/// site-scope log for group, group membership and user changes only.
		/// </summary>
		private static bool DidWebChangeDuringTimespan(DateTime startDateTime, DateTime endDateTime)
		{
			SPChangeQuery changeQuery = new SPChangeQuery(true, true);
			changeQuery.ChangeTokenStart = new SPChangeToken(SPChangeCollection.CollectionScope.Web, SPDisposableObjectWrapper.Instance.SPWeb.ID, startDateTime);
			changeQuery.ChangeTokenEnd = new SPChangeToken(SPChangeCollection.CollectionScope.Web, SPDisposableObjectWrapper.Instance.SPWeb.ID, endDateTime);

			SPChangeCollection changes;

			try
			{
				changes = SPDisposableObjectWrapper.Instance.SPWeb.GetChanges(changeQuery);
			}
			catch (SPException exception)
			{
				if (exception.Message == SPResource.GetString("ChangeTokenTooEarly"))
				{
					//temporal query fails because of "whittled" versions of ctmt changelog... but catching
					//the exception and retrying without the temporal constraint gives us the results we want.
					changeQuery.ChangeTokenStart = null;
					changes = SPDisposableObjectWrapper.Instance.SPWeb.GetChanges(changeQuery);
				}
				else
				{
					throw;
				}
			}

			if (changes.Count == 0)
			{
				//Still need to check for group/user changes tracked at the site level
				changeQuery = new SPChangeQuery(false, false);
				changeQuery.Group = true;
				changeQuery.GroupMembershipAdd = true;
				changeQuery.GroupMembershipDelete = true;
				changeQuery.User = true;
				changeQuery.ChangeTokenStart = new SPChangeToken(SPChangeCollection.CollectionScope.Site, SPDisposableObjectWrapper.Instance.SPSite.ID, startDateTime);
				changeQuery.ChangeTokenEnd = new SPChangeToken(SPChangeCollection.CollectionScope.Site, SPDisposableObjectWrapper.Instance.SPSite.ID, endDateTime);

				try
				{
					changes = SPDisposableObjectWrapper.Instance.SPSite.GetChanges(changeQuery);
				}
				catch (SPException exception)
				{
					if (exception.Message == SPResource.GetString("ChangeTokenTooEarly"))
					{
						//temporal query fails because of "whittled" versions of ctmt changelog... but catching
						//the exception and retrying without the temporal constraint gives us the results we want.
						changeQuery.ChangeTokenStart = null;
						changes = SPDisposableObjectWrapper.Instance.SPSite.GetChanges(changeQuery);
					}
					else
					{
						throw;
					}
				}
			}


			if (changes.Count > 0)
			{
				Logger.Instance.Verbose($"{changes.Count} changes detected during backup of web {SPDisposableObjectWrapper.Instance.SPWeb.Url}");
				return true;
			}

			return false;
		}


		/// <summary>
		/// Counts webs with the same selection rules as the backup walk. A selected web application
		/// adds AllWebs.Count for each of its site collections except the excluded one, so site
		/// collections with 3 and 4 webs give 7. A selected site collection adds its AllWebs.Count
		/// if it is found, and a selected web adds 1 if both its site and the web resolve.
		/// </summary>
		private void CountWebsInOperation()
		{
			long totalWebs = 0;

			foreach (LivePBWebApplication backupWebApp in BackupConfig.ObjectTrees)
			{
				if (backupWebApp.Selected == true)
				{
					SPWebApplication spWebApp = SPObjectFinder.GetSPWebApplication(backupWebApp.Id, backupWebApp.Name);

					Guid centralAdminSiteId = SPObjectHelper.GetSSPSiteCollectionId(spWebApp);

					foreach (SPSite spSite in spWebApp.Sites)
					{
						SPDisposableObjectWrapper.Instance.SPSite = spSite;
						//skip if the Site is a Central Admin site
						if (centralAdminSiteId != Guid.Empty)
						{
							if (spSite.ID.Equals(centralAdminSiteId))
							{
								continue;
							}
						}

						totalWebs += spSite.AllWebs.Count;
					}
				}
				else
				{
					foreach (LivePBSite backupSite in backupWebApp.Sites)
					{
						if (backupSite.Selected == true)
						{
							SPDisposableObjectWrapper.Instance.SPSite = SPObjectFinder.GetSPSite(backupSite.Id, backupSite.Url);

							if (SPDisposableObjectWrapper.Instance.SPSite != null)
							{
								totalWebs += SPDisposableObjectWrapper.Instance.SPSite.AllWebs.Count;
							}
						}
						else
						{
							CountSubWebs(backupSite, backupSite.RootWeb, ref totalWebs);
						}
					}
				}
			}

			OperationConfig.TotalWebs = totalWebs;
		}

		/// <summary>
		/// A selected web counts only itself; its subwebs are not added. Descent stops at the first
		/// selected web on each branch.
		/// </summary>
		private static void CountSubWebs(LivePBSite pbSite, LivePBWeb pbWeb, ref long totalWebs)
		{
			if (pbWeb == null)
			{
				return;
			}

			if (pbWeb.Selected == true)
			{
				SPDisposableObjectWrapper.Instance.SPSite = SPObjectFinder.GetSPSite(pbSite.Id, pbSite.Url);

				if (SPDisposableObjectWrapper.Instance.SPSite == null)
				{
					return;
				}

				SPDisposableObjectWrapper.Instance.SPWeb = SPObjectFinder.GetSPWeb(pbWeb.Id, pbWeb.ServerRelativeUrl);

				if (SPDisposableObjectWrapper.Instance.SPWeb == null)
				{
					return;
				}

				totalWebs++;
			}
			else
			{
				foreach (LivePBWeb web in pbWeb.Webs)
				{
					CountSubWebs(pbSite, web, ref totalWebs);
				}
			}
		}

		/// <summary>
		/// Mirrors the local index directory into storage. The storage path is the local path with
		/// all but the last character of the temp directory removed; for example, a temp directory
		/// "D:\Tmp\" (7 characters) and the path "D:\Tmp\Set1\indexes" give "\Set1\indexes".
		/// </summary>
		private void CopyIndexesToTsm(string directoryPath)
		{
			// Create the folder on TSM
			string tsmPath = directoryPath.Remove(0, BackupServer.Instance.ServiceConfig.SpFileRestoreTempFileDirectory.Length - 1);
			StorageSession.CreateDirectory(tsmPath);

			// Upload the files
			var indexDirInfo = new DirectoryInfo(directoryPath);
			FileInfo[] files = indexDirInfo.GetFiles();

			foreach (FileInfo file in files)
			{
				// Each file is copied with the configured buffer size, keeping its name under the
				// mirrored folder.
				PartialBackupSetHelper.SimpleFileCopyBackup(StorageSession, file.FullName, Path.Combine(tsmPath, file.Name),
				                             BackupServer.Instance.ServiceConfig.FileCopierBufferSize);
			}

			// Recurse into subdirectories
			DirectoryInfo[] subDirectories = indexDirInfo.GetDirectories();

			foreach (DirectoryInfo subDirectory in subDirectories)
			{
				// Each subdirectory is passed as a full local path, so the same prefix removal
				// maps it under the mirrored folder.
				CopyIndexesToTsm(subDirectory.FullName);
			}
		}

		#endregion

		#region AListHasChanged

		/// <summary>
		/// If a list has a change we need to know so the web directory's changes will be saved properly.  
		/// If the list and web don't have changes, but a child web does we also need to know.
		/// </summary>

		internal bool AListHasChanged { get; set; }

		#endregion
	}
}
