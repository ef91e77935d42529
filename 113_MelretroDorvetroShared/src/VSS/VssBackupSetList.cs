/*
 * A typed list of VssBackupSet items. Both constructors only forward to BackupSetList, and the
 * second one passes count through.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared.VSS
{
    [Serializable]
    [DataContract]
    public sealed class VssBackupSetList : BackupSetList<VssBackupSet>
    {
        public VssBackupSetList()
        {
        }

        public VssBackupSetList(int count) : base(count)
        {
        }
    }
}
