using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.Dorvetro.Service.Backup.Helpers;
using Melretro.Dorvetro.Service.Backup.Partial.Backup;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.Restore;
using Melretro.Dorvetro.Service.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
  internal static class PartialBackupSetHelper
  {
    /// <summary>
    /// Returns business backup set data extracted from the backup set directories
    /// A backup set data structure moves together the GUID of the backup set, its root directory, its structure of catalog objects and its lucene index
    /// </summary>
    internal static PartialBackupSetList GetPartialBackupSets(Dictionary<Guid, string> requestBackupSetList)
    {
      
      // return backup set data structures for all backup sets observed in backup set root
      var backupSetList = new PartialBackupSetList(requestBackupSetList.Count);
      
      foreach (var currentBackupSetEntry in requestBackupSetList)
      {
        var backupSetGuid = currentBackupSetEntry.Key;
        var backupSetRootDirecory = currentBackupSetEntry.Value;

        //skip this backup set if there is a problem opening the backup set directory
        
        var backupSetDirectory = Path.Combine(backupSetRootDirecory, backupSetGuid.ToString());
        try
        {
          OpenBackupSetDirectory(backupSetDirectory);
        }
        catch (Exception)
        {
          continue;
        }

        var backupSet = new PartialBackupSet(backupSetGuid, backupSetRootDirecory);

        // Populate Backup set catalog
        var catalogFilePaths = Directory.GetFiles(backupSetDirectory, string.Format("*{0}", BackupServiceResources.FileSuffix_LightweightCatalog));
        foreach (var catalogFilePath in catalogFilePaths)
        {
          var compressedBackupSetObject = ReadCompressedCatalogFile(catalogFilePath);
          backupSet.CompressedBackupSetObjects.Add(compressedBackupSetObject.ObjectId, compressedBackupSetObject);
        }

        // Populate backup set operation data (metadata) from the first metadata file

        var operationDataFilePaths = Directory.GetFiles(backupSetDirectory, string.Format("*{0}", BackupServiceResources.FileSuffix_BackupSetMetadata));
        if (operationDataFilePaths.Length > 0)
        {
          var fileData = File.ReadAllBytes(operationDataFilePaths[0]);
          PartialBackupSetMetadata partialBackupSetMetadata = SharedHelper.Convert<PartialBackupSetMetadata>(fileData);
          PBIndexedList<PBSerializedObject> operationData = partialBackupSetMetadata.OperationData;

          foreach (LivePBWebApplication webApplication in operationData)
          {
            // Add the web app to the backup set operation data catalog
            backupSet.OperationData.Add(webApplication);
          }
        }

        // Load Lucene index
        var indexDirectoryString =  Path.Combine(backupSetDirectory, BackupServiceResources.IndexDirectory);
        var index = new Lucene.Net.Store.RAMDirectory(indexDirectoryString);
        backupSet.Index = index;

        // Add the business backup set structure to the list of backup sets
        backupSetList.Add(backupSet);
      }

      return backupSetList;
    }

    internal static void OpenBackupSetDirectory(string backupSetDirectory)
    {
      // if it doesn't exist, or we do not have access, expire this operation
      try
      {
        if (!Directory.Exists(backupSetDirectory))
        {
          throw new PBException(string.Format(BackupServiceResources.Exception_CouldNotOpenBackupSetDirectory, backupSetDirectory));
        }
      }
      catch (Exception exception)
      {
        throw new PBException(string.Format(BackupServiceResources.Exception_CouldNotOpenBackupSetDirectory, backupSetDirectory), exception);
      }
    }

    /// <summary>
    /// Serialize specified catalog object into specified catalog directory, naming the file by the sharepoint object's unique ID
    /// </summary>
    internal static void WriteCatalogFile(string backupSetDirectory, PBSerializedObject pbObject)
    {
      string filename;

      if (pbObject is InternalPBSerializedObject)
      {
        // this is the object type that will show up in the restore part
        // that contains things like lists, list items, and list item folders

        filename = BackupServiceResources.FileSuffix_FullCatalog;
      }
      else
      {
        filename = BackupServiceResources.FileSuffix_LightweightCatalog;
      }

      var targetPath = Path.Combine(backupSetDirectory, string.Concat(pbObject.Id, filename));
      var gzipOutputStreamToSerializeTo =
        new GZipStream(new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, BackupServiceConstants.FileStreamCacheSize, FileOptions.SequentialScan), CompressionMode.Compress, false);
      using (gzipOutputStreamToSerializeTo)
      {

        var binaryFormatter = new BinaryFormatter();
        binaryFormatter.Serialize(gzipOutputStreamToSerializeTo, pbObject);

        gzipOutputStreamToSerializeTo.Flush();
      }
    }

    internal static InternalPBSerializedObject ReadFullCatalogFile(PartialRestoreEngine restoreEngine, string backupSetDirectory, Guid pbObjectId)
    {
      return ReadFullCatalogFile(restoreEngine, null, backupSetDirectory, pbObjectId);
    }

    internal static InternalPBSerializedObject ReadFullCatalogFile(PartialRestoreEngine restoreEngine, SPObjectBuilder spBuilder, string backupSetDirectory, Guid pbObjectId)
    {
      var catalogFilePath = Path.Combine(backupSetDirectory, string.Concat(pbObjectId, BackupServiceResources.FileSuffix_FullCatalog));
      if (!File.Exists(catalogFilePath))
      {
        throw new PBException(String.Format(BackupServiceResources.Exception_CatalogFileDoesNotExist, catalogFilePath));
      }

      // deserialize
      var fileStream = new FileStream(catalogFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, BackupServiceConstants.FileStreamCacheSize, FileOptions.SequentialScan);
      var gzip =
        new GZipStream(fileStream, CompressionMode.Decompress, false);
      InternalPBSerializedObject obj;
      using (gzip)
      {
        try
        {
          var bf = new BinaryFormatter();
                  obj = (InternalPBSerializedObject)bf.Deserialize(gzip);
        }
        catch (SerializationException exception)
        {
          throw new PBException(String.Format(BackupServiceResources.Exception_CouldNotReadCatalogFile, catalogFilePath), exception);
        }
      }

      var folderParent = obj as InternalPBFolderParent;
      // If the folder parent needs to be recreated, deserialize the file index that is associated with the backup set
      if (folderParent != null)
      {
        if (spBuilder == null)
        {
          throw new PBException("BUG: SPBuilder argument cannot be null");
        }

        folderParent.FileObjectStream =
          CompressedFileHelper.InitializeFileObjectStream(restoreEngine, folderParent.Id);
        folderParent.FileDataStream =
          CompressedFileHelper.InitializeFileDataStream(restoreEngine, folderParent.Id);
        spBuilder.FolderParents.Add(folderParent);
      }

      return obj;
    }

    internal static PBCompressedObject ReadCompressedCatalogFile(string catalogFilename)
    {
      // unlike ReadFullCatalogFile, we do not deserialize the file in this routine
      // What this call does is read the bytes of the file into memory

      // open file
      var fileStream = new FileStream(catalogFilename, FileMode.Open, FileAccess.Read,
                 FileShare.Read, BackupServiceConstants.FileStreamCacheSize, FileOptions.SequentialScan);
      var fileLength = fileStream.Length;

      // copy file contents to memory buffer
      var bytes = new byte[fileLength];
      using (fileStream)
      {
        FileIOHelper.ReadUpTo(fileStream, bytes, 0, bytes.Length);
      }

      // DO NOT STREAM AND RETURN THE RESULTS! File will get closed
      return new PBCompressedObject(new Guid(Path.GetFileNameWithoutExtension(catalogFilename)), bytes);
    }

    internal static PartialBackupSetMetadata ReadMetadataFile(string metadataFilename)
    {
      // this routine uses non-transactional deserialization

      // open file
      var fs = new FileStream(metadataFilename, FileMode.Open, FileAccess.Read,
                 FileShare.Read, BackupServiceConstants.FileStreamCacheSize, false);

      // deserialize file data
      using (fs)
      {
        try
        {
          var bf = new BinaryFormatter();
          return (PartialBackupSetMetadata)bf.Deserialize(fs);
        }
        catch (SerializationException exception)
        {
          throw new PBException(String.Format(BackupServiceResources.Exception_CouldNotReadMetadataFile, metadataFilename), exception);
        }
      }
    }
  }
}
