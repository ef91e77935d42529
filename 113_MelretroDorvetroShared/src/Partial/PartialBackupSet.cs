/*
 * Extends BackupSet with three data-contract members: compressed object trees keyed by Guid, an
 * in-memory Lucene index, and a tree of web applications holding operation data. The constructor
 * passes all its arguments to the base class unchanged. Both collections are created once and
 * exposed by reference, so callers fill them directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lucene.Net.Store;
using Lucene.Net.Index;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Shared.Partial
{
    /// <summary>
    /// Represents a partial backup set
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class PartialBackupSet : BackupSet
    {
        #region Properties
        /// <summary>
        /// DataMember lets the data-contract serializer write this private readonly field. The
        /// getter returns the dictionary itself, so adding to or removing from it changes the
        /// backup set.
        /// </summary>
        [DataMember]
        private readonly Dictionary<Guid, PBCompressedObject> compressedBackupSetObjects = new Dictionary<Guid, PBCompressedObject>();
        /// <summary>
        /// Gets the compressed backup set objects
        /// </summary>
        public Dictionary<Guid, PBCompressedObject> CompressedBackupSetObjects
        {
            get
            {
                return this.compressedBackupSetObjects;
            }
        }

        /// <summary>
        /// The Lucene RAMDirectory keeps the whole index in memory. It stays null until a caller
        /// assigns one.
        /// </summary>
        [DataMember]
        public RAMDirectory Index { get { return index; } set { index = value; } }

        /// <summary>
        /// The RAMDirectory of the Lucene.Net package in use is not serializable: the index travels
        /// as the contents of its files.
        /// </summary>
        [NonSerialized]
        private RAMDirectory index;
        private string[] indexFileNames;
        private byte[][] indexFiles;

        [OnSerializing]
        private void SaveIndexFiles(StreamingContext context)
        {
            indexFileNames = index == null ? null : index.ListAll();
            indexFiles = indexFileNames == null ? null : new byte[indexFileNames.Length][];
            for (int i = 0; indexFiles != null && i < indexFiles.Length; i++)
                using (IndexInput input = index.OpenInput(indexFileNames[i], IOContext.READ_ONCE))
                {
                    indexFiles[i] = new byte[input.Length];
                    input.ReadBytes(indexFiles[i], 0, indexFiles[i].Length);
                }
        }

        [OnDeserialized]
        private void LoadIndexFiles(StreamingContext context)
        {
            if (indexFiles == null) return;
            index = new RAMDirectory();
            for (int i = 0; i < indexFiles.Length; i++)
                using (IndexOutput output = index.CreateOutput(indexFileNames[i], IOContext.DEFAULT)) output.WriteBytes(indexFiles[i], indexFiles[i].Length);
            indexFileNames = null;
            indexFiles = null;
        }

        /// <summary>
        /// This tree uses the same web application list type that AreDifferentObjectsSelected
        /// compares, and the getter returns it by reference.
        /// </summary>
        [DataMember]
        private readonly PBSerializedObjectList<LivePBWebApplication> operationData = new PBSerializedObjectList<LivePBWebApplication>();
        /// <summary>
        /// Gets the operation data object tree
        /// </summary>
        public PBSerializedObjectList<LivePBWebApplication> OperationData
        {
            get
            {
                return operationData;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of <see cref="PartialBackupSet"/>
        /// </summary>
        /// <param name="backupSetGuid">A <see cref="Guid"/> that uniquely identifies the backup set on disk.</param>
        /// <param name="storageOptions">The compression and encryption options to use for storing backup set objects on disk.</param>
        /// <param name="backupSetRoot">This root path where the backup set data is stored.</param>
        /// <param name="backupSetDirectoryName">The directory name for the backup set.</param>
        public PartialBackupSet(Guid backupSetGuid, Melretro.IO.StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName) : base(backupSetGuid, storageOptions, backupSetRoot, backupSetDirectoryName) { }
        #endregion
    }
}
