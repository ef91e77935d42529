/*
 * Handles data access for tags: listing a tenant's tags, loading one tag with its search terms,
 * adding, updating and deleting tags, listing a file's tags and reading a tag's report figures.
 * Each method opens a new DBConnection and calls one stored procedure. Search terms go to the
 * database as a comma-joined string of SubQuestionID values and come back as one row per term,
 * which GetTagDetail folds into a single TagInfo. GetTagResultDetail reads three result sets in a
 * fixed order. Most methods let exceptions reach the caller; SaveTenantTag turns any failure into
 * false.
 */
namespace Brabefen.ContentAnalysis.Data
{
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Common;
    using Common.Entities;
    using Utility;

    /// <summary>
    /// To manage the data layer operations for tags.
    /// </summary>
    public class TagData
    {
        /// <summary>
        /// Gets the tenant tags.
        /// </summary>
        /// <param name="tenantId">The tenant id.</param>
        /// <returns>List of tenant tags</returns>
        public List<TagInfo> GetTenantTags(string tenantId)
        {
            DBConnection conn = new DBConnection();
            List<TagInfo> tags = new List<TagInfo>();

            // A null reader leaves the list empty, so the caller gets a list rather than null.
            using (IDataReader dReader = conn.GetDataReader("proc_GetTenantTags", tenantId))
            {
                if (dReader != null)
                {
                    while (dReader.Read())
                    {
                        tags.Add(new TagInfo
                        {
                            TagId = dReader["TagId"].ConvertToInt32(),
                            TagName = dReader["TagName"].ConvertToString(),
                            Operator = dReader["Operator"].ConvertToInt16(),
                            Tenant = dReader["Tenant"].ConvertToString()
                        });

                    }
                }
            }
            return tags;
        }

        /// <summary>
        /// Gets the tag detail.
        /// </summary>
        /// <param name="tagId">The tag id.</param>
        /// <returns>Tab Info</returns>
        public TagInfo GetTagDetail(int tagId)
        {
            DBConnection conn = new DBConnection();
            // Stays null when the procedure returns no rows, so callers get null for an unknown
            // tag.
            TagInfo tag = null;
            using (IDataReader dReader = conn.GetDataReader("proc_GetTagDetail", tagId))
            {
                if (dReader != null)
                {
                    // Each row carries the tag columns plus one search term: the tag fields come
                    // from the first row only, and every row, the first included, adds one
                    // SubQuestionsInfo. For example, rows with SearchTermId 4 and 9 give the tag
                    // two terms in that order.
                    while (dReader.Read())
                    {
                        if (tag == null)
                        {
                            tag = new TagInfo();
                            tag.TagId = dReader["TagId"].ConvertToInt32();
                            tag.TagName = dReader["TagName"].ConvertToString();
                            tag.Operator = dReader["Operator"].ConvertToInt16();
                            tag.Tenant = dReader["Tenant"].ConvertToString();
                            tag.SearchTerms = new List<SubQuestionsInfo>();
                        }
                        SubQuestionsInfo term = new SubQuestionsInfo();
                        term.SubQuestionID = dReader["SearchTermId"].ConvertToInt32();
                        term.Title = dReader["Title"].ConvertToString();
                        term.SubQuestionDesc = dReader["SubQuestionDesc"].ConvertToString();
                        // Visibility uses a nullable conversion, so a null database value stays
                        // null.
                        term.Visibility = dReader["Visibility"].ConvertToNullableInt32();
                        tag.SearchTerms.Add(term);
                    }
                }
            }

            return tag;
        }

        /// <summary>
        /// Adds the tenant tag.
        /// </summary>
        /// <param name="tagInfo">The tag info.</param>
        /// <returns>tag Id</returns>
        public int AddTenantTag(TagInfo tagInfo)
        {
            DBConnection conn = new DBConnection();
            string searchTermIds = string.Empty;
            // SearchTerms must not be null, since Count is read directly. Terms with ids 3, 7 and
            // 12 become "3,7,12", and an empty list sends an empty string.
            if (tagInfo.SearchTerms.Count > 0)
            {
                searchTermIds = string.Join(",",
                    tagInfo.SearchTerms.ToArray().Select(x => x.SubQuestionID.ToString()).ToArray());
            }
            // The scalar returned by the insert is converted to int and returned as the new tag
            // id; TagId on the passed object is not set here.
            return conn.InsertRecord("proc_InsertTenantTag", tagInfo.TagName, tagInfo.Operator, tagInfo.Tenant, searchTermIds).ConvertToInt32();
        }

