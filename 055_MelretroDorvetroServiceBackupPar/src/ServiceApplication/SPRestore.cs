/*
 * Restore counterpart of SPBackup. It wraps the same non-public BackupRestore operation of a
 * console object and maps the three phases to the restore methods. RefreshConfigCache calls a
 * non-public static method on the operation's run-time type, passing the object held by
 * SPConfigurationDatabase.
 */
using System.Reflection;
using Microsoft.SharePoint.Administration.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal class SPRestore : SPOperation
    {
        public SPRestore(SPBackupRestoreConsoleObject restore) :
            base(GetProperty("BackupRestore", restore, BindingFlags.Instance | BindingFlags.NonPublic))
        {
        }       

        public override void OnPreOperation()
        {
            CallMethod("OnPreRestore", Instance, new object[0], BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public override void OnOperation()
        {
            CallMethod("OnRestore", Instance, new object[0], BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public override void OnPostOperation()
        {
            CallMethod("OnPostRestore", Instance, new object[0], BindingFlags.Instance | BindingFlags.NonPublic);
        }

        internal void RefreshConfigCache(SPConfigurationDatabase configurationDatabase)
        {
            // Uses the instance's actual run-time type, so the static method is looked up on that
            // type rather than on a declared base.
            CallStaticMethod(Instance.GetType(), "RefreshConfigCache", new[] { configurationDatabase.Instance }, BindingFlags.Static | BindingFlags.NonPublic);
        }
    }
}
