/*
 * Describes one imported farm connection and normalises its inputs on construction. Both
 * constructors apply the same rules and differ only in whether the metadata is built from a
 * connection string and credentials or passed in whole. Each then calls Initialize to start the
 * service lists empty and the upgrade flags false. IsValid checks a finished instance and reports
 * the first problem as text, and GetSharePointVersion maps the parsed build version through
 * SharedHelper.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.Helpers;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class FarmConnectionInfo
    {
        public Guid FarmId { get; set; }

        public string FarmName { get; set; }

        public string CentralAdministration { get; set; }

        public Version FarmBuildVersion { get; set; }

        public DateTime ImportedDate { get; set; }

        public DateTime? RemovedDate { get; set; }

        public bool WasMigrated { get; set; }

        public string OldManagementServiceServer { get; set; }

        public FarmConnectionMetadata Metadata { get; set; }

        public List<String> SpBackupServices { get; set; }

        public List<String> SqlBackupServices { get; set; }

        public List<String> UpgradableBackupServices { get; set; }

        public bool CheckedForUpgrade { get; set; }

        public bool UpgradedBackupServices { get; set; }

        public bool UserIsFarmAdmin { get; set; }

        public FarmConnectionInfo(Guid farmId, string farmName, DateTime importedDate, DateTime? removedDate, string centralAdministration, string connectionString, string admin, string password, bool wasMigrated, string oldManagementServiceServer, string version)
        {
            FarmId = farmId;
            // A null or empty name falls back to the farm id's string form, so FarmName is never
            // empty after construction.
            FarmName = string.IsNullOrEmpty(farmName) ? farmId.ToString() : farmName;
            CentralAdministration = centralAdministration;
            ImportedDate = importedDate;
            // A removed date equal to or earlier than the imported date becomes null; only a
            // removed date strictly later than the import is kept.
            RemovedDate = (removedDate.HasValue && removedDate.HasValue && removedDate.Value.CompareTo(importedDate) <= 0) ? null : removedDate;
            Metadata = new FarmConnectionMetadata(connectionString, admin, password);
            WasMigrated = wasMigrated;
            // The old server name is kept only for migrated farms; otherwise it is dropped even
            // when one was passed.
            OldManagementServiceServer = WasMigrated ? oldManagementServiceServer : null;
            // System.Version throws if the string is null or not a dotted version with at least
            // major and minor parts, so a bad version string fails the whole construction.
            FarmBuildVersion = new Version( version );

            Initialize();
        }

        public FarmConnectionInfo(Guid farmId, string farmName, DateTime importedDate, DateTime? removedDate, string centralAdministration, FarmConnectionMetadata metadata, bool wasMigrated, string oldManagementServiceServer, string version)
        {
            FarmId = farmId;
            FarmName = string.IsNullOrEmpty(farmName) ? farmId.ToString() : farmName;
            CentralAdministration = centralAdministration;
            ImportedDate = importedDate;
            RemovedDate = (removedDate.HasValue && removedDate.HasValue && removedDate.Value.CompareTo(importedDate) <= 0) ? null : removedDate;
            Metadata = metadata;
            WasMigrated = wasMigrated;
            OldManagementServiceServer = WasMigrated ? oldManagementServiceServer : null;
            FarmBuildVersion = new Version( version );

            Initialize();
        }


        /// <summary>
        /// Runs last in each constructor. UserIsFarmAdmin is not touched and stays false.
        /// </summary>
        void Initialize()
        {
            SpBackupServices = new List<string>();
            SqlBackupServices = new List<string>();
            UpgradedBackupServices = false;
            CheckedForUpgrade = false;
            UpgradableBackupServices = new List<string>();
        }

        /// <summary>
        /// Returns an empty string when every check passes. Otherwise it returns the message of the
        /// first failing check, in this order: null instance, empty id or name, removed date not
        /// after the imported date, missing metadata. An exception inside the checks is returned as
        /// its message rather than thrown.
        /// </summary>
        public static string IsValid(FarmConnectionInfo farmConnection)
        {
            string result = string.Empty;

            try
            { 
                if (farmConnection == null)
                    return "The farm connection info received is null.";

                if (farmConnection.FarmId == Guid.Empty || string.IsNullOrEmpty(farmConnection.FarmName))
                    return "The farm id is empty or the farm name is empty.";

                // The constructors already turn such dates into null, so this only catches a
                // RemovedDate assigned through the setter afterwards.
                if (farmConnection.RemovedDate != null && farmConnection.RemovedDate.HasValue && farmConnection.RemovedDate.Value.CompareTo(farmConnection.ImportedDate) <= 0)
                    return "The removed date cannot be equals or lower than the imported date.";

                if (farmConnection.Metadata == null)
                    return "The metadata information is null.";
            }
            catch (Exception exception)
            {
                result = exception.Message;
            }

            return result;
        }

        public SharePointVersion GetSharePointVersion()
        {
            return SharedHelper.GetSharePointVersion(FarmBuildVersion);
        }
    }
}
