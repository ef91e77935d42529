/*
 * Serializable status announcing the start of a Cdb operation, carrying its GUID, start time,
 * mount type and backup set directory name.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public sealed class CdbStartOperationStatus : StartOperationStatus
    {
        private readonly CdbMountType _cdbMountType;

        public CdbMountType CDBMountType
        {
            get { return _cdbMountType; }
        }

        public CdbStartOperationStatus(Guid operationGuid, DateTime startTime, CdbMountType cdbMountType, string backupSetDirectoryName)
            : base(operationGuid, backupSetDirectoryName)
        {
            // The base constructor takes only the GUID and directory name, so the start time is
            // set afterwards on the inherited property.
            StartTime = startTime;
            _cdbMountType = cdbMountType;
        }
    }
}
