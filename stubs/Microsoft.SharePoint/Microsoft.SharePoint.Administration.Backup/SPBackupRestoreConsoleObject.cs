// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Administration.Backup
{
    /// <summary>One backup or restore request of the console.</summary>
    public class SPBackupRestoreConsoleObject
    {
        internal SPBackupRestoreConsoleObject(SPBackupRestoreSettings settings) { Settings = settings; }
        public Guid Id { get; } = Guid.NewGuid();
        public SPBackupRestoreSettings Settings { get; private set; }
        internal SPBackupRestoreObject Root { get; set; }
        internal SPBackupRestoreObject OnlyItem { get; set; }
    }
}
