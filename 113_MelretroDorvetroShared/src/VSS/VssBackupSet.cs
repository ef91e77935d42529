/*
 * A backup set holding its shadow-copy components, a backup type, and flags for full-farm and
 * search restore eligibility, on top of the common BackupSet data. Fields marked DataMember are
 * written by data-contract serialization even though they are private or readonly.
 * GuidToDifferenceMixOperations has no DataMember, so only binary serialization keeps it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.IO;

namespace Melretro.Dorvetro.Shared.VSS
{
    [Serializable]
    [DataContract]
    public sealed class VssBackupSet : BackupSet
    {
        [DataMember]
        private IList<VssComponent> vssComponents = new List<VssComponent>();
        [DataMember]
        private readonly VssBackupType backupType;
        [DataMember]
        private readonly bool fullFarmRestoreEligible;
        [DataMember]
        private readonly bool searchRestoreEligible;

        public IList<VssComponent> VssComponents
        {
            get { return vssComponents; }
            // The setter replaces the whole list, so references held to the old list no longer
            // follow the set.
            set { vssComponents = value; }
        }

        public VssBackupType BackupType
        {
            get { return backupType; }
        }

        public bool FullFarmRestoreEligible
        {
            get { return fullFarmRestoreEligible; }
        }

        public bool SearchRestoreEligible
        {
            get { return searchRestoreEligible; }
        }

        public Guid GuidToDifferenceMixOperations { get; set; }

        public VssBackupSet(Guid backupSetGuid, StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName, Version backupSetVersion, VssBackupType backupType, bool fullFarmRestoreEligible, bool searchRestoreEligible)
            : base(backupSetGuid, storageOptions, backupSetRoot, backupSetDirectoryName)
        {
            // The version is stored through the base class property, while the other three values
            // go into this class's readonly fields.
            BackupSetVersion = backupSetVersion;
            this.backupType = backupType;
            this.fullFarmRestoreEligible = fullFarmRestoreEligible;
            this.searchRestoreEligible = searchRestoreEligible;
        }
    }
}
