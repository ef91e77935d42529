using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBListItemLocator : InternalPBSerializedObject, IArchivableObject
    {
        /// <summary>
        ///     Ordinal Identifier of this item
        /// </summary>
        private readonly int ordinalId;

        /// <summary>
        ///     Obtains or sets the coordinates of the compressed file
        /// </summary>
        public CompressedObjectCoordinates FileCoordinates { get; set; }

        public long Length { get; set; }

        internal int OrdinalId
        {
            get { return ordinalId; }
        }

        internal string WebRelativeUrl { get; private set; }

        internal bool HasUniqueRoleAssignments { get; private set; }

        internal List<InternalPBRoleAssignment> RoleAssignments { get; private set; }

        /// <summary>
        ///     Locates an archived list item, and keeps what the lightweight catalog needs of it: its url and its permissions.
        /// </summary>
        internal InternalPBListItemLocator(InternalPBListItem listItem, CompressedObjectCoordinates fileCoordinates, long length)
            : this(listItem.Id, listItem.OrdinalId, listItem.Name, fileCoordinates, length)
        {
            DisplayName = listItem.DisplayName;
            WebRelativeUrl = listItem.WebRelativeUrl;
            HasUniqueRoleAssignments = listItem.HasUniqueRoleAssignments;
            RoleAssignments = listItem.RoleAssignments;
        }

        /// <summary>
        ///     <para>
        ///         Parameterized constructor. Initializes a new instance of the class
        ///         <see cref="InternalPBListItemLocator" />
        ///         using the specified arguments.
        ///     </para>
        /// </summary>
        /// <param name="id">Identifier of the object being handled by this instance</param>
        /// <param name="ordinalId">Ordinal Identifier of this item</param>
        /// <param name="name">Name of the file, including extensions, that this instance is managing</param>
        /// <param name="fileCoordinates">Coordinates of the compressed file inside the Point-Backup archive</param>
        /// <param name="length">Lenght in bytes, specifying the size of the compressed file inside the Point-Backup archive</param>
        internal InternalPBListItemLocator(Guid id, int ordinalId, string name, CompressedObjectCoordinates fileCoordinates,
                                           long length)
            : base(id, name)
        {
            this.ordinalId = ordinalId;
            FileCoordinates = fileCoordinates;
            Length = length;
        }

        public System.IO.Stream GetFileBinaryStream(DecompressionInputStream fileDataStream)
        {
            return CompressedFileHelper.GetObjectOrDataStream(this, fileDataStream);
        }

        #region Explicit Interface Implementations

        string IArchivableObject.Name
        {
            get { return Name; }
            set { Name = value; }
        }

        #endregion Explicit Interface Implementations
    }
}
