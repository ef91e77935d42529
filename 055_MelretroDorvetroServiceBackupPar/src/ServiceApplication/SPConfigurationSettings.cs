/*
 * Wraps the farm's backup/restore configuration settings, obtained from CreateSettings in the
 * constructor. Write-only properties set the public settings by name through the reflection
 * helpers, and Update saves them. SPBackupRequest.Run sets all four properties before calling
 * Update.
 */
using System;
using System.Reflection;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal class SPConfigurationSettings : UnmangedObject
    {
        private readonly SPBackupRestoreConfigurationSettings m_Settings;

        public SPConfigurationSettings(SPFarm farm)
        {
            m_Settings = SPBackupRestoreConfigurationSettings.CreateSettings(farm);
        }

        internal override object Instance
        {
            // Throws NotSupportedException, so the settings object is never handed out; callers
            // use only the setters and Update.
            get { throw new NotSupportedException(); }
        }

        internal string CurrentBackupLocation
        {
            set { SetProperty("CurrentBackupLocation", m_Settings, value, BindingFlags.Instance | BindingFlags.Public); }
        }

        internal string PreviousBackupLocation
        {
            set { SetProperty("PreviousBackupLocation", m_Settings, value, BindingFlags.Instance | BindingFlags.Public); }
        }

        internal bool CurrentIsBackup
        {
            set { SetProperty("CurrentIsBackup", m_Settings, value, BindingFlags.Instance | BindingFlags.Public); }
        }

        internal string CurrentBackupXml
        {
            set { SetProperty("CurrentBackupXml", m_Settings, value, BindingFlags.Instance | BindingFlags.Public); }
        }

        internal void Update()
        {
            m_Settings.Update();
        }
    }
}
