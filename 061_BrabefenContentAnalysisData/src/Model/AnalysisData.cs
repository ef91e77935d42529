/*
 * Reads and writes per-profile and per-file analysis data through stored procedures on a database
 * connection given at construction. The readers walk a data reader row by row, map columns into
 * entity objects, and return an empty collection when the reader is null or has no rows. The
 * writers pack a file's results into either an XML string or a DataTable sent as a table
 * parameter, with the file ID (and, for matches, a tenant) passed as extra named parameters. The
 * methods share only the connection and keep no state between calls.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data.Model
{
    internal class AnalysisData
    {
        /// <summary>
        /// Connection used by every method; it is stored as given and is not created, checked or
        /// disposed here.
        /// </summary>
        private readonly DBConnection _databaseInstance;

        internal AnalysisData(DBConnection DatabaseInstance)
        {
            _databaseInstance = DatabaseInstance;
        }

        internal ConcurrentBag<ProfileReplacementsInfo> GetProfileRegexList(int profileId)
        {
            // A ConcurrentBag does not keep insertion order, so callers cannot rely on getting
            // rows back in the order the procedure returned them.
            var profileRegexList = new ConcurrentBag<ProfileReplacementsInfo>();
            // The using block disposes the reader even when mapping a row throws; a null reader
            // skips straight to returning the empty bag.
            using (var dataTable = _databaseInstance.GetDataReader("proc_Model_GetProfileRegex", profileId))
            {
                if (dataTable != null)
                {
                    while (dataTable.Read())
                    {
                        var profileRegexInfo = new ProfileReplacementsInfo
                        {
                            RegexID = dataTable["RegexID"].ConvertToInt32(),
                            RegularExpression = dataTable["RegularExpression"].ConvertToString(),
                        };
                        profileRegexList.Add(profileRegexInfo);
                    }
                }

            }

            return profileRegexList;
        }

        internal void InsertRegexFileMatchingCount(int fileId, ConcurrentDictionary<int, int> profileRegexMatchCount)
        {
            // Builds one XML document for all counts; e.g. {5:3, 8:0} becomes <ProfileRegex><Regex
            // RegexID="5" RegexMatchCount="3" /><Regex RegexID="8" RegexMatchCount="0"
            // /></ProfileRegex>, so zero counts are sent too.
            XElement xTagQuestions = new XElement("ProfileRegex");
            foreach (var fileRegexMatch in profileRegexMatchCount)
            {
                XElement question = new XElement("Regex");
                question.Add(new XAttribute("RegexID", fileRegexMatch.Key));
                question.Add(new XAttribute("RegexMatchCount", fileRegexMatch.Value));
                xTagQuestions.Add(question);
            }

            // The whole XML goes as one string argument after the file ID, so one call records
            // every count for the file; an empty dictionary still calls the procedure with
            // <ProfileRegex />.
            _databaseInstance.InsertRecord("proc_WS_InsertFileRegex", fileId, xTagQuestions.ToString());
        }

        internal List<ModelInfo> GetAllModelsInfo(int profileId)
        {
            var modelList = new List<ModelInfo>();
            using (var dataTable = _databaseInstance.GetDataReader("proc_WS_GetProfileModels", profileId))
            {
                if (dataTable != null)
                {
                    while (dataTable.Read())
                    {
                        // ProfileID comes from the argument, not from a column, and ModelTypeID is
                        // cast to ModelTypes without a range check, so an unknown number stays as
                        // an unnamed enum value.
                        var modelInfo = new ModelInfo
                        {
                            ModelID = dataTable["ModelID"].ConvertToInt32(),
                            SubQuestionID = dataTable["SubQuestionID"].ConvertToInt32(),
                            ModelTypeID = (ModelTypes)dataTable["ModelTypeID"].ConvertToInt32(),
                            MinThreshold = dataTable["MinThreshold"].ConvertToDouble(),
                            MaxThreshold = dataTable["MaxThreshold"].ConvertToDouble(),
                            ExpectedAccuracy = dataTable["ExpectedAccuracy"].ConvertToDouble(),
                            Active = dataTable["Active"].ConvertToBoolean(),
                            UseMatchCollection = dataTable["UseMatchCollection"].ConvertToBoolean(),
                            ProfileID = profileId
                        };
                        modelList.Add(modelInfo);
                    }
                }
            }

            return modelList;
        }

        internal List<ModelRegexInfo> GetAllRegexModelsInfo()
        {
            var modelList = new List<ModelRegexInfo>();
            // The procedure is called with no arguments, so the list is not limited to any
            // profile.
            using (var dataTable = _databaseInstance.GetDataReader("proc_WS_GetAllRegexModels"))
            {
                if (dataTable != null)
                {
                    while (dataTable.Read())
                    {
                        var modelInfo = new ModelRegexInfo
                        {
                            ModelID = dataTable["ModelID"].ConvertToInt32(),
                            RegularExpression = dataTable["RegularExpression"].ConvertToString(),
                        };
                        modelList.Add(modelInfo);
                    }
                }
            }

            return modelList;
        }

        internal void InsertContentTypes(int fileId, IEnumerable<int> contentTypes)
        {
            // Added Distinct because M-131156: SQL Server : Incorrect syntax near '@' error when importing GOVDocs content types and M-129587: Incorrect syntax near '@' error attempting to insert corpus items into the brabefen data database due to duplicate content types.
            var detectedContentTypes = contentTypes.Distinct().ToList();
            //Process Detected Content Types
            if (detectedContentTypes != null && detectedContentTypes.Count > 0)
            {
                // Duplicates were removed above, so each sub-question ID becomes one row, and an
                // empty input sends nothing. contentTypes must not be null, because Distinct is
                // called on it before any check.
                using (var contentTypesTable = new DataTable("FileContentTypes"))
                {
                    //Its key for proc_WS_InsertFileContentTypes procedure.
                    contentTypesTable.Columns.Add(new DataColumn("SubQuestionID"));

                    foreach (var subQuestionID in detectedContentTypes)
                    {
                        var newRow = contentTypesTable.NewRow();
                        // The column has no declared type, so it uses the DataColumn default of
                        // string and the int is stored as text.
                        newRow["SubQuestionID"] = subQuestionID.ConvertToInt32();
                        contentTypesTable.Rows.Add(newRow);
                    }

                    //Path Params
                    var paramSet = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("@FileID", fileId.ConvertToString())
                    };

                    // The rows go in the @FileContentTypes table parameter and the file ID travels
                    // beside them as a named string parameter.
                    _databaseInstance.UpsertRecordUsingDataTable("proc_WS_InsertFileContentTypes", contentTypesTable, "@FileContentTypes", paramSet);
                }
            }
        }

        internal void InsertFileTags(IEnumerable<int> detectedTags, int fileId)
        {
            //Process Detected tags
            if (detectedTags != null && detectedTags.Any())
            {
                // A null or empty input skips the database call; unlike InsertContentTypes,
                // repeated tag IDs are not removed here and each one becomes its own row.
                using (var fileTagsTable = new DataTable("FileTags"))
                {
                    fileTagsTable.Columns.Add(new DataColumn("TagId"));

                    foreach (var tagId in detectedTags)
                    {
                        var newRow = fileTagsTable.NewRow();
                        newRow["TagId"] = tagId.ConvertToInt32();
                        fileTagsTable.Rows.Add(newRow);
                    }

                    //Path Params
                    var paramSet = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("@FileID", fileId.ConvertToString())
                    };

                    _databaseInstance.UpsertRecordUsingDataTable("proc_WS_InsertFileTags", fileTagsTable, "@FileTagType", paramSet);
                }
            }
        }

        //**********************************************************************************************
        /// <summary>
        /// Insert file matches to the SQL file matches table.
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="fileMatchCollection"></param>
        internal void InsertFileMatches(int fileId, string tenant, ConcurrentDictionary<string, FileMatchesInfo> fileMatchCollection)
        {
            // An empty collection still reaches the procedure with a zero-row table; only the
            // dictionary values are read, and the string keys are ignored.
            using (var fileMatchesTable = new DataTable("fileMatches"))
            {
                fileMatchesTable.Columns.Add(new DataColumn("SubQuestionId"));
                fileMatchesTable.Columns.Add(new DataColumn("ModelTypeId"));
                fileMatchesTable.Columns.Add(new DataColumn("RegexId"));
                fileMatchesTable.Columns.Add(new DataColumn("Matches"));

                foreach (var match in fileMatchCollection)
                {
                    var newRow = fileMatchesTable.NewRow();
                    newRow["SubQuestionId"] = match.Value.SubQuestionId;
                    newRow["ModelTypeId"] = match.Value.ModelTypeId;
                    newRow["RegexId"] = match.Value.RegexId;
                    // When MatchPairs is present, its keys are taken as they are; otherwise the
                    // Matches values are de-duplicated, e.g. x, y, x becomes x, y.
                    var matches = match.Value.MatchPairs != null ? match.Value.MatchPairs.Select(p => p.Key) : match.Value.Matches.Distinct();
                    // Each row stores only the protector's encrypted form of its match list, so
                    // the plain match values never go into the table.
                    newRow["Matches"] = CloudHelper.MachineKeyProtector.EncryptObject(matches);
                    fileMatchesTable.Rows.Add(newRow);
                }

                var paramSet = new List<KeyValuePair<string, string>>
                            {
                                new KeyValuePair<string, string>("@FileID",fileId.ToString()),
                                new KeyValuePair<string, string>("@Tenant",tenant)
                            };

                // The file ID and tenant go as named parameters beside the @fileMatches table.
                _databaseInstance.UpsertRecordUsingDataTable("proc_InsertFileMatches", fileMatchesTable, "@fileMatches", paramSet);
            }
        }
        //**********************************************************************************************
    }
}
