/*
 * Captures a file, either from SharePoint or from an upgrade export, as a serializable record. The
 * record holds its properties, versions, event receivers and, for .aspx pages, its web parts, and
 * its content is streamed into a shared compressed archive. Each constructor copies metadata
 * first, then calls WriteFileDataToArchive, which pushes the current content and then each
 * version's content through WriteArchivableObject. That helper records the block and offset in the
 * compression stream before writing, so the record keeps coordinates rather than bytes.
 * GetFileBinaryStream later hands those coordinates to CompressedFileHelper to read the data back
 * from a decompression stream.
 */
using Melretro.Dorvetro.Service.Backup.Partial.Backup;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	/// <summary>
	/// Implements IArchivableObject so WriteArchivableObject can set FileCoordinates and Length on
	/// it the same way it does on each InternalPBFileVersion.
	/// </summary>
	[Serializable]
	internal sealed class InternalPBFile : InternalPBSerializedObject, IArchivableObject
	{
		// Fields

		private readonly string webRelativeUrl;

		/// <summary>
		/// Null when the upgrade source has no receiver list or when reading SPFile.EventReceivers
		/// throws SPException; otherwise one entry per receiver.
		/// </summary>
		private readonly InternalPBEventReceiverDefinitionList eventReceivers;

		private readonly Hashtable properties;

		/// <summary>
		/// In the SharePoint path this is the parentFolder argument supplied by the caller, not
		/// read from the file; in the upgrade path it comes from the export.
		/// </summary>
		private readonly Guid parentFolder;

		/// <summary>
		/// One entry per source version, in source order; each entry gets its own archive
		/// coordinates once its content is written.
		/// </summary>
		private readonly InternalPBFileVersionList versions;

		private readonly string versionLabel;

		private readonly string checkInComment;

		/// <summary>
		/// Guid.Empty in the SharePoint path unless the file lives in a document library and has a
		/// list item.
		/// </summary>
		private readonly Guid listItemUniqueId;

		/// <summary>
		/// Block and in-block position where this file's current content starts in the compression
		/// stream; left at its default when no content was written.
		/// </summary>
		public CompressedObjectCoordinates FileCoordinates { get; set; }

		/// <summary>
		/// Byte count of the written content, set by WriteArchivableObject; stays 0 when the
		/// SharePoint path skips the content.
		/// </summary>
		public long Length { get; set; }

		// Properties

		internal Guid ParentFolder
		{
			get { return this.parentFolder; }
		}

		internal string WebRelativeUrl
		{
			get { return this.webRelativeUrl; }
		}

		internal Hashtable Properties
		{
			get { return this.properties; }
		}

		internal InternalPBFileVersionList Versions
		{
			get { return this.versions; }
		}

		internal InternalPBEventReceiverDefinitionList EventReceivers
		{
			get { return this.eventReceivers; }
		}

		internal string VersionLabel
		{
			get { return this.versionLabel; }
		}

		internal string CheckInComment
		{
			get { return this.checkInComment; }
		}

		internal Guid ListItemUniqueId
		{
			get { return this.listItemUniqueId; }
		}

		/// <summary>The web parts of a web part page (null for other files).</summary>
		internal InternalPBWebPartList WebParts { get; private set; }

		/// <summary>
		/// Exports the shared web parts of a web part page (.aspx) with their zones.
		/// </summary>
		private static InternalPBWebPartList GetWebParts(SPFile spFile)
		{
			// Only .aspx pages are treated as web part pages; every other file gets null WebParts.
			if (!spFile.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
				return null;

			// Any failure, from opening the manager to exporting a part, is logged at debug level
			// and yields null WebParts, while the file itself is still backed up.
			try
			{
				using (var webPartManager = SPObjectHelper.GetLimitedWebPartManager(spFile, false))
				{
					var webParts = new InternalPBWebPartList(webPartManager.WebParts.Count);
					foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in webPartManager.WebParts)
					{
						// SharePoint names a web part "g_" and its storage key with underscores for dashes
						Guid storageKey;
						// An ID made of g_ and a GUID written with underscores parses back to that
						// GUID; a null or non-matching ID gets a fresh random key, so such a part
						// gets a different key on every backup.
						if (webPart.ID == null || !Guid.TryParse(webPart.ID.Replace("g_", string.Empty).Replace('_', '-'), out storageKey))
							storageKey = Guid.NewGuid();

						using (var exportXml = new StringWriter())
						{
							// The XmlWriter is disposed before exportXml.ToString is read, so all
							// exported XML is flushed into the string.
							using (var writer = System.Xml.XmlWriter.Create(exportXml))
							{
								webPartManager.ExportWebPart(webPart, writer);
							}
							webParts.Add(new InternalPBWebPart(storageKey, webPart.Title, exportXml.ToString(), webPartManager.GetZoneID(webPart), webPart.ZoneIndex));
						}
					}
					return webParts;
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Debug(string.Format("Could not back up the web parts of file {0} because of: {1}", spFile.Url, ex.Message), ex);
				return null;
			}
		}

		/// <summary>
		/// Upgrade-export path: metadata comes from the UpgradeInternalPBFile and content is
		/// fetched through engine.ExportService; WebParts stays null here.
		/// </summary>
		public InternalPBFile(PartialBackupEngine engine, Guid webGuid, UpgradeInternalPBFile spFile, CompressionOutputStream compressedFileDataStream)
			: base(spFile.Id, spFile.Name)
		{
			this.webRelativeUrl = spFile.WebRelativeUrl;
			this.properties = spFile.Properties;
			this.parentFolder = spFile.ParentFolder;
			this.versionLabel = spFile.VersionLabel;
			this.checkInComment = spFile.CheckInComment;
			this.listItemUniqueId = spFile.ListItemUniqueId;
			this.versions = new InternalPBFileVersionList(spFile.Versions.Count);

			foreach (UpgradeInternalPBFileVersion version in spFile.Versions)
			{
				this.versions.Add(new InternalPBFileVersion(version));
			}

			if (spFile.EventReceivers != null)
			{
				this.eventReceivers = new InternalPBEventReceiverDefinitionList(spFile.EventReceivers.Count);

				foreach (UpgradeInternalPBEventReceiverDefinition receiver in spFile.EventReceivers)
				{
					this.EventReceivers.Add(new InternalPBEventReceiverDefinition(receiver));
				}
			}

			// Must run after versions is filled, because the writer walks this.Versions to archive
			// each version's content.
			this.WriteFileDataToArchive(engine, webGuid, spFile, compressedFileDataStream);
		}

		/// <summary>
		/// SharePoint path: parentFolder is passed in, and operationMessages collects warnings for
		/// content that could not be read.
		/// </summary>
		internal InternalPBFile(SPFile spFile, Guid parentFolder, CompressionOutputStream compressedFileDataStream, IList<Melretro.Dorvetro.Shared.Service.Backup.OperationMessage> operationMessages)
			: base(spFile.UniqueId, spFile.Name)
		{
			Logger.Instance.Debug(string.Format("Backup: File {0} ({1}) in folder {2}", this.Name, spFile.Url, spFile.ParentFolder.Name));
			this.webRelativeUrl = spFile.Url;
			this.properties = spFile.Properties;
			this.parentFolder = parentFolder;
			this.versionLabel = spFile.UIVersionLabel;
			this.checkInComment = spFile.CheckInComment;
			this.versions = new InternalPBFileVersionList(spFile.Versions.Count);

			foreach (SPFileVersion spFileVersion in spFile.Versions)
			{
				this.versions.Add(new InternalPBFileVersion(spFileVersion));
			}

			// Reading EventReceivers can throw SPException; then eventReceivers stays null and the
			// backup of the file continues.
			try
			{
				SPEventReceiverDefinitionCollection receivers = spFile.EventReceivers;
				this.eventReceivers = new InternalPBEventReceiverDefinitionList(receivers.Count);

				foreach (SPEventReceiverDefinition receiver in receivers)
				{
					this.EventReceivers.Add(new InternalPBEventReceiverDefinition(receiver));
				}
			}
			catch (SPException)
			{
				// Some files do not allow event receivers
			}

			this.WebParts = GetWebParts(spFile);
			this.listItemUniqueId = spFile.InDocumentLibrary && spFile.Item != null ? spFile.Item.UniqueId : Guid.Empty;
			// Runs last, after versions is filled, since the writer looks up each stored version
			// label.
			this.WriteFileDataToArchive(spFile, compressedFileDataStream, operationMessages);
		}

		private void WriteFileDataToArchive(PartialBackupEngine engine, Guid webGuid, UpgradeInternalPBFile spFile, CompressionOutputStream compressedFileDataStream)
		{
			// Export data for this request lives under RequestBackupSetRoot in a folder named
			// after RequestBackupSetGuid.
			string requestBackupSetDirectory = Path.Combine(engine.RequestBackupSetRoot, engine.RequestBackupSetGuid.ToString());

			using (Stream stream = new MemoryStream(engine.ExportService.GetFileBinaryData(requestBackupSetDirectory, webGuid, spFile)))
			{
				WriteArchivableObject(stream, this, compressedFileDataStream);
			}

			// Each stored version is matched to the source version with the same label; the first
			// match is written and the inner loop stops, and a stored version with no match gets
			// no content.
			foreach (InternalPBFileVersion internalVersion in this.Versions)
			{
				foreach (UpgradeInternalPBFileVersion version in spFile.Versions)
				{
					if (version.VersionLabel == internalVersion.VersionLabel)
					{
						using (Stream stream = new MemoryStream(engine.ExportService.GetFileBinaryData(requestBackupSetDirectory, webGuid, version)))
						{
							WriteArchivableObject(stream, internalVersion, compressedFileDataStream);
						}
						break;
					}
				}
			}
		}

		private void WriteFileDataToArchive(SPFile spFile, CompressionOutputStream compressedFileDataStream, IList<Melretro.Dorvetro.Shared.Service.Backup.OperationMessage> operationMessages)
		{
			// Content is archived only when the file exists, is not a customized page and has more
			// than zero bytes; otherwise FileCoordinates and Length stay unset and no version
			// content is written either.
			if (spFile.Exists && spFile.CustomizedPageStatus != SPCustomizedPageStatus.Customized && spFile.Length > 0L)
			{
				Logger.Instance.Debug(string.Format("Compressing file {0} ({1}) into file archive", spFile.Name, spFile.Url));
				try
				{
					using (Stream stream = spFile.OpenBinaryStream())
					{
						WriteArchivableObject(stream, this, compressedFileDataStream);
					}
				}
				catch (Exception exception)
				{
					// If the current content cannot be opened, a warning is recorded and the
					// method returns, so no version content is written for this file.
					string message = string.Format("An error occurred opening file binary stream {0} for backup; file binary stream will be empty for this file", spFile.Url);
					// Adds are made under a lock on the list itself, so other writers that lock
					// the same list do not interleave with this one.
					lock (operationMessages) operationMessages.Add(new Melretro.Dorvetro.Shared.Service.Backup.OperationMessage(0, message, Melretro.Dorvetro.Shared.OperationMessageLevel.Warning));
					Logger.Instance.Debug(message, exception);
					return;
				}

				foreach (InternalPBFileVersion internalVersion in this.versions)
				{
					// A label no longer present among the file's versions returns null, and that
					// version is skipped without a warning.
					SPFileVersion version = spFile.Versions.GetVersionFromLabel(internalVersion.VersionLabel);

					if (version != null)
					{
						try
						{
							using (Stream stream = new MemoryStream(version.OpenBinary()))
							{
								WriteArchivableObject(stream, internalVersion, compressedFileDataStream);
							}
						}
						catch (Exception exception)
						{
							// Failures for versions whose URL starts with _catalogs/masterpage are
							// dropped with no warning or log entry; other failures add a warning,
							// and the loop moves on to the next version.
							if (!version.Url.StartsWith("_catalogs/masterpage"))
							{
								string message = string.Format("An error occurred opening file binary stream {0} (version label {1}) for backup; file binary stream will be empty for this file", spFile.Url, internalVersion.VersionLabel);
								lock (operationMessages) operationMessages.Add(new Melretro.Dorvetro.Shared.Service.Backup.OperationMessage(0, message, Melretro.Dorvetro.Shared.OperationMessageLevel.Warning));
								Logger.Instance.Debug(message, exception);
							}
						}
					}
				}
			}
		}

		private static void WriteArchivableObject(Stream objectStream, IArchivableObject archivableObject, CompressionOutputStream compressionStream)
		{
			// Coordinates are captured before writing, so they point at the first byte of this
			// object's data in the compressed stream.
			archivableObject.FileCoordinates = new CompressedObjectCoordinates(compressionStream.CurrentWriteBlock, compressionStream.CurrentWriteBlockPosition);

			// Write is called until the source has been read to its end; as a do-while loop it
			// runs at least once, even for an empty stream.
			do
			{
				compressionStream.Write(objectStream);
			} while (objectStream.Position != objectStream.Length);

			// Length is the source stream's total length, not the compressed size.
			archivableObject.Length = objectStream.Length;
		}

		public Stream GetFileBinaryStream(DecompressionInputStream fileDataStream)
		{
			// Reads back the content located by this object's FileCoordinates and Length from the
			// given decompression stream.
			return CompressedFileHelper.GetObjectOrDataStream(this, fileDataStream);
		}

		#region IArchivableObject Members

		string IArchivableObject.Name
		{
			get { return base.Name; }
			set { base.Name = value; }
		}

		#endregion
	}
}
