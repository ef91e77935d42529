/*
 * Holds list item locators in the Guid-indexed base and in a dictionary keyed by OrdinalId;
 * lookups by web relative url scan the list instead. Add, Clear, Remove and RemoveAt keep the
 * ordinal map, the Guid map and the list in step. For locators read from a catalog, Initialize
 * fills the ordinal map from the list, and the caller assigns Engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBListItemLocatorList
        : InternalPBSerializedObjectList<InternalPBListItemLocator>
    {
        private readonly Dictionary<Int32, InternalPBListItemLocator> indexedByOrdinalId;

        /// <summary>
        /// Marked NonSerialized, so a deserialized list has a null engine until one is assigned.
        /// </summary>
        [NonSerialized]
        private PartialEngineBase engine;

        /// <summary>The engine (restore) working with the locators read from a catalog.</summary>
        internal PartialEngineBase Engine
        {
            get { return engine; }
            set { engine = value; }
        }

        /// <summary>
        ///     Makes the locators read from a catalog ready for use: the ordinal id index holds every locator.
        /// </summary>
        internal void Initialize()
        {
            foreach (InternalPBListItemLocator item in this)
            {
                // Uses the indexer rather than Add, so an entry that is already present is
                // overwritten instead of throwing. If two locators share an OrdinalId, the later
                // one wins.
                this.indexedByOrdinalId[item.OrdinalId] = item;
            }
        }

        public InternalPBListItemLocator this[Int32 id]
        {
            get { return indexedByOrdinalId[id]; }
            // Setting replaces only the ordinal map entry, not the list item.
            set { indexedByOrdinalId[id] = value; }
        }

        /// <summary>Finds an item by its web relative url.</summary>
        public InternalPBListItemLocator this[String webRelativeUrl]
        {
            // Returns the first match in list order, or null when nothing matches. Urls are
            // compared exactly and case-sensitively.
            get { return List.Cast<InternalPBListItemLocator>().FirstOrDefault(item => item.WebRelativeUrl == webRelativeUrl); }
        }

        public Boolean ContainsKey(String webRelativeUrl)
        {
            return this[webRelativeUrl] != null;
        }

        public void Add(InternalPBListItemLocator item)
        {
            base.Add(item);
            // base.Add indexes the item by Guid first, and then a repeated OrdinalId makes
            // Dictionary.Add throw ArgumentException.
            this.indexedByOrdinalId.Add(item.OrdinalId, item);
        }

        public override void Clear()
        {
            base.Clear();
            this.indexedByOrdinalId.Clear();
        }

        public Boolean ContainsKey(Int32 id)
        {
            // Unlike the string overload, this is a dictionary lookup and does not scan the list.
            return this.indexedByOrdinalId.ContainsKey(id);
        }

        public Boolean Remove(InternalPBListItemLocator item)
        {
            if (this.indexedByOrdinalId.ContainsKey(item.OrdinalId))
            {
                this.indexedByOrdinalId.Remove(item.OrdinalId);
            }
            return base.Remove(item);
        }

        public override void RemoveAt(Int32 index)
        {
            if (base.List[index] != null)
            {
                this.indexedByOrdinalId.Remove(((InternalPBListItemLocator)base.List[index]).OrdinalId);
                base.RemoveAt(index);
            }
        }

        internal InternalPBListItemLocatorList()
        {
            this.indexedByOrdinalId = new Dictionary<Int32, InternalPBListItemLocator>();
        }

        internal InternalPBListItemLocatorList(Int32 count)
            : base(count)
        {
            this.indexedByOrdinalId = new Dictionary<Int32, InternalPBListItemLocator>(count);
        }

    }
}
