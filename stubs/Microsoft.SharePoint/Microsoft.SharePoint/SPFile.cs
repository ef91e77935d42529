// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SharePoint
{
    /// <summary>A file in a folder: its content, property bag and earlier versions (kept when the list has versioning).</summary>
    public class SPFile
    {
        private byte[] m_content;
        private int m_major;
        private int m_minor;

        internal SPFile(string name, byte[] content)
        {
            Name = name;
            m_content = content;
        }

        public string Name { get; private set; }
        public SPListItem Item { get; internal set; }

        public long Length
        {
            get { return m_content == null ? 0L : m_content.LongLength; }
        }

        /// <exception cref="SPException">The file does not exist.</exception>
        public byte[] OpenBinary()
        {
            if (m_content == null) throw new SPException(string.Format("File Not Found: {0}", Name));
            return (byte[])m_content.Clone();
        }

        /// <exception cref="SPException">The file does not exist.</exception>
        public void SaveBinary(byte[] content)
        {
            if (m_content == null) throw new SPException(string.Format("File Not Found: {0}", Name));
            KeepVersion();
            m_content = (byte[])content.Clone();
            NextVersion();
        }

        // Added for the content backup provider.
        public SPFolder ParentFolder { get; internal set; }
        public Guid UniqueId { get; } = Guid.NewGuid();
        public bool Exists { get { return m_content != null; } }
        public Hashtable Properties { get; } = new Hashtable();
        public string CheckInComment { get; private set; } = string.Empty;
        public SPCustomizedPageStatus CustomizedPageStatus { get; set; }
        public SPEventReceiverDefinitionCollection EventReceivers { get; } = new SPEventReceiverDefinitionCollection();
        public SPFileLevel Level { get; private set; } = SPFileLevel.Published;
        public SPFile.SPCheckOutStatus CheckOutStatus { get; private set; }
        public DateTime TimeCreated { get; private set; } = DateTime.UtcNow;
        public DateTime TimeLastModified { get; private set; } = DateTime.UtcNow;

        public enum SPCheckOutStatus { None = 0, ShortTerm = 1, LongTerm = 2, LongTermOffline = 3 }

        private SPFileVersionCollection m_versions;
        public SPFileVersionCollection Versions { get { return m_versions ?? (m_versions = new SPFileVersionCollection(this)); } }

        /// <summary>Web-relative URL.</summary>
        public string Url
        {
            get { return ParentFolder == null || string.IsNullOrEmpty(ParentFolder.Url) ? Name : ParentFolder.Url + "/" + Name; }
        }

        public string ServerRelativeUrl
        {
            get { return ParentFolder == null ? "/" + Name : ParentFolder.ServerRelativeUrl.TrimEnd('/') + "/" + Name; }
        }

        public bool InDocumentLibrary
        {
            get { return ParentFolder != null && ParentFolder.ContainingDocumentLibrary != Guid.Empty; }
        }

        public int MajorVersion { get { return m_major; } }
        public int MinorVersion { get { return m_minor; } }
        public int UIVersion { get { return m_major * 512 + m_minor; } }
        public string UIVersionLabel { get { return m_major + "." + m_minor; } }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(OpenBinary(), false);
        }

        public void SaveBinary(Stream file)
        {
            SaveBinary(ReadAll(file));
        }

        /// <summary>The manager of the file's (web part page's) shared web parts.</summary>
        public Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope scope)
        {
            return new Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager(this, scope);
        }

        /// <summary>Commits the file's properties; this in-memory file holds them at once.</summary>
        public void Update() { }

        public void CheckOut()
        {
            CheckOutStatus = SPCheckOutStatus.LongTerm;
            Level = SPFileLevel.Checkout;
        }

        /// <summary>Checks the file in: a new minor (or major) version, or none for an overwrite check-in.</summary>
        public void CheckIn(string comment, SPCheckinType checkinType)
        {
            CheckInComment = comment ?? string.Empty;
            CheckOutStatus = SPCheckOutStatus.None;
            if (checkinType == SPCheckinType.MajorCheckIn) Publish(comment);
            else Level = m_minor > 0 ? SPFileLevel.Draft : SPFileLevel.Published;
        }

        public void CheckIn(string comment)
        {
            CheckIn(comment, SPCheckinType.MinorCheckIn);
        }

        /// <summary>Publishes a minor version as the next major version.</summary>
        public void Publish(string comment)
        {
            CheckInComment = comment ?? string.Empty;
            if (m_minor > 0)
            {
                KeepVersion();
                m_major++;
                m_minor = 0;
            }
            Level = SPFileLevel.Published;
        }

        /// <summary>Removes the file (and its list item) from its folder.</summary>
        public void Delete()
        {
            if (Item != null) Item.Delete();
            else if (ParentFolder != null) ParentFolder.Files.Remove(this);
        }

        // Versions follow the list's settings: none kept without versioning; minor versions with minor versioning.
        private SPList List { get { return ParentFolder == null ? null : ParentFolder.List; } }

        internal void FirstVersion()
        {
            SPList list = List;
            if (list != null && list.EnableMinorVersions) { m_major = 0; m_minor = 1; Level = SPFileLevel.Draft; }
            else { m_major = 1; m_minor = 0; }
        }

        private void KeepVersion()
        {
            SPList list = List;
            if (list != null && list.EnableVersioning && m_content != null && m_major + m_minor > 0)
                Versions.Add(new SPFileVersion(this, Versions.Count + 1, UIVersionLabel, m_content, CheckInComment, TimeLastModified, new Hashtable(Properties)));
        }

        private void NextVersion()
        {
            SPList list = List;
            TimeLastModified = DateTime.UtcNow;
            if (list == null || !list.EnableVersioning) return;
            if (list.EnableMinorVersions) { m_minor++; Level = SPFileLevel.Draft; }
            else { m_major++; m_minor = 0; }
        }

        internal void Replace(byte[] content, string checkInComment)
        {
            SaveBinary(content);
            if (checkInComment != null) CheckInComment = checkInComment;
        }

        internal static byte[] ReadAll(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
