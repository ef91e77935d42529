/*
 * Adds tenant regex records and deletes or tests search terms through stored procedures. Each call
 * uses a new DBConnection and has no exception handling, so failures reach the caller.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;
using System.Data;

namespace Brabefen.ContentAnalysis.Data
{
    public class SearchTermsData
    {
        #region Add Tenant Regex
        /// <summary>
        /// Returns the insert procedure's result converted to an int. regexVisibility may be null
        /// and is passed on as given.
        /// </summary>
        public int AddTenantRegex(string regexName, string regexDescription, string tenantId, int? regexVisibility, string createdBy)
        {
            var dbConnection = new DBConnection();

            return dbConnection.InsertRecord("proc_InsertTenantRegex", regexName, regexDescription
                , tenantId, regexVisibility, createdBy).ConvertToInt32();
        }
        #endregion

        #region Delete Search Term    
        public void DeleteSearchTerm(int subQuestionId)
        {
            var dbConnection = new DBConnection();
            dbConnection.DeleteRecord("proc_DeleteSearchTerm", subQuestionId);
        }
        #endregion

        #region Is Profile Search Term
        /// <summary>
        /// Both checks treat the procedure's single value as a count: 1 or more gives true, and 0
        /// gives false.
        /// </summary>
        public bool IsProfileSearchTerm(int subQuestionId)
        {
            var dbConnection = new DBConnection();
            return dbConnection.GetValue("proc_IsProfileSearchTerm", subQuestionId).ConvertToInt32() > 0;
        }
        #endregion Is Profile Search Term

        #region Is Tag Search Term
        public bool IsTagSearchTerm(int searchTermId)
        {
            var dbConnection = new DBConnection();
            return dbConnection.GetValue("proc_IsTagSearchTerm", searchTermId).ConvertToInt32() > 0;
        }
        #endregion
    }
}
