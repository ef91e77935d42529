/*
 * Get calls the non-public static Get method of the given type with the directory and wraps the
 * result in SPBackupRestoreHistory. The private constructor prevents instances, and Instance
 * throws.
 */
using System;
using System.Reflection;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal class SPBackupRestoreHistoryCollection : UnmangedObject
    {
        private SPBackupRestoreHistoryCollection() { }

        public static SPBackupRestoreHistory Get(Type type, string directory)
        {
            return new SPBackupRestoreHistory(CallStaticMethod(type, "Get", new object[] { directory }, BindingFlags.Static | BindingFlags.NonPublic));
        }
    
        internal override object Instance
        {
            get { throw new NotSupportedException(); }
        }
    }
}
