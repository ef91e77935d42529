/*
 * Turns an archive into a list of its sub files. The path-only overload opens the archive from
 * storage and disposes that stream once StorageHelper has extracted it; the stream overload
 * extracts from a stream the caller supplies. Both pass the archive's folder along and log any
 * failure before rethrowing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.ContentAnalysis.FileParserCommands {
    public class ZipParser : ParserBase {

        #region Private Fields
        private readonly ITraceEventProvider _logger;
        private readonly StorageHelper _storageHelper;
        #endregion Private Fields

        #region Constructor
        public ZipParser(ITraceEventProvider logger, IFileStorageProvider storageProvider) {
            // Unlike ParserBase, whose sub file overloads return null, this parser marks itself as
            // able to list sub files.
            IsSubFileSupported = true;
            _logger = logger;
            _storageHelper = new StorageHelper(storageProvider);
        }
        #endregion Constructor

        #region Methods

        public override List<Tuple<string, string>> GetSubFileCollection(string fileLocation) {
            var subFilesList = new List<Tuple<string, string>>();
            try {
                using (var archiveStream = _storageHelper.GetStreamFromStorageLocation(fileLocation)) {
                    // Path.GetDirectoryName gives the archive's folder, so "a/b/x.zip" passes
                    // "a/b".
                    subFilesList = _storageHelper.ExtractArchiveFile(archiveStream, Path.GetDirectoryName(fileLocation));
                }
            }
            catch (Exception ex) {
                _logger.TraceError(ex);
                // A bare throw keeps the original stack trace, so callers never get a partial
                // list.
                throw;
            }
            return subFilesList;
        }

        public override List<Tuple<string, string>> GetSubFileCollection(Stream fileStream, string fileLocation)
        {
            var subFilesList = new List<Tuple<string, string>>();
            try {
                // fileLocation is used only for its directory name here.
                subFilesList = _storageHelper.ExtractArchiveFile(fileStream, Path.GetDirectoryName(fileLocation));
            }
            catch (Exception ex) {
                _logger.TraceError(ex);
                throw;
            }
            return subFilesList;
        }
        #endregion Methods
    }
}
