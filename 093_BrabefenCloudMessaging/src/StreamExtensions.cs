/*
 * Frames streams with a one-line "~~descriptor~~\n" header naming the marshaller. The writer puts
 * it at the very start; the reader parses it back and seeks the stream to the first byte after it,
 * so the payload can be read in place.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Brabefen.Cloud.Messaging
{
    /// <summary>
    /// Utility method for streams.
    /// </summary>
	public static class StreamExtensions
    {
        #region Fields
        private const string DESCRIPTOR_BLOCK = "~~{0}~~\n";
        #endregion Fields

        #region Methods

        /// <summary>
        /// Consumes and parses the marshalling descriptor from the provided stream.
        /// </summary>
		public static string ConsumeMarshallingDescriptor(this Stream stream)
        {
            string line = null;
            // leaveOpen true keeps the stream open after Close. The reader buffers up to 1024
            // bytes, so the stream's position afterwards is not the line's end, hence the explicit
            // seeks below.
            var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true);
            line = reader.ReadLine();
            reader.Close();

            // With no ~~...~~ pair the group value is empty, so the stream is rewound and treated
            // as having no header.
            var file = Regex.Match(line, @"~~(.*)~~").Groups[1]?.Value;
            if (String.IsNullOrEmpty(file))
            {
                stream.Seek(0, SeekOrigin.Begin);
                return string.Empty;
            }

            // Encoding.UTF8 makes the writer emit a 3-byte byte order mark at position 0, which
            // the reader strips from line; e.g. "~~identity~~" plus "\n" is 13 bytes, so the
            // payload starts at byte 16.
            int offset = 3;
            stream.Seek(Encoding.UTF8.GetByteCount(line + "\n") + offset, SeekOrigin.Begin);
            return file;
        }

        /// <summary>
        /// Writes the provided marshlling descriptor to the top of the stream.
        /// </summary>
		public static void WriteMarshallingDescriptor(this Stream stream, string marshallingDescriptor)
        {
            // Keeps the header at the very start, where the reader looks for it.
            if (stream.Position != 0)
            {
                throw new InvalidDataException("Stream must be at origin in order to write a MarshallingDescriptor block.");
            }

            var writer = new StreamWriter(stream, Encoding.UTF8, 1024, true);
            writer.Write(String.Format(DESCRIPTOR_BLOCK, marshallingDescriptor));
            writer.Close();
        }
        #endregion Methods
    }
}
