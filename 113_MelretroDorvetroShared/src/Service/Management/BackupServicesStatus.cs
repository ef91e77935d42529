/*
 * Immutable snapshot of backup service health. It holds the primary server's name, the primary
 * backup server's ServerStatus, and a two-level map from a Guid to ServerStatus entries keyed by
 * name. The constructor stores all three as given and the getters only read them. The dictionary
 * is kept by reference, so later changes the caller makes to it remain visible here.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class BackupServicesStatus
    {
        private readonly IDictionary<Guid, IDictionary<string, ServerStatus>> _ServicesStatus;
        private readonly ServerStatus _PrimaryBackupServerStatus;
        private readonly string _PrimaryServerName;

        public IDictionary<Guid, IDictionary<string, ServerStatus>> ServicesStatus
        {
            get { return _ServicesStatus; }
        }

        public ServerStatus PrimaryBackupServerStatus
        {
            get { return _PrimaryBackupServerStatus; }
        }

        public string PrimaryServerName
        {
            get { return _PrimaryServerName; }
        }

        public BackupServicesStatus(string primaryServerName, ServerStatus primaryBackupServerStatus, IDictionary<Guid, IDictionary<string, ServerStatus> > servicesStatus)
        {
            _PrimaryServerName = primaryServerName;
            _ServicesStatus = servicesStatus;
            _PrimaryBackupServerStatus = primaryBackupServerStatus;
        }
    }
}
