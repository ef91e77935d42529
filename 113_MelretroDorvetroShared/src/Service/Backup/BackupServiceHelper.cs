/*
 * Writes and reads serialized objects so that each one takes up whole sectors in a stream.
 * SerializeToSectorBoundary pads the serialized bytes up to a multiple of the sector size.
 * DeserializeToSectorBoundary applies the same padding rule when reading. Objects written by the
 * first method can therefore be read back in order by repeated calls to the second, each leaving
 * the stream at the start of the next object.
 */
namespace Melretro.Dorvetro.Shared.Service.Backup
{
    using System;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.IO;

    public static class BackupServiceHelper
    {
        /// <summary>
        /// Serializes an object to a memory stream padded to a sector boundary.
        /// </summary>
        public static long SerializeToSectorBoundary(
            BinaryFormatter bf,
            Stream      targetStream,
            object      obj,
            int         bytesPerSector )
        {
            if( bf == null ) { throw new ArgumentNullException( "bf" ); }

            // The object is serialized into memory first so its padded length is known before
            // anything reaches the target stream.
            using( MemoryStream ms = new MemoryStream( bytesPerSector ) )
            {
                bf.Serialize( ms, obj );
                // Example with 512-byte sectors: 700 serialized bytes give 700 % 512 = 188, so 324
                // zero bytes are added, for 1024 in all. An exact multiple such as 1024 still gets
                // a full extra sector of 512 bytes, giving 1536; the reader applies the same rule.
                int numberOfBytesToPad = bytesPerSector - ( (int) ms.Length % bytesPerSector );
                byte[] padding = new byte[numberOfBytesToPad];
                ms.Write( padding, 0, numberOfBytesToPad );

                // Optionally, write the header to the target data stream,
                if( targetStream != null )
                {
                    // With a null target stream nothing is written, and the method only reports
                    // the padded size.
                    targetStream.Write( ms.ToArray(), 0, (int)ms.Length );
                }

                // The padded length is read before Close, while the stream is still open.
                long headerLength = ms.Length;
                ms.Close();

                return headerLength;
            }
        }

        /// <summary>
        /// Deserializes an object within the padded space of a sector.
        /// </summary>
        public static object 
        DeserializeToSectorBoundary(
            BinaryFormatter bf,
            Stream      targetStream,
            int         bytesPerSector )
        {
            if( bf == null ) { throw new ArgumentNullException( "bf" ); }
            if( targetStream == null ) { throw new ArgumentNullException( "targetStream" ); }

            // Padding is counted from where this object starts, not from the beginning of the
            // stream.
            long startPosition = targetStream.Position;
            object obj = bf.Deserialize( targetStream );

            int numberOfBytesWritten =
                (int)( targetStream.Position - startPosition );

            int numberOfBytesToSkip = 0;
            // A sector size of zero or less skips nothing, so the stream stays just past the
            // serialized object.
            if( bytesPerSector > 0 )
            {
                numberOfBytesToSkip =
                    bytesPerSector - ( numberOfBytesWritten % bytesPerSector );
            }

            // This moves forward past the zero padding that the writer added, ending on the next
            // object's first byte.
            targetStream.Seek( numberOfBytesToSkip, SeekOrigin.Current );

            return obj;

        }
    }

}
