/*
 * Moves imported data from the staging tables into the live tables while the servers are held. It
 * pauses every server and waits until no job is running. Then, on one connection, it disables
 * constraints, deletes old model data, copies staging data in, re-enables constraints and commits,
 * rolling back on any error. Afterwards it always closes the connection, rebuilds indexes on the
 * main and Vectors databases, and marks every server NeedsToRestart, whether or not the merge
 * worked.
 */
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Common.Entities;
using System;
using System.Configuration;
using System.Threading;

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// MergeImportData
    /// </summary>
    public class MergeImportData
    {
        /// <summary>
        /// Merge the staging table data with master table
        /// </summary>
        public void MergeData(IServer server, IServerActivity serverActivity)
        {            
            // Pausing comes before the wait loop, which then polls until no job is reported
            // running.
            server.UpdateAllServerStatus(ServerStatus.Paused);
            Logger.Instance.Info("Model Import - Changed server status to 'Paused'.");
            
            this.WaitTillRunningJobsComplete(serverActivity);

            DBConnection connection = new DBConnection(true);            
            bool mergeFailed = false;

            try
            {                
                // Constraints are disabled before the delete and the copy and enabled again before
                // CommitTransaction; an error at any step skips the commit and rolls back.
                DisableTableConstraints(connection);                      

                CleanModelData(connection);
                Logger.Instance.Info("Model Import - Old model data is cleaned successfully.");
                serverActivity.UpdateRemarks("Model Import - Old model data is cleaned successfully.");

                CopyDataFromStaging(connection);
                serverActivity.UpdateRemarks("Model Import - Copy data from staging.");

                EnableTableConstraints(connection);

                connection.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Records the failure so that a later index rebuild error does not replace this
                // exception.
                mergeFailed = true;
                connection.RollbackTransaction();
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                // Closed before the rebuild, which opens its own connections.
                connection.CloseConnection();

                try
                {
                    Logger.Instance.Info("Model Import - Rebuild index started.");
                    this.RebuildTableIndexes();
                    Logger.Instance.Info("Model Import - Rebuild index ended.");

                    Logger.Instance.Info("Model Import - Rebuild index started for Vectors.");
                    // If the ConnectionString_Vectors entry is missing, the lookup throws here and
                    // is handled like any rebuild failure.
                    this.RebuildTableIndexes(ConfigurationManager.ConnectionStrings["ConnectionString_Vectors"].ConnectionString);
                    Logger.Instance.Info("Model Import - Rebuild index ended for Vectors.");
                }
                catch (Exception rebuildEx)
                {
                    Logger.Instance.Error(rebuildEx);
                    // A rebuild error is rethrown only when the merge succeeded; after a failed
                    // merge, the merge exception is the one that propagates.
                    if (!mergeFailed)
                    {
                        throw;
                    }
                }
                finally
                {
                    // Runs in every outcome, so servers leave the Paused state even when the merge
                    // or the rebuild failed.
                    server.UpdateAllServerStatus(ServerStatus.NeedsToRestart);

                    serverActivity.UpdateRemarks("Model Import - Changed server status to 'NeedsToRestart'.");
                    Logger.Instance.Info("Model Import - Changed server status to 'NeedsToRestart'.");
                }
            }
        }

        /// <summary>
        /// Rebuild indexes
        /// </summary>
        public void RebuildTableIndexes(string connectionString)
        {
            // A null or empty connection string falls back to the default DBConnection; otherwise
            // the given database is used.
            var dbInstance = !string.IsNullOrEmpty(connectionString) ? new DBConnection(connectionString) : new DBConnection();            
            dbInstance.TableOperationUsingCommand("proc_Import_RebuildIndexes");
        }
        /// <summary>
        /// Rebuild indexes
        /// </summary>
        public void RebuildTableIndexes()
        {
            this.RebuildTableIndexes(null);
        }

        /// <summary>
        /// Wait till running jobs complete
        /// </summary>
        /// <param name="serverActivity"></param>
        private void WaitTillRunningJobsComplete(IServerActivity serverActivity)
        {
            ServerData serverData = new ServerData();
            bool isJobRunning;

            do
            {
                serverActivity.UpdateRemarks("Wait until running jobs get completed.");
                // Sleeps 3 seconds before each check, so the wait lasts at least 3 seconds even
                // with no running jobs, and it keeps polling for as long as a job is reported.
                Thread.Sleep(3000);

                isJobRunning = serverData.CheckAnyJobRunning(serverActivity);

            } while (isJobRunning);
        }

        /// <summary>
        /// Disable constraints
        /// </summary>
        /// <param name="connection"></param>
        private void DisableTableConstraints(DBConnection connection)
        {
            connection.TableOperationUsingCommand("proc_Import_DisableConstraints");
        }

        /// <summary>
        /// Enable constraints
        /// </summary>
        /// <param name="connection"></param>
        private void EnableTableConstraints(DBConnection connection)
        {
            connection.TableOperationUsingCommand("proc_Import_EnableConstraints");
        }

        /// <summary>
        /// Copy Staging data
        /// </summary>
        /// <param name="connection"></param>
        private void CopyDataFromStaging(DBConnection connection)
        {
            connection.InsertRecordUsingCommand("proc_Import_CopyDataFromStaging");
        }

        /// <summary>
        /// Clean Model Data
        /// </summary>
        /// <param name="connection"></param>
        private void CleanModelData(DBConnection connection)
        {
            connection.DeleteRecordUsingCommand("proc_Import_CleanModelData");
        }

        /// <summary>
        /// DisableIndexes
        /// </summary>
        public void DisableTableIndexes(string connectionString)
        {
            // Same connection choice as RebuildTableIndexes: null or empty means the default
            // database.
            var dbInstance = !string.IsNullOrEmpty(connectionString) ? new DBConnection(connectionString) : new DBConnection();
            dbInstance.TableOperationUsingCommand("proc_Import_DisableIndexes");
        }
    }
}
