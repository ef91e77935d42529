using System;
using System.Runtime.Serialization;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Partial;

namespace Melretro.Dorvetro.Shared.Partial 
{
    /// <summary>
    /// Represents a list of <see cref="PartialBackupSet"/> objects.
    /// </summary>
	[Serializable]
    [DataContract]
    public sealed class PartialBackupSetList : BackupSetList<PartialBackupSet>
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of <see cref="PartialBackupSetList"/>.
        /// </summary>
        public PartialBackupSetList() : base() { }

        /// <summary>
        /// Initializes a new instance of <see cref="PartialBackupSetList"/>.
        /// </summary>
        /// <param name="count">
        /// The number of backup sets that this <see cref="PartialBackupSetList"/> should initial;
        /// this number of backup sets will be created, so the initial value to pass for an empty backup set list
        /// would be 0.
        /// </param>
        public PartialBackupSetList(int count) : base(count) { }
        #endregion
    }
}
