/*
 * Turns an uploaded file into corpus items and source records. SaveCorpus picks a parser by
 * extension, parses the stream, sends the paragraphs to CorpusManager.AddCorpus, sets an upload
 * status, registers any embedded sub-files as new sources of the same import, and writes the
 * source record back. AddCorpusItemSource creates a source row from a file path, and SubmitJob
 * queues a CorpusFileUpload job through SupportJobService. Paragraph length and overlap come from
 * settings when the constructor runs, otherwise 50 and 25 words.
 */
using Brabefen.ContentAnalysis.FileParser.Contracts.Interfaces;
using Brabefen.ContentAnalysis.FileParser.Unity;
using System;
using System.Collections.Generic;
using System.IO;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Common.Enumerations;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public  class CorpusService
    {
        #region private fields
        /// <summary>
        /// Defaults used when the matching setting is empty; being readonly, they can still be
        /// replaced in the constructor.
        /// </summary>
        private readonly int _noOfWordsPerParagraph = 50;
        private readonly int _overLappingWordsInParagraph = 25;
        #endregion

        #region constructors
        public CorpusService()
        { 
            // An empty or missing setting keeps the default; any other value is replaced by
            // whatever ConvertToInt32 makes of it.
            _noOfWordsPerParagraph = string.IsNullOrEmpty(SettingHelper.GetSettingValue("NoOfWordsPerParagraph")) ? _noOfWordsPerParagraph : SettingHelper.GetSettingValue("NoOfWordsPerParagraph").ConvertToInt32();
            _overLappingWordsInParagraph = string.IsNullOrEmpty(SettingHelper.GetSettingValue("OverLappingWordsInParagraph")) ? _overLappingWordsInParagraph : SettingHelper.GetSettingValue("OverLappingWordsInParagraph").ConvertToInt32();
        }

        #endregion
        public void SaveCorpus(Stream fileStream, string fileExtension, int importId, int sourceId, string tenant, string userName, string fileLocation)
        {
            // This object is replaced by AddCorpus's result when paragraphs are found, so only the
            // fields AddCorpus fills plus FileUploadStatus reach the final update on that path.
            CorpusItemSourceInfo corpusItemSourceInfo = new CorpusItemSourceInfo();
            CorpusImportsInfo corpusImportsInfo = new CorpusImportsInfo();
            CorpusManager crpsMgr = new CorpusManager();
            corpusItemSourceInfo.ImportStatusId = importId;
            corpusImportsInfo.ImportId = importId;
            corpusItemSourceInfo.SourceId = sourceId;
            var coreServiceFactory = CoreFactory.Instance.GetCoreFactory();
            var traceProv = coreServiceFactory.GetTraceEventProvider("WebAppComponent");
            var fileStorage = coreServiceFactory.GetFileStorageProvider(tenant);
            // A null parser means no parser exists for the extension, which leads to the
            // InvalidExtension status.
            IFileParser parser = CommandManager.GetFileParser(fileExtension, _noOfWordsPerParagraph, _overLappingWordsInParagraph, traceProv, fileStorage);
            if (parser != null)
            {
                parser.ParseFile(fileStream);
                if (parser.IsPasswordProtected == false)
                {
                    if (parser.FileInformation != null && parser.FileInformation.ListOfParagraphs.Count > 0)
                    {
                        corpusItemSourceInfo = crpsMgr.AddCorpus(corpusItemSourceInfo.SourceId, parser.FileInformation.ListOfParagraphs);
                        // Zero imported paragraphs counts as Exception even when every paragraph
                        // was skipped as a duplicate or rejected, e.g. 4 paragraphs all skipped.
                        corpusItemSourceInfo.FileUploadStatus =  corpusItemSourceInfo.ParagraphsImported == 0 ? (int)ContentAnalysis.Common.FileUploadStatus.Exception : (int)ContentAnalysis.Common.FileUploadStatus.Success;
                    }
                    else
                    {
                        corpusItemSourceInfo.FileUploadStatus = (int)ContentAnalysis.Common.FileUploadStatus.BlankFile;
                    }
                }
                else
                {
                    corpusItemSourceInfo.FileUploadStatus = (int)ContentAnalysis.Common.FileUploadStatus.PasswordProtected;
                }
                // Sub-files are checked even when the main file was password protected or blank;
                // each becomes a new source under the same import and is not parsed here, and the
                // returned id and extension are discarded.
                if (parser.IsSubFileSupported)
                {
                    var subfileList = parser.GetSubFileCollection(fileLocation);
                    foreach (Tuple<string, string> file in subfileList)
                    {
                        string extention = string.Empty;
                        AddCorpusItemSource(importId, file.Item1, tenant, userName, ref extention); 
                    }
                }
            }
            else
            {
                corpusItemSourceInfo.FileUploadStatus = (int)ContentAnalysis.Common.FileUploadStatus.InvalidExtension;
            }
            // Runs on every path, so the source record always gets a status.
            crpsMgr.UpdateCorpusItemSource(corpusItemSourceInfo);
        }

        /// <summary>
        /// Returns the new source id from the data layer and hands the extension back through the
        /// ref parameter without its dot, e.g. "report.docx" gives "docx", and a name with no
        /// extension gives an empty string.
        /// </summary>
        public int AddCorpusItemSource(int importId, string filePath, string tenant, string username, ref string extention)
        {
            string fileName = Path.GetFileName(filePath);
            string sourceDesc = RegexHelper.StripFileNameSpecialCharacter(fileName);
            extention = Path.GetExtension(fileName);
            extention = string.IsNullOrEmpty(extention) ? extention : extention.Substring(1);
            CorpusItemSourceInfo corpusItemSourceInfo = new CorpusItemSourceInfo();
            corpusItemSourceInfo.SourceDesc = sourceDesc;
            corpusItemSourceInfo.ImportStatusId = importId;
            corpusItemSourceInfo.FileExtension = extention;
            corpusItemSourceInfo.Tenant = tenant;
            corpusItemSourceInfo.UserName = username;
            CorpusManager crpsMgr = new CorpusManager();
            return crpsMgr.AddCorpusItemSource(corpusItemSourceInfo);
        }

        /// <summary>
        /// To Submit Corpus Job
        /// </summary>
        public void SubmitJob(int importId, int corpusItemSourceId, string storageFilePath, string extention, string userContext)
        {
            // The job's inputs travel as strings keyed by CustomFields names; Dictionary.Add would
            // throw on a repeated key, and these five keys are distinct.
            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields.Add(CustomFields.FileLocation.ToString(), storageFilePath);
            fields.Add(CustomFields.ImportID.ToString(), importId.ToString());
            fields.Add(CustomFields.CorpusSourceId.ToString(), corpusItemSourceId.ToString());
            fields.Add(CustomFields.FileExtension.ToString(), extention);
            fields.Add(CustomFields.UserContext.ToString(), userContext);
            SupportJobService supportJobService = new SupportJobService();
            supportJobService.SubmitJob(JobCode.CorpusFileUpload, fields);
        }

    }
}
