/*
 * Builds the wrappers. The constructor looks up three internal SharePoint types by full name in
 * the assembly that defines SPBackupRestoreConsoleObject, and the create methods pass those types
 * to the wrappers that need them. Backup and restore operations are built from
 * SPBackupRestoreConsole.CurrentlyRunning, so they wrap whatever console object is running at the
 * moment of the call. Request creation passes the factory itself, and service application listing
 * forwards to SPBackupRequest.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal sealed class SPObjectsFactory
    {
        private readonly System.Type m_ConfigDatabaseType;
        private readonly System.Type m_BackupDeviceType;
        private readonly System.Type m_SPBackupRestoreHistoryCollection;

        public SPObjectsFactory()
        {
            // Assembly.GetType returns null for a name it cannot find, and that null is passed on
            // to the wrapper constructors.
            var assembly = typeof(SPBackupRestoreConsoleObject).Assembly;            
            m_ConfigDatabaseType = assembly.GetType("Microsoft.SharePoint.Administration.SPConfigurationDatabase");
            m_BackupDeviceType= assembly.GetType("Microsoft.SharePoint.Administration.Backup.SPBackupDirectoryDevice");
            m_SPBackupRestoreHistoryCollection = assembly.GetType("Microsoft.SharePoint.Administration.Backup.SPBackupRestoreHistoryCollection");            
        }

        public SPBackupDevice CreateDevice(string directory)
        {
            return new SPBackupDevice(directory, m_BackupDeviceType);
        }

        public SPRestore CreateRestore()
        {
            return new SPRestore(SPBackupRestoreConsole.CurrentlyRunning);
        }

        public SPBackup CreateBackup()
        {
            // A console object must be running at this point; SPBackupRequest's constructor makes
            // its request active before Run calls this.
            return new SPBackup(SPBackupRestoreConsole.CurrentlyRunning);
        }

        public SPConfigurationDatabase CreateConfigurationDatabase()
        {
            return new SPConfigurationDatabase(m_ConfigDatabaseType);
        }

        public SPConfigurationSettings CreateConfigurationSettings()
        {
            // Creates a new settings wrapper for the local farm on every call.
            return new SPConfigurationSettings(SPFarm.Local);
        }

        public SPRequest CreateSPRestoreRequest(string backupLocation, string serviceAplication)
        {
            return new SPRestoreRequest(this, backupLocation, serviceAplication, false);
        }

        public SPRequest CreateSPBackupRequest(string backupLocation, string serviceAplication)
        {
            return new SPBackupRequest(this, backupLocation, serviceAplication);
        }

        public SPBackupRestoreHistory CreateSPBackupRestoreHistory(string directory)
        {
            return SPBackupRestoreHistoryCollection.Get(m_SPBackupRestoreHistoryCollection, directory);
        }

        internal List<ServiceApplicationDescriptor> RetrieveServiceApplicationDescriptors()
        {
            return SPBackupRequest.RetrieveServiceAppsForBackup();
        }
    }
}
