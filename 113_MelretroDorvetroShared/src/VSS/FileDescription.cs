/*
 * One file entry of a component: a folder path, a file specification and whether subfolders are
 * included, plus a settable backup subdirectory. Environment variables in the path are expanded
 * once when the object is built, so a serialized instance keeps the values of the machine that
 * built it.
 */
using System;

namespace Melretro.Dorvetro.Shared.VSS
{
    [Serializable]
    public sealed class FileDescription
    {
        private readonly string fileSpecification;
        private readonly string path;
        private readonly bool isRecursive;
        private string componentBackupSubdirectory;

        public string FileSpecification
        {
            get { return fileSpecification; }
        }

        public string Path
        {
            get { return path; }
        }

        public bool IsRecursive
        {
            get { return isRecursive; }
        }

        public string ComponentBackupSubdirectory
        {
            get { return componentBackupSubdirectory; }
            set { componentBackupSubdirectory = value; }
        }

        public FileDescription(string path, string fileSpecification, bool isRecursive)
        {
            // A null path throws ArgumentNullException here.
            this.path = Environment.ExpandEnvironmentVariables(path);
            this.fileSpecification = fileSpecification;
            this.isRecursive = isRecursive;
        }
    }
}
