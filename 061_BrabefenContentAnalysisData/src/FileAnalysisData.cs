/*
 * Reads and writes file-analysis records through stored procedures, creating a new DBConnection in
 * each method and mapping reader rows onto FileAnalysisInfo, JobResultInfo, FileResult, ResultInfo
 * and RegexMatchInfo objects. Job result queries return several result sets: a first row of job
 * counters, then rows with one or more entries per file. The private helpers fold these into one
 * FileResult per database FileID. GetFileResultsWithSubFiles then nests child files under their
 * parents, recounts totals from the tree and appends placeholders for requested IDs that were not
 * found.
 */
using Brabefen.ContentAnalysis.Common.DataContract;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Brabefen.ContentAnalysis.Data
{
    /// <summary>
    /// Holds no fields, so no state is shared between calls; each method opens its own
    /// DBConnection.
    /// </summary>
    public class FileAnalysisData
    {
        #region Public Methods

        /// <summary>
        /// Returns the job and file IDs the procedure reports for the inserted file, with the name
        /// and tenant file ID copied from the input; if the procedure returns no row, an empty
        /// FileAnalysisInfo comes back.
        /// </summary>
        public Common.Entities.FileAnalysisInfo SubmitFileForAnalysis(Common.Entities.FileQueueInfo fileQueueInfo)
        {
            Common.Entities.FileAnalysisInfo fileInfo = new Common.Entities.FileAnalysisInfo();
            DBConnection dbConnection = new DBConnection();
            // An empty or null impersonated user ID is passed as null, so both cases reach the
            // procedure the same way.
            using (IDataReader isFileExistDataReader = dbConnection.GetDataReader("proc_WS_InsertFile", fileQueueInfo.FileName, fileQueueInfo.FileExtention, fileQueueInfo.TenantFileId, fileQueueInfo.CaJobId, fileQueueInfo.Username, fileQueueInfo.ParentFileId, fileQueueInfo.ControllingJobId, fileQueueInfo.ConnectionId, string.IsNullOrEmpty(fileQueueInfo.ImpersonateUserId) ? null : fileQueueInfo.ImpersonateUserId, fileQueueInfo.Tenant))
            {
                if (isFileExistDataReader != null && isFileExistDataReader.Read())
                {
                    fileInfo.JobID = isFileExistDataReader["JobID"].ConvertToGuid();
                    fileInfo.FileID = isFileExistDataReader["FileID"].ConvertToInt32();
                    fileInfo.FileName = fileQueueInfo.FileName;
                    fileInfo.TenantFileID = fileQueueInfo.TenantFileId;

                }
            }
            return fileInfo;
        }

        /// <summary>
        /// Builds one ProfileInfo per row of the profile list for the tenant; if the reader is null
        /// or has no rows, the list is empty, never null.
        /// </summary>
        public List<ProfileInfo> GetAccessibleProfilesByUser(string tenantId)
        {
            DBConnection dbConnection = new DBConnection();
            List<ProfileInfo> profileInfo = new List<ProfileInfo>();
            using (IDataReader dataReader = dbConnection.GetDataReader("proc_GetProfileList", tenantId))
            {
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        profileInfo.Add(new ProfileInfo
                        {
                            ProfileID = dataReader["ProfileID"].ConvertToInt32(),
                            Title = dataReader["Title"].ConvertToString(),
                            Visibility = dataReader["Visibility"].ConvertToNullableInt32(),
                            CreatedBy = dataReader["CreatedBy"].ConvertToString(),
                        });
                    }
                }
            }

            return profileInfo;
        }

        public void UpdateFileStatus(Common.Entities.FileAnalysisInfo fileInfo)
        {
            DBConnection dbConnection = new DBConnection();
            // The status enum is cast to byte for the procedure, so only status values up to 255
            // are carried through.
            dbConnection.UpdateRecord("proc_WS_UpdateFileStatus", fileInfo.FileID, (byte)fileInfo.AnalysisStatus, fileInfo.Message);
        }

        /// <summary>
        /// Fills the caller's instance in place and returns that same object when a row exists, or
        /// null otherwise, so callers must check for null rather than for empty fields.
        /// </summary>
        public Common.Entities.FileAnalysisInfo GetWSFileInfo(Common.Entities.FileAnalysisInfo fileInfo)
        {
            DBConnection dbConnection = new DBConnection();
            using (IDataReader dataReader = dbConnection.GetDataReader("proc_WS_GetFileData", fileInfo.JobID, fileInfo.FileID))
            {
                if (dataReader != null && dataReader.Read())
                {
                    fileInfo.FileType = dataReader["FileType"].ConvertToString();
                    fileInfo.FileStream = dataReader["FileStream"].ConvertToByteArray();
                    fileInfo.TenantID = dataReader["TenantID"].ConvertToString();
                    fileInfo.TenantJobID = dataReader["TenantJobID"].ConvertToString();
                    fileInfo.FileName = dataReader["FileName"].ConvertToString();
                    return fileInfo;
                }
                return null;
            }
        }

        /// <summary>
        /// On no first row, an empty JobResultInfo is returned. Otherwise counters come from the
        /// first result set, and per-file detail from the second when isSummary is 0.
        /// </summary>
        public JobResultInfo GetJobResultsWithContentType(string tenantId, string tenantJobId, int isSummary, string userName)
        {
            DBConnection dbConnection = new DBConnection();
            JobResultInfo jobResultInfo = new JobResultInfo();

            using (IDataReader dataReader = dbConnection.GetDataReaderUsingCommand("proc_WS_GetJobResultWithContentType", tenantJobId, tenantId, isSummary, userName))
            {
                if (dataReader != null && dataReader.Read())
                {
                    // GetJobInfo replaces the object made above, so FileResults is created below
                    // to give callers a non-null list.
                    jobResultInfo = GetJobInfo(dataReader, tenantJobId);

                    if (jobResultInfo.FileResults == null)
                    {
                        jobResultInfo.FileResults = new List<FileResult>();
                    }

                    // Any non-zero isSummary skips the detail set, leaving FileResults empty.
                    if (isSummary == 0 && dataReader.NextResult())
                    {
                        foreach (KeyValuePair<int, FileResult> file in GetFileInfo(dataReader))
                        {
                            jobResultInfo.FileResults.Add(file.Value);
                        }
                    }
                }
            }

            return jobResultInfo;
        }

        /// <summary>
        /// Passes the requested tenant file IDs as a table-valued parameter, reads ExecutionTime
        /// from the first result set, then builds a parent/child tree from the second.
        /// </summary>
        public JobResultInfo GetFileResultsWithSubFiles(string tenantId, IEnumerable<string> tenantFileId, string userName)
        {
            DBConnection dbConnection = new DBConnection();
            // The table has a single TenantFileId column with one row per requested ID, in
            // enumeration order.
            DataTable dataTable = PrepareTenantFileDataTable(tenantFileId);
            var procedureParameters = new List<KeyValuePair<string, string>>()
                                      {
                                          new KeyValuePair<string, string>("@TenantId", tenantId),
                                          new KeyValuePair<string, string>("@UserName", userName)

                                      };

            JobResultInfo jobResultInfo = new JobResultInfo();

            using (IDataReader dataReader = dbConnection.GetDataReaderUsingDataTable("proc_WS_GetFileResultWithSubFiles", dataTable, "@TenantFiles", procedureParameters))
            {
                if (dataReader != null && dataReader.Read())
                {
                    jobResultInfo.ExecutionTime = dataReader["ExecutionTime"].ConvertToInt32();
                    // Without a second result set, only ExecutionTime is filled and FileResults
                    // stays as constructed.
                    if (!dataReader.NextResult()) return jobResultInfo;

                    var fileResult = GetFileInfo(dataReader).Values.ToList();

                    // Only files whose ParentFileId came back as 0 are treated as top level; all
                    // others can only appear nested under a parent.
                    var parentFiles = fileResult.FindAll(x => x.ParentFileId == 0);

                    // Both counters are reset here because MapChildFiles and GetSubFilesCount add
                    // to them rather than assign them.
                    jobResultInfo.SubFilesProcessed = 0;
                    jobResultInfo.FilesQueued = 0;

                    // Must run before GetSubFilesCount: it counts and then clears child statuses,
                    // while top-level statuses stay intact for GetSubFilesCount to count.
                    parentFiles = MapChildFiles(parentFiles, fileResult, jobResultInfo);
                    jobResultInfo.FileResults = parentFiles;

                    // Example: two top-level files, one Queued, where the other has three children
                    // (one Queued, two Processed). This gives SubFilesProcessed 2, FilesQueued 1
                    // from the child plus 1 from the parent, equal to 2, and FilesUploaded 2.
                    jobResultInfo = GetSubFilesCount(jobResultInfo);
                    // Placeholders are appended after counting, so they never affect
                    // FilesUploaded, FilesProcessed or FilesQueued.
                    jobResultInfo.FileResults.AddRange(AddNotAvailableFiles(parentFiles, tenantFileId));
                }
            }

            return jobResultInfo;
        }

        /// <summary>
        /// Reads up to three result sets: job counters, score matches and regex match count. Each
        /// later set is read only if it exists and has a row, so missing sets leave their fields at
        /// default.
        /// </summary>
        public JobResultInfo GetJobResultsSummary(string tenantId, string tenantJobId, string userName)
        {
            DBConnection dbConnection = new DBConnection();
            JobResultInfo jobResultInfo = new JobResultInfo();
            using (IDataReader dataReader = dbConnection.GetDataReaderUsingCommand("proc_WS_GetJobSummary", tenantJobId, tenantId, userName))
            {
                if (dataReader != null)
                {
                    if (dataReader.Read())
                    {
                        jobResultInfo.JobID = tenantJobId;
                        jobResultInfo.FilesUploaded = dataReader["FilesUploaded"].ConvertToInt32();
                        jobResultInfo.FilesProcessed = dataReader["FilesProcessed"].ConvertToInt32();
                        jobResultInfo.FilesInProcess = dataReader["FilesInProcess"].ConvertToInt32();
                        // Example: 10 uploaded, 6 processed and 3 in process give 1 queued; the
                        // value can go negative if the counters disagree.
                        jobResultInfo.FilesQueued = jobResultInfo.FilesUploaded - (jobResultInfo.FilesProcessed + jobResultInfo.FilesInProcess.ConvertToInt32());

                        if (jobResultInfo.FileResults == null)
                        {
                            jobResultInfo.FileResults = new List<FileResult>();
                        }
                    }
                    // NextResult is reached even when the first set had no row, so the later
                    // counts can be filled while JobID stays unset.
                    if (dataReader.NextResult() && dataReader.Read())
                    {
                        jobResultInfo.ScoreMatches = dataReader["ScoreMatch"].ConvertToInt32();
                    }
                    if (dataReader.NextResult() && dataReader.Read())
                    {
                        jobResultInfo.RegexMatchCount = dataReader["RegexMatchCount"].ConvertToInt32();
                    }
                }
            }
            return jobResultInfo;
        }

        /// <summary>
        /// Unlike the content-type variant, this builds file rows inline and ignores
        /// FilesInProcess, so queued here is simply uploaded minus processed.
        /// </summary>
        public JobResultInfo GetJobResults(string tenantId, string tenantJobId, int isSummary, string userName)
        {
            DBConnection dbConnection = new DBConnection();
            JobResultInfo jobResultInfo = new JobResultInfo();
            using (IDataReader dataReader = dbConnection.GetDataReaderUsingCommand("proc_WS_GetJobResult", tenantJobId, tenantId, isSummary, userName))
            {
                if (dataReader != null)
                {
                    if (dataReader.Read())
                    {
                        jobResultInfo.JobID = tenantJobId;
                        jobResultInfo.FilesUploaded = dataReader["FilesUploaded"].ConvertToInt32();
                        jobResultInfo.FilesProcessed = dataReader["FilesProcessed"].ConvertToInt32();
                        // Example: 8 uploaded and 5 processed give 3 queued, which here includes
                        // files still in process.
                        jobResultInfo.FilesQueued = jobResultInfo.FilesUploaded - jobResultInfo.FilesProcessed;
                        jobResultInfo.ExecutionTime = dataReader["ExecutionTime"].ConvertToInt32();
                        if (jobResultInfo.FileResults == null)
                        {
                            jobResultInfo.FileResults = new List<FileResult>();
                        }
                    }
                    // Each row is one file/regex pairing; rows sharing a FileID are merged into
                    // one FileResult keyed by that ID.
                    if (isSummary == 0 && dataReader.NextResult())
                    {
                        var tempDictionary = new Dictionary<int, FileResult>();
                        while (dataReader.Read())
                        {
                            int fileId = dataReader["FileID"].ConvertToInt32();

                            // Name, status and profile result come only from the first row seen
                            // for each file; later rows for the same file contribute regex matches
                            // only.
                            if (!tempDictionary.ContainsKey(fileId))
                            {
                                FileResult fileResult = new FileResult()
                                {
                                    FileID = dataReader["TenantFileID"].ConvertToString(),
                                    FileName = dataReader["FileName"].ConvertToString(),
                                    Status = GetFileStatus(dataReader),
                                };

                                if (fileResult.Results == null)
                                {
                                    fileResult.Results = new List<ResultInfo>();
                                }
                                // A row with an empty profile Title yields no result entry, so a
                                // file can have an empty Results list.
                                var resultInfo = GetResultInfo(dataReader);
                                if (!string.IsNullOrEmpty(resultInfo.Profile))
                                {
                                    fileResult.Results.Add(resultInfo);
                                }
                                tempDictionary.Add(fileId, fileResult);
                            }
                            // Regex matches are added from every row, including the first, without
                            // checking for duplicate names.
                            FileResult file = tempDictionary[fileId];
                            RegexMatchInfo regexInfo = GetRegexInfo(dataReader);
                            if (file.RegexMatches == null)
                            {
                                file.RegexMatches = new List<RegexMatchInfo>();
                            }
                            // Rows without a regex name still create the file entry but add no
                            // match.
                            if (!string.IsNullOrEmpty(regexInfo.RegexName))
                            {
                                file.RegexMatches.Add(regexInfo);
                            }
                        }

                        // Dictionary enumeration order is used as is, so the output order is not
                        // sorted by FileID.
                        foreach (KeyValuePair<int, FileResult> file in tempDictionary)
                        {
                            jobResultInfo.FileResults.Add(file.Value);
                        }
                    }
                }
            }
            return jobResultInfo;
        }

        /// <summary>
        /// Failures are logged and rethrown; a successful null result is passed to ConvertToInt32.
        /// </summary>
        public int GetGlobalQueueLength()
        {
            DBConnection dbConnection = new DBConnection();
            object value = null;
            try
            {
                value = dbConnection.GetValue("proc_WS_GetGlobalQueueLength");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return value.ConvertToInt32();
        }

        /// <summary>
        /// Failures are logged and swallowed, so callers continue without knowing whether the end
        /// date was stored.
        /// </summary>
        public void UpdateLastFileAnalysedEndDate(Guid jobId, int fileId)
        {
            try
            {
                DBConnection dbConnection = new DBConnection();
                dbConnection.UpdateRecord("proc_WS_UpdateLastFileAnalysedEndDate", jobId, fileId);
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
            }
        }

        /// <summary>
        /// Looks up a matching scanned file for the given file, profile and hash, and returns the
        /// procedure's scalar as an int; errors are logged and rethrown.
        /// </summary>
        public int GetMatchScanedFile(int fileId, int profileId, byte[] hashValue)
        {
            try
            {
                DBConnection dbConnection = new DBConnection();
                return dbConnection.GetValueUsingCommand("proc_WS_GetMatchedScanFiles", fileId, profileId, hashValue).ConvertToInt32();
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
                throw;
            }
        }

        /// <summary>
        /// Inserts a copy of the matched file's results for fileId; canCollectMatches is passed
        /// straight to the procedure.
        /// </summary>
        public void CopyFileResult(int matchedFileId, int fileId, bool canCollectMatches)
        {
            DBConnection dbConnection = new DBConnection();
            try
            {
                dbConnection.InsertRecord("proc_WS_CopyFileResult", matchedFileId, fileId, canCollectMatches);
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
                throw;
            }
        }

        /// <summary>
        /// No try/catch here, so database errors reach the caller without being logged by this
        /// class.
        /// </summary>
        public bool CheckDataInconsistency()
        {
            DBConnection dbConnection = new DBConnection();
            return dbConnection.GetValue("proc_WS_CheckDataInconsistency").ConvertToBoolean();
        }

        /// <summary>
        /// Same shape as CheckDataInconsistency: the procedure's scalar is converted to bool, and
        /// errors propagate unlogged.
        /// </summary>
        public bool CheckDataDuplicacy()
        {
            DBConnection dbConnection = new DBConnection();
            return dbConnection.GetValue("proc_WS_CheckDataDuplicacy").ConvertToBoolean();
        }

        /// <summary>
        /// Returns the tenant's scanned-file count from a single scalar; errors are logged and
        /// rethrown.
        /// </summary>
        public int GetScannedFileCountByTenant(string tenant)
        {
            DBConnection dbConnection = new DBConnection();
            object value = null;
            try
            {
                value = dbConnection.GetValue("proc_GetScannedFileCountByTenant", tenant);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return value.ConvertToInt32();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Maps the profile title, score level and score of the current row; the caller decides
        /// whether to keep the result by checking for an empty Profile.
        /// </summary>
        private ResultInfo GetResultInfo(IDataReader dataReader)
        {
            ResultInfo resultInfo = new ResultInfo()
                {
                    Profile = dataReader["Title"].ConvertToString(),
                    Result = dataReader["ScoreLevel"].ConvertToString(),
                    Score = dataReader["Score"].ConvertToNullableInt32(),
                };
            // Negative scores are reported as no score, for example -1 becomes null, while 0 and
            // positive values pass through.
            if (resultInfo.Score.HasValue && resultInfo.Score < 0)
            {
                resultInfo.Score = null;
            }
            return resultInfo;
        }

        /// <summary>
        /// Reads the regex name and count from the current row; an empty name means the row carries
        /// no regex match.
        /// </summary>
        private RegexMatchInfo GetRegexInfo(IDataReader dataReader)
        {
            return new RegexMatchInfo
            {
                RegexName = dataReader["Name"].ConvertToString(),
                MatchCount = dataReader["RegexMatchCount"].ConvertToInt32()
            };
        }

        /// <summary>
        /// Turns the numeric AnalysisStatus into display text. Queued and InProcess show "In
        /// Progress", while Processed and PartiallyProcessed show "Completed".
        /// </summary>
        private string GetFileStatus(IDataReader dataReader)
        {
            int status = dataReader["AnalysisStatus"].ConvertToInt32();
            // Integers that are not defined members of FileAnalysisStatus skip the switch and fall
            // through to "In Valid".
            if (Enum.IsDefined(typeof(FileAnalysisStatus), status))
            {
                FileAnalysisStatus fileAnalysisStatus = (FileAnalysisStatus)Enum.Parse(typeof(FileAnalysisStatus), status.ToString());
                switch (fileAnalysisStatus)
                {
                    // For Error, the row's Message column is shown instead of a fixed label, so
                    // the text can be empty if no message was stored.
                    case FileAnalysisStatus.Error: return dataReader["Message"].ConvertToString();
                    case FileAnalysisStatus.Queued: return "In Progress";
                    case FileAnalysisStatus.InProcess: return "In Progress";
                    case FileAnalysisStatus.Processed: return "Completed";
                    case FileAnalysisStatus.PartiallyProcessed: return "Completed";
                    default: return "In Valid";
                }
            }
            return "In Valid";
        }
        
        /// <summary>
        /// Builds a fresh JobResultInfo from the first result set's counters; FileResults is left
        /// for the caller to initialise.
        /// </summary>
        private JobResultInfo GetJobInfo(IDataReader dataReader, string tenantJobId)
        {
            var jobResultInfo = new JobResultInfo()
                                    {
                                        JobID = tenantJobId,
                                        FilesUploaded = dataReader["FilesUploaded"].ConvertToInt32(),
                                        FilesProcessed = dataReader["FilesProcessed"].ConvertToInt32(),
                                        FilesInProcess = dataReader["FilesInProcess"].ConvertToInt32(),
                                        ExecutionTime = dataReader["ExecutionTime"].ConvertToInt32()
                                    };

            // Queued is derived, not read: for example 12 uploaded, 7 processed and 2 in process
            // give 3.
            jobResultInfo.FilesQueued = jobResultInfo.FilesUploaded - (jobResultInfo.FilesProcessed + jobResultInfo.FilesInProcess.ConvertToInt32());
            return jobResultInfo;
        }

        /// <summary>
        /// Overwrites the job counters with values counted from the top-level FileResults.
        /// FilesQueued is the one exception: it is added to, keeping the child counts MapChildFiles
        /// already stored.
        /// </summary>
        private JobResultInfo GetSubFilesCount(JobResultInfo jobResultInfo)
        {
            // JobID is blanked because this result spans arbitrary files, not one job.
            jobResultInfo.JobID = string.Empty;
            jobResultInfo.FilesUploaded = jobResultInfo.FileResults.Count;
            jobResultInfo.FilesProcessed = jobResultInfo.FileResults.FindAll(x => x.AnalysisStatus == (int)FileAnalysisStatus.Processed || x.AnalysisStatus == (int)FileAnalysisStatus.PartiallyProcessed).Count;
            jobResultInfo.FilesInProcess = jobResultInfo.FileResults.FindAll(x => x.AnalysisStatus == (int)FileAnalysisStatus.InProcess).Count;
            // Both Queue and Queued statuses count as queued.
            jobResultInfo.FilesQueued += jobResultInfo.FileResults.FindAll(x => x.AnalysisStatus == (int)FileAnalysisStatus.Queue || x.AnalysisStatus == (int)FileAnalysisStatus.Queued).Count;

            return jobResultInfo;
        }

        //This method is to used map file info and regex info, used for get job result.
        private Dictionary<int, FileResult> GetFileInfo(IDataReader dataReader)
        {
            // Keyed by the database FileID, so repeated rows for one file merge into one
            // FileResult whose lists collect regex matches, content types and tags.
            var tempDictionary = new Dictionary<int, FileResult>();

            while (dataReader.Read())
            {
                // Returns the existing entry for this row's FileID, or creates and registers one
                // from this row.
                FileResult fileResult = GetFileResultInfo(tempDictionary, dataReader);

                RegexMatchInfo regexInfo = GetRegexInfo(dataReader);
                // Regex matches are de-duplicated by name here, keeping the count from the first
                // row that named each regex.
                if (!string.IsNullOrEmpty(regexInfo.RegexName) && !fileResult.RegexMatches.Exists(p => p.RegexName == regexInfo.RegexName))
                {
                    fileResult.RegexMatches.Add(regexInfo);
                }
                // Content types attach only to the first result, and only if the file's first row
                // carried a profile. Files without a profile result drop their content types.
                if (fileResult.Results.Count > 0)
                {
                    FileContentTypeInfo contentType = new FileContentTypeInfo()
                        {
                            Type = dataReader["ContentType"].ConvertToString(),
                        };
                    if (!string.IsNullOrEmpty(contentType.Type) && !fileResult.Results[0].ContentTypes.Exists(p => p.Type == contentType.Type))
                    {
                        fileResult.Results[0].ContentTypes.Add(contentType);
                    }
                }
                // Whitespace-only tag names are ignored, and each tag text is added once per file.
                string tag = dataReader["TagName"].ConvertToString();
                if (!string.IsNullOrWhiteSpace(tag) && !fileResult.CustomTags.Any(x => x.Tag == tag))
                {
                    fileResult.CustomTags.Add(new CustomTag { Tag = tag });
                }

            }
            return tempDictionary;
        }

        /// <summary>
        /// Lets the same row reader serve result sets with or without a given column; the match on
        /// ColumnName is exact and case-sensitive.
        /// </summary>
        private bool ColumnExistInDataReader(IDataReader dataReader, string columnName)
        {
            return (dataReader != null
                    && dataReader.GetSchemaTable() != null
                    && dataReader.GetSchemaTable().AsEnumerable().Any(c => c["ColumnName"].Equals(columnName)));
        }

        /// <summary>
        /// Each string becomes one row under TenantFileId; duplicates are kept, and an empty
        /// sequence yields an empty table.
        /// </summary>
        private DataTable PrepareTenantFileDataTable(IEnumerable<string> tenantFileId)
        {
            using (var dataTable = new DataTable("TenantFiles"))
            {
                dataTable.Columns.Add(new DataColumn("TenantFileId"));
                foreach (string tenantFile in tenantFileId)
                {
                    DataRow row = dataTable.NewRow();
                    row["TenantFileId"] = tenantFile;
                    dataTable.Rows.Add(row);
                }
                return dataTable;
            }
        }

        /// <summary>
        /// Recursively attaches children to each file by matching ParentFileId to UniqueFileId. It
        /// adds processed and queued counts for every descendant level to jobResult, and returns
        /// the same list it was given.
        /// </summary>
        private List<FileResult> MapChildFiles(List<FileResult> parentFiles, List<FileResult> fileResult, JobResultInfo jobResult)
        {
            foreach (FileResult parentFile in parentFiles)
            {
                // Searches the whole flat list each time, so the work grows with files times
                // parents.
                var childFile = fileResult.FindAll(x => x.ParentFileId == parentFile.UniqueFileId);
                // ParentFileId is cleared on each visited file after it has been used for lookup.
                parentFile.ParentFileId = default(int?);

                if (childFile != null && childFile.Any())
                {
                    // Nested files lose their tenant file ID, which also keeps them out of the ID
                    // matching in AddNotAvailableFiles.
                    childFile.ForEach(x => x.FileID = string.Empty);
                    jobResult.SubFilesProcessed += childFile.FindAll(x => x.AnalysisStatus == (int)FileAnalysisStatus.Processed || x.AnalysisStatus == (int)FileAnalysisStatus.PartiallyProcessed).Count;
                    jobResult.FilesQueued += childFile.FindAll(x => x.AnalysisStatus == (int)FileAnalysisStatus.Queue || x.AnalysisStatus == (int)FileAnalysisStatus.Queued).Count;

                    // Statuses are cleared only after the counts above have used them; the
                    // recursive call then counts the grandchildren's own statuses.
                    childFile.ForEach(x => x.AnalysisStatus = default(int?));
                    parentFile.SubFiles = childFile;
                    // The return value is ignored because the children are changed in place and
                    // are already assigned to SubFiles.
                    MapChildFiles(childFile, fileResult, jobResult);
                }
                else
                {
                    parentFile.SubFiles = new List<FileResult>();
                }
            }
            return parentFiles;
        }

        /// <summary>
        /// Builds placeholder results for requested IDs that do not match any top-level file's
        /// FileID, with all lists empty, not null.
        /// </summary>
        private IList<FileResult> AddNotAvailableFiles(IEnumerable<FileResult> parentFiles, IEnumerable<string> tenantFileId)
        {
            IEnumerable<string> filesAvailableInGrid = parentFiles.Select(o => o.FileID);
            // Except works on distinct values, so an ID requested twice produces a single
            // placeholder. For example, requests A, B, B against results for A give one entry for
            // B.
            IEnumerable<string> remainingFiles = tenantFileId.Except(filesAvailableInGrid);
            IList<FileResult> fileResults = new List<FileResult>();
            foreach (string tenantFile in remainingFiles)
            {
                var fileResult = new FileResult
                    {
                        FileID = tenantFile,
                        Status = "File not available",
                        CustomTags = new List<CustomTag>(),
                        FileName = string.Empty,
                        HashValue = new byte[0],
                        RegexMatches = new List<RegexMatchInfo>(),
                        Results = new List<ResultInfo>(),
                        SubFiles = new List<FileResult>()
                    };
                    
                fileResults.Add(fileResult);
            }
            return fileResults;
        }

        /// <summary>
        /// Shared by both result-set shapes. The first row for a FileID supplies all scalar fields
        /// and the profile result, and later rows just look up that entry.
        /// </summary>
        private FileResult GetFileResultInfo(IDictionary<int, FileResult> fileResult, IDataReader dataReader)
        {
            // The schema check runs on every row, and ParentFileId is set only when the column
            // exists, otherwise keeping the FileResult default.
            var isParentFileIdAlsoAvailableInDataReader = ColumnExistInDataReader(dataReader, "ParentFileID");

            int analysisStatus = dataReader["AnalysisStatus"].ConvertToInt32();
            int fileID = dataReader["FileID"].ConvertToInt32();
            
            // The dictionary is keyed by the internal FileID, not the tenant file ID, so two files
            // sharing a tenant ID stay separate.
            if (!fileResult.ContainsKey(fileID))
            {
                FileResult result = new FileResult()
                {
                    FileID = dataReader["TenantFileID"].ConvertToString(),
                    FileName = dataReader["FileName"].ConvertToString(),
                    Status = GetFileStatus(dataReader),
                    HashValue = dataReader["HashValue"].ConvertToByteArray(),
                    UniqueFileId = fileID,
                    AnalysisStatus = analysisStatus
                };
                if (isParentFileIdAlsoAvailableInDataReader)
                {
                    result.ParentFileId = dataReader["ParentFileID"].ConvertToInt32();
                }

                result.CustomTags = new List<CustomTag>();

                if (result.Results == null)
                {
                    result.Results = new List<ResultInfo>();
                }
                var resultInfo = GetResultInfo(dataReader);

                // ContentTypes is created only for a kept result, which GetFileInfo relies on when
                // it checks Results.Count before adding content types.
                if (!string.IsNullOrEmpty(resultInfo.Profile))
                {
                    resultInfo.ContentTypes = new List<FileContentTypeInfo>();
                    result.Results.Add(resultInfo);
                }

                result.RegexMatches = new List<RegexMatchInfo>();
                fileResult.Add(fileID, result);
            }
            // The same instance is returned for every row of this file, so the caller's changes
            // accumulate in the dictionary entry.
            return fileResult[fileID];
        }
        #endregion
    }
}
