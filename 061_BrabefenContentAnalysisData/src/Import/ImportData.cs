/*
 * Runs the stored procedures that create and drop the import staging tables. A failure to create
 * is logged and rethrown, so the import stops, while a failure to drop is only logged.
 */
using Brabefen.ContentAnalysis.Utility;
using System;

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// ImportData
    /// </summary>
    public class ImportData
    {
        /// <summary>
        /// Create staging tables
        /// </summary>
        public void CreateStagingTables()
        {
            try
            {
                DBConnection dbInstance = new DBConnection(null);
                dbInstance.TableOperationUsingCommand("proc_Import_CreateStagingTables");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Drop staging tables
        /// </summary>
        public void DropStagingTables()
        {
            try
            {
                DBConnection dbInstance = new DBConnection();
                dbInstance.TableOperationUsingCommand("proc_Import_DropStagingTables");
            }
            catch (Exception ex)
            {
                // Not rethrown, so the caller carries on as if the drop had succeeded.
                Logger.Instance.Error(ex);                
            }
        }
    }
}
