/*
 * Holds the backup service settings and the service account name as a pair of settable properties,
 * both null until assigned; it is the same pair that SPProtectionProviderManager hands to each
 * provider through SetProviderConfiguration.
 */
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using System.Security;
using System.Security.Permissions;

namespace Melretro.Dorvetro.Service.Backup
{
    public class SPProtectionProviderConfig
    {
        #region Public Properties

        private BackupServiceConfig serviceConfig = null;
        public BackupServiceConfig ServiceConfig
        {
            get { return serviceConfig; }
            set { serviceConfig = value; }
        }

        private string serviceUsername = null;
        public string ServiceUsername
        {
            get { return serviceUsername; }
            set { serviceUsername = value; }
        }
        #endregion

        #region Constructors
        public SPProtectionProviderConfig()
        {

        }
        #endregion
    }
}
