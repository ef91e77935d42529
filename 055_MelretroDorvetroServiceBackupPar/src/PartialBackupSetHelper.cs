/*
 * Lists, deletes and imports partial backup sets kept in a storage session, and writes and reads
 * their gzip-compressed BinaryFormatter catalog files. GetPartialBackupSets opens each requested
 * set and rebuilds its operation data from the first .pbmd metadata file. It then loads the set's
 * Lucene index into a RAMDirectory, copying the index files from Tsm storage to a local temp
 * directory first when no local copy exists. Catalog files are named "<object id><ext>": .pbcf for
 * InternalPBSerializedObject and .pbcl for other serialized objects. Readers take the id from the
 * file name or, failing that, from the decompressed content. Index and catalog reads handle only
 * Disk and Tsm storage, and the set-level methods open and dispose their own sessions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Melretro.IO;
using Melretro.Dorvetro.Service.Backup.Partial.Backup;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.Restore;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Lucene.Net.Store;
using Directory = System.IO.Directory;
using Object = System.Object;
using SearchOption = System.IO.SearchOption;
using SPWrappers = Melretro.Dorvetro.Shared.SPWrappers;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
  internal static class PartialBackupSetHelper
  {
    #region Partial Backup Sets

    /// <summary>
    /// Builds one PartialBackupSet for each request that can be opened and loaded. A set whose
    /// directory cannot be opened, or that fails to load, is dropped without notice, so the result
    /// can be shorter than the input. A SerializationException is the exception: it leaves the loop
    /// and ends the whole call.
    /// </summary>
    internal static PartialBackupSetList GetPartialBackupSets(List<PartialBackupSetRequest> partialBackupSetRequests)
    {
      // The request count is only an upper bound on the number of sets added.
      var result = new PartialBackupSetList(partialBackupSetRequests.Count);
      foreach (var req in partialBackupSetRequests)
      {
        // Each request gets its own session. It is disposed at the end of the iteration, including
        // when a continue skips the set.
        using (var storageSession = StorageSessionFactory.InitializeStorageSession(req.StorageOptions, true))
        {
          try
          {
            SharedHelper.OpenBackupSetDirectory(storageSession, req);
          }
          catch
          {
            // Due to locks / corruption, directory may not be accessible -- skip
            continue;
          }

          try
          {
            // Create partial backup set from directory information
            var partialBackupSet = new PartialBackupSet(req.BackupSetGuid, req.StorageOptions, req.BackupSetRoot, req.BackupSetDirectoryName);

            // Read data from metadata file if it exists to rebuild partial backup set's operation data
            // Each format will have its own Metadata file and will contain different operation data. To avoid migrating 
            // old formats the below read data will always return a partial backup set with operation data.
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            // The returned entries are combined with BackupSetDirectory below, so they are treated
            // as names relative to that directory.
            var filesInDirectory = storageSession.GetFilesInDirectory(req.BackupSetDirectory);
            stopWatch.Stop();
            Logger.Instance.Verbose(string.Format("Time to get catalog filenames: {0} ms", stopWatch.ElapsedMilliseconds));

            foreach (var fullPath in filesInDirectory)
            {
              // The match is case-sensitive. Only the first .pbmd file is read, because of the
              // break below. With no .pbmd file the set keeps only the operation data given by its
              // constructor, and BackupSetVersion is not set.
              if (fullPath.EndsWith(".pbmd"))
              {
                using (var metadataStream = storageSession.ConstructReadStream(Path.Combine(req.BackupSetDirectory, fullPath)))
                {
                  var metadata = SharedHelper.Convert<Backup.PartialBackupSetMetadata>(metadataStream);

                  // The foreach cast requires every element to be a LivePBWebApplication. Any
                  // other type throws InvalidCastException, which the generic catch turns into
                  // skipping the set.
                  foreach (SPWrappers.Live.LivePBWebApplication operationDatum in metadata.OperationData)
                    partialBackupSet.OperationData.Add(operationDatum);
                  partialBackupSet.BackupSetVersion = metadata.BackupSetAssemblyVersion;
                }
                break;
              }
            }

            // Read index directory, load into Lucene RAMDirectory
            string indexTempPath;
            if (partialBackupSet.StorageOptions.StorageType == StorageDevice.Disk)
            {
              // On Disk, Lucene opens the index in place inside the backup set directory.
              indexTempPath = Path.Combine(partialBackupSet.BackupSetDirectory, "indexes");
            }
            else if (partialBackupSet.StorageOptions.StorageType == StorageDevice.Tsm)
            {
              string indexDirName = Path.Combine(partialBackupSet.BackupSetDirectoryName, "indexes");
              // On Tsm, the index is cached under the service's restore temp directory. For
              // example, set directory "Set1" maps to "<temp>\Set1\indexes".
              indexTempPath = Path.Combine(BackupServer.Instance.ServiceConfig.SpFileRestoreTempFileDirectory, indexDirName);

              // An existing local directory is reused as it is, and no copy is made.
              if (!Directory.Exists(indexTempPath))
              {
                Stopwatch indexCopyStopWatch = new Stopwatch();
                indexCopyStopWatch.Start();
                CopyIndexesFromTsm(storageSession, indexDirName);
                indexCopyStopWatch.Stop();
                Logger.Instance.Verbose(string.Format("Time to copy index files from TSM to temp path: {0} ms", indexCopyStopWatch.ElapsedMilliseconds));
              }
            }
            else
            {
              // This is reached for other storage types. The generic catch below swallows it, so
              // those sets are left out of the result.
              throw new NotSupportedException();
            }

            // RAMDirectory copies every file of the on-disk index into memory, and the result is
            // kept on the set as Index.
            RAMDirectory ramDir = new RAMDirectory(FSDirectory.Open(new DirectoryInfo(indexTempPath)), IOContext.DEFAULT);
            partialBackupSet.Index = ramDir;

            result.Add(partialBackupSet);
          }
          catch (SerializationException ex)
          {
            // Rename assembly for backward compatibility check
            if (ex.Message.Contains("PBShared, Version=1.0.0.0"))
            {
              throw new PBException(string.Format(SharedResources.Exception_CannotReadOldBackupSet, req.BackupSetDirectory));
            }

            throw;
          }
          catch (Exception)
          {
            // If there's a problem with a backupset (no metadata file, or it's old)
            // Then just skip it so we don't stop the restore
            continue;
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Finds the compressed catalog for objectGuid. objectFileName is tried first as a hint; then
    /// every .pbcl file except the hint is scanned. The first file whose ObjectId matches is
    /// returned, or null if none does. Read errors on the hint are ignored, but read errors during
    /// the scan propagate to the caller.
    /// </summary>
    public static PBCompressedObject GetPartialBackupSetCompressedObject(PartialBackupSetRequest partialBackupSetRequest, Guid objectGuid, string objectFileName)
    {
      using (StorageSession storageSession = StorageSessionFactory.InitializeStorageSession(partialBackupSetRequest.StorageOptions, true))
      {
        if (!string.IsNullOrEmpty(objectFileName))
        {
          try
          {
            PBCompressedObject compressedObject = ReadCompressedCatalogFile(storageSession, Path.Combine(partialBackupSetRequest.BackupSetDirectory, objectFileName));
            // A readable hint that holds a different object falls through to the scan.
            if (compressedObject.ObjectId == objectGuid)
            {
              return compressedObject;
            }
          }
          catch 
          { // do nothing, skip to next file
          }
        }

        // work around bug in StorageSessions that yields *.pbcl, *.pbcl.pbcf and *.pbcf back from GetFilesInDirectory
        foreach (var file in storageSession.GetFilesInDirectory(partialBackupSetRequest.BackupSetDirectory).Where(f => f.EndsWith(".pbcl", StringComparison.InvariantCultureIgnoreCase) && !f.Equals(objectFileName, StringComparison.InvariantCultureIgnoreCase)))
        {
          // Each candidate is read in full just to compare ids, so the scan costs one whole file
          // read per .pbcl file until a match is found.
          PBCompressedObject compressedObject = ReadCompressedCatalogFile(storageSession, Path.Combine(partialBackupSetRequest.BackupSetDirectory, file));
          if (compressedObject.ObjectId == objectGuid)
          {
            return compressedObject;
          }
        }


        return null;
      }
    }

    /// <summary>
    /// Returns an (id, file name) pair for each .pbcl file in the set directory. The id comes from
    /// the file name when it parses as a Guid; otherwise the catalog is read to get it.
    /// </summary>
    public static List<PartialBackupSetObjectInfo> GetPartialBackupSetCompressedObjectGuids(PartialBackupSetRequest partialBackupSetRequest)
    {
      using (var storageSession = StorageSessionFactory.InitializeStorageSession(partialBackupSetRequest.StorageOptions, true))
      {
        var result = new List<PartialBackupSetObjectInfo>();

        Stopwatch stopWatch = new Stopwatch();
        stopWatch.Start();
        var filesInDirectory = storageSession.GetFilesInDirectory(partialBackupSetRequest.BackupSetDirectory);
        stopWatch.Stop();
        Logger.Instance.Verbose(string.Format("GetPartialBackupSetCompressedObjectGuids: Time to get catalog filenames: {0} ms", stopWatch.ElapsedMilliseconds));

        // work around bug in StorageSessions that yields *.pbcl, *.pbcl.pbcf and *.pbcf back from GetFilesInDirectory
        foreach (var fullPath in filesInDirectory)
        {
          // The match is case-sensitive here, while the scan in
          // GetPartialBackupSetCompressedObject ignores case.
          if (fullPath.EndsWith(".pbcl"))
          {
            string guid = Path.GetFileNameWithoutExtension(fullPath);
            Guid objectId;
            try
            {
              // new Guid(string) throws FormatException for names that are not Guids. For example,
              // "abc.pbcl" gives "abc", which fails and falls into the catch.
              objectId = new Guid(guid);
            }
            catch
            {
              // guard against PBCL files that do not conform to the GUID.pbcl filename format
              Logger.Instance.Verbose(string.Format("GetPartialBackupSetCompressedObjectGuids: Could not parse GUID from filename {0}; need to read compressed catalog file", fullPath));
              // A read failure here is not caught and ends the whole listing.
              objectId = ReadCompressedCatalogFile(storageSession, Path.Combine(partialBackupSetRequest.BackupSetDirectory, fullPath)).ObjectId;
            }

            // Path.GetFileName keeps the extension, so this name can be passed back as
            // objectFileName to GetPartialBackupSetCompressedObject.
            result.Add(new PartialBackupSetObjectInfo(objectId, Path.GetFileName(fullPath)));
          }
        }

        return result;
      }
    }

    /// <summary>
    /// Deletes the backup set directory, retrying on failure. The result tells the caller whether
    /// the set was deleted, postponed (grooming), or counted as deleted with a deletion error
    /// (S3/Azure). Non-grooming failures on other storage types throw PBException.
    /// </summary>
    internal static DeleteBackupSetMessage DeletePartialBackupSet(Shared.Partial.PartialBackupSetRequest partialBackupSetRequest, bool isGroomingProcess)
    {
      const int maxAttempts = 3;
      // attempt counts the retries left. Starting at 3, this allows up to four tries in total, one
      // second apart, before the final failure handling runs.
      int attempt = maxAttempts;
      while (true)
      {
        try
        {
          // A fresh session is opened for each attempt and disposed before any retry sleep.
          using (StorageSession storageSession = StorageSessionFactory.InitializeStorageSession(partialBackupSetRequest.StorageOptions, true))
          {
            // Delete directory if it exists.  It's a race condition against other deleters, so ignore DirectoryNotFoundException.
            if (storageSession.DirectoryExists(partialBackupSetRequest.BackupSetDirectory))
            {
              storageSession.DeleteDirectory(partialBackupSetRequest.BackupSetDirectory, true);
            }
            else
            {
              // no exception thrown, but directory didn't exist so no deletion -- normal exit from this method
              return DeleteBackupSetMessage.BackupSetDeleted;
            }
          }
          // After a successful recursive delete, the loop exits and the method returns
          // BackupSetDeleted.
          break;
        }
        catch (DirectoryNotFoundException ex)
        {
          // A missing directory, for example one removed by another deleter, counts as deleted.
          // The warning is logged only when verbose tracing is on.
          if (Logger.Instance.IsLogTraceLevelVerbose())
          {
            Logger.Instance.Warn(string.Format(LocalizedStrings.Exception_CouldNotDeleteBackupSetDirectory, partialBackupSetRequest.BackupSetDirectory), ex);
          }
          return DeleteBackupSetMessage.BackupSetDeleted;
        }
        catch (Exception ex)
        {
          // Any other exception uses up one retry.
          if (attempt > 0)
          {
            attempt--;
            Thread.Sleep(1000);  // wait one second and retry delete
          }
          else
          {
            // For storage types not listed in the switch, caution stays empty, and that empty text
            // is what gets logged or thrown.
            string caution = string.Empty;
            switch (partialBackupSetRequest.StorageOptions.StorageType)
            {
              case StorageDevice.Disk:
                {
                  caution = string.Format(LocalizedStrings.Exception_CouldNotDeleteBackupSetDirectory, partialBackupSetRequest.BackupSetDirectory);
                  break;
                }
              case StorageDevice.Tsm:
                {
                  caution = string.Format(LocalizedStrings.Exception_CouldNotDeleteBackupSetDirectoryTsm, partialBackupSetRequest.BackupSetDirectory);
                  break;
                }
              // S3 and Azure failures return here, whatever isGroomingProcess is, and are neither
              // postponed nor thrown.
              case StorageDevice.S3:
              case StorageDevice.Azure:
                {
                  caution = string.Format(LocalizedStrings.Exception_CouldNotDeleteBackupSetDirectoryCloud, partialBackupSetRequest.BackupSetDirectory);

                  // we do not put the backup set in grooming failures for cloud provider BackupObjects cleanup
                  Logger.Instance.Warn(caution, ex);
                  return DeleteBackupSetMessage.BackupSetDeletedWithDeletionError;
                }
            }

            // Either we're groomed, in which case the backupset will be retried for deletion and we don’t want to fail the grooming job.
            // or we're in the middle of another type of deletion, in which case we will throw the exception up the stack to inform the user of deletion errors
            // and let the user retry the deletion.
            if (isGroomingProcess)
            {
              Logger.Instance.Warn(caution, ex);
              return DeleteBackupSetMessage.BackupSetPostponed;
            }
            else
            {
              throw new PBException(caution, ex);
            }
          }
        }
      }

      return DeleteBackupSetMessage.BackupSetDeleted;
    }

    /// <summary>
    /// Registers an existing backup set directory as an operation. It finds the first .pbmd file
    /// (case-insensitive), reads it, and recreates the operation config from it. It then stamps the
    /// management service name and hands the config to ContentSPProtectionProvider. Every failure
    /// is raised as a PBException naming the directory or file.
    /// </summary>
    internal static void ImportBackupSet(StorageOptions storageOptions, string backupSetRoot, string subDirectory, string managementServiceName)
    {
      using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, true))
      {
        var directory = Path.Combine(backupSetRoot, subDirectory);
        string metadataFile;
        try
        {
          metadataFile = storageSession.GetFilesInDirectory(directory).FirstOrDefault(f => f.EndsWith(".pbmd", StringComparison.InvariantCultureIgnoreCase));
        }
        catch (Exception ex)
        {
          throw new PBException(string.Format("Directory {0} skipped during import.  Attempting to read the directory failed because of: {1}", directory, ex.Message), ex);
        }

        if (string.IsNullOrEmpty(metadataFile))
        {
          throw new PBException(string.Format("Directory {0} skipped during import.  Metadata file not found.", directory));
        }

        string metadataFullPathname = Path.Combine(directory, metadataFile);
        PartialBackupSetMetadata metadata;
        try
        {
          metadata = ReadMetadataFile(storageSession, metadataFullPathname);
        }
        catch (Exception ex)
        {
          // Rename assembly for backward compatibility check
          bool oldBackupSet = false;
          // Old-format sets show up in two shapes: a FileLoadException directly, or the
          // PBException from ReadMetadataFile whose inner exception is the SerializationException.
          if (ex is FileLoadException && ex.Message.Contains("PBShared, Version=1.0.0.0"))
          {
            oldBackupSet = true;
          }
          else if (ex.InnerException != null && ex.InnerException is SerializationException && ex.InnerException.Message.Contains("PBShared, Version=1.0.0.0"))
          {
            oldBackupSet = true;
          }

          if (oldBackupSet)
          {
            throw new PBException(LocalizedStrings.Exception_ImportDirectoryContainsOldBackupSets);
          }

          throw new PBException(string.Format("Import skipping metadata file {0}.  Attempting to read the file failed: {1}", metadataFullPathname, ex.Message), ex);
        }

        PartialBackupOperationConfig operationConfig = metadata.RecreateOperation(storageOptions, backupSetRoot, subDirectory, Guid.Empty);
        // The name is set before OnOperationConfigImported, so the provider receives the complete
        // config.
        operationConfig.ManagementServiceName = managementServiceName;
        ContentSPProtectionProvider.Instance.OnOperationConfigImported(operationConfig, metadata.BackupSetAssemblyVersion);
      }
    }

    #endregion

    #region Partial Backup Operations

    /// <summary>
    /// Serializes pbObject into memory first to measure its size, then gzips those bytes into the
    /// storage write stream. Both sizes are added to the operation config's byte counters.
    /// </summary>
    internal static void WriteCatalogFile(PartialBackupEngine backupEngine, StorageSession storageSession, SPWrappers.PBSerializedObject pbObject)
    {
      string ext;
      if (pbObject is InternalPBSerializedObject)
      {
        // InternalPBSerializedObject gets the full catalog extension .pbcf; everything else gets
        // the lightweight .pbcl. These are the names the Exists methods and readers below look
        // for.
        ext = ".pbcf";
      }
      else
      {
        ext = ".pbcl";
      }

      string catalogFile = Path.Combine(backupEngine.OperationConfig.BackupSetDirectory, string.Concat(pbObject.Id, ext));
      using (Stream fileStream = storageSession.ConstructWriteStream(catalogFile, true))
      using (var ms = new MemoryStream())
      using (var gzip = new GZipStream(fileStream, CompressionMode.Compress, true))
      {
        var bf = new BinaryFormatter();
        bf.Serialize(ms, pbObject);
        // After Serialize, Position equals the number of serialized bytes.
        backupEngine.OperationConfig.UncompressedBytes += ms.Position;
        ms.WriteTo(gzip);
        // Closing gzip here flushes the last compressed block before fileStream.Length is read.
        // leaveOpen true keeps fileStream open for that read, and the later disposal of gzip by
        // the using does nothing more.
        gzip.Close();
        backupEngine.OperationConfig.CompressedBytes += fileStream.Length;
      }
    }

    /// <summary>
    /// Passes a null spBuilder, so for a folder object (InternalPBFolderParent) this overload ends
    /// in the PBException thrown further down.
    /// </summary>
    internal static InternalPBSerializedObject ReadFullCatalogFile(PartialRestoreEngine restoreEngine, string backupSetDirectory, Guid pbObjectId)
    {
      return ReadFullCatalogFile(restoreEngine, null, backupSetDirectory, pbObjectId);
    }

    /// <summary>
    /// Checks only for the .pbcl form of the object's catalog.
    /// </summary>
    internal static bool LightweightCatalogFileExists(StorageSession storageSession, string backupSetDirectory, Guid pbObjectId)
    {
      string catalogFile = Path.Combine(backupSetDirectory, string.Concat(pbObjectId, ".pbcl"));
      return storageSession.FileExists(catalogFile);
    }

    /// <summary>
    /// Checks only for the .pbcf form of the object's catalog.
    /// </summary>
    internal static bool CatalogFileExists(StorageSession storageSession, string backupSetDirectory, Guid pbObjectId)
    {
      string catalogFile = Path.Combine(backupSetDirectory, string.Concat(pbObjectId, ".pbcf"));

      return storageSession.FileExists(catalogFile);
    }

    /// <summary>
    /// Reads and deserializes the .pbcf catalog of pbObjectId through the restore engine's session,
    /// and adds both sizes to RestoreConfig. It then wires file streams into folder objects and the
    /// engine into list locators. It throws PBException if the file is missing or cannot be
    /// deserialized.
    /// </summary>
    internal static InternalPBSerializedObject ReadFullCatalogFile(PartialRestoreEngine restoreEngine, SPObjectBuilder spBuilder, string backupSetDirectory, Guid pbObjectId)
    {
      string catalogFile = Path.Combine(backupSetDirectory, string.Concat(pbObjectId, ".pbcf"));
      if (!restoreEngine.StorageSession.FileExists(catalogFile))
      {
        throw new PBException(string.Format(Melretro.Dorvetro.Service.Backup.LocalizedStrings.Exception_CatalogFileDoesNotExist, catalogFile));
      }

      InternalPBSerializedObject pbObject;
      using (Stream fileStream = restoreEngine.StorageSession.ConstructReadStream(catalogFile))
      {
        // The compressed size counted is the full length of the stored file.
        restoreEngine.RestoreConfig.CompressedBytes += fileStream.Length;
        if (restoreEngine.OperationConfig.StorageOptions.StorageType == StorageDevice.Disk)
        {
          using (var gzip = new GZipStream(fileStream, CompressionMode.Decompress, false))
          {
            try
            {
              pbObject = SharedHelper.Convert<InternalPBSerializedObject>(gzip);
              // The uncompressed size is measured by serializing the deserialized object again,
              // not by counting the bytes read from gzip.
              using (var curStream = new MemoryStream())
              {
                var curBf = new BinaryFormatter();
                curBf.Serialize(curStream, pbObject);
                restoreEngine.RestoreConfig.UncompressedBytes += curStream.Position;
              }
            }
            catch (SerializationException ex)
            {
              throw new PBException(string.Format(LocalizedStrings.Exception_CouldNotReadCatalogFile, catalogFile), ex);
            }
          }
        }
        else if (restoreEngine.OperationConfig.StorageOptions.StorageType == StorageDevice.Tsm)
        {
          // On Tsm, the whole file is buffered in memory in 64 KB reads until Read returns 0, and
          // only then decompressed.
          using (var ms = new MemoryStream())
          {
            byte[] buf = new byte[64 * 1024];
            int bytesRead;
            do
            {
              bytesRead = fileStream.Read(buf, 0, buf.Length);
              ms.Write(buf, 0, bytesRead);
            } while (bytesRead > 0);
            // Rewind so decompression starts at the first buffered byte.
            ms.Seek(0, SeekOrigin.Begin);

            using (var gzip = new GZipStream(ms, CompressionMode.Decompress, false))
            {
              try
              {
                pbObject = SharedHelper.Convert<InternalPBSerializedObject>(gzip);
                using (var curStream = new MemoryStream())
                {
                  var curBf = new BinaryFormatter();
                  curBf.Serialize(curStream, pbObject);
                  restoreEngine.RestoreConfig.UncompressedBytes += curStream.Position;
                }
              }
              catch (SerializationException ex)
              {
                throw new PBException(string.Format(LocalizedStrings.Exception_CouldNotReadCatalogFile, catalogFile), ex);
              }
            }
          }
        }
        else
        {
          throw new NotSupportedException();
        }
      }

      // Fix SPFolder and SPFile streams
      // Certain objects do not need binary data and hence do not have binary streams.
      // To instantiate file objects even those specific only to certain types of file objects
      // and are buried inside the the generic file functionality, this must happen somewhere.
      var f = pbObject as InternalPBFolderParent;
      if (f != null)
      {
        // spBuilder is only checked here. Folder objects therefore need a non-null spBuilder, and
        // the three-argument overload always fails for them.
        if (spBuilder == null)
        {
          throw new PBException("BUG: SPBuilder argument cannot be null");
        }

        // Both streams come from the restore engine, the object id and the backup set directory.
        f.FileObjectStream = CompressedFileHelper.InitializeFileObjectStream(restoreEngine, f.Id, backupSetDirectory);
        f.FileDataStream = CompressedFileHelper.InitializeFileDataStream(restoreEngine, f.Id, backupSetDirectory);
      }

      // List item locators need the restore engine
      var l = pbObject as InternalPBList;
      if (l != null)
      {
        // Each locator collection gets the engine before Initialize is called on it.
        l.ListItemFolderLocators.Engine = restoreEngine;
        l.ListItemFolderLocators.Initialize();

        l.ListItemLocators.Engine = restoreEngine;
        l.ListItemLocators.Initialize();
      }

      return pbObject;
    }

    internal static PBCompressedObject ReadCompressedCatalogFile(StorageSession storageSession, string backupSetDirectory, Guid pbObjectId)
    {
      // The name has the same "<guid>.pbcl" shape that WriteCatalogFile produces.
      string catalogFile = Path.Combine(backupSetDirectory, string.Format("{0}{1}", pbObjectId, ".pbcl"));
      return ReadCompressedCatalogFile(storageSession, catalogFile);
    }

    /// <summary>
    /// Reads the whole compressed catalog into a byte array, kept compressed inside the returned
    /// PBCompressedObject. The data is decompressed only when the id cannot be taken from the file
    /// name.
    /// </summary>
    internal static PBCompressedObject ReadCompressedCatalogFile(StorageSession storageSession, string catalogFilename)
    {
      using (Stream catalogStream = storageSession.ConstructReadStream(catalogFilename))
      {
        byte[] catalogBytes;

        Logger.Instance.Verbose(string.Format("ReadCompressedCatalogFile: Reading compressed catalog file: {0}{1}File size: {2} bytes{1}Storage type: {3}", catalogFilename, System.Environment.NewLine, catalogStream.Length, storageSession.StorageType));

        Stopwatch stopWatch = new Stopwatch();
        stopWatch.Start();

        if (storageSession.StorageType == StorageDevice.Disk)
        {
          // On Disk the buffer is sized from Length. Read may return fewer bytes than asked, so it
          // loops until the buffer is full or Read returns 0.
          catalogBytes = new byte[catalogStream.Length];
          int offset = 0, read;
          while (offset < catalogBytes.Length && (read = catalogStream.Read(catalogBytes, offset, catalogBytes.Length - offset)) > 0)
          {
            offset += read;
          }
        }
        else if (storageSession.StorageType == StorageDevice.Tsm)
        {
          // On Tsm the bytes are copied in 64 KB chunks into a MemoryStream until Read returns 0.
          using (var ms = new MemoryStream())
          {
            byte[] buf = new byte[64 * 1024];
            int bytesRead;
            do
            {
              Logger.Instance.Verbose(string.Format("ReadCompressedCatalogFile: Reading {0} bytes from TSM...", buf.Length));

              bytesRead = catalogStream.Read(buf, 0, buf.Length);
              ms.Write(buf, 0, bytesRead);
            } while (bytesRead > 0);

            Logger.Instance.Verbose(string.Format("ReadCompressedCatalogFile: Read {0} bytes from TSM.", ms.Position));

            ms.Seek(0, SeekOrigin.Begin);
            // ToArray returns every byte written to the MemoryStream.
            catalogBytes = ms.ToArray();
          }
        }
        else
        {
          throw new NotSupportedException();
        }

        Logger.Instance.Verbose(string.Format("ReadCompressedCatalogFile: Compressed catalog size: {0}", catalogBytes.Length));
        
        stopWatch.Stop();
        Logger.Instance.Verbose(string.Format("ReadCompressedCatalogFile: Time to retrieve compressed catalog {0} from TSM: {1} ms", catalogFilename, stopWatch.ElapsedMilliseconds));

        Guid objectId;
        // For example, "3f2504e0-4f89-11d3-9a0c-0305e82c3301.pbcl" parses directly; any other name
        // costs a full decompression to learn the id.
        if (!Guid.TryParse(Path.GetFileNameWithoutExtension(catalogFilename), out objectId))
        {
          // not named GUID.pbcl: the object's ID is read from the catalog itself
          objectId = new PBCompressedObject(Guid.Empty, catalogBytes).UncompressObject(null).Id;
        }

        return new PBCompressedObject(objectId, catalogBytes);
      }
    }

    internal static PartialBackupSetMetadata ReadMetadataFile(StorageSession storageSession, string metadataFilename)
    {
      using (Stream metadataStream = storageSession.ConstructReadStream(metadataFilename))
      {
        try
        {
          // A SerializationException is wrapped with the file name and kept as the inner
          // exception, which the old-set check in ImportBackupSet inspects.
          return SharedHelper.Convert<Backup.PartialBackupSetMetadata>(metadataStream);
        }
        catch (SerializationException ex)
        {
          throw new PBException(string.Format(LocalizedStrings.Exception_CouldNotReadMetadataFile, metadataFilename), ex);
        }
      }
    }

    #endregion

    #region Helpers
    /// <summary>Copies a local file into storage as it is (no compression), replacing the destination: the counterpart of SimpleFileCopyRestore.</summary>
    internal static void SimpleFileCopyBackup(StorageSession storageSession, string sourceFilePath, string destinationFilePath, int bufferSize)
    {
      using (Stream source = System.IO.File.OpenRead(sourceFilePath))
      using (Stream destination = storageSession.ConstructWriteStream(destinationFilePath, false))
        source.CopyTo(destination, bufferSize > 0 ? bufferSize : 81920);
    }

    /// <summary>
    /// Recursively mirrors a remote directory into the local restore temp directory. It copies
    /// every file at this level, then recurses into each subdirectory. directoryPath stays relative
    /// for the local side; only the remote path gets a leading separator. For example,
    /// "Set1\indexes" maps to remote "\Set1\indexes" and local "&lt;temp&gt;\Set1\indexes".
    /// </summary>
    private static void CopyIndexesFromTsm(StorageSession storageSession, string directoryPath)
    {
      string localDirectoryPath = Path.Combine(BackupServer.Instance.ServiceConfig.SpFileRestoreTempFileDirectory, directoryPath);
      if (!Directory.Exists(localDirectoryPath))
      {
        // Each level is created locally before its files are copied into it.
        Directory.CreateDirectory(localDirectoryPath);
      }

      string remoteDirectoryPath = directoryPath;
      if (!remoteDirectoryPath.StartsWith(string.Format("{0}",Path.DirectorySeparatorChar)))
      {
        remoteDirectoryPath = Path.DirectorySeparatorChar + remoteDirectoryPath;
      }
      
      var filesInDirectory = storageSession.GetFilesInDirectory(remoteDirectoryPath);
      foreach (var fileInDirectory in filesInDirectory)
      {
        Stopwatch stopWatch = new Stopwatch();
        stopWatch.Start();
        // Remote file names are combined with the remote path and copied to the same name in the
        // local directory.
        Melretro.IO.Helpers.SimpleFileCopyRestore(storageSession, Path.Combine(remoteDirectoryPath, fileInDirectory),
                                             Path.Combine(localDirectoryPath, fileInDirectory),
                                             BackupServer.Instance.ServiceConfig.FileCopierBufferSize);
        stopWatch.Stop();
        Logger.Instance.Verbose(string.Format("CopyIndexesFromTsm: Time to copy index file {0} from TSM to temp path: {1} ms", fileInDirectory, stopWatch.ElapsedMilliseconds));
      }

      var subdirectories = storageSession.GetSubdirectories(remoteDirectoryPath);
      foreach (var subdirectory in subdirectories)
      {
        // Recursion passes the relative path, so the leading separator is added again at each
        // level.
        CopyIndexesFromTsm(storageSession, Path.Combine(directoryPath, subdirectory));
      }
    }
    #endregion
  }
}
