/*
 * Holds an object returned by the history collection lookup and reads its non-public History
 * property as a history list. Instance throws NotSupportedException, so this wrapper cannot be
 * used where an inner object is needed.
 */
using System;
using System.Reflection;
using Microsoft.SharePoint.Administration.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal class SPBackupRestoreHistory : UnmangedObject
    {
        private readonly object m_Instance;

        public SPBackupRestoreHistory(object instance)
        {
            m_Instance = instance;
        }

        internal override object Instance
        {
            get { throw new NotSupportedException(); }
        }

        public SPBackupRestoreHistoryList History
        {
            get { return (SPBackupRestoreHistoryList)GetProperty("History", m_Instance, BindingFlags.Instance | BindingFlags.NonPublic); }
        }
    }
}
