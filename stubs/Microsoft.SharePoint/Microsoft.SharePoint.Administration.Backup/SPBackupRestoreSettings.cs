// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration.Backup
{
    public class SPBackupRestoreSettings
    {
        public string Directory { get; set; }
        public string Method { get; set; }
        public string IndividualItem { get; set; }
        public bool IsVerbose { get; set; }
        public int UpdateProgress { get; set; }
        public bool ConfigurationOnly { get; set; }
        public int BackupThreads { get; set; } = 1;

        public static SPBackupRestoreSettings GetBackupSettings(string directory, string backupMethod)
        {
            return new SPBackupRestoreSettings { Directory = directory, Method = backupMethod };
        }

        public static SPRestoreSettings GetRestoreSettings(string directory, string restoreMethod)
        {
            return new SPRestoreSettings { Directory = directory, Method = restoreMethod };
        }
    }
}
