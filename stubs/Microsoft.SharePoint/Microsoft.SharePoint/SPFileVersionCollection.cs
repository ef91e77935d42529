// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>The earlier versions of a file, oldest first.</summary>
    public class SPFileVersionCollection : List<SPFileVersion>
    {
        internal SPFileVersionCollection(SPFile file)
        {
            File = file;
        }

        public SPFile File { get; private set; }

        public SPFileVersion GetVersionFromLabel(string versionLabel)
        {
            return Find(v => v.VersionLabel == versionLabel);
        }

        public SPFileVersion GetVersionFromID(int versionId)
        {
            return Find(v => v.ID == versionId);
        }

        /// <summary>Deletes the version at this index.</summary>
        public void Delete(int index)
        {
            RemoveAt(index);
        }

        public void DeleteByID(int vid)
        {
            RemoveAll(v => v.ID == vid);
        }

        public void DeleteAll()
        {
            Clear();
        }
    }
}
