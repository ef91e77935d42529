/*
 * Extends the base file header with the VSS writer id and component name of the file's owner. The
 * base constructor receives the upper-cased machine name and the executing assembly's name. Marked
 * serializable so the header can go through binary serialization.
 */
using System;
using System.Reflection;

namespace Melretro.Dorvetro.Service.Backup.VSS.File
{
    [Serializable]
    public sealed class VssFileHeader : IO.File.FileHeader
    {
        private readonly Guid writerId;
        private readonly string componentName;

        public Guid WriterId
        {
            get { return writerId; } 
        }
        
        public string ComponentName
        {
            get { return componentName; }
        }

        public VssFileHeader(string sourceDirectory, string sourceFilename, Guid writerId, string componentName, bool isPartialFile) 
            : base(Environment.MachineName.ToUpper(), sourceDirectory, sourceFilename, Assembly.GetExecutingAssembly().GetName().Name, isPartialFile)
        {
            this.writerId = writerId;
            this.componentName = componentName;
        }
    }
}
