/*
 * Read-only stored form of a dependency between VSS components in older backup sets. It has no
 * constructor, so its fields are filled only by deserialization. Convert in VssComponent30 reads
 * its path, writer id and name.
 */
using System;

namespace Melretro.Dorvetro.Shared.VSS.PreviousVersions
{
    [Serializable]
    public sealed class VssComponentDependency30
    {
        readonly string logicalPath;
        /// <summary>
        /// This value is stored but not passed on: Convert uses the parent component's server name
        /// instead.
        /// </summary>
        readonly string serverName;
        readonly Guid writerId;
        readonly string name;

        public string LogicalPath
        {
            get { return logicalPath; }
        }

        public string ServerName
        {
            get { return serverName; }
        }

        public Guid WriterId
        {
            get { return writerId; }
        }

        public string Name
        {
            get { return name; }
        }
    }
}
