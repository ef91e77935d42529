/*
 * Wraps the Children collection of a backup tree node so it can be enumerated, cleared and
 * refilled. Add and GetEnumerator call the collection directly, while Clear invokes its non-public
 * Clear method by name.
 */
using System.Collections;
using System.Reflection;
using Microsoft.SharePoint.Administration.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal class SPObjectCollection : UnmangedObject
    {
        private readonly SPBackupRestoreObjectCollection m_SPObjectCollectionInstance;

        public SPObjectCollection(SPBackupRestoreObject spObject)
        {
            m_SPObjectCollectionInstance = spObject.Children;
        }        

        public void Clear()
        {
            CallMethod("Clear", m_SPObjectCollectionInstance, new object[0], BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public void Add(SPBackupRestoreObject component)
        {
            m_SPObjectCollectionInstance.Add(component);
        }

        public IEnumerator GetEnumerator()
        {
            return m_SPObjectCollectionInstance.GetEnumerator();
        }

        internal override object Instance
        {
            get { return m_SPObjectCollectionInstance; }
        }
    }
}
