/*
 * Describes a storage location managed for backups. The Guid and ManagedLocationType are fixed at
 * construction, while the name, path, default flag, storage options and farm id can all change
 * later. The shorter constructor defaults storage to disk options; the longer one chains to it and
 * then replaces them.
 */
using System;
using Melretro.IO;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class ManagedLocation
    {
        private readonly Guid managedLocationGuid;

        private string managedLocationName;

        private readonly ManagedLocationType managedLocationType;

        private string path;

        private bool isDefault;

        private StorageOptions storageOptions;

        public Guid ManagedLocationGuid
        {
            get
            {
                return managedLocationGuid;
            }
        }

        public string ManagedLocationName
        {
            get
            {
                return managedLocationName;
            }

            set
            {
                managedLocationName = value;
            }
        }

        public ManagedLocationType ManagedLocationType
        {
            get
            {
                return managedLocationType;
            }
        }

        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                path = value;
            }
        }

        public bool IsDefault
        {
            get
            {
                return isDefault;
            }
            set
            {
                isDefault = value;
            }
        }

        public StorageOptions StorageOptions
        {
            get { return storageOptions; }
            set { storageOptions = value; }
        }

        /// <summary>
        /// Neither constructor sets this, so it stays Guid.Empty until assigned.
        /// </summary>
        public Guid FarmId { get; set; }

        public ManagedLocation(Guid managedLocationGuid, string managedLocationName, ManagedLocationType managedLocationType, string path, bool isDefault)
        {
            this.managedLocationGuid = managedLocationGuid;
            this.managedLocationName = managedLocationName;
            this.managedLocationType = managedLocationType;
            this.path = path;
            this.isDefault = isDefault;
            // Every instance starts with disk storage options. StorageOptions is therefore
            // non-null unless null is passed to the longer constructor or assigned later.
            this.storageOptions = new DiskStorageOptions();
        }

        /// <summary>
        /// Runs the shorter constructor first, so a DiskStorageOptions is created and then
        /// overwritten by the argument. A null argument leaves StorageOptions null.
        /// </summary>
        public ManagedLocation(Guid managedLocationGuid, string managedLocationName, ManagedLocationType managedLocationType, string path, bool isDefault, StorageOptions storageOptions)
            : this(managedLocationGuid, managedLocationName, managedLocationType, path, isDefault)
        {
            this.storageOptions = storageOptions;
        }

    }
}
