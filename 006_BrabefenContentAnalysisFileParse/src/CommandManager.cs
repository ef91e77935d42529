using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.FileParser.Contracts;
using Brabefen.ContentAnalysis.FileParser.Contracts.Interfaces;

namespace Brabefen.ContentAnalysis.FileParser.Unity
{
    /// <summary>
    /// Command manager static class resolves IFileParser interface class object based on the file extension.
    /// </summary>
    public static class CommandManager
    {     

        /// <summary>
        /// The GetFileParser method, is used to return instance of IFileParser.
        /// </summary>
        /// <param name="extension">extension is the file extension for which IFileParser instance to be returned</param>
        /// <param name="noOfWordsPerParagraph"></param>
        /// <param name="overLappingWordsInParagraph"></param>
        /// <param name="logger"></param>       
        /// <param name="storageProvider"></param>
        /// <returns>
        /// IFileParser.
        /// </returns>
        public static IFileParser GetFileParser(string extension, int noOfWordsPerParagraph, int overLappingWordsInParagraph, ITraceEventProvider logger, IFileStorageProvider storageProvider)
        {
            string value = extension.ToLowerInvariant();                      
            return Unity.Container.TryResolve<IFileParser>(value, noOfWordsPerParagraph, overLappingWordsInParagraph, logger, storageProvider);                       
        }

        /// <summary>
        /// The GetFileParser method, is used to return instance of IFileParser.
        /// </summary>
        /// <param name="extension">extension is the file extension for which IFileParser instance to be returned</param>
        /// <param name="logger"></param>
        /// <param name="storageProvider"></param>
        /// <returns>
        /// IFileParser.
        /// </returns>
        public static IFileParser GetFileParser(string extension, ITraceEventProvider logger, IFileStorageProvider storageProvider)
        {
            return GetFileParser(extension, 50, 25, logger, storageProvider);
        }     
    }
}
