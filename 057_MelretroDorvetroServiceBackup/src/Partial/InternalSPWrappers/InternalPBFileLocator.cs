using System;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBFileLocator : InternalPBSerializedObject, IArchivableObject
    {
        /// <summary>
        ///     Path to the parent web of this object
        /// </summary>
        private readonly string webRelativeUrl;

        /// <summary>
        ///     Obtains or sets the coordinates of the compressed file
        /// </summary>
        public CompressedObjectCoordinates FileCoordinates { get; set; }

        public long Length { get; set; }

        internal string WebRelativeUrl
        {
            get { return webRelativeUrl; }
        }

        /// <summary>
        ///     <para>
        ///         Parameterized constructor. Initializes a new instance of the class
        ///         <see cref="InternalPBFileLocator" />
        ///         using the specified arguments.
        ///     </para>
        /// </summary>
        /// <param name="id">Identifier of the object being handled by this instance</param>
        /// <param name="name">Name of the file, including extensions, that this instance is managing</param>
        /// <param name="webRelativeUrl">
        ///     Url of the parent web related to the root web where the Point-Backup where created from.
        ///     This is possible when using the Webs Operation to get a partial backup
        /// </param>
        /// <param name="fileCoordinates">Coordinates of the compressed file inside the Point-Backup archive</param>
        /// <param name="length">Lenght in bytes, specifying the size of the compressed file inside the Point-Backup archive</param>
        internal InternalPBFileLocator(Guid id, string name, string webRelativeUrl, CompressedObjectCoordinates fileCoordinates,
                                       long length)
            : base(id, name)
        {
            this.webRelativeUrl = webRelativeUrl;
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
