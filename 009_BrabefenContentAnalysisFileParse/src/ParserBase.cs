using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Brabefen.ContentAnalysis.FileParser.Contracts.Entities;
using Brabefen.ContentAnalysis.FileParser.Contracts.Interfaces;

namespace Brabefen.ContentAnalysis.FileParserCommands {
    public class ParserBase : IFileParser {
        #region Constants
        protected const string FileParserErrorMsg = "Error while parsing the file with File Id";
        #endregion Constants

        #region Contructor

        public ParserBase() {
            FileInformation = new ParsedFile {
                ListOfParagraphs = new List<string>(),
                ListOfBytes = new List<byte>()
            };
        }
        #endregion Contructor

        #region Properties
        /// <summary>
        /// Is the file password protected <see cref="Boolean"/>
        /// </summary>
        public bool IsPasswordProtected { get; set; }

        /// <summary>
        /// Can this file parser parse the sub files. <see cref="Boolean"/>
        /// </summary>
        public bool IsSubFileSupported { get; set; }

        /// <summary>
        /// Gets the FileInformation <see cref="ParsedFile"/>
        /// </summary>
        public ParsedFile FileInformation { get; set; }

        /// <summary>
        /// Gets the FileId <see cref="int?"/>
        /// </summary>
        public int? FileId { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Parse the file from the file stream and extract the information about the file.
        /// </summary>
        public virtual void ParseFile(Stream fileStream) { }

        /// <summary>
        /// Gets the sub files extracted from the source file stream
        /// </summary>
        /// <param name="fileStream">Source file stream. </param>
        /// <returns>File parameter items <see cref="List{T}"/> where T is <see cref="Tuple{T1,T2}"/> of
        /// <see cref="string"/> where T1 is full path of file and T2 is <see cref="Stream"/> the sub file stream</returns>
        public virtual List<Tuple<string, Stream>> GetSubFileCollection(Stream fileStream) {
            return null;
        }

        /// <summary>
        /// Gets the sub files extracted from the source file from the file location
        /// </summary>
        /// <param name="fileLocation">Source file location. </param>
        /// <returns>File parameter items <see cref="List{T}"/> where T is <see cref="Tuple{T1,T2}"/> of
        /// <see cref="string"/> where T1 is full path of file and T2 is <see cref="string"/> the SubFileId</returns>
        public virtual List<Tuple<string, string>> GetSubFileCollection(string fileLocation)
        {
            return null;
        }

        /// <summary>
        /// Gets the sub files extracted from the source file stream
        /// </summary>
        /// <param name="fileStream">Source file stream. </param>
        /// <param name="fileLocation">Source file location</param>
        /// <returns>File parameter items <see cref="List{T}"/> where T is <see cref="Tuple{T1,T2}"/> of
        /// <see cref="string"/> where T1 is full path of file and T2 is <see cref="string"/> the SubFileId</returns>
        public virtual List<Tuple<string, string>> GetSubFileCollection(Stream fileStream, string fileLocation)
        {
            return null;
        }

        /// <summary>
        /// Converts the file information into hashed key.
        /// </summary>
        public void ConvertToHash() {
            if (!String.IsNullOrEmpty(FileInformation.PlainText))
                using (var hash = MD5.Create()) {
                    FileInformation.FileHashValue = hash.ComputeHash(Encoding.UTF8.GetBytes(FileInformation.PlainText.Trim()));
                    FileInformation.PlainText = String.Empty;
                }
            else if (FileInformation.ListOfBytes.Count > 0) {
                using (var hash = MD5.Create()) {
                    FileInformation.FileHashValue = hash.ComputeHash(FileInformation.ListOfBytes.ToArray());
                }
            }

        }
        #endregion Methods
    }
}
