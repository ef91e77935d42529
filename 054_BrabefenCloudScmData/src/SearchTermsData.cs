/*
 * Builds search-term reports for a tenant from stored procedures. These cover a summary of file
 * counts, per-score-level counts and regex matches; a paged list of files with their status and
 * score level; per-file regex and content-type details; and a file count for paging. The file also
 * inserts tenant regexes and deletes or checks search terms. Private helpers at the bottom turn
 * the reader's current row into a score-level result or a display status. Each method opens its
 * own DBConnection. The detail readers log and rethrow, while the report readers let exceptions
 * pass without logging.
 */
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Common.Enumerations;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;

namespace Brabefen.Cloud.Scm.Data
{
    public class SearchTermsData
    {
        /// <summary>
        /// Expects up to three result sets in a fixed order: file totals, then one row per score
        /// level, then the regex match total. A missing or empty set leaves the matching fields at
        /// whatever the new SearchTermsInfo starts with.
        /// </summary>
        public SearchTermsInfo GetSearchTermsSummary(string tenantId, int searchTerm, string userName)
        {
            DBConnection dataBase = new DBConnection();
            SearchTermsInfo searchTermsInfo = new SearchTermsInfo();
            using (IDataReader dataReader = dataBase.GetDataReaderUsingCommand("proc_WS_GetSearchTermsReport", tenantId, searchTerm, userName))
            {
                if (dataReader != null)
                {
                    if (dataReader.Read())
                    {
                        searchTermsInfo.FilesUploaded = dataReader["FilesUploaded"].ConvertToInt32();
                        searchTermsInfo.FilesProcessed = dataReader["FilesProcessed"].ConvertToInt32();
                    }
                    // Rows whose ScoreLevel matches none of the four threshold names are skipped;
                    // if a level appears twice, the later row's Count wins.
                    if (dataReader.NextResult())
                    {
                        while (dataReader.Read())
                        {
                            if (dataReader["ScoreLevel"].ConvertToString() == ThresholdName.None.ConvertToString())
                            {
                                searchTermsInfo.None = dataReader["Count"].ConvertToInt32();
                            }
                            else if (dataReader["ScoreLevel"].ConvertToString() == ThresholdName.Mild.ConvertToString())
                            {
                                searchTermsInfo.Mild = dataReader["Count"].ConvertToInt32();
                            }
                            else if (dataReader["ScoreLevel"].ConvertToString() == ThresholdName.Moderate.ConvertToString())
                            {
                                searchTermsInfo.Moderate = dataReader["Count"].ConvertToInt32();
                            }
                            else if (dataReader["ScoreLevel"].ConvertToString() == ThresholdName.Severe.ConvertToString())
                            {
                                searchTermsInfo.Severe = dataReader["Count"].ConvertToInt32();
                            }
                        }
                    }
                    // The && ensures Read only runs when a third result set actually exists.
                    if (dataReader.NextResult() && dataReader.Read())
                    {
                        searchTermsInfo.RegexCheckMatches = dataReader["RegexCheckMatches"].ConvertToInt32();
                    }
                }
            }
            return searchTermsInfo;
        }

        public List<RegexMatchInfo> GetSearchTermsRegexDetail(int fileId, string tenantId)
        {
            DBConnection dataBase = new DBConnection();
            List<RegexMatchInfo> matches = new List<RegexMatchInfo>();
            try
            {
                using (var dataReader = dataBase.GetDataReader("proc_WS_GetSearchTermsRegexDetail", fileId, tenantId))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            RegexMatchInfo match = new RegexMatchInfo();
                            match.MatchCount = dataReader["MatchCount"].ConvertToInt32();
                            match.RegexName = dataReader["Regex"].ConvertToString();
                            matches.Add(match);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return matches;
        }

        /// <summary>
        /// Returns one string per row in reader order, keeping any duplicates the procedure
        /// returns.
        /// </summary>
        public List<string> GetFileContentTypes(int fileId, string tenantId)
        {
            DBConnection dataBase = new DBConnection();
            List<string> contentTypes = new List<string>();
            try
            {
                using (var dataReader = dataBase.GetDataReader("proc_WS_GetFileContentTypes", fileId, tenantId))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            contentTypes.Add(dataReader["ContentType"].ConvertToString());
                        }
                    }
                }
            }
            catch (Exception ex)

