/*
 * Keeps content types in a plain List together with a dictionary keyed by ContentTypeId, so
 * callers can look one up by id string and can sort the list by parent id length. Add, Clear and
 * Remove hide the List members rather than override them, so the dictionary stays in step only
 * when they are called through this type.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBContentTypeList
        : List<InternalPBContentType>
    {
        private readonly Dictionary<String, InternalPBContentType> indexedByContentTypeId;

        public InternalPBContentType this[String contentTypeId]
        {
            // Throws KeyNotFoundException when no added item has that ContentTypeId.
            get { return indexedByContentTypeId[contentTypeId]; }
        }

        public new void Add(InternalPBContentType item)
        {
            base.Add(item);
            // A second item with the same ContentTypeId makes Dictionary.Add throw
            // ArgumentException.
            this.indexedByContentTypeId.Add(item.ContentTypeId, item);
        }

        public new void Clear()
        {
            base.Clear();
            this.indexedByContentTypeId.Clear();
        }

        public Boolean ContainsKey(String contentTypeId)
        {
            return this.indexedByContentTypeId.ContainsKey(contentTypeId);
        }

        public new Boolean Remove(InternalPBContentType item)
        {
            if (this.indexedByContentTypeId.ContainsKey(item.ContentTypeId))
            {
                this.indexedByContentTypeId.Remove(item.ContentTypeId);
            }
            // The list's own result is returned, so false means the item was not in the list.
            return base.Remove(item);
        }

        internal InternalPBContentTypeList()
        {
            this.indexedByContentTypeId = new Dictionary<String, InternalPBContentType>();
        }

        internal InternalPBContentTypeList(Int32 capacity)
            : base(capacity)
        {
            this.indexedByContentTypeId = new Dictionary<String, InternalPBContentType>(capacity);
        }

        /// <summary>
        /// Sorts the items in the list in hierarchical order (based on parent id string lengths)
        /// </summary>
        internal void SortIntoHierarchicalOrder()
        {
            base.Sort(
                delegate(InternalPBContentType x, InternalPBContentType y)
                {
                    // Orders by parent id length only, shortest first: a parent id of length 4
                    // sorts before one of length 6. List.Sort is unstable, so items of equal
                    // length may change their relative order.
                    return x.ParentContentTypeId.Length.CompareTo(y.ParentContentTypeId.Length);
                }
            );
        }
    }
}
