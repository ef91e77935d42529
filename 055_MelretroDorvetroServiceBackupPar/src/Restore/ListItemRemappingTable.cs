using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    /// <summary>
    /// Where a restore put each backed-up list item: the item's id in the backup set maps to the item it became
    /// (or was matched with) in the target list.
    /// </summary>
    internal sealed class ListItemRemappingTable
    {
        private readonly Dictionary<Guid, ListItemRemappingEntry> entries = new Dictionary<Guid, ListItemRemappingEntry>();

        /// <summary>Adds the entry, replacing one for the same backed-up item.</summary>
        internal void Add(ListItemRemappingEntry entry)
        {
            lock (entries)
                entries[entry.OldGuid] = entry;
        }

        internal bool ContainsGuid(Guid oldGuid)
        {
            lock (entries)
                return entries.ContainsKey(oldGuid);
        }

        /// <summary>The entry of the backed-up item, or null.</summary>
        internal ListItemRemappingEntry FindEntry(Guid oldGuid)
        {
            ListItemRemappingEntry entry;
            lock (entries)
                return entries.TryGetValue(oldGuid, out entry) ? entry : null;
        }
    }

    /// <summary>One backed-up list item and the list item it became in the target list.</summary>
    internal sealed class ListItemRemappingEntry
    {
        internal ListItemRemappingEntry(Guid listId, int oldId, int newId, Guid oldGuid, Guid newGuid, bool newlyCreated)
        {
            ListId = listId;
            OldId = oldId;
            NewId = newId;
            OldGuid = oldGuid;
            NewGuid = newGuid;
            NewlyCreated = newlyCreated;
        }

        internal Guid ListId { get; private set; }
        internal int OldId { get; private set; }
        internal int NewId { get; private set; }
        internal Guid OldGuid { get; private set; }
        /// <summary>The unique id of the list item in the target list.</summary>
        internal Guid NewGuid { get; private set; }
        /// <summary>True when the restore created the item, false when it matched an existing one.</summary>
        internal bool NewlyCreated { get; private set; }
    }
}