            {
                Logger.Instance.Error(ex);
                throw;
            }
            return contentTypes;
        }

        /// <summary>
        /// Returns one FileResult per distinct FileID in the page. The first row seen for a file
        /// sets its name, status and single score-level result, and later rows with the same FileID
        /// are ignored.
        /// </summary>
        public List<FileResult> GetSearchTerms(string tenantId, int searchTerm, string userName, int skipRecords, int topRecords)
        {
            DBConnection dataBase = new DBConnection();
            List<FileResult> searchTermsModel = new List<FileResult>();

            // skipRecords and topRecords are handed to the procedure, which does the paging; this
            // method does no slicing of its own.
            using (IDataReader dataReader = dataBase.GetDataReaderUsingCommand("proc_WS_GetSearchTermsReportPaging", tenantId, searchTerm, userName, skipRecords, topRecords))
            {
                if (dataReader != null)
                {
                    // Keyed by the numeric FileID. FileResult.FileId is filled from the
                    // TenantFileID string, while the numeric id goes into WSFileId.
                    Dictionary<int, FileResult> dictionary = new Dictionary<int, FileResult>();

                    while (dataReader.Read())
                    {
                        int fileId = dataReader["FileID"].ConvertToInt32();
                        if (!dictionary.ContainsKey(fileId))
                        {
                            FileResult searchResult = new FileResult();
                            searchResult.FileId = dataReader["TenantFileID"].ConvertToString();
                            searchResult.FileName = dataReader["FileName"].ConvertToString();
                            searchResult.Status = GetFileStatus(dataReader);
                            searchResult.WSFileId = fileId;
                            if (searchResult.Results == null)
                                searchResult.Results = new List<ResultInfo>();

                            ResultInfo result = GetResultInfo(dataReader);
                            // Content types start as an empty list and are not read from this
                            // result set.
                            result.ContentTypes = new List<FileContentTypeInfo>();

                            searchResult.Results.Add(result);
                            dictionary.Add(fileId, searchResult);
                        }
                    }
                    // Output order follows dictionary enumeration, which the Dictionary type does
                    // not guarantee to match insertion order.
                    foreach (var item in dictionary)
                    {
                        searchTermsModel.Add(item.Value);
                    }
                }
            }
            return searchTermsModel;
        }

        /// <summary>
        /// Takes the search term as a string, whereas the paged read takes an int, so callers must
        /// supply it in this form.
        /// </summary>
        public int GetSearchTermsFilesCountForPaging(string tenantId, string searchTerm, string userName)
        {
            DBConnection dataBase = new DBConnection();
            return dataBase.GetValue("proc_WS_GetSearchTermsFilesCount", tenantId, searchTerm, userName).ConvertToInt32();
        }

        public int AddTenantRegex(string regexName, string regexDescription, string tenantId, int? regexVisibility, string createdBy)
        {
            DBConnection dataBase = new DBConnection();
            // Arguments are positional (name, description, tenant, visibility, creator), and the
            // insert result is returned as an int.
            return dataBase.InsertRecord("proc_InsertTenantRegex", regexName, regexDescription, tenantId, regexVisibility, createdBy).ConvertToInt32();
        }

        public bool DeleteSearchTerm(int subQuestionId)
        {
            DBConnection dataBase = new DBConnection();
            return dataBase.DeleteRecord("proc_DeleteSearchTerm", subQuestionId);
        }

        public bool IsProfileSearchTerm(int subQuestionId)
        {
            DBConnection dataBase = new DBConnection();
            // Any count above zero reports the search term as used by a profile.
            return dataBase.GetValue("proc_IsProfileSearchTerm", subQuestionId).ConvertToInt32() > 0;
        }

        #region - Private Methods -

        /// <summary>
        /// Only ScoreLevel is mapped; the caller sets ContentTypes afterwards.
        /// </summary>
        private ResultInfo GetResultInfo(IDataReader dataReader)
        {
            ResultInfo result = new ResultInfo();
            result.Result = dataReader["ScoreLevel"].ConvertToString();
            return result;
        }

        /// <summary>
        /// Maps the AnalysisStatus column to display text. Invalid gives the row's stored Message;
        /// the three upload and analysis-pending states give "In Progress"; and AnalysisCompleted
        /// gives "Completed". Any number not defined in FileAnalysisStatus, or any defined value
        /// the switch omits, falls through to "In Valid".
        /// </summary>
        private string GetFileStatus(IDataReader dataReader)
        {
            int fileStatus = dataReader["AnalysisStatus"].ConvertToInt32();

            // The IsDefined check must come first, because Enum.Parse of a numeric string accepts
            // any number, including one that has no named member.
            if (Enum.IsDefined(typeof(FileAnalysisStatus), fileStatus))
            {
                switch ((FileAnalysisStatus)Enum.Parse(typeof(FileAnalysisStatus), fileStatus.ToString()))
                {
                    case FileAnalysisStatus.Invalid:
                        // For an invalid file, the status shown is the row's Message text rather
                        // than a fixed label.
                        return dataReader["Message"].ConvertToString();
                    case FileAnalysisStatus.UploadInProgress:
                    case FileAnalysisStatus.UploadCompletedAndAnalysisPending:
                    case FileAnalysisStatus.AnalysisInitiated:
                        return "In Progress";
                    case FileAnalysisStatus.AnalysisCompleted:
                        return "Completed";
                }
            }

            return "In Valid";
        }

        #endregion
    }
}
