// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public class SPFile
    {
        private byte[] m_content;

        internal SPFile(string name, byte[] content)
        {
            Name = name;
            m_content = content;
        }

        public string Name { get; private set; }
        public SPListItem Item { get; internal set; }

        public long Length
        {
            get { return m_content.LongLength; }
        }

        public byte[] OpenBinary()
        {
            return (byte[])m_content.Clone();
        }

        public void SaveBinary(byte[] content)
        {
            m_content = (byte[])content.Clone();
        }
    }
}
