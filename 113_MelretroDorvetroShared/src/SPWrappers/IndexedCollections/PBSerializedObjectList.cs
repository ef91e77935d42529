/*
 * Keeps items of type T in the base indexed list and mirrors them in a Guid-keyed dictionary so
 * they can be found by Id. Add, Insert, Remove, RemoveAt and Clear update both stores. When the
 * list holds items but the dictionary is empty, the Guid indexer and ContainsKey rebuild the
 * dictionary from the list first. Add, Insert and Remove hide the base methods rather than
 * override them, so calls through a base-typed reference skip the dictionary.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
    [Serializable]
    public class PBSerializedObjectList<T> : PBIndexedList<PBSerializedObject> where T : PBSerializedObject
    {
        private readonly Dictionary<Guid, T> indexedById;
        public PBSerializedObjectList()
        {
            indexedById = new Dictionary<Guid, T>();
        }

        public PBSerializedObjectList(Int32 count)
          : base(count)
        {
            indexedById = new Dictionary<Guid, T>(count);
        }

        public T this[Guid id]
        {
            get
            {
                if ((List.Count != 0) && (indexedById.Count == 0))
                {
                    BuildIndexedByIdList();
                }

                // An unknown id throws KeyNotFoundException.
                return indexedById[id];
            }
        }

        public new T this[Int32 index]
        {
            get { return (T)base[index]; }
        }

        public new void Add(T item)
        {
            // The item enters the base list before the dictionary, so a duplicate Id throws
            // ArgumentException with the item already listed.
            base.Add(item);
            indexedById.Add(item.Id, item);
        }

        public override void Clear()
        {
            base.Clear();
            indexedById.Clear();
        }

        public bool ContainsKey(Guid id)
        {
            if ((List.Count != 0) && (indexedById.Count == 0))
            {
                BuildIndexedByIdList();
            }

            return indexedById.ContainsKey(id);
        }

        private void BuildIndexedByIdList()
        {
            // Each entry is cast to T, and a duplicate Id throws; this runs only while the
            // dictionary is empty.
            for (Int32 i = 0; i < List.Count; i++)
            {
                indexedById.Add(List[i].Id, (T)List[i]);
            }
        }

        public new void Insert(Int32 index, T item)
        {
            base.Insert(index, item);
            indexedById.Add(item.Id, item);
        }

        public new Boolean Remove(T item)
        {
            if (indexedById.ContainsKey(item.Id))
            {
                indexedById.Remove(item.Id);
            }

            return base.Remove(item);
        }

        public override void RemoveAt(Int32 index)
        {
            // A null entry is left in place and nothing is removed.
            if (List[index] != null)
            {
                indexedById.Remove(List[index].Id);
                base.RemoveAt(index);
            }
        }
    }
}
