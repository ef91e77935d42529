using System;

namespace Brabefen.Cloud.Core.Server.Models
{
    public class MigrationOptions
    {
        public bool MigrateVersions { get; set; }
        public bool IncludeAllVersions { get; set; }
        public int IncludeXMostRecentVersions { get; set; }
        public bool IncludeComments { get; set; }
        public bool RemapSharedFiles { get; set; }
        public bool OverwriteDocuments { get; set; }
        public bool StructureOnly { get; set; }
        public bool MigratePermissions { get; set; }
        /// <summary>
        /// Can be specified if MigrateVersions is false. This will create a backup of each file on a certain location before the file will be copied over.
        /// </summary>
        public Guid? BackupLocationId { get; set; }
        /// <summary>
        /// If specified, user id in Box may be translated to a reference matching the corresponding entity in a target Box environment
        /// </summary>
        public Guid? UserMapId { get; set; }

    }
}
