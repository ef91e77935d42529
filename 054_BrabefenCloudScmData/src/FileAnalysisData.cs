/*
 * Fetches a global queue length and a per-tenant scanned-file count as single scalar values
 * through DBConnection.GetValue, converting each to int. Any database failure is logged and then
 * rethrown to the caller.
 */
using System;
using Brabefen.Cloud.Scm.Common;
using Brabefen.Cloud.Scm.Common.Entities;
using System.Data;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Data
{
    public class FileAnalysisData
    {
        #region GetGlobalQueueLength

        public int GetGlobalQueueLength()
        {
            DBConnection dbConnection = new DBConnection();

            object data = null;

            try
            {
                data = dbConnection.GetValue("proc_WS_GetGlobalQueueLength");
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex);
                // The bare throw; rethrows the same exception with its original stack trace after
                // logging.
                throw;
            }

            return data.ConvertToInt32();
        }
        #endregion
        #region GetScannedFileCountByTenant

        public int GetScannedFileCountByTenant(string tenant)
        {
            DBConnection dbConnection = new DBConnection();

            object data = null;

            try
            {
                // The tenant is bound as the procedure's only positional parameter.
                data = dbConnection.GetValue("proc_GetScannedFileCountByTenant", tenant);
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }

            // The conversion runs outside the try block, so a failure here is not logged by this
            // method.
            return data.ConvertToInt32();
        }
        #endregion
    }
}
