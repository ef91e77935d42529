/*
 * Describes one historical version of a SharePoint file for backup: its URL, property table,
 * version label and check-in comment, plus the archive-facing members required by
 * IArchivableObject. The file content is not stored in this object. The archiving code sets
 * FileCoordinates and Length, and GetFileBinaryStream hands this object to CompressedFileHelper to
 * get its data from the decompression stream.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    public sealed class InternalPBFileVersion : IArchivableObject
    {
        #region Properties

        internal String WebRelativeUrl
        {
            get;
            private set;
        }

        internal Hashtable Properties
        {
            get;
            private set;
        }

        internal String VersionLabel
        {
            get;
            private set;
        }
        internal String CheckInComment
        {
            get;
            private set;
        }

        //For IArchivableObject
        public CompressedObjectCoordinates FileCoordinates
        {
            get;
            set;
        }
        public Int64 Length
        {
            get;
            set;
        }
        public String Name
        {
            get;
            set;
        }
        #endregion

        public InternalPBFileVersion(UpgradeInternalPBFileVersion fileVersion)
        {
            WebRelativeUrl = fileVersion.WebRelativeUrl;
            Properties = fileVersion.Properties;
            VersionLabel = fileVersion.VersionLabel;
            CheckInComment = fileVersion.CheckInComment;
            Name = fileVersion.Name;
        }

        internal InternalPBFileVersion(SPFileVersion fileVersion)
        {
            WebRelativeUrl = fileVersion.Url;
            Properties = fileVersion.Properties;
            VersionLabel = fileVersion.VersionLabel;
            CheckInComment = fileVersion.CheckInComment;
            // Example: version 2.0 of Report.docx gets the Name "Report.docx (version label 2.0)".
            // The upgrade constructor instead takes Name as supplied.
            Name = String.Format("{0} (version label {1})", fileVersion.File.Name, fileVersion.VersionLabel);
        }

        //For IArchivableObject
        public Stream GetFileBinaryStream(DecompressionInputStream fileDataStream)
        {
            // The result depends on the coordinates held by this object, so FileCoordinates must
            // be set before this is called.
            return CompressedFileHelper.GetObjectOrDataStream(this, fileDataStream);
        }
    }
}
