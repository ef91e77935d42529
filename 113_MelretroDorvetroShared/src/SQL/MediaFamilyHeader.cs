/*
 * Describes one media volume of a database backup: its family id, how many volumes the family has,
 * this volume's position, and a path. Id, count and sequence are fixed at construction, while
 * BackupPath can change later. BackupSetBuilder uses Id as the outermost key when it groups
 * volumes into one backup set.
 */
using System;

namespace Melretro.Dorvetro.Shared.SQL
{
    /// <summary>Represents a header for individual backup media volume.</summary>
    [Serializable]
    public class MediaFamilyHeader
    {
        private readonly String _id;
        ///<summary>Gets unique identifier of the media family.</summary>
        public String Id
        {
            get
            {
                return _id;
            }
        }

        /// <summary>
        /// Stored as given; no check ties it to FamilySequence.
        /// </summary>
        private readonly Int32 _familyCount;
        ///<summary>Gets total media family count.</summary>
        public Int32 FamilyCount
        {
            get
            {
                return _familyCount;
            }
        }

        private readonly Int32 _familySequence;
        ///<summary>Gets media family positional value.</summary>
        public Int32 FamilySequence
        {
            get
            {
                return _familySequence;
            }
        }

        /// <summary>
        /// The only writable field, so the path can be filled in after the header is built.
        /// </summary>
        private String _backupPath;
        ///<summary>Gets full path to the media (if available), otherwise a general description.
        ///Backup path is set only for the first volume and does not change for the rest of the media family.</summary>
        public String BackupPath
        {
            get
            {
                return _backupPath;
            }
            set
            {
                _backupPath = value;
            }
        }

        /// <summary>Initializes new instance of MediaFamilyHeader class with provided media family details.</summary>
        /// <param name="id">Unique media family identifier.</param>
        /// <param name="familyCount">Total media family count.</param>
        /// <param name="familySequence">Media family positional value.</param>
        /// <param name="backupPath">Full path to the backup media against which the backup was taken.</param>
        public MediaFamilyHeader(String id, Int32 familyCount, Int32 familySequence, String backupPath = "")
        {
            _id = id;
            _familyCount = familyCount;
            _familySequence = familySequence;
            // When the caller omits backupPath it defaults to an empty string rather than null.
            _backupPath = backupPath;
        }
    }
}
