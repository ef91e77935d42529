/*
 * Mirrors the serialized layout of a VSS writer component from older backup sets. With the binder
 * mapping the old type names here, that stored data can be read back, and Convert then rebuilds it
 * as a current VssWriterComponent. The class declares no constructor and most fields are readonly,
 * so their values come only from deserialization, which writes fields directly by name. Convert
 * copies the scalar fields, derives category and display name through the farm helper, and appends
 * dependencies, files and partial files to the new component.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.VSS.ExportImport;

namespace Melretro.Dorvetro.Shared.VSS.PreviousVersions
{
    [Serializable]
    public sealed class VssComponent30
    {
        #region Fields
        /// <summary>
        /// The private field names and types are the stored layout. Binary serialization matches
        /// members by these names, so renaming or retyping a field breaks its match with older
        /// data.
        /// </summary>
        private readonly string logicalPath;
        private string serverName;
        private readonly Guid writerId;
        private readonly string name;
        private readonly string description;
        private readonly VssComponentType componentType;
        private readonly bool selectableForBackup;
        private readonly bool selectableForRestore;
        private bool selected;
        private readonly IList<VssComponentDependency30> dependencies;
        private readonly IList<FileDescription> files;
        private readonly IList<PartialFileInfo> partialFiles;
        private string backupStamp;
        private long totalFileUncompressedBytes;
        #endregion

        #region Properties
        public string Name
        {
            get { return name; }
        }

        public string Description
        {
            get { return description; }
        }

        public bool SelectableForBackup
        {
            get { return selectableForBackup; }
        }

        public bool SelectableForRestore
        {
            get { return selectableForRestore; }
        }

        public IList<VssComponentDependency30> Dependencies
        {
            get { return dependencies; }
        }

        public IList<FileDescription> Files
        {
            get { return files; }
        }

        public Guid WriterId
        {
            get { return writerId; }
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }

        public string LogicalPath
        {
            get { return logicalPath; }
        }

        public string ServerName
        {
            get { return serverName;  }
            // The setter upper-cases the value, so assigning null throws. Deserialization sets the
            // field directly, so a stored value keeps its original case.
            set { serverName = value.ToUpper(); }
        }

        public VssComponentType ComponentType
        {
            get { return componentType; }
        }

        public string BackupStamp
        {
            get { return backupStamp; }
            set { backupStamp = value; }
        }


        public IList<PartialFileInfo> PartialFiles
        {
            get { return partialFiles; }
        }

        public long TotalFileUncompressedBytes
        {
            get { return totalFileUncompressedBytes; }
            set { totalFileUncompressedBytes = value; }
        }

        #endregion

        public VssWriterComponent Convert()
        {
            // The last constructor argument is passed as false. The initializer then copies the
            // stamp, server name, selection and byte total.
            var writerComponent = new VssWriterComponent(
                logicalPath,
                writerId,
                name,
                description,
                componentType,
                selectableForBackup,
                selectableForRestore,
                false)
                                      {
                                          BackupStamp = backupStamp,
                                          ServerName = serverName,
                                          Selected = selected,
                                          TotalFileUncompressedBytes = totalFileUncompressedBytes
                                      };
            // Category is set before DisplayName. Both are derived from the component after its
            // initializer has run, so they see all the copied values.
            writerComponent.Category = VssFarmComponentHelper.GetComponentCategory(writerComponent);
            writerComponent.DisplayName = VssFarmComponentHelper.GetDisplayName(writerComponent);
            // Each dependency takes the component's server name, not the server name stored with
            // the dependency.
            foreach (VssComponentDependency30 dependency in dependencies)
            {
                var writerDependency = new VssWriterComponentDependency(
                    dependency.LogicalPath,
                    dependency.WriterId,
                    dependency.Name) { ServerName = serverName };
                writerComponent.Dependencies.Add(writerDependency);
            }
            // Files and partial file records are appended unchanged, in stored order, to the
            // collections the new component exposes.
            foreach (var file in files)
                writerComponent.Files.Add(file);
            foreach (var file in partialFiles)
                writerComponent.PartialFiles.Add(file);
            return writerComponent;
        }
    }
}
