// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration.Backup
{
    public class SPBackupRestoreConfigurationSettings
    {
        private static SPBackupRestoreConfigurationSettings s_saved = new SPBackupRestoreConfigurationSettings();

        public string CurrentBackupLocation { get; set; }
        public string PreviousBackupLocation { get; set; }
        public bool CurrentIsBackup { get; set; }
        public string CurrentBackupXml { get; set; }

        /// <summary>A copy of the farm's saved settings.</summary>
        public static SPBackupRestoreConfigurationSettings CreateSettings(SPFarm farm)
        {
            return (SPBackupRestoreConfigurationSettings)s_saved.MemberwiseClone();
        }

        public void Update() { s_saved = (SPBackupRestoreConfigurationSettings)MemberwiseClone(); }
    }
}
