// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Administration.Backup
{
    /// <summary>A node of a backup/restore request's component tree.</summary>
    public class SPBackupRestoreObject
    {
        public SPBackupRestoreObject(string name, object backupRestore, SPBackupRestoreObject parent)
        {
            Name = name; DisplayName = name; IBackupRestore = backupRestore; Parent = parent;
            if (parent != null) parent.Children.Add(this);
        }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public object IBackupRestore { get; private set; }
        public SPBackupRestoreObject Parent { get; private set; }
        public SPBackupRestoreObjectCollection Children { get; } = new SPBackupRestoreObjectCollection();
        public SPBackupRestoreInformation Information { get; } = new SPBackupRestoreInformation();
        public bool CanBackup { get; set; } = true;
        public bool CanRestore { get; set; } = true;
    }
}
