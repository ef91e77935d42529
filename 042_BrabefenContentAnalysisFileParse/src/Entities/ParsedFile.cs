/*
 * Plain data holder for one parsed file's paragraphs, bytes, text and hash, with no logic of its
 * own.
 */
using System.Collections.Generic;


namespace Brabefen.ContentAnalysis.FileParser.Contracts.Entities
{
    public class ParsedFile
    {
        /// <summary>
        /// Each property starts as null until something assigns it.
        /// </summary>
        public List<string> ListOfParagraphs { get; set; }
        public List<byte> ListOfBytes { get; set; }
        public string PlainText { get; set; }
        public byte[] FileHashValue { get; set; }
    }
}
