/*
 * Keeps file locators in the generic Guid-indexed list and also in a dictionary keyed by
 * WebRelativeUrl, which the string indexer and ContainsKey read. Add, Clear, Remove and RemoveAt
 * update the url map and call the base, so the url map, the Guid map and the list change together.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBFileLocatorList
        : InternalPBSerializedObjectList<InternalPBFileLocator>
    {
        private readonly Dictionary<String, InternalPBFileLocator> indexedByUrl;

        public InternalPBFileLocator this[String url]
        {
            // Throws KeyNotFoundException for a url that no added locator carries. Lookups are
            // exact, case-sensitive string matches.
            get { return indexedByUrl[url]; }
        }

        public void Add(InternalPBFileLocator item)
        {
            base.Add(item);
            // A duplicate WebRelativeUrl makes Dictionary.Add throw ArgumentException.
            this.indexedByUrl.Add(item.WebRelativeUrl, item);
        }

        public override void Clear()
        {
            base.Clear();
            this.indexedByUrl.Clear();
        }

        public Boolean ContainsKey(String url)
        {
            return this.indexedByUrl.ContainsKey(url);
        }

        public Boolean Remove(InternalPBFileLocator item)
        {
            if (this.indexedByUrl.ContainsKey(item.WebRelativeUrl))
            {
                this.indexedByUrl.Remove(item.WebRelativeUrl);
            }
            return base.Remove(item);
        }

        public override void RemoveAt(Int32 index)
        {
            if (base.List[index] != null)
            {
                this.indexedByUrl.Remove(((InternalPBFileLocator)base.List[index]).WebRelativeUrl);
                base.RemoveAt(index);
            }
        }

        internal InternalPBFileLocatorList()
        {
            this.indexedByUrl = new Dictionary<String, InternalPBFileLocator>();
        }

        internal InternalPBFileLocatorList(Int32 count)
            : base(count)
        {
            // Passes count to the base and also uses it as the url map's initial capacity.
            this.indexedByUrl = new Dictionary<String, InternalPBFileLocator>(count);
        }
    }
}
