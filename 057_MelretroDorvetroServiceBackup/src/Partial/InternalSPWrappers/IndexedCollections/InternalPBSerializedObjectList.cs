/*
 * Generic base for lists of serialized objects. The underlying list stores items as
 * InternalPBSerializedObject, while a dictionary keyed by Id holds them typed as T. The hidden
 * integer indexer and enumerator cast items back to T. Add, Clear, Remove and RemoveAt keep the
 * Guid map in step with the list, and derived lists that add their own keys call into them.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal abstract class InternalPBSerializedObjectList<T>
        : InternalPBIndexedList<InternalPBSerializedObject>
        where T : InternalPBSerializedObject
    {
        private readonly Dictionary<Guid, T> indexedById;

        public T this[Guid id]
        {
            get { return indexedById[id]; }
        }

        public new T this[Int32 index]
        {
            // Hides the base indexer so it returns T; the cast throws InvalidCastException if the
            // slot holds another serialized object type.
            get { return (T)base[index]; }
        }

        /// <summary>Enumerates the items as <typeparamref name="T"/>.</summary>
        public new IEnumerator<T> GetEnumerator()
        {
            // Walks the stored list lazily and casts each element, so foreach over a derived list
            // yields T.
            foreach (InternalPBSerializedObject item in List)
                yield return (T)item;
        }

        public void Add(T item)
        {
            base.Add(item);
            // base.Add stores the item first, and then a repeated Id makes Dictionary.Add throw
            // ArgumentException.
            this.indexedById.Add(item.Id, item);
        }

        public override void Clear()
        {
            base.Clear();
            this.indexedById.Clear();
        }

        public Boolean ContainsKey(Guid id)
        {
            return this.indexedById.ContainsKey(id);
        }

        public Boolean Remove(T item)
        {
            if (this.indexedById.ContainsKey(item.Id))
            {
                this.indexedById.Remove(item.Id);
            }
            return base.Remove(item);
        }

        public override void RemoveAt(Int32 index)
        {
            if (base.List[index] != null)
            {
                this.indexedById.Remove(base.List[index].Id);
                base.RemoveAt(index);
            }
        }

        internal InternalPBSerializedObjectList()
        {
            this.indexedById = new Dictionary<Guid, T>();
        }

        internal InternalPBSerializedObjectList(Int32 count)
            : base(count)
        {
            this.indexedById = new Dictionary<Guid, T>(count);
        }
    }
}
