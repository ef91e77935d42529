using System;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal abstract class InternalPBFolderParent : InternalPBSerializedObject, IDisposable
    {
        [NonSerialized]
        private DecompressionInputStream fileObjectStream;

        [NonSerialized]
        private DecompressionInputStream fileDataStream;

        internal DecompressionInputStream FileObjectStream
        {
            get { return fileObjectStream; }
            set { fileObjectStream = value; }
        }

        internal DecompressionInputStream FileDataStream
        {
            get { return fileDataStream; }
            set { fileDataStream = value; }
        }

        /// <summary>
        ///     Closes the file object and file data archives opened for this catalog object.
        /// </summary>
        public void Dispose()
        {
            if (fileObjectStream != null)
            {
                fileObjectStream.Dispose();
                fileObjectStream = null;
            }

            if (fileDataStream != null)
            {
                fileDataStream.Dispose();
                fileDataStream = null;
            }
        }

        /// <summary>
        ///     <para>
        ///         Parameterized constructor. Initializes a new instance of the class
        ///         <see cref="InternalPBFolderParent" />
        ///         using the specified arguments.
        ///     </para>
        /// </summary>
        /// <param name="id">Identifier of the object being handled by this instance</param>
        internal InternalPBFolderParent(Guid id)
            : base(id)
        {
        }

        /// <summary>
        ///     <para>
        ///         Parameterized constructor. Initializes a new instance of the class
        ///         <see cref="InternalPBFolderParent" />
        ///         using the specified arguments.
        ///     </para>
        /// </summary>
        /// <param name="id">Identifier of the object being handled by this instance</param>
        /// <param name="name">Name of the object, to compose the full name (File name, list name)</param>
        internal InternalPBFolderParent(Guid id, string name)
            : base(id, name)
        {
        }

        /// <summary>
        ///     <para>
        ///         Parameterized constructor. Initializes a new instance of the class
        ///         <see cref="InternalPBFolderParent" />
        ///         using the specified arguments.
        ///     </para>
        /// </summary>
        /// <param name="id">Identifier of the object being handled by this instance</param>
        /// <param name="name">Name of the object, to compose the full name (File name, list name)</param>
        /// <param name="displayName">Title of the object (File name, list name)</param>
        internal InternalPBFolderParent(Guid id, string name, string displayName)
            : base(id, name, displayName)
        {
        }
    }
}
