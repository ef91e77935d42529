/*
 * A component not tied to a writer. It carries its own list of dependencies on other components
 * and a string-keyed map of last write times. Both collections are created with the object and
 * returned by reference, so callers fill them in place.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.VSS
{
    [Serializable]
    public class VssNonWriterComponent : VssComponent
    {
        private readonly IList<VssNonWriterComponentDependency> dependencies = new List<VssNonWriterComponentDependency>();
        public IList<VssNonWriterComponentDependency> Dependencies
        {
            get { return dependencies; }
        }
        private readonly Dictionary<string, DateTime> fileLastWriteTimes = new Dictionary<string, DateTime>();
        public Dictionary<string, DateTime> FileLastWriteTimes { get { return fileLastWriteTimes; } }
        /// <summary>
        /// All four values pass to VssComponent, where a null or empty description is replaced by
        /// the name.
        /// </summary>
        public VssNonWriterComponent(string name, string description, bool selectableForBackup,
                                     bool selectableForRestore)
            : base(name, description, selectableForBackup, selectableForRestore)
        {
        }
    }
}