        /// <summary>
        /// Saves the tenant tag.
        /// </summary>
        /// <param name="tagInfo">The tag info.</param>
        /// <returns>status of save</returns>
        public bool SaveTenantTag(TagInfo tagInfo)
        {
            DBConnection conn = new DBConnection();
            string searchTermIds = string.Empty;
            if (tagInfo.SearchTerms.Count > 0)
            {
                searchTermIds = string.Join(",",
                    tagInfo.SearchTerms.ToArray().Select(x => x.SubQuestionID.ToString()).ToArray());
            }
            try
            {
                // TagId picks the row to update; Tenant is not sent, unlike in AddTenantTag.
                conn.UpdateRecord("proc_UpdateTenantTag", tagInfo.TagId, tagInfo.TagName, tagInfo.Operator, searchTermIds);
                return true;
            }
            catch
            {
                // Any exception is swallowed without logging and reported only as false.
                return false;
            }
        }

        /// <summary>
        /// Any count above zero means the tag is a profile tag; zero means it is not.
        /// </summary>
        public bool IsProfileTag(int tagId)
        {
            DBConnection conn = new DBConnection();
            return conn.GetValue("proc_IsProfileTag", tagId).ConvertToInt32() > 0;
        }

        /// <summary>
        /// Deletes the tag.
        /// </summary>
        /// <param name="tagId">The tag id.</param>
        public void DeleteTag(int tagId)
        {
            DBConnection conn = new DBConnection();
            // There is no error handling, so exceptions from the delete reach the caller.
            conn.DeleteRecord("proc_DeleteTag", tagId);
        }

        /// <summary>
        /// Gets the file tags.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <returns>List of tags of file</returns>
        public List<TagInfo> GetFileTags(int fileId)
        {
            DBConnection conn = new DBConnection();
            List<TagInfo> tags = new List<TagInfo>();

            using (IDataReader dReader = conn.GetDataReader("proc_WS_GetFileTags", fileId))
            {
                if (dReader != null)
                {
                    while (dReader.Read())
                    {
                        // Only id, name and operator are read; Tenant and SearchTerms stay unset
                        // on these TagInfo objects.
                        tags.Add(new TagInfo
                                    {
                                        TagId = dReader["TagId"].ConvertToInt32(),
                                        TagName = dReader["TagName"].ConvertToString(),
                                        Operator = dReader["Operator"].ConvertToInt16()
                                    });
                    }
                }
            }
            return tags;
        }

        /// <summary>
        /// Gets the tag result detail.
        /// </summary>
        /// <param name="tenantId">The tenant id.</param>
        /// <param name="tagId">The tag id.</param>
        /// <param name="userName">Name of the user.</param>
        /// <returns>Details of report</returns>
        public ReportDetailInfo GetTagResultDetail(string tenantId, int tagId, string userName)
        {
            DBConnection conn = new DBConnection();
            ReportDetailInfo reportDetailInfo = new ReportDetailInfo();
            // The result sets must be read in the order the procedure produces them: file totals,
            // then counts per score level, then regex matches.
            using (IDataReader dataReader = conn.GetDataReaderUsingCommand("proc_WS_GetTagReportDetail", tenantId, tagId, userName))
            {
                if (dataReader != null)
                {
                    // The first result set holds one row of uploaded and processed totals; if it
                    // has no row, both fields keep their defaults.
                    if (dataReader.Read())
                    {
                        reportDetailInfo.FilesUploaded = dataReader["FilesUploaded"].ConvertToInt32();
                        reportDetailInfo.FilesProcessed = dataReader["FilesProcessed"].ConvertToInt32();
                    }
                    if (dataReader.NextResult())
                    {
                        while (dataReader.Read())
                        {
                            // Each row's ScoreLevel text is compared with the names of the
                            // ThresholdName members. A level that matches none is ignored, and a
                            // repeated level overwrites the earlier count; for example, a row
                            // ("Mild", 5) sets Mild to 5.
                            if (dataReader["ScoreLevel"].ConvertToString() == ThresholdName.None.ToString())
                            {
                                reportDetailInfo.None = dataReader["Count"].ConvertToInt32();
                            }
                            else if (dataReader["ScoreLevel"].ConvertToString() == ThresholdName.Mild.ToString())
                            {
                                reportDetailInfo.Mild = dataReader["Count"].ConvertToInt32();
                            }
                            else if (dataReader["ScoreLevel"].ConvertToString() == ThresholdName.Moderate.ToString())
                            {
                                reportDetailInfo.Moderate = dataReader["Count"].ConvertToInt32();
                            }
                            else if (dataReader["ScoreLevel"].ConvertToString() == ThresholdName.Severe.ToString())
                            {
                                reportDetailInfo.Severe = dataReader["Count"].ConvertToInt32();
                            }
                        }
                    }

                    // Receive the next resultset so that regex checkmatches is also populated
                    if (dataReader.NextResult() && dataReader.Read())
                    {
                        // This is read only when a third result set exists and has a row;
                        // otherwise RegexCheckMatches keeps its default.
                        reportDetailInfo.RegexCheckMatches = dataReader["RegexCheckMatches"].ConvertToInt32();
                    }
                }
            }
            return reportDetailInfo;
        }
    }
}
