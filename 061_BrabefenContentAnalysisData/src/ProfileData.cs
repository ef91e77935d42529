/*
 * Loads and saves content-analysis profiles through stored procedures, turning reader rows into
 * ProfileInfo, regex, search-term and tag objects. Each public method creates its own DBConnection
 * and calls one named procedure. It then either maps rows to objects or passes arguments for an
 * insert, update, delete or scalar lookup. The detail and history loads read several result sets
 * from one reader in a fixed order, and a private helper consumes each set. Saving goes the other
 * way: terms, regexes and thresholds become DataTables sent with scalar string values to one
 * upsert procedure.
 */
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
    /// Has no fields, so calls share no state, need no set order and each opens its own
    /// DBConnection.
    /// </summary>
    public class ProfileData
    {
        /// <summary>
        /// Returns one summary ProfileInfo per row for the tenant, or an empty list when the reader
        /// is null or has no rows.
        /// </summary>
        public List<ProfileInfo> GetProfiles(string tenantId)
        {
            List<ProfileInfo> profileList = new List<ProfileInfo>();

            DBConnection dbAccess = new DBConnection();
            using (IDataReader gpDataReader = dbAccess.GetDataReader("proc_GetProfiles", tenantId))
            {
                // GetDataReader can hand back null, and in that case the method returns an empty
                // list instead of throwing.
                if (gpDataReader != null)
                {
                    while (gpDataReader.Read())
                    {
                        ProfileInfo profileRow = new ProfileInfo();
                        profileRow.ProfileID = gpDataReader["ProfileID"].ConvertToInt32();
                        profileRow.Title = gpDataReader["Title"].ConvertToString();
                        profileRow.RegexCount = gpDataReader["RegexCount"].ConvertToInt32();
                        // The result column QuestionCount fills SearchTermCount, and
                        // ThresholdValue is kept as a raw string in Thresholds instead of being
                        // parsed into ProfileThresholds.
                        profileRow.SearchTermCount = gpDataReader["QuestionCount"].ConvertToInt32();
                        profileRow.Thresholds = gpDataReader["ThresholdValue"].ConvertToString();
                        profileRow.Visibility = gpDataReader["Visibility"].ConvertToNullableInt32();
                        profileRow.CreatedBy = gpDataReader["CreatedBy"].ConvertToString();
                        profileList.Add(profileRow);
                    }
                }
            }
            return profileList;
        }

        /// <summary>
        /// Lighter listing of the profiles tied to one tag: only id, title, visibility and creator
        /// are read from each row.
        /// </summary>
        public List<ProfileInfo> GetTagProfiles(int tagId)
        {
            List<ProfileInfo> profileList = new List<ProfileInfo>();

            DBConnection dbAccess = new DBConnection();
            using (IDataReader gpDataReader = dbAccess.GetDataReader("proc_GetTagProfiles", tagId))
            {
                if (gpDataReader != null)
                {
                    while (gpDataReader.Read())
                    {
                        ProfileInfo profileRow = new ProfileInfo();
                        profileRow.ProfileID = gpDataReader["ProfileID"].ConvertToInt32();
                        profileRow.Title = gpDataReader["Title"].ConvertToString();
                        profileRow.Visibility = gpDataReader["Visibility"].ConvertToNullableInt32();
                        profileRow.CreatedBy = gpDataReader["CreatedBy"].ConvertToString();
                        profileList.Add(profileRow);
                    }
                }
            }
            return profileList;
        }
        
        /// <summary>
        /// Builds one full profile from five result sets read in order: header row, search terms,
        /// regexes, thresholds, tags. If the header set is empty, the object keeps its default
        /// values and ProfileID is not set, but later sets are still read.
        /// </summary>
        public ProfileInfo GetProfileDetails(int profileId)
        {
            ProfileInfo profileDetails = new ProfileInfo();

            DBConnection dbAccess = new DBConnection();
            using (IDataReader gpdDataReader = dbAccess.GetDataReader("proc_GetProfileDetails", profileId))
            {
                if (gpdDataReader != null)
                {
                    if (gpdDataReader.Read())
                    {
                        // ProfileID comes from the argument, not from the row, so it matches the
                        // id that was asked for.
                        profileDetails.ProfileID = profileId;
                        profileDetails.TenantId = gpdDataReader["TenantID"].ConvertToString();
                        profileDetails.Title = gpdDataReader["Title"].ConvertToString();
                        profileDetails.Description = gpdDataReader["Description"].ConvertToString();
                        profileDetails.Visibility = gpdDataReader["Visibility"].ConvertToNullableInt32();
                    }

                    // Each NextResult moves to the next set, so these blocks must stay in the same
                    // order as the sets the procedure returns. A missing later set leaves that
                    // collection unset.
                    if (gpdDataReader.NextResult())
                    {
                        profileDetails.ProfileSearchTerms = ProfileSearchTerms(gpdDataReader);
                    }

                    if (gpdDataReader.NextResult())
                    {
                        profileDetails.ProfileRegex = ProfileRegex(gpdDataReader);
                    }

                    if (gpdDataReader.NextResult())
                    {
                        profileDetails.ProfileThresholds = ProfileThresholds(gpdDataReader);
                    }

                    if(gpdDataReader.NextResult())
                    {
                        profileDetails.ProfileTags = ProfileTags(gpdDataReader);
                    }
                }
            }
                
            return profileDetails;
        }

        /// <summary>
        /// Lists every regex visible to the tenant with its id, name, pattern, visibility and
        /// creator.
        /// </summary>
        public List<ProfileRegexInfo> GetTenantRegex(string tenantId)
        {
            DBConnection dbAccess = new DBConnection();

            List<ProfileRegexInfo> profileRegexes = new List<ProfileRegexInfo>();
            try
            {
                using (IDataReader gpdDataReader = dbAccess.GetDataReader("proc_GetTenantRegex", tenantId))
                {
                    if (gpdDataReader != null)
                    {
                        while (gpdDataReader.Read())
                        {
                            profileRegexes.Add(new ProfileRegexInfo
                            {
                                RegexId = gpdDataReader["RegexId"].ConvertToInt32(),
                                Name = gpdDataReader["Name"].ConvertToString(),
                                RegularExpression = gpdDataReader["RegularExpression"].ConvertToString(),
                                Visibility = gpdDataReader["Visibility"].ConvertToNullableInt32(),
                                CreatedBy = gpdDataReader["CreatedBy"].ConvertToString()
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged, and then the bare throw passes the same exception on to the
                // caller with its stack trace intact.
                Logger.Instance.Error(ex);
                throw;
            }
            return profileRegexes;
        }

        /// <summary>
        /// Only profileInfo.TenantId is used. The first result set creates one profile per row with
        /// empty child collections, and the next three sets fill search terms, regexes and
        /// thresholds by matching ProfileID.
        /// </summary>
        public List<ProfileInfo> GetTenantProfileDetails(ProfileInfo profileInfo)
        {
            // The reader is declared outside the try so the finally block can close it, since no
            // using block guards it here.
            IDataReader gpdDataReader = null;
            DBConnection dbAccess = new DBConnection();

            List<ProfileInfo> profiles = new List<ProfileInfo>();

            try
            {

                gpdDataReader = dbAccess.GetDataReader("proc_GetTenantProfileDetails", profileInfo.TenantId);

                if (gpdDataReader != null)
                {
                    while (gpdDataReader.Read())
                    {
                        profiles.Add(new ProfileInfo
                        {
                            Title = gpdDataReader["Title"].ConvertToString(),
                            Description = gpdDataReader["Description"].ConvertToString(),
                            ProfileSearchTerms = new List<ProfileSubQuestionInfo>(),
                            ProfileRegex = new List<ProfileRegexInfo>(),
                            ProfileThresholds = new Dictionary<string, int>(),
                            ProfileID = gpdDataReader["ProfileID"].ConvertToInt32(),
                            Visibility = gpdDataReader["Visibility"].ConvertToNullableInt32(),
                            CreatedBy = gpdDataReader["CreatedBy"].ConvertToString()
                        });
                    }

                    if (gpdDataReader != null && gpdDataReader.NextResult())
                    {
                        while (gpdDataReader.Read())
                        {
                            // Each child row must carry a ProfileID that occurs exactly once in
                            // the first set. SingleOrDefault throws on duplicates, and a missing
                            // id gives null, which fails on .Add. Every child row does a linear
                            // search of the list.
                            profiles.SingleOrDefault(p => p.ProfileID == gpdDataReader["ProfileID"].ConvertToInt32())
                                .ProfileSearchTerms.Add(new ProfileSubQuestionInfo
                                {
                                    Weight = gpdDataReader["Weight"].ConvertToInt32(),
                                    Title = gpdDataReader["Title"].ConvertToString()
                                });
                        }
                    }

                    if (gpdDataReader != null && gpdDataReader.NextResult())
                    {
                        while (gpdDataReader.Read())
                        {
                            // Regex rows carry only name and pattern here, so RegexId and
                            // Visibility stay at their defaults.
                            profiles.SingleOrDefault(p => p.ProfileID == gpdDataReader["ProfileID"].ConvertToInt32())
                                .ProfileRegex.Add(new ProfileRegexInfo
                                {
                                    Name = gpdDataReader["Name"].ConvertToString(),
                                    RegularExpression = gpdDataReader["RegularExpression"].ConvertToString()
                                });
                        }
                    }

                    if (gpdDataReader != null && gpdDataReader.NextResult())
                    {
                        while (gpdDataReader.Read())
                        {
                            // Thresholds are keyed by name, so two rows with the same
                            // ThresholdName for one profile make Dictionary.Add throw.
                            profiles.SingleOrDefault(p => p.ProfileID == gpdDataReader["ProfileID"].ConvertToInt32())
                                .ProfileThresholds.Add(gpdDataReader["ThresholdName"].ConvertToString(), gpdDataReader["StartRange"].ConvertToInt32());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                // Runs on success and on error, and releases the reader that the missing using
                // block would otherwise leave open.
                if (gpdDataReader != null)
                {
                    gpdDataReader.Close();
                    gpdDataReader.Dispose();
                }
            }
            return profiles;
        }

        /// <summary>
        /// Fills the caller's own ProfileInfo from a history snapshot picked by ProfileHistoryId
        /// and tenantId, and returns that same instance. The result sets are read in the same order
        /// as in GetProfileDetails.
        /// </summary>
        public ProfileInfo GetProfileHistoryDetails(ProfileInfo profileInfo, string tenantId)
        {
            DBConnection dbAccess = new DBConnection();
            using (IDataReader gpdDataReader = dbAccess.GetDataReader("proc_GetProfileHistoryDetail", profileInfo.ProfileHistoryId, tenantId))
            {
                if (gpdDataReader != null)
                {
                    // A loop, not a single Read, so if several header rows come back the last one
                    // wins. The collections are reset to empty so a snapshot with no child sets
                    // does not keep the caller's old lists.
                    while (gpdDataReader.Read())
                    {
                        profileInfo.Title = gpdDataReader["Title"].ConvertToString();
                        profileInfo.Description = gpdDataReader["Description"].ConvertToString();
                        profileInfo.ProfileID = gpdDataReader["ProfileID"].ConvertToInt32();
                        profileInfo.Visibility = gpdDataReader["Visibility"].ConvertToNullableInt32();
                        profileInfo.ProfileSearchTerms = new List<ProfileSubQuestionInfo>();
                        profileInfo.ProfileRegex = new List<ProfileRegexInfo>();
                        profileInfo.ProfileThresholds = new Dictionary<string, int>();
                    }

                    if (gpdDataReader.NextResult())
                    {
                        profileInfo.ProfileSearchTerms = ProfileSearchTerms(gpdDataReader);
                    }

                    if (gpdDataReader.NextResult())
                    {
                        profileInfo.ProfileRegex = ProfileRegex(gpdDataReader);
                    }

                    if (gpdDataReader.NextResult())
                    {
                        profileInfo.ProfileThresholds = ProfileThresholds(gpdDataReader);
                    }

                    if(gpdDataReader.NextResult())
                    {
                         // Tags are only replaced when a fourth extra set exists; otherwise
                         // ProfileTags keeps whatever the caller passed in.
                         profileInfo.ProfileTags = ProfileTags(gpdDataReader);
                    }
                }
            }
            return profileInfo;
        }

        public bool CanRevertProfile(int profileHistoryId)
        {
            DBConnection dbAccess = new DBConnection();
            // Returns true only when the scalar converts to 0; any other value means the revert is
            // refused.
            return dbAccess.GetValue("proc_CanRevertProfile", profileHistoryId).ConvertToInt32() == 0;
        }

        public void RevertProfile(ProfileInfo profileInfo)
        {
            DBConnection dbAccess = new DBConnection();
            // The modification type, user name and tenant are sent with the history id so the
            // procedure can attribute the revert.
            dbAccess.UpdateRecord("proc_RevertProfile", profileInfo.ProfileHistoryId, profileInfo.ModificationType, profileInfo.UserName, profileInfo.TenantId);
        }

        /// <summary>
        /// Saves the whole profile in one call. ProfileSearchTerms, ProfileRegex and
        /// ProfileThresholds must not be null, because each generator loops over its collection
        /// with foreach.
        /// </summary>
        public void SaveProfile(ProfileInfo profileInfo)
        {
            DBConnection dbAccess = new DBConnection();

            // Sub questions
            DataTable dtSubQuestion = GenerateSubQuestion(profileInfo.ProfileSearchTerms);
            // Regex
            DataTable dtRegex = GenerateRegex(profileInfo.ProfileRegex);
            // Thresholds
            DataTable dtThresholds = GenerateThresholds(profileInfo.ProfileThresholds);

            // Table
            List<KeyValuePair<string, DataTable>> updateTables = new List<KeyValuePair<string, DataTable>>();
            // The keys are the procedure's table-valued parameter names and must match them
            // exactly.
            updateTables.Add(new KeyValuePair<string, DataTable>("@ProfileSubQuestion", dtSubQuestion));
            updateTables.Add(new KeyValuePair<string, DataTable>("@ProfileRegex", dtRegex));
            updateTables.Add(new KeyValuePair<string, DataTable>("@ProfileThresholds", dtThresholds));

            // Values
            List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
            values.Add(new KeyValuePair<string, string>("@Title", profileInfo.Title));
            values.Add(new KeyValuePair<string, string>("@Description", profileInfo.Description));
            values.Add(new KeyValuePair<string, string>("@ProfileID", profileInfo.ProfileID.ConvertToString()));
            // ModificationType is nullable, and .Value throws InvalidOperationException when it
            // has no value, so callers must set it before saving.
            values.Add(new KeyValuePair<string, string>("@ModificationType", ((int)profileInfo.ModificationType.Value).ConvertToString()));
            values.Add(new KeyValuePair<string, string>("@UserName", profileInfo.UserName));
            values.Add(new KeyValuePair<string, string>("@TenantID", profileInfo.TenantId));
            values.Add(new KeyValuePair<string, string>("@Visibility", profileInfo.Visibility.ConvertToString()));
            values.Add(new KeyValuePair<string, string>("@CreatedBy", profileInfo.CreatedBy.ConvertToString()));

            string tags = string.Empty;
            if (profileInfo.ProfileTags != null && profileInfo.ProfileTags.Count > 0)
            {
                // Tag ids are joined with commas, so tags 3, 7 and 12 send "3,7,12". Having no
                // tags, or a null list, sends the empty string.
                tags = string.Join(",", Array.ConvertAll(profileInfo.ProfileTags.ToArray(), x => x.TagId));
            }

            values.Add(new KeyValuePair<string, string>("@Tags",tags));
            
            dbAccess.UpsertRecordUsingDataTables("proc_UpdateProfile", updateTables, values);
        }

        public int InsertProfile(string tenantId)
        {
            DBConnection dbAccess = new DBConnection();
            // Creates a profile row for the tenant and returns what InsertRecord gives back,
            // converted to an int.
            return dbAccess.InsertRecord("proc_InsertProfile", tenantId).ConvertToInt32();
        }

        /// <summary>
        /// Same shape as ProfileHardDelete, differing only in the procedure called with ProfileID.
        /// </summary>
        public void DeleteProfile(ProfileInfo profileInfo)
        {
            DBConnection dbAccess = new DBConnection();
            dbAccess.DeleteRecord("proc_DeleteProfile", profileInfo.ProfileID);
        }
        public void ProfileHardDelete(ProfileInfo profileInfo)
        {
            DBConnection dbAccess = new DBConnection();
            dbAccess.DeleteRecord("proc_ProfileHardDelete", profileInfo.ProfileID);
        }

        /// <summary>
        /// Maps a history id to a profile id by converting the scalar the procedure returns.
        /// </summary>
        public int GetProfileByHistoryId(int profileHistoryId)
        {
            DBConnection dbAccess = new DBConnection();
            return dbAccess.GetValue("proc_GetProfileByHistoryID", profileHistoryId).ConvertToInt32();
        }

        /// <summary>
        /// Like GetProfiles but also reads TenantID for each row, and logs then rethrows any
        /// failure.
        /// </summary>
        public List<ProfileInfo> GetProfileList(string tenantId)
        {
            DBConnection dbAccess = new DBConnection();

            List<ProfileInfo> profiles = new List<ProfileInfo>();
            try
            {
                using (IDataReader gpdDataReader = dbAccess.GetDataReader("proc_GetProfileList",tenantId))
                {
                    if (gpdDataReader != null)
                    {
                        while (gpdDataReader.Read())
                        {
                            profiles.Add(new ProfileInfo
                            {
                                ProfileID = gpdDataReader["ProfileID"].ConvertToInt32(),
                                Title = gpdDataReader["Title"].ConvertToString(),
                                Visibility = gpdDataReader["Visibility"].ConvertToNullableInt32(),
                                CreatedBy=gpdDataReader["CreatedBy"].ConvertToString(),
                                TenantId = gpdDataReader["TenantID"].ConvertToString(),
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return profiles;
        }

        /// <summary>
        /// Returns only the SubQuestionID of each row. The SubQuestionsInfo object built per row is
        /// used just to hold that id before it is added.
        /// </summary>
        public IEnumerable<int> GetProfileQuestions(int profileId)
        {
            List<int> QuestionList = new List<int>();

            DBConnection dbAccess = new DBConnection();
            using (IDataReader gpdDataReader = dbAccess.GetDataReader("proc_GetProfileQuestions", profileId))
            {
                if (gpdDataReader != null)
                {
                    while (gpdDataReader.Read())
                    {
                        SubQuestionsInfo SubQuestionDetails = new SubQuestionsInfo();
                        SubQuestionDetails.SubQuestionID = gpdDataReader["SubQuestionID"].ConvertToInt32();
                        QuestionList.Add(SubQuestionDetails.SubQuestionID);
                    }
                }
            }
            return QuestionList;
        }

        /// <summary>
        /// Returns the id, owning profile and weight of each search term; Title and Visibility are
        /// not read here.
        /// </summary>
        public IEnumerable<ProfileSubQuestionInfo> GetProfileSearchTerms(int profileId)
        {
            List<ProfileSubQuestionInfo> subQuestions = new List<ProfileSubQuestionInfo>();

            DBConnection dbAccess = new DBConnection();
            using (IDataReader cliDataReader = dbAccess.GetDataReader("proc_WS_GetProfileSearchTerms", profileId))
            {
                if (cliDataReader != null)
                {
                    while (cliDataReader.Read())
                    {
                        ProfileSubQuestionInfo subQuestion = new ProfileSubQuestionInfo();
                        subQuestion.SubQuestionId = cliDataReader["SubQuestionID"].ConvertToInt32();
                        subQuestion.ProfileId = cliDataReader["ProfileID"].ConvertToInt32();
                        subQuestion.Weight = cliDataReader["Weight"].ConvertToInt32();
                        subQuestions.Add(subQuestion);
                    }
                }
            }
            return subQuestions;
        }

        /// <summary>
        /// One entry per history record, carrying the data a history listing needs: history id,
        /// modify date, modification type and user name.
        /// </summary>
        public List<ProfileInfo> GetProfilesHistory(int profileId)
        {
            List<ProfileInfo> profileList = new List<ProfileInfo>();

            DBConnection dbAccess = new DBConnection();
            using (IDataReader gpDataReader = dbAccess.GetDataReader("proc_GetProfilesHistory", profileId))
            {
                if (gpDataReader != null)
                {
                    while (gpDataReader.Read())
                    {
                        ProfileInfo profileRow = new ProfileInfo();
                        profileRow.ProfileID = gpDataReader["ProfileID"].ConvertToInt32();
                        profileRow.Title = gpDataReader["Title"].ConvertToString();
                        profileRow.ProfileHistoryId = gpDataReader["ProfileHistoryID"].ConvertToInt32();
                        profileRow.ModifyDate = gpDataReader["ModifyDate"].ConvertToNullableDateTime();
                        // An enum cast does not check the value, so an unknown number from the
                        // database becomes an undefined ProfileModificationType instead of an
                        // error.
                        profileRow.ModificationType = (ProfileModificationType)gpDataReader["ModificationType"].ConvertToInt32();
                        profileRow.UserName = gpDataReader["UserName"].ConvertToString();
                        profileList.Add(profileRow);
                    }
                }
            }
            return profileList;
        }

        public void UpdateProfileByRegex(int regexId)
        {
            DBConnection dbHelper = new DBConnection();
            dbHelper.UpdateRecord("proc_UpdateProfileByRegex", regexId);
        }

        public void UpdateProfileBySearchTerm(int subQuestionId)
        {
            DBConnection dbHelper = new DBConnection();
            dbHelper.UpdateRecord("proc_UpdateProfileBySearchTerm", subQuestionId);
        }

        /// <summary>
        /// Groups rows by TagId into TagInfo objects, each holding the search-term ids for that
        /// tag. Rows need not be sorted: rows (5,a,10), (5,a,11), (8,b,10) give tag 5 with terms
        /// [10,11] and tag 8 with [10].
        /// </summary>
        public List<TagInfo> GetProfileTags(int profileId)
        {
            List<TagInfo> tags = new List<TagInfo>();

            DBConnection dbAccess = new DBConnection();
            using (IDataReader gpDataReader = dbAccess.GetDataReader("proc_GetProfileTags", profileId))
            {
                if (gpDataReader != null)
                {
                    while (gpDataReader.Read())
                    {
                        int tagId = gpDataReader["TagId"].ConvertToInt32();
                        var tag = tags.FirstOrDefault(x => x.TagId == tagId);
                        // Operator is taken from the first row seen for a tag; later rows for the
                        // same tag only add search terms.
                        if (tag == null)
                        {
                            tag = new TagInfo()
                            {
                                TagId = tagId,
                                Operator = gpDataReader["Operator"].ConvertToInt16(),
                                SearchTerms = new List<SubQuestionsInfo>()
                            };
                            tags.Add(tag);
                        }
                        tag.SearchTerms.Add(new SubQuestionsInfo()
                        {
                            SubQuestionID = gpDataReader["SearchTermId"].ConvertToInt32()
                        });
                    }
                }
            }
            return tags;
        }
        #region Private Methods

        private DataTable GenerateSubQuestion(List<ProfileSubQuestionInfo> profileSubQuestions)
        {
            using (DataTable questionTable = new DataTable("SubQuestions"))
            {

                //Add columns
                questionTable.Columns.Add(new DataColumn("SubQuestionID"));
                questionTable.Columns.Add(new DataColumn("Weight"));
                questionTable.Columns.Add(new DataColumn("Title"));

                foreach (ProfileSubQuestionInfo subQuestion in profileSubQuestions)
                {
                    DataRow questionRow = questionTable.NewRow();

                    questionRow["SubQuestionID"] = subQuestion.SubQuestionId;
                    questionRow["Weight"] = subQuestion.Weight;
                    // The title goes through ProfileHelper.TruncatePrivateKeyWord with the term's
                    // Visibility before it is stored, so what gets saved can differ from Title.
                    questionRow["Title"] = ProfileHelper.TruncatePrivateKeyWord(subQuestion.Title, subQuestion.Visibility);

                    questionTable.Rows.Add(questionRow);
                }

                return questionTable;
            }
        }

        private DataTable GenerateRegex(List<ProfileRegexInfo> profileRegex)
        {
            using (DataTable regexTable = new DataTable("Regexs"))
            {

                //Add columns
                regexTable.Columns.Add(new DataColumn("Name"));
                regexTable.Columns.Add(new DataColumn("RegularExpression"));
                regexTable.Columns.Add(new DataColumn("Order"));

                int i = 1;
                foreach (ProfileRegexInfo regex in profileRegex)
                {
                    DataRow regexRow = regexTable.NewRow();

                    regexRow["Name"] = ProfileHelper.TruncatePrivateKeyWord(regex.Name, regex.Visibility);
                    regexRow["RegularExpression"] = regex.RegularExpression;
                    // Order is the 1-based position in the list, so three regexes get 1, 2 and 3
                    // in the order they appear in the list.
                    regexRow["Order"] = i++;

                    regexTable.Rows.Add(regexRow);
                }

                return regexTable;
            }
        }

        private DataTable GenerateThresholds(Dictionary<string, int> profileThresholds)
        {
            using (DataTable thresholdTable = new DataTable("Thresholds"))
            {

                //Add columns
                thresholdTable.Columns.Add(new DataColumn("Name"));
                thresholdTable.Columns.Add(new DataColumn("StartRange"));
                thresholdTable.Columns.Add(new DataColumn("EndRange"));

                int i = 1;
                foreach (KeyValuePair<string, int> item in profileThresholds)
                {
                    DataRow thresholdRow = thresholdTable.NewRow();

                    thresholdRow["Name"] = item.Key;
                    thresholdRow["StartRange"] = item.Value;
                    // i is one ahead of the current entry, so ElementAt(i) is the next one. With
                    // Low=0, Medium=40, High=75 the ranges become 0-39, 40-74 and 75 with no end.
                    // Nothing is sorted, so the ranges only follow on from each other when the
                    // entries come in ascending StartRange order.
                    if (i < profileThresholds.Count)
                    {
                        thresholdRow["EndRange"] = profileThresholds.ElementAt(i).Value - 1;
                    }

                    thresholdTable.Rows.Add(thresholdRow);
                    i++;
                }

                return thresholdTable;
            }
        }

        /// <summary>
        /// Like the other private readers, it reads the current result set to its end and does not
        /// call NextResult; the caller moves between sets. A repeated ThresholdName throws
        /// ArgumentException.
        /// </summary>
        private Dictionary<string, int> ProfileThresholds(IDataReader dataReader)
        {
            Dictionary<string, int> thresholds = new Dictionary<string, int>();
            while (dataReader.Read())
            {
                thresholds.Add(dataReader["ThresholdName"].ConvertToString(), dataReader["StartRange"].ConvertToInt32());
            }
            return thresholds;
        }

        /// <summary>
        /// Reads id, name and operator for each tag row; search terms are not loaded here.
        /// </summary>
        private List<TagInfo> ProfileTags(IDataReader dataReader)
        {
            List<TagInfo> tagInfo = new List<TagInfo>();
            while (dataReader.Read())
            {
                tagInfo.Add(new TagInfo
                {
                    TagId = dataReader["TagId"].ConvertToInt32(),
                    TagName = dataReader["TagName"].ConvertToString(),
                    Operator = dataReader["Operator"].ConvertToInt32()
                });
            }
            return tagInfo;
        }
        /// <summary>
        /// Reads name, pattern and visibility for each regex row; RegexId is not read and stays at
        /// its default.
        /// </summary>
        private List<ProfileRegexInfo> ProfileRegex(IDataReader dataReader)
        {
            List<ProfileRegexInfo> regexInfo = new List<ProfileRegexInfo>();
            while (dataReader.Read())
            {
                regexInfo.Add(new ProfileRegexInfo
                {
                    Name = dataReader["Name"].ConvertToString(),
                    RegularExpression = dataReader["RegularExpression"].ConvertToString(),
                    Visibility = dataReader["Visibility"].ConvertToNullableInt32()
                });
            }
            return regexInfo;
        }

        /// <summary>
        /// The description comes from the SubQuestionDesc column, and each term keeps its own
        /// Visibility, which GenerateSubQuestion uses again on save.
        /// </summary>
        private List<ProfileSubQuestionInfo> ProfileSearchTerms(IDataReader dataReader)
        {
            List<ProfileSubQuestionInfo> subQuestionInfo = new List<ProfileSubQuestionInfo>();

            while (dataReader.Read())
            {
                subQuestionInfo.Add(new ProfileSubQuestionInfo
                {
                    Weight = dataReader["Weight"].ConvertToInt32(),
                    Title = dataReader["Title"].ConvertToString(),
                    SubQuestionId = dataReader["SubQuestionID"].ConvertToInt32(),
                    Description = dataReader["SubQuestionDesc"].ConvertToString(),
                    Visibility = dataReader["Visibility"].ConvertToNullableInt32()
                });
            }
            return subQuestionInfo;
        }
        #endregion
    }
}
