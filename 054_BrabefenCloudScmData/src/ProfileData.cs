/*
 * Reads and writes tenant profiles through stored procedures, and each method creates its own
 * DBConnection, so no state is shared between calls. Read methods map reader rows into ProfileInfo
 * objects. The detail methods walk four result sets in a fixed order with NextResult: profile
 * header, sub questions, regular expressions, then thresholds. SaveProfile goes the other way:
 * private Generate helpers flatten the nested collections into three DataTables, strip a trailing
 * "(Private)" from names of private items and derive threshold end ranges, and then one upsert
 * call runs. Each read method logs a failure through Logger and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Common.Enumerations;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
namespace Brabefen.Cloud.Scm.Data
{
    public class ProfileData
    {
        /// <summary>
        /// Get Profiles
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public List<ProfileInfo> GetProfiles(string tenantId)
        {            
            var profiles = new List<ProfileInfo>();
            var dbConnection = new DBConnection();

            try
            {
                // The using block disposes the reader even when mapping a row throws, and the null
                // check below skips reading when no reader is returned.
                using (var dataReader = dbConnection.GetDataReader("proc_GetProfiles",tenantId))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            //Get profiles
                            var profile = new ProfileInfo();
                            profile.ProfileId = dataReader["ProfileID"].ConvertToInt32();
                            profile.Title = dataReader["Title"].ConvertToString();
                            profile.RegexCount = dataReader["RegexCount"].ConvertToInt32();
                            // The procedure reports the number of search terms in a column named
                            // QuestionCount, which is mapped to SearchTermCount.
                            profile.SearchTermCount = dataReader["QuestionCount"].ConvertToInt32();
                            // Thresholds is kept as the raw ThresholdValue text here, not parsed
                            // into the ProfileThresholds dictionary that the detail methods fill.
                            profile.Thresholds = dataReader["ThresholdValue"].ConvertToString();
                            profile.Visibility = dataReader["Visibility"].ConvertToNullableInt32();
                            profile.CreatedBy = dataReader["CreatedBy"].ConvertToString();
                            profiles.Add(profile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown with its original stack trace, so
                // callers still see the failure.
                Logger.Instance.Error(ex);
                throw;
            }
            return profiles;
        }

        /// <summary>
        /// Get profile details
        /// </summary>
        /// <param name="profileInfo"></param>
        /// <returns></returns>
        public ProfileInfo GetProfileDetails(ProfileInfo profileInfo)
        {
            // Fills the caller's own ProfileInfo in place and returns that same instance; only its
            // ProfileId is read, to select the profile.
            var dbConnection = new DBConnection();
            try
            {
                using (var dataReader = dbConnection.GetDataReader("proc_GetProfileDetails", profileInfo.ProfileId))
                {
                    if (dataReader != null)
                    {
                        // The first result set is the profile header, and the three collections
                        // are created fresh on each header row so later result sets append to
                        // empty lists; if no header row comes back, the collections keep whatever
                        // the passed object already held.
                        while (dataReader.Read())
                        {
                            profileInfo.TenantId = dataReader["TenantID"].ConvertToString();
                            profileInfo.Title = dataReader["Title"].ConvertToString();
                            profileInfo.Description = dataReader["Description"].ConvertToString();
                            profileInfo.Visibility = dataReader["Visibility"].ConvertToNullableInt32();
                            profileInfo.ProfileSearchTerms = new List<ProfileSubQuestionInfo>();
                            profileInfo.ProfileRegex = new List<ProfileRegexInfo>();
                            profileInfo.ProfileThresholds = new Dictionary<string, int>();
                        }
                        // Each later set is read only if NextResult reports that the procedure
                        // returned it, so a shorter reply leaves the remaining collections
                        // unfilled.
                        if (dataReader.NextResult())
                        {
                            //To Populate Profile Sub Question
                            while (dataReader.Read())
                            {
                                profileInfo.ProfileSearchTerms.Add(new ProfileSubQuestionInfo()
                                {
                                    Weight = dataReader["Weight"].ConvertToInt32(),
                                    Title = dataReader["Title"].ConvertToString(),
                                    SubQuestionId = dataReader["SubQuestionID"].ConvertToInt32(),
                                    Description= dataReader["SubQuestionDesc"].ConvertToString(),
                                    Visibility = dataReader["Visibility"].ConvertToNullableInt32()
                                });
                            }
                        }
                        if (dataReader.NextResult())
                        {
                            //To Populate Profile Regex
                            while (dataReader.Read())
                            {
                                profileInfo.ProfileRegex.Add(new ProfileRegexInfo()
                                {
                                    Name = dataReader["Name"].ConvertToString(),
                                    RegularExpression = dataReader["RegularExpression"].ConvertToString(),
                                    Visibility = dataReader["Visibility"].ConvertToNullableInt32()
                                });
                            }
                        }
                        if (dataReader.NextResult())
                        {
                            //To Populate Profile Thresholds
                            while (dataReader.Read())
                            {
                                // Threshold names become dictionary keys mapped to their start
                                // range, so a name must not repeat within one profile because
                                // Dictionary.Add throws on a duplicate key; the row order becomes
                                // the enumeration order that GenerateThresholds uses when saving.
                                profileInfo.ProfileThresholds.Add(dataReader["ThresholdName"].ConvertToString(),
                                    dataReader["StartRange"].ConvertToInt32());
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return profileInfo;
        }

        /// <summary>
        /// Get Tenant Profile Details
        /// </summary>
        /// <param name="profileInfo"></param>
        /// <returns></returns>
        public List<ProfileInfo> GetTenantProfileDetails(ProfileInfo profileInfo)
        {
            // The reader is declared outside the try so the finally block can close and dispose
            // it, which does the job a using block does in the other methods.
            IDataReader dataReader = null;
            var dbConnection = new DBConnection();
            var profiles = new List<ProfileInfo>();
            try
            {
                // Only TenantId of the argument is read, and the method returns new ProfileInfo
                // objects instead of filling the one passed in.
                dataReader = dbConnection.GetDataReader("proc_GetTenantProfileDetails", profileInfo.TenantId);
                if (dataReader != null)
                {
                    
                    // The first result set has one row per tenant profile, and each profile gets
                    // empty collections that the following sets fill by ProfileID.
                    while (dataReader.Read())
                    {
                        //To Populate Profile Info
                        profiles.Add(new ProfileInfo()
                        {
                            Title = dataReader["Title"].ConvertToString(),
                            Description = dataReader["Description"].ConvertToString(),                                
                            ProfileSearchTerms = new List<ProfileSubQuestionInfo>(),
                            ProfileRegex = new List<ProfileRegexInfo>(),
                            ProfileThresholds = new Dictionary<string, int>(),
                            ProfileId = dataReader["ProfileID"].ConvertToInt32(),
                            Visibility = dataReader["Visibility"].ConvertToNullableInt32(),
                            CreatedBy = dataReader["CreatedBy"].ConvertToString()
                        });
                    }

                    if (dataReader.NextResult())
                    {                            
                        //To Populate Profile Sub Question
                        while (dataReader.Read())
                        {
                            // Each child row's ProfileID must match exactly one profile from the
                            // first set: SingleOrDefault throws when more than one matches, and
                            // with no match it returns null, so the procedure must not return
                            // child rows for profiles absent from that set. Sub-question rows here
                            // carry only Weight and Title, fewer fields than GetProfileDetails
                            // reads.
                            profiles.SingleOrDefault(p=>p.ProfileId == dataReader["ProfileID"].ConvertToInt32()).ProfileSearchTerms.Add(new ProfileSubQuestionInfo()
                            {
                                Weight = dataReader["Weight"].ConvertToInt32(),
                                Title = dataReader["Title"].ConvertToString()
                            });
                        }
                    }
                    if (dataReader.NextResult())
                    {                            
                        //To Populate Profile Regex
                        while (dataReader.Read())
                        {
                            // Regex rows attach to their profile in the same way, carrying only
                            // Name and RegularExpression, without Visibility.
                            profiles.SingleOrDefault(p => p.ProfileId == dataReader["ProfileID"].ConvertToInt32()).ProfileRegex.Add(new ProfileRegexInfo()
                            {
                                Name = dataReader["Name"].ConvertToString(),
                                RegularExpression = dataReader["RegularExpression"].ConvertToString()
                            });
                        }
                    }
                    if (dataReader.NextResult())
                    {
                        //To Populate Profile Thresholds
                        while (dataReader.Read())
                        {
                            // Thresholds are keyed per profile, so a threshold name may repeat
                            // across profiles but not within one.
                            profiles.SingleOrDefault(p => p.ProfileId == dataReader["ProfileID"].ConvertToInt32()).ProfileThresholds.Add(dataReader["ThresholdName"].ConvertToString(),
                                dataReader["StartRange"].ConvertToInt32());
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
                if (dataReader != null)
                {
                    // Close and then Dispose run whether reading succeeded or threw, after the
                    // catch block has logged and rethrown.
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return profiles;
        }

        /// <summary>
        /// Get Tenant Expressions
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public List<ProfileRegexInfo> GetTenantRegex(string tenantId)
        {
            var dbConnection = new DBConnection();
            var profiles = new List<ProfileRegexInfo>();
            try
            {
                // Returns the tenant's regular expressions as a flat list with one entry per row,
                // each with its RegexId and creator.
                using (var dataReader = dbConnection.GetDataReader("proc_GetTenantRegex", tenantId))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            profiles.Add(new ProfileRegexInfo()
                            {
                                RegexId = dataReader["RegexId"].ConvertToInt32(),
                                Name = dataReader["Name"].ConvertToString(),
                                RegularExpression = dataReader["RegularExpression"].ConvertToString(),
                                Visibility = dataReader["Visibility"].ConvertToNullableInt32(),
                                CreatedBy = dataReader["CreatedBy"].ConvertToString()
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
        /// Get profile history details
        /// </summary>
        /// <param name="profileInfo"></param>
        /// <param name="tenantId"> tenantId</param>
        /// <returns></returns>
        public ProfileInfo GetProfileHistoryDetails(ProfileInfo profileInfo, string tenantId)
        {
            var dbConnection = new DBConnection();
            try
            {
                // The snapshot is chosen by ProfileHistoryId together with the tenant, and the
                // ProfileId it belongs to is read back from the header row into the same object.
                using (var dataReader = dbConnection.GetDataReader("proc_GetProfileHistoryDetail", profileInfo.ProfileHistoryId, tenantId))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            profileInfo.Title = dataReader["Title"].ConvertToString();
                            profileInfo.Description = dataReader["Description"].ConvertToString();
                            profileInfo.ProfileId = dataReader["ProfileID"].ConvertToInt32();
                            profileInfo.Visibility = dataReader["Visibility"].ConvertToNullableInt32();
                            profileInfo.ProfileSearchTerms = new List<ProfileSubQuestionInfo>();
                            profileInfo.ProfileRegex = new List<ProfileRegexInfo>();
                            profileInfo.ProfileThresholds = new Dictionary<string, int>();
                        }
                        if (dataReader.NextResult())
                        {
                            //To Populate Profile Sub Question
                            while (dataReader.Read())
                            {
                                profileInfo.ProfileSearchTerms.Add(new ProfileSubQuestionInfo()
                                {
                                    Weight = dataReader["Weight"].ConvertToInt32(),
                                    Title = dataReader["Title"].ConvertToString(),
                                    SubQuestionId = dataReader["SubQuestionID"].ConvertToInt32(),
                                    Visibility = dataReader["Visibility"].ConvertToNullableInt32()
                                });
                            }
                            // The list returned by ProfileHelper.ApplySearchTermsSuffix replaces
                            // the one just collected, but only when the sub-question result set
                            // exists; GetProfileDetails returns its rows as read, and these rows
                            // lack Description.
                            profileInfo.ProfileSearchTerms = ProfileHelper.ApplySearchTermsSuffix(profileInfo.ProfileSearchTerms);
                        }
                        if (dataReader.NextResult())
                        {
                            //To Populate Profile Regex
                            while (dataReader.Read())
                            {
                                profileInfo.ProfileRegex.Add(new ProfileRegexInfo()
                                {
                                    Name = dataReader["Name"].ConvertToString(),
                                    RegularExpression = dataReader["RegularExpression"].ConvertToString(),
                                    Visibility = dataReader["Visibility"].ConvertToNullableInt32()
                                });
                            }
                            // For regexes, the list returned by ProfileHelper.ApplyRegexSuffix
                            // likewise replaces the one just read, and again only when that result
                            // set exists.
                            profileInfo.ProfileRegex = ProfileHelper.ApplyRegexSuffix(profileInfo.ProfileRegex);
                        }
                        if (dataReader.NextResult())
                        {
                            //To Populate Profile Thresholds
                            while (dataReader.Read())
                            {
                                profileInfo.ProfileThresholds.Add(dataReader["ThresholdName"].ConvertToString(),
                                    dataReader["StartRange"].ConvertToInt32());
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return profileInfo;
        }

        /// <summary>
        /// Revert a profile
        /// </summary>
        /// <param name="profileInfo"></param>
        public void RevertProfile(ProfileInfo profileInfo)
        {
            var dbConnection = new DBConnection();

            try
            {
                // Passes the history entry to revert to, the modification type, the user and the
                // tenant, and ignores the returned value; ModificationType goes in as the enum
                // value, whereas SaveProfile converts it to its integer text.
                dbConnection.UpdateRecord("proc_RevertProfile", profileInfo.ProfileHistoryId, profileInfo.ModificationType,profileInfo.UserName,profileInfo.TenantId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }

        }

        /// <summary>
        /// Save Profile Details in bulk using datatable
        /// </summary>
        /// <param name="profileInfo"></param>
        public void SaveProfile(ProfileInfo profileInfo)
        {
            var dbConnection = new DBConnection();            

            try
            {
                // The three tables are built before any database call, so a null collection or a
                // null title or name fails here before proc_UpdateProfile runs.
                var dtSubQuestion = GenerateSubQuestion(profileInfo.ProfileSearchTerms);
                var dtRegex = GenerateRegex(profileInfo.ProfileRegex);
                var dtThreshold = GenerateThresholds(profileInfo.ProfileThresholds);


                var dt = new List<KeyValuePair<string, DataTable>>();
                // Each table is paired with the parameter name it fills, so sub questions, regexes
                // and thresholds all reach the procedure in the same call as the scalar values.
                dt.Add(new KeyValuePair<string, DataTable>("@ProfileSubQuestion", dtSubQuestion));
                dt.Add(new KeyValuePair<string, DataTable>("@ProfileRegex", dtRegex));
                dt.Add(new KeyValuePair<string, DataTable>("@ProfileThresholds", dtThreshold));


                // Every scalar parameter is passed as text: ProfileId through ToString,
                // ModificationType as its integer value (an enum member with value 2 is sent as
                // "2"), and Visibility and CreatedBy through ConvertToString.
                var op = new List<KeyValuePair<string, string>>();
                op.Add(new KeyValuePair<string, string>("@Title", profileInfo.Title));
                op.Add(new KeyValuePair<string, string>("@Description", profileInfo.Description));
                op.Add(new KeyValuePair<string, string>("@ProfileID", profileInfo.ProfileId.ToString()));
                op.Add(new KeyValuePair<string, string>("@ModificationType", ((int)profileInfo.ModificationType).ToString()));
                op.Add(new KeyValuePair<string, string>("@UserName",profileInfo.UserName));
                op.Add(new KeyValuePair<string, string>("@TenantID",profileInfo.TenantId));
                op.Add(new KeyValuePair<string, string>("@Visibility", profileInfo.Visibility.ConvertToString()));
                op.Add(new KeyValuePair<string, string>("@CreatedBy", profileInfo.CreatedBy.ConvertToString()));

                
                dbConnection.UpsertRecordUsingDataTables("proc_UpdateProfile", dt, op);
            }
            catch (Exception)
            {
                // Unlike the read methods, this method rethrows a failure without logging it.
                throw;
            }
        }

        /// <summary>
        /// Method to truncate (Private) keyword from title.
        /// </summary>
        /// <param name="title">title of profile</param>
        /// <param name="visibility">check status against visibility flag</param>
        /// <returns>string after removing the keyword</returns>
        private string TruncatePrivateKeyWord(string title, int? visibility)
        {
            // The suffix is removed only when the title ends with "(Private)", compared ignoring
            // case, and visibility equals 1; a null visibility never matches. For example, "Card
            // Numbers (private)" with visibility 1 becomes "Card Numbers", while the same title
            // with visibility 0 is kept as it is. The title must not be null, because EndsWith is
            // called on it.
            string constAgentVisibilityPrefix = "(Private)";
            if (title.EndsWith(constAgentVisibilityPrefix, StringComparison.OrdinalIgnoreCase) && visibility == 1)
            {
                // Because the title ends with the suffix, its last occurrence starts at Length
                // minus 9; Remove cuts those nine characters, and Trim drops the space that
                // separated them along with any other leading or trailing whitespace.
                var startIndex = title.LastIndexOf(constAgentVisibilityPrefix, StringComparison.OrdinalIgnoreCase);
                title = title.Remove(startIndex, constAgentVisibilityPrefix.Length).Trim();
            }
            return title;
        }


        /// <summary>
        /// Insert new profile in DB
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public int InsertProfile(string tenantId)
        {
            object profileId = null;
            var dbConnection = new DBConnection();
            try
            {
                // Only the tenant is passed, and the value InsertRecord returns is converted to
                // int as the new profile's id.
                profileId = dbConnection.InsertRecord("proc_InsertProfile", tenantId);
            }
            catch (Exception ex)
            {
                // The error is logged but not rethrown, so when the insert fails the caller gets
                // profileId's initial null passed through ConvertToInt32 and no exception.
                Logger.Instance.Error(ex);
            }
            return profileId.ConvertToInt32();
        }

        /// <summary>
        /// To Delete Profile
        /// </summary>
        /// <param name="profileInfo"></param>
        public void DeleteProfile(ProfileInfo profileInfo)
        {
            var dbConnection = new DBConnection();
            try
            {
                // Runs proc_DeleteProfile through InsertRecord with the profile and tenant ids and
                // ignores the returned value; a failure is logged and rethrown.
                dbConnection.InsertRecord("proc_DeleteProfile", profileInfo.ProfileId, profileInfo.TenantId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// To Get Profiles List
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public List<ProfileInfo> GetProfileList(string tenantId)
        {
            var dbConnection = new DBConnection();
            var profiles = new List<ProfileInfo>();
            try
            {
                // Returns a lighter list than GetProfiles: only the id, title, visibility and
                // creator of each row, without counts or thresholds.
                using (var dataReader = dbConnection.GetDataReader("proc_GetProfileList", tenantId))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            profiles.Add(new ProfileInfo()
                            {
                                ProfileId = dataReader["ProfileID"].ConvertToInt32(),                                
                                Title = dataReader["Title"].ConvertToString(),
                                Visibility = dataReader["Visibility"].ConvertToNullableInt32(),
                                CreatedBy = dataReader["CreatedBy"].ConvertToString()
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
        /// Update Profile By Regex
        /// </summary>
        /// <param name="regexId"></param>
        /// <returns></returns>
        public bool UpdateProfileByRegex(int regexId)
        {
            var dbConnection = new DBConnection();
            // There is no try/catch here, so exceptions from UpdateRecord reach the caller
            // unlogged, and its boolean result is returned unchanged.
            return dbConnection.UpdateRecord("proc_UpdateProfileByRegex", regexId);
        }

        /// <summary>
        /// Update Profile By SubQuestion
        /// </summary>
        /// <param name="subQuestionId"></param>
        /// <returns></returns>
        public bool UpdateProfileBySearchTerm(int subQuestionId)
        {
            var dbConnection = new DBConnection();
            // Follows the same pattern as UpdateProfileByRegex, keyed by a sub-question id.
            return dbConnection.UpdateRecord("proc_UpdateProfileBySearchTerm", subQuestionId);
        }

        /// <summary>
        /// Generate Sub Questions
        /// </summary>
        /// <param name="profileSubQuestions"></param>
        /// <returns></returns>
        private DataTable GenerateSubQuestion(List<ProfileSubQuestionInfo> profileSubQuestions)
        {            
            DataTable dt = null;
            // The columns are created without a type, so DataTable stores their values as strings;
            // an empty list gives a table with these columns and no rows.
            using (dt = new DataTable("SubQuestions"))
            {
                dt.Columns.Add(new DataColumn("SubQuestionID"));
                dt.Columns.Add(new DataColumn("Weight"));
                dt.Columns.Add(new DataColumn("Title"));

                foreach (var psq in profileSubQuestions)
                {
                    DataRow dr = dt.NewRow();
                    dr["SubQuestionID"] = psq.SubQuestionId;
                    dr["Weight"] = psq.Weight;
                    // Titles of private items lose their "(Private)" suffix before saving, and
                    // Visibility itself is not written to this table.
                    dr["Title"] = TruncatePrivateKeyWord(psq.Title, psq.Visibility);
                    dt.Rows.Add(dr);
                }
            }
            return dt;
        }

        /// <summary>
        /// To Generate Regex
        /// </summary>
        /// <param name="profileRegex"></param>
        /// <returns></returns>
        private DataTable GenerateRegex(List<ProfileRegexInfo> profileRegex)
        {
            DataTable dt = null;
            using (dt = new DataTable("Regexs"))
            {
                dt.Columns.Add(new DataColumn("Name"));
                dt.Columns.Add(new DataColumn("RegularExpression"));
                dt.Columns.Add(new DataColumn("Order"));
                // Order holds each regex's 1-based position in the list, so three regexes get 1, 2
                // and 3 and the list order is what gets saved.
                var count = 1;
                foreach (var regex in profileRegex)
                {
                    DataRow dr = dt.NewRow();
                    // Names are cleaned by the same visibility rule as sub-question titles.
                    dr["Name"] = TruncatePrivateKeyWord(regex.Name,regex.Visibility);
                    dr["RegularExpression"] = regex.RegularExpression;
                    dr["Order"] = count++;
                    dt.Rows.Add(dr);
                }
            }
            return dt;
        }

        /// <summary>
        /// Generate Thresholds
        /// </summary>
        /// <param name="profileThresholds"></param>
        /// <returns></returns>
        private DataTable GenerateThresholds(Dictionary<string, int> profileThresholds)
        {
            DataTable dt = null;
            using (dt = new DataTable("Thresholds"))
            {
                dt.Columns.Add(new DataColumn("Name"));
                dt.Columns.Add(new DataColumn("StartRange"));
                dt.Columns.Add(new DataColumn("EndRange"));
                // count is the 1-based position of the current entry, which is also the zero-based
                // index of the next entry for ElementAt.
                var count = 1;
                foreach (var th in profileThresholds)
                {
                    DataRow dr = dt.NewRow();
                    dr["Name"] = th.Key;
                    // For example, {Low: 0, Medium: 40, High: 75} in that enumeration order gives
                    // Low 0–39, Medium 40–74 and High 75. The ranges come from enumeration order,
                    // not from sorting the start values, so High listed before Low would get an
                    // end range below its own start.
                    dr["StartRange"] = th.Value;
                    // check if count is less than total count to get end range for current threshold.
                    if (count < profileThresholds.Count)
                    {
                        // Set end-range for current threshold as (start-range of next threshold position)-1.
                        dr["EndRange"] = profileThresholds.ElementAt(count).Value - 1;
                    }
                    // The last entry never gets EndRange set, so its row holds DBNull there and
                    // the top threshold has no upper bound in the table.
                    dt.Rows.Add(dr);
                    count++;
                }
            }
            return dt;
        }

        /// <summary>
        /// Method to get list of profile histories
        /// </summary>
        /// <param name="profileId">profile id</param>        
        /// <returns>List of profile Info</returns>
        public List<ProfileInfo> GetProfilesHistory(int profileId)
        {
            var profiles = new List<ProfileInfo>();
            var dbConnection = new DBConnection();

            try
            {
                // Lists each history entry the procedure returns for one profile, each carrying
                // the ProfileHistoryId that GetProfileHistoryDetails and RevertProfile take.
                using (var dataReader = dbConnection.GetDataReader("proc_GetProfilesHistory", profileId))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            //Get profiles
                            var profile = new ProfileInfo();
                            profile.ProfileId = dataReader["ProfileID"].ConvertToInt32();
                            profile.Title = dataReader["Title"].ConvertToString();
                            profile.ProfileHistoryId = dataReader["ProfileHistoryID"].ConvertToInt32();
                            profile.ModifyDate = dataReader["ModifyDate"].ConvertToNullableDateTime();
                            // The integer is cast straight to ProfileModificationType, and C#
                            // accepts any int in an enum cast, so a value with no matching member
                            // is kept as that number.
                            profile.ModificationType = (ProfileModificationType)dataReader["ModificationType"].ConvertToInt32();
                            profile.UserName = dataReader["UserName"].ConvertToString();
                            profiles.Add(profile);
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
    }
}
