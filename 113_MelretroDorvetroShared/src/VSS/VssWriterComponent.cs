/*
 * A writer-backed component. On top of the common VssComponent data it adds a writer id, component
 * type, logical path, dependencies, partial files, a backup stamp, a third-party flag and an
 * optional LSN. The writer id and component type are fixed at construction, and the two lists are
 * created once and filled in place. The static helper strips this machine's name suffix from a
 * component name.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.Helpers;

namespace Melretro.Dorvetro.Shared.VSS
{
    [Serializable]
    public sealed class VssWriterComponent : VssComponent
    {
        private string logicalPath;
        private readonly Guid writerId;
        private readonly VssComponentType componentType;

        private readonly IList<VssWriterComponentDependency> dependencies = new List<VssWriterComponentDependency>();

        public IList<VssWriterComponentDependency> Dependencies
        {
            get { return dependencies; }
        }

        public Guid WriterId
        {
            get { return writerId; }
        }

        public string LogicalPath
        {
            get { return logicalPath; }
            // The setter ignores null and keeps the current path, but the constructor stores
            // whatever it is given, including null.
            set
            {
                if (value != null)
                    logicalPath = value;
            }
        }

        public VssComponentType ComponentType
        {
            get { return componentType; }
        }
        
        private string backupStamp;
        public string BackupStamp
        {
            get { return backupStamp; }
            set { backupStamp = value; }
        }
        
        private readonly IList<PartialFileInfo> partialFiles = new List<PartialFileInfo>();
        public IList<PartialFileInfo> PartialFiles
        {
            get { return partialFiles; }
        }

        private bool isThirdParty;
        
        public bool IsThirdParty
        {
            get { return isThirdParty; }
            set { isThirdParty = value; }
        }

        /// <summary>
        /// Stays null until a value is set.
        /// </summary>
        private decimal? _lsn;
        public decimal? Lsn
        {
            get { return _lsn; }
            set { _lsn = value; }
        } 

        public VssWriterComponent(string logicalPath, Guid writerId, string name, string description,
                                  VssComponentType componentType, bool selectableForBackup, bool selectableForRestore, bool isThirdParty = false)
            : base(name, description, selectableForBackup, selectableForRestore)
        {
            this.logicalPath = logicalPath;
            this.writerId = writerId;
            this.componentType = componentType;
            this.isThirdParty = isThirdParty;
        }

        public static string RemoveMachineNameFromComponentName(string componentName)
        {
            // Example: machine "srv1" gives the suffix "_SRV1", and "Content_SRV1" becomes
            // "Content". The suffix uses the upper-cased machine name, so a lower-case suffix is
            // left in place.
            var machineName = String.Format("_{0}", Environment.MachineName.ToUpper());
            if (componentName.EndsWith(machineName))
            {
                // Only the trailing suffix is cut, so "A_SRV1_SRV1" becomes "A_SRV1".
                return componentName.Remove(componentName.Length - machineName.Length);
            }
            return componentName;
        }
    }
}
