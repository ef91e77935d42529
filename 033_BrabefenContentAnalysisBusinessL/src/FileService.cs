namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Data.SupportService;

    using Utility;

    using File = System.IO.File;

    using Brabefen.ContentAnalysis.Common.Entities;
    using Brabefen.ContentAnalysis.Common.Enumerations;
    using Brabefen.ContentAnalysis.FileParser.Unity;

    /// <summary>
    /// Class File Manager.
    /// </summary>
    public class FileService
    {
        /// <summary>
        /// The _parallel threads.
        /// </summary>
        private int _defaultParallelThreads = 10;

        /// <summary>
        /// The _no of words per paragraph.
        /// </summary>
        private readonly int _noOfWordsPerParagraph = 50;

        /// <summary>
        /// The _overlapping words in paragraph.
        /// </summary>
        private readonly int _overLappingWordsInParagraph = 25;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileService"/> class.
        /// </summary>
        public FileService()
        {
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
        /// The submit files.
        /// </summary>
        /// <param name="connectionString">
        /// The connection string.
        /// </param>
        /// <param name="fileFolderPath">
        /// The file folder path.
        /// </param>
        /// <param name="isFolder">
        /// The is folder.
        /// </param>
        /// <param name="callbackEvent">
        /// The callback event.
        /// </param>
        /// <returns>
        /// The submit files.
        /// </returns>
        public bool SubmitFiles(string connectionString, string fileFolderPath, bool isFolder, ICallback callbackEvent)
        {
            bool submitFilesStatus = false;
            int jobQueueID = this.ImportTempFiles(connectionString, fileFolderPath, isFolder, callbackEvent);
            if (jobQueueID != 0)
            {
                var jobData = new JobsData();
                var customFields = new Dictionary<string, string> { { CustomFields.ImportID.ToString(), jobQueueID.ConvertToString() } };

                var jobInfo = new JobsInfo
                 {
                     Code = JobCode.FileFolderUpload,
                     CustomFields = CustomFieldsHelper.AssignCustomFieldsValue(customFields),
                     ScheduleDate = DateTime.UtcNow,
                     TenantJob = JobCode.FileFolderUpload.ToString(),
                     Tenant = JobCode.FileFolderUpload.ToString()
                 };

                jobData.SubmitJob(jobInfo, connectionString);

                submitFilesStatus = true;
            }

            return submitFilesStatus;
        }

        /// <summary>
        /// The test database connectivity.
        /// </summary>
        /// <param name="connectionString">
        /// The connection string.
        /// </param>
        /// <param name="isSuccess">
        /// The is Success.
        /// </param>
        /// <returns>
        /// The database connectivity.
        /// </returns>
        public string TestDatabaseConnectivity(string connectionString, out bool isSuccess)
        {
            return new TmpImportData().TestConnection(connectionString, out isSuccess);
        }

        /// <summary>
        /// The get import file info.
        /// </summary>
        /// <param name="importId">
        /// The import id.
        /// </param>
        /// <param name="fileId">
        /// The file id.
        /// </param>
        /// <param name="numberOfFileToProccess">
        /// The number of file to proccess.
        /// </param>
        /// <returns>
        /// file information
        /// </returns>
        public List<TmpImportFileInfo> GetImportFileInfo(int importId, int fileId, int numberOfFileToProccess)
        {
            var importInfo = new TmpImportInfo { ImportID = importId };
            return new TmpImportData().GetImportsFilesInfo(importInfo, fileId, numberOfFileToProccess);
        }

        /// <summary>
        /// The get import info.
        /// </summary>
        /// <param name="importId">
        /// The import id.
        /// </param>
        /// <returns>
        /// The import info.
        /// </returns>
        public TmpImportInfo GetImportInfo(int importId)
        {
            var importInfo = new TmpImportInfo { ImportID = importId };
            importInfo = new TmpImportData().GetImportInfo(importInfo);
            return importInfo;
        }

        /// <summary>
        /// The clear tmp imports.
        /// </summary>
        /// <param name="importId">
        /// The import id.
        /// </param>
        public void ClearTmpImports(int importId)
        {
            var importInfo = new TmpImportInfo { ImportID = importId };
            new TmpImportData().ClearTmpImports(importInfo);
        }

        /// <summary>
        /// The import temp files.
        /// </summary>
        /// <param name="connectionString">
        /// The connection string.
        /// </param>
        /// <param name="fileFolderPath">
        /// The file folder path.
        /// </param>
        /// <param name="isFolder">
        /// The is folder.
        /// </param>
        /// <param name="callbackEvent">
        /// The callback event.
        /// </param>
        /// <returns>
        /// The import temp files.
        /// </returns>
        private int ImportTempFiles(string connectionString, string fileFolderPath, bool isFolder, ICallback callbackEvent)
        {
            var tempImportData = new TmpImportData();

            var importInfo = new TmpImportInfo();
            importInfo.SourceName = Path.GetFileName(fileFolderPath);

            if (ConfigurationManager.AppSettings["MaxParallelThreads"].ConvertToInt32() != 0)
            {
                this._defaultParallelThreads = ConfigurationManager.AppSettings["MaxParallelThreads"].ConvertToInt32();
            }

            int importId = 0;
            importInfo.UploadType = isFolder ? (int)Common.FileUploadedType.Folder : (int)Common.FileUploadedType.File;
            importId = tempImportData.ImportSource(connectionString, importInfo);
            if (importId == 0)
            {
                return importId;
            }

            callbackEvent.ShowProgress("Started Uploading...");
            if (isFolder)
            {
                List<string> listOfFiles = new List<string>();
                listOfFiles = this.GetFilesFromDirectory(fileFolderPath);
                int numberOfFile = listOfFiles.Count;
                int fileUploaded = 0;
                if (numberOfFile == 0)
                {
                    callbackEvent.ShowProgress("There are no files in the folder.");
                }

                ParallelOptions options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount * this._defaultParallelThreads
                };
                try
                {
                if (Parallel.ForEach(
                listOfFiles,
                options,
                (filePath, parallelState) =>
                {
                    TmpImportFileInfo fileInfo = this.FileInsertInfo(importId, filePath);
                    int status = tempImportData.ImportTempFiles(fileInfo);
                    int uploadedCount = Interlocked.Increment(ref fileUploaded);
                    if (status == 0)
                    {
                        parallelState.Break();
                    }

                    callbackEvent.ShowProgress(uploadedCount + " / " + numberOfFile + " files Completed.");
                }).IsCompleted)
                {
                    tempImportData.CommitTransaction();
                }
                else
                {
                    tempImportData.RollbackTransaction();
                    importId = 0;
                }
                }
                catch
                {
                    tempImportData.RollbackTransaction();
                    throw;
                }
            }
            else
            {
                TmpImportFileInfo fileInfo;
                try
                {
                    fileInfo = this.FileInsertInfo(importId, fileFolderPath);
                }
                catch
                {
                    tempImportData.RollbackTransaction();
                    throw;
                }
                if (tempImportData.ImportTempFiles(fileInfo) != 0)
                {
                    tempImportData.CommitTransaction();
                    callbackEvent.ShowProgress("1 / 1 file Completed.");
                }
                else
                {
                    tempImportData.RollbackTransaction();
                    importId = 0;
                }
            }

            return importId;
        }

        /// <summary>
        /// The file insert info.
        /// </summary>
        /// <param name="importID">
        /// The import id.
        /// </param>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <returns>
        /// The file insert info.
        /// </returns>
        private TmpImportFileInfo FileInsertInfo(int importID, string filePath)
        {
            TmpImportFileInfo fileInfo = new TmpImportFileInfo();
            fileInfo.ImportID = importID;
            fileInfo.FileName = Path.GetFileName(filePath);
            string fileExtention = Path.GetExtension(filePath);
            fileExtention = string.IsNullOrEmpty(fileExtention) ? fileExtention : fileExtention.Substring(1);
            var coreServiceFactory = CloudHelper.CoreFactory.Instance.GetCoreFactory();
            if (CommandManager.GetFileParser(
                fileExtention,
                this._noOfWordsPerParagraph,
                   this._overLappingWordsInParagraph,
                   coreServiceFactory.GetTraceEventProvider("WebAppComponent"),
                   coreServiceFactory.GetFileStorageProvider(SettingHelper.GetSettingValue("TenantOfAdminUser"))) == null)
            {
                fileInfo.Stream = new byte[0];
            }
            else
            {
                try
                {
                    fileInfo.Stream = this.GetBinaryFileContent(filePath);
                }
                catch (PathTooLongException ex)
                {
                    Logger.Instance.Error(ex);
                    fileInfo.Stream = new byte[0];
                }
            }

            return fileInfo;
        }

        /// <summary>
        /// The get binary file content.
        /// </summary>
        /// <param name="filePath">
        /// The file Path.
        /// </param>
        /// <returns>
        /// The get binary file content.
        /// </returns>
        private byte[] GetBinaryFileContent(string filePath)
        {
            byte[] fileByteData = null;
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    int fsLen = fileStream.Length.ConvertToInt32();

                    fileByteData = new byte[fsLen];
                    int read;
                    int len = 0;
                    while ((read = fileStream.Read(fileByteData, len, fsLen - len)) > 0)
                    {
                        len += read;
                    }
                }
                finally
                {
                    fileStream.Flush(true);
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }

            return fileByteData;
        }

        /// <summary>
        /// The get files from directory.
        /// </summary>
        /// <param name="folderPath">
        /// The folder path.
        /// </param>
        /// <returns>
        /// list of files
        /// </returns>
        private List<string> GetFilesFromDirectory(string folderPath)
        {
            List<string> listOfFiles = new List<string>();
            var enFiles = Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories);

            foreach (var searchedFile in enFiles)
            {
                listOfFiles.Add(searchedFile);
            }

            return listOfFiles;
        }
    }
}
