/*
 * Sends a table of custom regular expressions for one tenant to the proc_UploadCustomExpressions
 * stored procedure and turns each row the procedure returns into a CustomExpressionsInfo, so the
 * caller gets one entry per returned row.
 */
using System.Collections.Generic;
using Brabefen.Cloud.Scm.Common.Entities;
using System.Data;
using System.Data.SqlClient;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Data
{
    public class CustomExpressionsData
    {
        /// <summary>
        /// UploadCustomExpressions
        /// </summary>
        /// <param name="dtCustomRegex"></param>
        /// <param name="tenantId"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public List<CustomExpressionsInfo> UploadCustomExpressions(DataTable dtCustomRegex, string tenantId, string username)
        {
            var results = new List<CustomExpressionsInfo>();

            var dbConnection = new DBConnection();

            var op = new List<KeyValuePair<string, string>>();
            op.Add(new KeyValuePair<string, string>("@TenantID", tenantId));
            // Visibility is always sent as the text "1", whatever the uploaded rows hold, while
            // the tenant and creator come from the arguments.
            op.Add(new KeyValuePair<string, string>("@Visibility", 1.ToString()));
            op.Add(new KeyValuePair<string, string>("@CreatedBy", username));

            var dataReader = dbConnection.GetDataReaderUsingDataTable("proc_UploadCustomExpressions", dtCustomRegex, "@CustomRegexType", op);

            // A using statement accepts a null reference and then disposes nothing, so the null
            // check below is what guards the Read loop, and an empty list is returned when no
            // reader comes back.
            using (dataReader)
            if (dataReader != null)
            {
                while (dataReader.Read())
                {
                    var customExpressionsInfo = new CustomExpressionsInfo();
                    customExpressionsInfo.ExpressionId = dataReader["Id"].ConvertToInt32();
                    customExpressionsInfo.ExpressionName = dataReader["ExpressionName"].ConvertToString();
                    customExpressionsInfo.SearchTermName = dataReader["SearchTermName"].ConvertToString();
                    customExpressionsInfo.Result = dataReader["Result"].ConvertToString();
                    results.Add(customExpressionsInfo);

                }
            }

            return results;
        }
    }
}
