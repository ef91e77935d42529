/*
 * Turns a folder tree into serializable backup records, either from a live SharePoint folder or
 * from an older upgrade object. Both constructors work the same way. Each direct file is
 * serialized and appended to a shared compressed object stream, and a locator for it is recorded.
 * The constructor then recurses into a filtered set of subfolders. The same object stream, data
 * stream, parent locator list and parent object are passed down every level, so all folders write
 * into one pair of streams and fill one flat locator index. Reading a file back goes through the
 * parent object's decompression stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.Dorvetro.Service.Backup.Partial.Backup;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBFolder: InternalPBSerializedObject
    {

		#region Instance variables

        /// <summary>
        /// Taken from folder.Url in the live constructor and from the upgrade folder's
        /// WebRelativeUrl otherwise.
        /// </summary>
        readonly string webRelativeUrl;
      
		readonly InternalPBFolderList subFolders;
        
		readonly string welcomePage;
		
		/// <summary>
		/// Together with parentListId this decides list membership: when both are the empty Guid,
		/// the folder is treated as outside any list.
		/// </summary>
		readonly Guid containingDocumentLibrary;
		
		/// <summary>
		/// Recursive calls pass the creating folder's Id here, so only the top-level caller chooses
		/// the root's value.
		/// </summary>
		readonly Guid? parentFolder;
		
		readonly Guid parentListId;
		
		readonly Guid parentWeb;
		
		/// <summary>
		/// True only when Name is exactly "Lists", compared with an ordinal, case-sensitive string
		/// equality.
		/// </summary>
		readonly bool isSpecialListsFolder;
		/// <summary>
		/// Stays null unless ParentListId is non-empty; the live constructor then always assigns a
		/// list, which may be empty.
		/// </summary>
		readonly List<string> uniqueContentTypeOrder;
		/// <summary>
		/// Holds only the files directly in this folder; the caller's parentFileLocators collects
		/// the locators of the whole tree.
		/// </summary>
		readonly InternalPBFileLocatorList fileLocators;
		/// <summary>
		/// Supplies the decompression streams that FileObjectStream, FileDataStream and
		/// GetInternalPBFileObject read from.
		/// </summary>
		readonly InternalPBFolderParent parentObject;
        #endregion
		
		#region Properties
		
		internal InternalPBFolderList SubFolders
		{
			get { return subFolders; }
		}
		internal string WelcomePage
		{
			get { return welcomePage; }
		}
		
		internal Guid ContainingDocumentLibrary
		{
			get { return containingDocumentLibrary; }
		}
		internal Guid? ParentFolder
		{
			get { return parentFolder; }
		}

		/// <summary>
		/// Returns the same field as ParentFolder.
		/// </summary>
		internal Guid? ParentFolderId
		{
			get { return parentFolder; }
		}

		/// <summary>Unique id of the folder's own list item (Guid.Empty for folders outside lists and root folders).</summary>
		internal Guid ListItemUniqueId { get; private set; }

        internal Guid ParentListId
        {
            get { return parentListId; }
        }
		internal Guid ParentWeb
		{
			get { return parentWeb; }
		}
		internal string WebRelativeUrl
		{
			get {return webRelativeUrl;}
		}

		internal bool IsSpecialListsFolder
		{
			get { return isSpecialListsFolder; }
		}

		internal List<string> UniqueContentTypeOrder
		{
			get { return uniqueContentTypeOrder; }
		}

		internal InternalPBFileLocatorList FileLocators
		{
			get { return fileLocators; }
		}

        internal Compression.DecompressionInputStream FileObjectStream
        {
            get { return parentObject.FileObjectStream; }
        }

        internal Compression.DecompressionInputStream FileDataStream
        {
            get { return parentObject.FileDataStream; }
        }

		readonly System.Collections.Hashtable properties;
		internal System.Collections.Hashtable Properties
		{
            get { return properties; }
        }
		#endregion

        ///<summary> 
        ///	Constructor for upgrading 1.2 and 1.5 format to 2.0 
        ///</summary>
        public InternalPBFolder(PartialBackupEngine engine, UpgradeInternalPBFolder folder, CompressionOutputStream compressedFileObjectStream, CompressionOutputStream compressedFileDataStream, InternalPBFileLocatorList parentFileLocators, InternalPBFolderParent parentObject, bool recurseWebRootFolder): base(folder.Id, folder.Name)
		{
            this.webRelativeUrl = folder.WebRelativeUrl;
            this.welcomePage = folder.WelcomePage;
            this.containingDocumentLibrary = folder.ContainingDocumentLibrary;
            this.parentFolder = folder.ParentFolder;
            this.parentListId = folder.ParentListId;
            this.parentWeb = folder.ParentWeb;
			this.parentObject = parentObject;
            this.properties = null;
			
			// Same "Lists" test as the live constructor, so both paths flag the same folders.
			if(!string.IsNullOrEmpty(Name) && Name.Equals("Lists"))
			{
				isSpecialListsFolder = true;
			}

            this.fileLocators = new Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections.InternalPBFileLocatorList(folder.Files.Count);
            foreach (UpgradeInternalPBFile file in folder.Files)
			{
                // The file's content goes to the data stream, and the file object itself is
                // serialized into the object stream below.
                InternalPBFile objectToSave = new InternalPBFile(engine, folder.ParentWeb, file, compressedFileDataStream);

				using (MemoryStream fileObjectStream = new MemoryStream())
				{
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Serialize(fileObjectStream, objectToSave);
					// Rewinding lets the write loop read the serialized bytes from the start.
					fileObjectStream.Seek(0, SeekOrigin.Begin);

					// Compress
					CompressedObjectCoordinates coords = new CompressedObjectCoordinates(compressedFileObjectStream.CurrentWriteBlock, compressedFileObjectStream.CurrentWriteBlockPosition);
					// The coordinates are taken before writing, so they mark the block and offset
					// where this object begins. The length is the uncompressed serialized size.
					InternalPBFileLocator fileLocator = new InternalPBFileLocator(objectToSave.Id, objectToSave.Name, objectToSave.WebRelativeUrl, coords, fileObjectStream.Length);

					fileLocators.Add(fileLocator);
					// parentFileLocators is handed down unchanged on recursion, so it ends up
					// indexing every file in the tree.
					parentFileLocators.Add(fileLocator);
					
					// We just have to write it to the stream without making a copy
					do
					{
						// Write consumes the memory stream from its current position. The loop
						// repeats until the whole serialized object has been passed on.
						compressedFileObjectStream.Write(fileObjectStream);
					}
					while (fileObjectStream.Position != fileObjectStream.Length);
				}
            }

            this.subFolders = new Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections.InternalPBFolderList(folder.SubFolders.Count);
            foreach (UpgradeInternalPBFolder subFolder in folder.SubFolders)
			{
				bool isListFolder = false;
				// A subfolder counts as a list folder when either its document library id or its
				// parent list id is non-empty.
				if(!subFolder.ContainingDocumentLibrary.Equals(new Guid()) || !subFolder.ParentListId.Equals(new Guid()))
				{
					isListFolder = true;
				}
                // With recurseWebRootFolder true, only non-list subfolders are followed, again
                // with true. With false, only list subfolders are followed, again with false. For
                // example, from a web root called with true, a subfolder with both ids empty is
                // included, while one with a non-empty ParentListId is skipped entirely.
                if (recurseWebRootFolder && !isListFolder)
                {
                    subFolders.Add(new InternalPBFolder(engine, subFolder, compressedFileObjectStream, compressedFileDataStream, parentFileLocators, parentObject, true));
                }
				
				if(!recurseWebRootFolder && isListFolder)
                {
                    this.subFolders.Add(new InternalPBFolder(engine, subFolder, compressedFileObjectStream, compressedFileDataStream, parentFileLocators, parentObject, false));
                }
            }

            // Folders outside lists keep a null content-type order. ListItemUniqueId is never set
            // on this path and stays Guid.Empty.
            if (folder.ParentListId != Guid.Empty)
            {
                this.uniqueContentTypeOrder = folder.UniqueContentTypeOrder;
            }
        }

        internal InternalPBFolder(SPFolder folder, Guid? parentFolder, Guid parentWebId, CompressionOutputStream compressedFileObjectStream, CompressionOutputStream compressedFileDataStream, InternalPBFileLocatorList parentFileLocators, InternalPBFolderParent parentObject, bool recurseWebRootFolder, IList<Melretro.Dorvetro.Shared.Service.Backup.OperationMessage> operationMessages, Dictionary<Guid, SPChangeFile> changeFiles = null)
            : base(folder.UniqueId, folder.Name)
        {
            Logger.Instance.Debug(String.Format("Backup: Folder {0} ({1})", Name, folder.Url));
            webRelativeUrl = folder.Url;
            welcomePage = folder.WelcomePage;
            containingDocumentLibrary = folder.ContainingDocumentLibrary;
            this.parentFolder = parentFolder;
            parentListId = folder.ParentListId;
            parentWeb = parentWebId;
			this.parentObject = parentObject;
			
			if(!string.IsNullOrEmpty(Name) && Name.Equals("Lists"))
			{
				isSpecialListsFolder = true;
			}

            // Affects logging only. Recursion below uses the same two-Guid test per subfolder.
            if (containingDocumentLibrary.Equals(new Guid()) && parentListId.Equals(new Guid()))
            {
                Logger.Instance.Debug(String.Format("Folder {0} ({1}) is NOT part of a list", Name, folder.Url));
            }
            else
            {
                Logger.Instance.Debug(String.Format("Folder {0} ({1}) is part of a list", Name, folder.Url));
            }

            SPFileCollection files = folder.Files;
			fileLocators = new Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections.InternalPBFileLocatorList(files.Count);
			foreach(SPFile file in files)
			{
                // a differential backup archives only the files that changed since the full backup
                if (changeFiles != null && !changeFiles.ContainsKey(file.UniqueId))
                    continue;

                // This folder's Id is passed as the file's parent. changeFiles goes to every
                // subfolder unchanged, so the filter holds tree-wide. A folder whose files are all
                // filtered out is still recorded, with an empty locator list, and its subfolders
                // are still visited.
                InternalPBFile objectToSave = new InternalPBFile(file, Id, compressedFileDataStream, operationMessages);

                using (MemoryStream fileObjectStream = new MemoryStream())
				{
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Serialize(fileObjectStream, objectToSave);
					fileObjectStream.Seek(0, SeekOrigin.Begin);
                
					// Compress
					CompressedObjectCoordinates coords = new CompressedObjectCoordinates(compressedFileObjectStream.CurrentWriteBlock, compressedFileObjectStream.CurrentWriteBlockPosition);
					InternalPBFileLocator fileLocator = new InternalPBFileLocator(objectToSave.Id, objectToSave.Name, objectToSave.WebRelativeUrl, coords, fileObjectStream.Length);
					
					fileLocators.Add(fileLocator);
					parentFileLocators.Add(fileLocator);
					
					// We just have to write it to the stream without making a copy
					do
					{
						compressedFileObjectStream.Write(fileObjectStream);
					}
					while(fileObjectStream.Position!=fileObjectStream.Length);
				}
            }

            SPFolderCollection subFolders = folder.SubFolders;
			this.subFolders = new Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections.InternalPBFolderList(subFolders.Count);
			foreach(SPFolder subFolder in subFolders)
			{
				bool isListFolder = false;
				if(!subFolder.ContainingDocumentLibrary.Equals(new Guid()) || !subFolder.ParentListId.Equals(new Guid()))
				{
					isListFolder = true;
				}
				
				// Same recursion rule as the upgrade constructor: the root-folder walk never
				// descends into list folders, and a list-folder walk never leaves its list.
				if(recurseWebRootFolder && !isListFolder)
				{
					this.subFolders.Add(new InternalPBFolder(subFolder, this.Id, parentWebId, compressedFileObjectStream, compressedFileDataStream, parentFileLocators, parentObject, true, operationMessages, changeFiles));
				}
				
				if(!recurseWebRootFolder && isListFolder)
				{
					this.subFolders.Add(new InternalPBFolder(subFolder, this.Id, parentWebId, compressedFileObjectStream, compressedFileDataStream, parentFileLocators, parentObject, false, operationMessages, changeFiles));
				}
			}

            // Needs both a parent list and a backing item; otherwise ListItemUniqueId stays
            // Guid.Empty.
            if (folder.ParentListId != Guid.Empty && folder.Item != null)
            {
                ListItemUniqueId = folder.Item.UniqueId;
            }

            if (folder.ParentListId != Guid.Empty)
            {
                // Prefers the folder's unique order and falls back to the list's general order.
                // Only the content type names are kept, not their ids.
                var spContentTypes = folder.UniqueContentTypeOrder ?? folder.ContentTypeOrder;
                if (spContentTypes != null)
                {
                    uniqueContentTypeOrder = new List<string>(spContentTypes.Count);
                    foreach (SPContentType spContentType in spContentTypes)
                    {
                        uniqueContentTypeOrder.Add(spContentType.Name);
                    }
                }
                else
                {
                    // A list folder with neither order gets an empty list rather than null.
                    uniqueContentTypeOrder = new List<string>(0);
                }
            }
        }


        /// <summary>
        /// Looks only in this folder's own locators, so a file stored in a subfolder is not found
        /// through this overload.
        /// </summary>
        internal InternalPBFile GetInternalPBFileObject(Guid fileObjectId)
        {
	        InternalPBFileLocator fileLocator = this.fileLocators[fileObjectId];
			return GetInternalPBFileObject(fileLocator);
        }

        internal InternalPBFile GetInternalPBFileObject(InternalPBFileLocator fileLocator)
        {
            // Reads the object back through the parent's decompression stream using the locator's
            // coordinates and length.
            return CompressedFileHelper.GetInternalPBFileObject(fileLocator, FileObjectStream);
        }
    }
}
