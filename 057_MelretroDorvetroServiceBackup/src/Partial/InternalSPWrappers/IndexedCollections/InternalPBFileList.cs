/*
 * Keeps a list of InternalPBFile objects alongside a dictionary keyed by each file's
 * WebRelativeUrl, so a file can be found by URL without scanning the list. Add, Remove, RemoveAt
 * and Clear each update both the base list and the dictionary. The string indexer and ContainsKey
 * read only the dictionary.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable]
    internal sealed class InternalPBFileList : InternalPBSerializedObjectList<InternalPBFile>
    {
        #region Fields

        /// <summary>
        /// Maps WebRelativeUrl to the same instance held in the base list, using the default
        /// ordinal, case-sensitive string comparison.
        /// </summary>
        private readonly Dictionary<string, InternalPBFile> _indexedByUrl;

        #endregion Fields

        #region Properties

        /// <summary>
        /// A URL that was never added throws KeyNotFoundException.
        /// </summary>
        public InternalPBFile this[string url]
        {
            get { return _indexedByUrl[url]; }
        }

        #endregion Properties

        #region Methods

        public void Add(InternalPBFile item)
        {
            base.Add(item);
            // Dictionary.Add throws ArgumentException when another file already has this
            // WebRelativeUrl, so URLs must be unique within the list.
            _indexedByUrl.Add(item.WebRelativeUrl, item);
        }

        public override void Clear()
        {
            base.Clear();
            _indexedByUrl.Clear();
        }

        public bool ContainsKey(string url)
        {
            return _indexedByUrl.ContainsKey(url);
        }

        public bool Remove(InternalPBFile item)
        {
            if (_indexedByUrl.ContainsKey(item.WebRelativeUrl))
            {
                _indexedByUrl.Remove(item.WebRelativeUrl);
            }
            return base.Remove(item);
        }

        public override void RemoveAt(int index)
        {
            // A null slot is left in place, and nothing is removed from either store.
            if (List[index] != null)
            {
                _indexedByUrl.Remove(((InternalPBFile)List[index]).WebRelativeUrl);
                base.RemoveAt(index);
            }
        }

        #endregion Methods

        #region Constructors

        internal InternalPBFileList()
        {
            _indexedByUrl = new Dictionary<string, InternalPBFile>();
        }

        internal InternalPBFileList(int count) : base(count)
        {
            _indexedByUrl = new Dictionary<string, InternalPBFile>(count);
        }

        #endregion Constructors
    }
}
