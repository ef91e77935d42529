/*
 * Imports uploaded files into the corpus: UploadFiles opens an import record on the first file,
 * registers a corpus item source for each file and hands the stream to ParseFile. ParseFile picks
 * a parser by file extension, stores the parsed paragraphs through CorpusManager and records a
 * per-file status. Files nested inside a parsed file are fed back into UploadFiles. The ImportId
 * field is shared state: it is set when isFirstFile is true and reused by every later call on the
 * same instance, so the first file must be uploaded before the others.
 */
namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Brabefen.ContentAnalysis.CloudHelper;
    using Brabefen.ContentAnalysis.Common;
    using Brabefen.ContentAnalysis.Common.Entities;
    using Brabefen.ContentAnalysis.FileParser.Unity;
    using Brabefen.ContentAnalysis.Utility;

    /// <summary>
    /// Class FileParserManager .
    /// </summary>
    public class FileParserManager
    {
        /// <summary>
        /// The import identifier.
        /// </summary>
        internal int ImportId;

        /// <summary>
        /// The _no of words per paragraph.
        /// </summary>
        private readonly int _noOfWordsPerParagraph = 50;

        /// <summary>
        /// The _overlapping words in paragraph.
        /// </summary>
        private readonly int _overLappingWordsInParagraph = 25;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileParserManager"/> class.
        /// </summary>
        public FileParserManager()
        {
            // An empty or missing setting keeps the default of 50 words; otherwise the configured
            // text is converted to an integer. The overlap setting below follows the same rule
            // with a default of 25.
            this._noOfWordsPerParagraph = string.IsNullOrEmpty(SettingHelper.GetSettingValue("NoOfWordsPerParagraph"))
                                              ? this._noOfWordsPerParagraph
                                              : SettingHelper.GetSettingValue("NoOfWordsPerParagraph")
                                              .ConvertToInt32();
            this._overLappingWordsInParagraph =
                string.IsNullOrEmpty(SettingHelper.GetSettingValue("OverLappingWordsInParagraph"))
                    ? this._overLappingWordsInParagraph
                    : SettingHelper.GetSettingValue("OverLappingWordsInParagraph").ConvertToInt32();
        }

        /// <summary>
        /// The parse file.
        /// </summary>
        /// <param name="fileStream">
        /// The file Stream.
        /// </param>
        /// <param name="uploadType">
        /// The upload Type.
        /// </param>
        /// <param name="fileExtension">
        /// The file Extension.
        /// </param>
        /// <param name="corpusItemSourceInfo">
        /// The corpus Item Source Info.
        /// </param>
        ///
        /// <returns>
        /// File Upload Status
        /// </returns>
        private FileUploadStatus ParseFile(
            Stream fileStream,
            FileUploadedType uploadType,
            string fileExtension,
            CorpusItemSourceInfo corpusItemSourceInfo)
        {
            // Every branch below assigns result, so it is always set before the corpus item source
            // is saved.
            FileUploadStatus result;

            var coreServiceFactory = CoreFactory.Instance.GetCoreFactory();
            // A null parser means no parser exists for this extension, and that case is handled in
            // the else branch further down.
            var parser = CommandManager.GetFileParser(
                fileExtension,
                this._noOfWordsPerParagraph,
                this._overLappingWordsInParagraph,
                coreServiceFactory.GetTraceEventProvider("WebAppComponent"),
                coreServiceFactory.GetFileStorageProvider(SettingHelper.GetSettingValue("TenantOfAdminUser")));

            CorpusManager objCorpus = new CorpusManager();

            if (parser != null)
            {
                parser.ParseFile(fileStream);

                if (!parser.IsPasswordProtected)
                {
                    corpusItemSourceInfo.ImportStatusId = this.ImportId;
                    // A null FileInformation and an empty paragraph list are treated alike and
                    // lead to the BlankFile status.
                    if (parser.FileInformation != null && parser.FileInformation.ListOfParagraphs.Count > 0)
                    {
                        corpusItemSourceInfo = objCorpus.AddCorpus(
                            corpusItemSourceInfo.SourceId,
                            parser.FileInformation.ListOfParagraphs);

                        // The item can be marked Exception while the method still returns Success.
                        // For example, 3 parsed paragraphs with ParagraphsImported equal to 0 give
                        // the Exception item status and a Success result.
                        corpusItemSourceInfo.FileUploadStatus = corpusItemSourceInfo.ParagraphsImported == 0
                                                                    ? (int)Common.FileUploadStatus.Exception
                                                                    : (int)Common.FileUploadStatus.Success;
                    }
                    else
                    {
                        // A blank file is not treated as a failure of the call: result is still
                        // set to Success just below.
                        corpusItemSourceInfo.FileUploadStatus = (int)Common.FileUploadStatus.BlankFile;
                    }

                    result = FileUploadStatus.Success;
                }
                else
                {
                    result = FileUploadStatus.PasswordProtected;
                    corpusItemSourceInfo.FileUploadStatus = (int)FileUploadStatus.PasswordProtected;
                }

                // Nested files are processed even when the outer file is password protected,
                // because this check sits outside that branch.
                if (parser.IsSubFileSupported)
                {
                    List<Tuple<string, Stream>> subFileCollection = parser.GetSubFileCollection(fileStream);

                    for (int subFileIndex = 0; subFileIndex < subFileCollection.Count; subFileIndex++)
                    {
                        // Each nested file is uploaded with isFirstFile and isLastFile both false.
                        // It therefore joins the current ImportId without creating or closing an
                        // import, and its name serves as both file name and import source name.
                        // The statuses these calls return are discarded.
                        this.UploadFiles(
                            subFileCollection[subFileIndex].Item1,
                            subFileCollection[subFileIndex].Item2,
                            uploadType,
                            false,
                            false,
                            subFileCollection[subFileIndex].Item1);
                    }
                }
            }
            else
            {
                result = FileUploadStatus.InvalidExtension;
                corpusItemSourceInfo.FileUploadStatus = (int)FileUploadStatus.InvalidExtension;
            }

            // The item source is saved on every path, so its status reflects whichever branch ran.
            objCorpus.UpdateCorpusItemSource(corpusItemSourceInfo);
            return result;
        }

        /// <summary>
        /// The add files.
        /// </summary>
        /// <param name="fileName">The file Name.</param>
        /// <param name="fileStream">The file Content.</param>
        /// <param name="uploadType">The upload type.</param>
        /// <param name="isFirstFile">is first file.</param>
        /// <param name="isLastFile">is last file.</param>
        /// <param name="importSourceName">import source name.</param>
        /// <returns>
        /// success status
        /// </returns>
        public FileUploadStatus UploadFiles(
            string fileName,
            Stream fileStream,
            FileUploadedType uploadType,
            bool isFirstFile,
            bool isLastFile,
            string importSourceName)
        {
            // The default of Success is only replaced by ParseFile's result or by Exception in the
            // catch block.
            FileUploadStatus parseFileResult = FileUploadStatus.Success;
            CorpusItemSourceInfo corpusItemSource = new CorpusItemSourceInfo();
            CorpusManager objCorpus = new CorpusManager();
            CorpusImportsInfo corpusImport = new CorpusImportsInfo();

            try
            {
                if (isFirstFile)
                {
                    // Save First File
                    corpusImport.UploadType = (int)uploadType;
                    corpusImport.ImportSourceName = importSourceName;
                    // The new import id is kept on the instance so that later files and nested
                    // files attach to this import.
                    this.ImportId = objCorpus.AddCorpusImport(corpusImport);
                }

                string stripFileName = RegexHelper.StripFileNameSpecialCharacter(fileName);

                string fileExtention = Path.GetExtension(stripFileName);
                // The leading dot is removed, so "report.docx" gives "docx". A name with no
                // extension keeps its empty extension, which is then passed on to the parser
                // lookup.
                fileExtention = string.IsNullOrEmpty(fileExtention) ? fileExtention : fileExtention.Substring(1);

                corpusItemSource.SourceDesc = Path.GetFileName(stripFileName);
                corpusItemSource.ImportStatusId = this.ImportId;
                corpusItemSource.FileExtension = fileExtention;

                // The source row is created before parsing so that paragraphs and status updates
                // in ParseFile can refer to its SourceId.
                int sourceId = objCorpus.AddCorpusItemSource(corpusItemSource);

                corpusItemSource.SourceId = sourceId;

                // Save Files
                parseFileResult = this.ParseFile(fileStream, uploadType, fileExtention, corpusItemSource);

                if (isLastFile)
                {
                    ////Save Last File Information
                    corpusImport.ImportId = this.ImportId;
                    // The import record is updated only for the file flagged as last, and it is
                    // keyed by the ImportId stored on the instance.
                    objCorpus.UpdateCorpusImports(corpusImport);
                }
            }
            catch (Exception ex)
            {
                // Any failure in this method or in ParseFile lands here, including a failure while
                // creating the import or the source row; in that case SourceId is still at its
                // default when the Exception status is saved.
                Logger.Instance.Error(ex);
                parseFileResult = FileUploadStatus.Exception;
                corpusItemSource.FileUploadStatus = (int)FileUploadStatus.Exception;
                objCorpus.UpdateCorpusItemSource(corpusItemSource);
            }

            return parseFileResult;
        }
    }
}
