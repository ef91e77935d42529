/*
 * Base wrapper for a SharePoint backup or restore operation object that forwards calls by name to
 * its non-public methods, fields and properties. Subclasses pass the operation object in and
 * supply the three phase methods. The shared members cover start and stop, the single item, the
 * phase field, XML output, warning counts and the backup list.
 */
using System.Collections;
using System.Reflection;
using Microsoft.SharePoint.Administration.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal abstract class SPOperation : UnmangedObject
    {
        private readonly object m_SPOperationInstance;

        public abstract void OnPreOperation();
        public abstract void OnOperation();
        public abstract void OnPostOperation();

        public SPOperation(object spOperationInstance)
        {
            m_SPOperationInstance = spOperationInstance;
        }

        internal override object Instance
        {
            get { return m_SPOperationInstance; }
        }

        public SPBackupRestorePhaseType CurrentProcess
        {
            // Writes the private m_CurrentProcess field; there is no getter.
            set { SetField("m_CurrentProcess", m_SPOperationInstance, value, BindingFlags.Instance | BindingFlags.NonPublic); }
        }

        public void Start()
        {
            CallMethod("Start", m_SPOperationInstance, null, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public void Stop()
        {            
            CallMethod("Stop", m_SPOperationInstance, new object[0], BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public void LogWarningErrorCount()
        {
            CallMethod("LogWarningErrorCount", m_SPOperationInstance, new object[0], BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public void SetOnlyItem(SPBackupRestoreObject restoreObject)
        {
            CallMethod("SetOnlyItem", m_SPOperationInstance, new object[] { restoreObject }, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public void ResetWarningErrorCount()
        {
            // Passes a new, empty Hashtable as the only argument.
            CallMethod("ResetWarningErrorCount", m_SPOperationInstance, new object[] { new Hashtable() }, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public void GenerateXml(bool forDisk)
        {
            CallMethod("GenerateXml", m_SPOperationInstance, new object[] { forDisk }, BindingFlags.Instance | BindingFlags.NonPublic);
        }        

        public IDictionary BackupList
        {
            // Read from the operation object on each access and cast to IDictionary;
            // SPBackupRequest treats its values as backup tree nodes.
            get { return (IDictionary)GetProperty("BackupList", m_SPOperationInstance, BindingFlags.Instance | BindingFlags.NonPublic); }
        }

        
    }
}
