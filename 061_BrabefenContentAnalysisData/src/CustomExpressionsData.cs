/*
 * Sends a table of custom expressions to the proc_UploadCustomExpressions stored procedure as the
 * @CustomRegexType table parameter, together with the tenant, a visibility value and the creating
 * user. Each row the procedure returns becomes a CustomExpressionsInfo holding its id, expression
 * name, search term name and result text. The list comes back empty when no reader is returned or
 * the reader has no rows.
 */
using Brabefen.ContentAnalysis.Common.Models;
using Brabefen.ContentAnalysis.Utility;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Data
{
    public class CustomExpressionsData
    {
        public List<CustomExpressionsInfo> UploadCustomExpressions(DataTable dtCustomRegex, string tenantId, string username)
        {

            List<CustomExpressionsInfo> customExpressions = new List<CustomExpressionsInfo>();

            DBConnection dbCon = new DBConnection();
            List<KeyValuePair<string, string>> escape = new List<KeyValuePair<string, string>>();
            escape.Add(new KeyValuePair<string, string>("@TenantID", tenantId));
            // Visibility is always sent as "1", and every scalar parameter is passed as a string.
            escape.Add(new KeyValuePair<string, string>("@Visibility", ((int)1).ToString()));
            escape.Add(new KeyValuePair<string, string>("@CreatedBy", username));

            IDataReader reader = dbCon.GetDataReaderUsingDataTable("proc_UploadCustomExpressions", dtCustomRegex, "@CustomRegexType", escape);
            // The reader may be null, so it is checked before reading; a using block with a null
            // reader disposes nothing.
            using (reader)
            if (reader != null)
            {
                while (reader.Read())
                {
                    CustomExpressionsInfo info = new CustomExpressionsInfo();
                    // Every row must supply the Id, ExpressionName, SearchTermName and Result
                    // columns.
                    info.ExpressionId = reader["Id"].ConvertToInt32();
                    info.ExpressionName = reader["ExpressionName"].ConvertToString();
                    info.SearchTermName = reader["SearchTermName"].ConvertToString();
                    info.Result = reader["Result"].ConvertToString();

                    customExpressions.Add(info);
                }
            }
            return customExpressions;

        }
    }
}
