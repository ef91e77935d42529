// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SharePoint
{
    public class SPFileCollection : List<SPFile>
    {
        private readonly SPFolder m_folder;

        internal SPFileCollection(SPFolder folder)
        {
            m_folder = folder;
        }

        public SPFolder Folder { get { return m_folder; } }

        /// <summary>Adds the document and, in a list, its list item; an existing name is replaced only with overwrite.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            return Add(urlOfFile, file, null, overwrite, null);
        }

        public SPFile Add(string urlOfFile, byte[] file)
        {
            return Add(urlOfFile, file, null, false, null);
        }

        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            return Add(urlOfFile, SPFile.ReadAll(file), null, overwrite, null);
        }

        public SPFile Add(string urlOfFile, byte[] file, Hashtable properties, bool overwrite)
        {
            return Add(urlOfFile, file, properties, overwrite, null);
        }

        public SPFile Add(string urlOfFile, Stream file, Hashtable properties, bool overwrite)
        {
            return Add(urlOfFile, SPFile.ReadAll(file), properties, overwrite, null);
        }

        /// <summary>Adds the document with a check-in comment; required fields are not checked here.</summary>
        public SPFile Add(string urlOfFile, Stream file, bool overwrite, string checkInComment, bool checkRequiredFields)
        {
            return Add(urlOfFile, SPFile.ReadAll(file), null, overwrite, checkInComment ?? string.Empty);
        }

        public SPFile Add(string urlOfFile, byte[] file, bool overwrite, string checkInComment, bool checkRequiredFields)
        {
            return Add(urlOfFile, file, null, overwrite, checkInComment ?? string.Empty);
        }

        private SPFile Add(string urlOfFile, byte[] file, Hashtable properties, bool overwrite, string checkInComment)
        {
            string name = urlOfFile.Substring(urlOfFile.LastIndexOf('/') + 1);
            SPFile existing = Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                if (!overwrite)
                    throw new SPException(string.Format("A file with the name {0} already exists.", urlOfFile));
                existing.Replace(file, checkInComment);
                CopyProperties(properties, existing);
                return existing;
            }
            SPFile added = new SPFile(name, (byte[])file.Clone()) { ParentFolder = m_folder };
            added.FirstVersion();
            if (checkInComment != null) added.CheckIn(checkInComment, SPCheckinType.OverwriteCheckIn);
            CopyProperties(properties, added);
            base.Add(added);
            SPList list = m_folder.List;
            if (list != null && m_folder.HoldsItems)
            {
                SPListItem item = new SPListItem(list, m_folder, SPFileSystemObjectType.File, name);
                item.File = added;
                added.Item = item;
                item.Update();
            }
            return added;
        }

        private static void CopyProperties(Hashtable properties, SPFile file)
        {
            if (properties == null) return;
            foreach (DictionaryEntry entry in properties)
                file.Properties[entry.Key] = entry.Value;
        }

        /// <summary>The file with this name or web-relative URL.</summary>
        /// <exception cref="ArgumentException">There is no such file.</exception>
        public SPFile this[string urlOfFile]
        {
            get
            {
                string url = (urlOfFile ?? string.Empty).Trim('/');
                SPFile file = Find(f => string.Equals(f.Name, url, StringComparison.OrdinalIgnoreCase) || string.Equals(f.Url, url, StringComparison.OrdinalIgnoreCase));
                if (file == null) throw new ArgumentException(string.Format("The file {0} does not exist.", urlOfFile));
                return file;
            }
        }

        public void Delete(string urlOfFile)
        {
            this[urlOfFile].Delete();
        }
    }
}
