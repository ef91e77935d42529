/*
 * Serializable description of one full backup set. The farm Guid and the full-operation Guid are
 * fixed at construction. The directory, LSN, VSS backup type, stamp and escalation data are
 * settable and filled in afterwards.
 */
using System;
using Melretro.IO;
using Melretro.Dorvetro.Shared.Helpers;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    [Serializable]
    public class FullBackupSet : IBackupSetInfo
    {
        #region Fields

        private readonly Guid _farmId;
        private readonly Guid _fullOpGuid;

        #endregion

        #region Properties

        public Guid FullOperationGuid { get { return _fullOpGuid; } }
        public Guid FarmId { get { return _farmId; } }

        public string BackupSetDirectoryName
        {
            get;
            set;
        }
        
        public string BackupSetDirectory
        {
            get;
            set;
        }

        // Last LSN in backup
        public decimal LSNInfo
        {
            get;
            set;
        }

        public VssBackupType VssBackupTypeToDo
        {
            get;
            set;
        }

        public string BackupStamp { get; set; }

        public BackupEscalationInfo BackupEscalationData { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Both Guids are stored as given with no check, so Guid.Empty is accepted. They cannot
        /// change afterwards because the backing fields are readonly.
        /// </summary>
        public FullBackupSet(Guid lastFullOperationGuid, Guid farmId)
        {
            _fullOpGuid = lastFullOperationGuid;
            _farmId = farmId;
        }

        #endregion
    }
}
