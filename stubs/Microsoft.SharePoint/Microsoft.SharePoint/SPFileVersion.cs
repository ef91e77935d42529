// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections;
using System.IO;

namespace Microsoft.SharePoint
{
    /// <summary>An earlier version of a file: its content, label and property bag as they were.</summary>
    public class SPFileVersion
    {
        private readonly byte[] m_content;

        internal SPFileVersion(SPFile file, int id, string versionLabel, byte[] content, string checkInComment, DateTime created, Hashtable properties)
        {
            File = file;
            ID = id;
            VersionLabel = versionLabel;
            m_content = content;
            CheckInComment = checkInComment;
            Created = created;
            Properties = properties;
        }

        public SPFile File { get; private set; }
        public int ID { get; private set; }
        public string VersionLabel { get; private set; }
        public string CheckInComment { get; private set; }
        public DateTime Created { get; private set; }
        public Hashtable Properties { get; private set; }
        public long Size { get { return m_content.LongLength; } }
        public bool IsCurrentVersion { get { return false; } }

        /// <summary>Web-relative: "_vti_history/&lt;UI version&gt;/&lt;file URL&gt;".</summary>
        public string Url
        {
            get
            {
                string[] parts = VersionLabel.Split('.');
                return "_vti_history/" + (int.Parse(parts[0]) * 512 + int.Parse(parts[1])) + "/" + File.Url;
            }
        }

        public byte[] OpenBinary() { return (byte[])m_content.Clone(); }
        public Stream OpenBinaryStream() { return new MemoryStream(OpenBinary(), false); }
    }
}
