/*
 * Holds a dependency's server instance, its fixed resource name and the last chosen full backup
 * set, as a serializable base whose subclasses supply the name.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Shared.VSS
{
    [Serializable]
    public abstract class VssComponentDependency
    {
        string serverName;
        /// <summary>
        /// Assigned only in the constructor, so Name never changes, unlike ServerName.
        /// </summary>
        readonly string name;


        /// <summary>
        /// Instance of SQL Server where the dependency can be found.
        /// Format: MachineName\InstanceName or MachineName.
        /// </summary>
        public string ServerName
        {
            get { return serverName; }
            set { serverName = value; }
        }
        
        /// <summary>
        /// Name of the resource.
        /// This is the backup set name.
        /// </summary>
        public string Name
        {
            get { return name; }
        }
        /// <summary>
        ///  This property is used to store the last full backup set selected
        /// </summary>
        public FullBackupSet LastFullBackupConfig { get;  set; }
        

        /// <summary>
        /// Stores the name as given, with no check for null or empty values.
        /// </summary>
        protected VssComponentDependency(string name)
        {
            this.name = name;
        }
    }
}
