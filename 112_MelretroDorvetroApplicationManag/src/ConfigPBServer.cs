/*
 * Serializable record of one server, holding three flags for whether the backup service,
 * management service and repository are installed. All three start false and are changed only
 * through the properties.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    [Serializable]
    public sealed class ConfigPBServer : PBSerializedObject
    {
       #region [PrivateMembers]

        private bool isBackupServiceInstalled;
        private bool isManagementServiceInstalled;
        private bool isRepositoryInstalled;
       #endregion

        #region [Properties]

        public bool IsBackupServiceInstalled
        {
            get { return isBackupServiceInstalled; }
            set { isBackupServiceInstalled = value; }
        }

        public bool IsManagementServiceInstalled
        {
            get { return isManagementServiceInstalled; }
            set { isManagementServiceInstalled = value; }
        }

        public bool IsRepositoryInstalled
        {
            get { return isRepositoryInstalled; }
            set { isRepositoryInstalled = value; }
        }

        /// <summary>
        /// Passes the single name twice to the base constructor, so both name arguments carry the
        /// same text.
        /// </summary>
        public ConfigPBServer(Guid id, string name) : base(id, name, name)
        {
            isBackupServiceInstalled = false;
            isManagementServiceInstalled = false;
            isRepositoryInstalled = false;
        }

        #endregion
    }

}
