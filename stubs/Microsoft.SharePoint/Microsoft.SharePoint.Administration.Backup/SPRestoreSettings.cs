// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration.Backup
{
    public class SPRestoreSettings : SPBackupRestoreSettings
    {
        public System.Guid BackupId { get; set; }
        public int RestoreThreads { get; set; }
        public string BackupDevice { get { return Directory; } }
    }
}
