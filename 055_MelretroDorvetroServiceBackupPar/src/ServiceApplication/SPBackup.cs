/*
 * Wraps the internal backup operation held by a SharePoint backup/restore console object and
 * reaches its non-public members by name through the reflection helpers of UnmangedObject. The
 * constructor reads the console object's non-public BackupRestore property and passes it to
 * SPOperation, whose Instance then backs every call here. Each override forwards one backup phase,
 * which callers run as prepare, backup and complete.
 */
using System.Reflection;
using Microsoft.SharePoint.Administration.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal class SPBackup : SPOperation
    {
        public SPBackup(SPBackupRestoreConsoleObject restore) :
            base(GetProperty("BackupRestore", restore, BindingFlags.Instance | BindingFlags.NonPublic))
        {
        }

        public SPBackupRestoreObject BackupRoot
        {
            set
            {
                // The private field is written directly, and there is no getter, so the root can
                // only be assigned.
                SetField("m_BackupRoot", Instance, value, BindingFlags.Instance | BindingFlags.NonPublic);
            }
        }

        public override void OnPreOperation()
        {
            CallMethod("OnPrepareBackup", Instance, new object[0], BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public override void OnOperation()
        {
            CallMethod("OnBackup", Instance, new object[0], BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public override void OnPostOperation()
        {
            CallMethod("OnBackupComplete", Instance, new object[0], BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public void ConvertBackupTreeToBackupList()
        {
            CallMethod("ConvertBackupTreeToBackupList", Instance, new object[0], BindingFlags.Instance | BindingFlags.NonPublic);
        }

        internal void SetBackupDevice(SPBackupDevice device)
        {
            // Passes the device's inner object, not the wrapper, because the target method takes
            // the SharePoint device type.
            CallMethod("SetBackupDevice", Instance, new[] { device.Instance }, BindingFlags.Instance | BindingFlags.NonPublic);
        }
    }
}
