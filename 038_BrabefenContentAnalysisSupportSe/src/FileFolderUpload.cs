/*
 * Feeds the files of a staged import, held as byte arrays, through FileParserManager one page at a
 * time, then clears the staging data. ExecuteJob reads the page size from settings and loads the
 * import header for the ImportID custom field. It then requests pages of files, passing the last
 * FileID of the previous page as the starting point, until an empty page comes back. Each file is
 * uploaded with flags that mark the first file of the whole import and the last one, judged by
 * TotalFileCount.
 */
namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    /// <summary>
    /// Using Directives
    /// </summary>
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Globalization;
    using Brabefen.ContentAnalysis.Utility;
    using BusinessLogic;
    using Common;
    using Common.Entities;
    using Unity;
    using Common.Enumerations;

    public class FileFolderUpload : JobBase
    {
        #region Variables
        /// <summary>
        /// Page size for GetImportFileInfo. It stays at 100 when the NumberOfFilesToProcces setting
        /// converts to 0.
        /// </summary>
        private int _numberOfFilesToProcess = 100;
        #endregion
        #region "Overridden Methods"
        /// <summary>
        /// Perform the job action.
        /// </summary>
        public override void ExecuteJob()
        {
            try
            {
                // The setting is read twice, and a zero value leaves the default in place.
                if (SettingHelper.GetSettingValue("NumberOfFilesToProcces").ConvertToInt32() != 0)
                {
                    _numberOfFilesToProcess = SettingHelper.GetSettingValue("NumberOfFilesToProcces").ConvertToInt32();
                }

                Dictionary<string, string> customFieldsList = CustomFieldsHelper.GetCustomFieldsValue(this.CustomFieldsValue);
                // Without an ImportID field the job does nothing and is not marked failed.
                if (customFieldsList.ContainsKey(CustomFields.ImportID.ToString()))
                {
                    FileService fileService = new FileService();

                    int importID = customFieldsList[CustomFields.ImportID.ToString()].ConvertToInt32();
                    if (importID != 0)
                    {
                        TmpImportInfo tmpImportInfo = fileService.GetImportInfo(importID);

                        int fromImportFileID = 0;
                        int numberOfFiles = 0;
                        int processedFiles = 0;

                        if (tmpImportInfo != null)
                        {
                            numberOfFiles = tmpImportInfo.TotalFileCount;

                            // Together with the i == 0 test, this makes isFirst true only for the
                            // first file of the first page.
                            bool isFirstRequest = true;

                            FileParserManager fileParserManager = new FileParserManager();

                            while (true)
                            {
                                // fromImportFileID starts at 0 and becomes the last FileID of each
                                // page, so the next request continues from there. The loop ends
                                // only when an empty page comes back.
                                List<TmpImportFileInfo> fileList = fileService.GetImportFileInfo(importID, fromImportFileID, _numberOfFilesToProcess);

                                if (fileList.Count <= 0)
                                {
                                    break;
                                }

                                for (int i = 0; i < fileList.Count; i++)
                                {
                                    processedFiles++;

                                    bool isLast = false;
                                    bool isFirst = false;
                                    if (i == 0)
                                    {
                                        if (isFirstRequest)
                                        {
                                            isFirst = true;
                                            isFirstRequest = false;
                                        }
                                    }

                                    if (i == fileList.Count - 1)
                                    {
                                        fromImportFileID = fileList[fileList.Count - 1].FileID;
                                    }

                                    // isLast depends on TotalFileCount: with 250 files and pages
                                    // of 100, it becomes true on the 50th file of the third page.
                                    if (numberOfFiles == processedFiles)
                                    {
                                        isLast = true;
                                        Logger.Instance.Info(string.Format("isLast is getting true. NumberOfFiles {0} Processed File {1}", numberOfFiles, processedFiles));
                                    }

                                    FileUploadedType fileType = (FileUploadedType)tmpImportInfo.UploadType;
                                    Logger.Instance.Info(string.Format("Started uploading file {0}. Time : {1}", fileList[i].FileName, DateTime.UtcNow.ToString(new CultureInfo("en-US"))));

                                    // Each file's bytes are wrapped in a MemoryStream that is
                                    // released after its upload.
                                    using (Stream stream = new MemoryStream(fileList[i].Stream))
                                    {
                                        fileParserManager.UploadFiles(fileList[i].FileName, stream, fileType, isFirst, isLast, tmpImportInfo.SourceName);
                                        stream.Flush();
                                        stream.Close();
                                        stream.Dispose();
                                    }

                                    Logger.Instance.Info(string.Format("Completed uploading file {0}. Time : {1}", fileList[i].FileName, DateTime.UtcNow.ToString(new CultureInfo("en-US"))));
                                }

                                // Drops the page and forces a garbage collection before the next
                                // page is loaded, so earlier pages' file bytes are released first.
                                fileList.Clear();
                                fileList = null;
                                GC.Collect();
                            }
                        }
                        else
                        {
                            // Missing import info fails the job through SubmitErrorCode, and the
                            // staging data is still cleared below.
                            this.FailedException = new Exception("Files are not found for ImportID := " + importID + ".");
                            JobManager.SubmitErrorCode(this);
                        }
                    }
                    else
                    {
                        JobManager.FailedJobException("Not able to execute job, because ImportID is 0.", this);
                    }

                    // Also runs for a zero id and for missing import info.
                    fileService.ClearTmpImports(importID);
                }
            }
            catch (Exception ex)
            {
                // An exception skips ClearTmpImports and marks the job Failed.
                Logger.Instance.Error(ex);
                this.FailedException = ex;
                this.State = JobState.Failed;
            }
        }
        #endregion
    }
}
