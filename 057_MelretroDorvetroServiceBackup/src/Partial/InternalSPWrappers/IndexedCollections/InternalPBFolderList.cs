/*
 * Finds folders by web relative url with a linear scan over the inherited list rather than a
 * second dictionary. Each lookup therefore takes time in proportion to the number of folders.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBFolderList
        : InternalPBSerializedObjectList<InternalPBFolder>
    {
        /// <summary>Finds a folder by its web relative url.</summary>
        public InternalPBFolder this[String webRelativeUrl]
        {
            // Returns null when no folder matches. The match is an exact, case-sensitive string
            // comparison.
            get { return System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<InternalPBFolder>(List), folder => folder.WebRelativeUrl == webRelativeUrl); }
        }

        public Boolean ContainsKey(String webRelativeUrl)
        {
            return this[webRelativeUrl] != null;
        }

        internal InternalPBFolderList()
        {
        }

        internal InternalPBFolderList(Int32 count)
            : base(count)
        {
        }
    }
}
