/*
 * Wraps one SharePoint file version as a serializable archive entry that keeps its URL, property
 * table, version label and check-in comment. One constructor reads a live SPFileVersion, and the
 * other converts an older-format upgrade object. Neither constructor sets FileCoordinates or
 * Length. The version's content is read back through CompressedFileHelper.
 */
using System;
using System.Collections;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;
using System.IO;
using IO = System.IO;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBFileVersion : IArchivableObject
    {
        internal string WebRelativeUrl { get; private set; }
        internal Hashtable Properties { get; private set; }
        internal string VersionLabel { get; private set; }
        internal string CheckInComment { get; private set; }
        #region IArchivableObject Members
        public CompressedObjectCoordinates FileCoordinates { get; set; }
        public long Length { get; set; }
        public string Name { get; set; }
        public DateTime Created { get; set; }
        #endregion IArchivableObject Members
        /// <summary>Constructor for upgrading 1.2 and 1.5 format to 2.0</summary>
        internal InternalPBFileVersion(UpgradeInternalPBFileVersion fileVersion)
        {
            WebRelativeUrl = fileVersion.WebRelativeUrl;
            Properties = fileVersion.Properties;
            VersionLabel = fileVersion.VersionLabel;
            CheckInComment = fileVersion.CheckInComment;
            // Created is not copied here, so upgraded entries keep the default DateTime value.
            Name = fileVersion.Name;
        }

        internal InternalPBFileVersion(SPFileVersion fileVersion)
        {
            WebRelativeUrl = fileVersion.Url;
            Properties = fileVersion.Properties;
            VersionLabel = fileVersion.VersionLabel;
            CheckInComment = fileVersion.CheckInComment;
            // Versions of one file are told apart by their label, for example "report.docx
            // (version label 2.0)".
            Name = String.Format("{0} (version label {1})", fileVersion.File.Name, fileVersion.VersionLabel);
            Created = fileVersion.Created;
        }

        public System.IO.Stream GetFileBinaryStream(DecompressionInputStream fileDataStream)
        {
            // The helper receives this entry itself together with the decompression stream.
            return CompressedFileHelper.GetObjectOrDataStream(this, fileDataStream);
        }
    }
}
