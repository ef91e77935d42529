using System.Collections.Generic;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Data;
using System.Data;


namespace Brabefen.Cloud.Scm.BusinessLogic
{
    /// <summary>
    /// Class containing the logic for Custom Expression Manager
    /// </summary>
    public class CustomExpressionsManager
    {
        /// <summary>
        /// Upload of expression.
        /// </summary>
        /// <param name="dtExpression">Expression data</param>
        /// <param name="tenantId">tenant Id</param>
        /// <param name="username">username</param>
        public List<CustomExpressionsInfo> UploadCustomExpressions(DataTable dtExpression, string tenantId, string username)
        {
            CustomExpressionsData customExpressionData = new CustomExpressionsData();
            return customExpressionData.UploadCustomExpressions(dtExpression, tenantId, username);
        }
    }
}
