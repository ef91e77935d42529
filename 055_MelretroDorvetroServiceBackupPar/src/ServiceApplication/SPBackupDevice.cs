/*
 * Creates a backup device of a type found at run time by invoking its one-string constructor with
 * the target directory, then exposes the created object and its public Location property.
 */
using System;
using System.Reflection;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal class SPBackupDevice : UnmangedObject
    {
        private readonly object m_SPBackupDevice;

        public SPBackupDevice(string directory, Type deviceType)
        {
            var ctr = deviceType.GetConstructor(new[] { typeof(string) });
            m_SPBackupDevice = ctr.Invoke(new object[] { directory });
        }

        internal override object Instance
        {
            get { return m_SPBackupDevice; }
        }

        internal string Location
        {
            get { return (string)GetProperty("Location", m_SPBackupDevice, BindingFlags.Instance | BindingFlags.Public); }
        }
    }
}
