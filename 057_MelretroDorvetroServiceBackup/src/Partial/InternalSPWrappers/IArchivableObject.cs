using System.IO;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// This type defines the support required for archiving a file or filestream.
    /// </summary>
    internal interface IArchivableObject
    {
        /// <summary>
        /// The 'File name' of the archivable entity. Archivable entities should free up agility to people implementing this interface.It can be a file or an object which resonates like a full fledged file
        /// </summary>
        /// <remarks>For the purpose of this project; this property represents the filename of the content database.</remarks>
        string Name { get; set; }

        /// <summary>
        /// Coordinates of the binary payload of the content database in the compressed stream.(Could be a simple offset + size or an absolute location(pointer) while staying in memory)
        /// </summary>


        Compression.CompressedObjectCoordinates FileCoordinates { get; set; }

        //Get File Stream

        /// <summary>
        /// Retrieves a .NET Stream pointing to the file data.
        /// </summary>
        /// <remarks>Returned stream is NOT guaranteed to be positioned to the beginning of the stream...use stream.Seek(0,SeekOrigin.Begin) to be sure you are pointing to the beginning of the stream.</remarks>
        /// <param name="fileDataStream">An open stream pointing to the file data</param>
        /// <returns>A System.IO.Stream pointing to the file data.</returns>
        Stream GetFileBinaryStream(Compression.DecompressionInputStream fileDataStream);

        //Actual File size

        /// <summary>
        /// Length of the actual file/archivable entity
        /// </summary>
        long Length { get; set; }

    }
}
