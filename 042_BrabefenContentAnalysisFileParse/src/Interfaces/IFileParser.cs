using System;
using System.Collections.Generic;
using System.IO;
using Brabefen.ContentAnalysis.FileParser.Contracts.Entities;

namespace Brabefen.ContentAnalysis.FileParser.Contracts.Interfaces
{
    public interface IFileParser
    {
        /// <summary>
        /// Specifies whether the file in consideration is password protected or not.
        /// </summary>
        bool IsPasswordProtected { get; set; }

        /// <summary>
        /// Specifies whether the file contains any sub-files inside it.
        /// For Example : In "ABC.zip" file, "ABC.zip" is the parent file and files inside are sub-files.
        /// </summary>
        bool IsSubFileSupported { get; set; }

        /// <summary>
        /// Specifies the outcome of every parser for a particular file.
        /// This would contain lines containing the file's content, and the Hash value.
        /// </summary>
        ParsedFile FileInformation { get; set; }

        /// <summary>
        /// Assigns an ID to every file.
        /// This ID would be based on the order in which the files were read.
        /// </summary>
        int? FileId { get; set; }

        /// <summary>
        /// Opens the file, converts it into a stream and reads through the stream
        /// content of it based on the file-type
        /// </summary>
        /// <returns>void. It results into assigning values to the ParsedFile object property</returns>
        void ParseFile(Stream fileStream);

        /// <summary>
        /// Obtains the sub-files inside each file and stores them in a collection.
        /// The collection contains an object of type 'Tuple', 
        /// item1 in a tuple contains the name of the file,
        /// item2 in a tuple contains the stream of that particular file.
        /// </summary>
        /// <returns> The return type is a list of tuple of 2 items.
        /// Item1 has file name and Item2 has file stream. resource: http://www.dotnetperls.com/tuple
        /// </returns>
        List<Tuple<string, Stream>> GetSubFileCollection(Stream fileStream);

        /// <summary>
        /// Obtains the sub-files inside each file and stores them in a collection.
        /// The collection contains an object of type 'Tuple', 
        /// item1 in a tuple contains the name of the file,
        /// item2 in a tuple contains the complete path of that particular file.
        /// </summary>
        /// <returns>The return type is a list of tuple of 2 items.
        /// Item1 has file name and Item2 has file path. resource: http://www.dotnetperls.com/tuple
        /// </returns>
        List<Tuple<string, string>> GetSubFileCollection(string fileLocation);

        List<Tuple<string, string>> GetSubFileCollection(Stream fileStream, string fileLocation);

        /// <summary>
        /// Converts the text stored as array into a Hash value.
        /// </summary>
        void ConvertToHash();
    }
}
