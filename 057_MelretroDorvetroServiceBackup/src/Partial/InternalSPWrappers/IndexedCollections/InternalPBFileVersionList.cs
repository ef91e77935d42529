/*
 * Indexes file versions by VersionLabel directly on top of the indexed list base, with no Guid
 * map. Add, Remove, RemoveAt and Clear override the base members, so the label map stays in step
 * even when the list is used through a base reference.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBFileVersionList
        : InternalPBIndexedList<InternalPBFileVersion>
    {
        private readonly Dictionary<String, InternalPBFileVersion> indexedByVersionLabel;

        internal InternalPBFileVersionList()
        {
            this.indexedByVersionLabel = new Dictionary<String, InternalPBFileVersion>();
        }

        internal InternalPBFileVersionList(Int32 count)
            : base(count)
        {
            this.indexedByVersionLabel = new Dictionary<String, InternalPBFileVersion>(count);
        }

        public InternalPBFileVersion this[String versionLabel]
        {
            get { return indexedByVersionLabel[versionLabel]; }
            // Assigning changes only the label map; the list keeps whatever item it already held.
            set { indexedByVersionLabel[versionLabel] = value; }
        }

        public override void Add(InternalPBFileVersion item)
        {
            base.Add(item);
            // A repeated VersionLabel makes Dictionary.Add throw ArgumentException.
            indexedByVersionLabel.Add(item.VersionLabel, item);
        }

        public override void Clear()
        {
            this.indexedByVersionLabel.Clear();
            base.Clear();
        }

        public override Boolean Remove(InternalPBFileVersion item)
        {
            // Dictionary.Remove returns false for an absent label instead of throwing, so no
            // ContainsKey check is needed.
            this.indexedByVersionLabel.Remove(item.VersionLabel);
            return base.Remove(item);
        }

        public override void RemoveAt(Int32 index)
        {
            this.indexedByVersionLabel.Remove(base.List[index].VersionLabel);
            base.RemoveAt(index);
        }
    }
}
