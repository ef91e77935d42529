// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public class SPFileCollection : List<SPFile>
    {
        private readonly SPList m_list;

        internal SPFileCollection(SPList list)
        {
            m_list = list;
        }

        /// <summary>Adds the document and its list item; an existing name is replaced only with overwrite.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            SPFile existing = Find(f => string.Equals(f.Name, urlOfFile, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                if (!overwrite)
                    throw new SPException(string.Format("A file with the name {0} already exists.", urlOfFile));
                existing.SaveBinary(file);
                return existing;
            }
            SPFile added = new SPFile(urlOfFile, (byte[])file.Clone());
            SPListItem item = m_list.Items.Add();
            item.File = added;
            added.Item = item;
            item.Update();
            Add(added);
            return added;
        }
    }
}
