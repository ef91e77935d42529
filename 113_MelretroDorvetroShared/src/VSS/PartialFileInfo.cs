/*
 * Stores one partial-file entry: file name, metadata string, folder path and range text, all fixed
 * at construction. Environment variables in the path are expanded once in the constructor, on the
 * machine that builds the object. A serialized instance therefore carries that expansion. A null
 * path throws ArgumentNullException.
 */
using System;

namespace Melretro.Dorvetro.Shared.VSS
{
    [Serializable]
    public sealed class PartialFileInfo
    {
        private readonly string fileName;
        private readonly string metadata;
        private readonly string path;
        private readonly string range;

        public string FileName
        {
            get { return fileName; }
        }

        public string Metadata
        {
            get { return metadata; }
        }

        public string Path
        {
            get { return path; }
        }

        public string Range
        {
            get { return range; }
        }

        public PartialFileInfo(string fileName, string metadata, string path, string range)
        {
            this.fileName = fileName;
            this.metadata = metadata;
            this.path = Environment.ExpandEnvironmentVariables(path);
            this.range = range;
        }
    }
}
