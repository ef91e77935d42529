/*
 * Status sent when an operation starts. It is created in the Processing state and records the
 * backup set directory name. Only subclasses can set StartTime.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Status
{
    [Serializable]
    public abstract class StartOperationStatus : OperationStatus
    {
        private DateTime startTime;
        private string backupSetDirectoryName;
        
        public DateTime StartTime
        {
            get { return startTime; }
            protected set { startTime = value; }
        }

        public string BackupSetDirectoryName
        {
            get { return backupSetDirectoryName; }
            set { backupSetDirectoryName = value; }
        }

        /// <summary>
        /// A null directory name is accepted, and the queued status passes null.
        /// </summary>
        protected StartOperationStatus() { }

        protected StartOperationStatus(Guid operationGuid, string backupSetDirectoryName) : base(operationGuid)
        {
            StatusCode = OperationStatusCode.Processing;
            this.backupSetDirectoryName = backupSetDirectoryName;
        }
    }
}
