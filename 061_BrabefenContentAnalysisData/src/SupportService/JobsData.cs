/*
 * Wraps the job, statistics, system-health and settings stored procedures in one class. Each
 * method creates its own DBConnection, passes its arguments to a named procedure, and maps the
 * returned value or reader rows into job entities, dictionaries or lists. No state is kept between
 * calls, so the methods can be called in any order. GetJobs and CheckMaintenanceJob share the
 * private GetJob row mapper, and GenerateJobs builds the table that UpdateLeaseExpiryDate sends.
 * Error handling differs by method: some log and rethrow, some log and return a default, and some
 * let exceptions reach the caller unlogged.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Brabefen.ContentAnalysis.Data.SupportService
{
    public class JobsData
    {
        /// <summary>
        /// SubmitJob
        /// </summary>
        public Guid SubmitJob(JobsInfo jobInfo)
        {
            // Delegates with a null connection string, which leaves the choice of database to
            // DBConnection; callers needing a specific database use the overload below.
            return this.SubmitJob(jobInfo, null);
        }

        public Guid SubmitJob(JobsInfo jobInfo, string connectionString)
        {
            var dbConnection = new DBConnection(connectionString);
            var result = new object();

            try
            {
                // The values are passed without parameter names, so their order must match the
                // procedure's parameter list. Code is cast to int so the enum travels as its
                // numeric value.
                result = dbConnection.InsertRecord("proc_SS_SubmitJob", (int)jobInfo.Code, jobInfo.CustomFields, jobInfo.ScheduleDate, jobInfo.LeaseExpiryDate, jobInfo.ControllingJobId, jobInfo.TenantJob, jobInfo.Tenant, jobInfo.CoreJobId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                // Logs and rethrows with the original stack, so a failed submission never produces
                // a Guid.
                throw;
            }
            // The insert procedure's returned value becomes the new job's Guid.
            return result.ConvertToGuid();
        }


        public Guid InsertJob(string tenantId, int jobType, string tenantJobId)
        {
            var dbConnection = new DBConnection();
            // There is no try/catch here, so failures reach the caller without being logged.
            var result = dbConnection.InsertRecord("proc_WS_InsertJob", tenantId, jobType, tenantJobId);
            return result.ConvertToGuid();
        }

        /// <summary>
        /// GetJobs
        /// </summary>
        public JobsInfo GetJobs(int modelTrainingServerLimit, IServer iServer, string lockHost)
        {
            var dbConnection = new DBConnection();
            // GetJob reads at most one row before the using block disposes the reader. The result
            // is null when the procedure returns no row, so callers must check for null.
            using (var dataReader = dbConnection.GetDataReader("proc_SS_GetJob", modelTrainingServerLimit, iServer.ServerId, lockHost))
            {
                return GetJob(dataReader);
            }
        }

        public JobsInfo CheckMaintenanceJob(int jobCode, string lockHost)
        {
            var dbConnection = new DBConnection();
            // Same single-row mapping as GetJobs, so this also yields null when there is no
            // matching row.
            using (var dataReader = dbConnection.GetDataReader("proc_SS_CheckMaintenanceJob", jobCode, lockHost))
            {
                return GetJob(dataReader);
            }
        }
        /// <summary>
        /// UpdateFileStatusForOrphanJobs
        /// </summary>
        public void UpdateFileStatusForOrphanJobs(int fileId)
        {
            var dbConnection = new DBConnection();
            try
            {
                dbConnection.UpdateRecord("proc_SS_UpdateFileStatusForOrphanJobs", fileId);
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed, so the caller cannot tell whether the file
                // status was updated.
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// CheckOrphanJobs
        /// </summary>
        public List<JobsInfo> CheckOrphanJobs()
        {
            var dbConnection = new DBConnection();
            var tmpJobList = new List<JobsInfo>();
            using (IDataReader dataReader = dbConnection.GetDataReader("proc_SS_CheckOrphanJobs"))
            {
                // A null reader is treated as no rows, giving an empty list instead of an
                // exception.
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        JobsInfo job = new JobsInfo();
                        // These columns carry a Tmp prefix, unlike those read by GetJob, so that
                        // helper is not reused. Only the id, code and custom fields are filled;
                        // the other fields keep their defaults.
                        job.JobID = dataReader["TmpJobID"].ConvertToGuid();
                        job.Code = (JobCode)dataReader["TmpCode"].ConvertToInt32();
                        job.CustomFields = dataReader["TmpCustomFields"].ConvertToString();
                        tmpJobList.Add(job);
                    }
                }
            }
            return tmpJobList;
        }

        /// <summary>
        /// UpdateJobStatus
        /// </summary>
        /// <param name="jobInfo"></param>
        public void UpdateJobStatus(JobsInfo jobInfo)
        {
            var dbConnection = new DBConnection();
            try
            {
                // State is cast to its int value. Errors are logged and swallowed, the same as the
                // other status and date updates.
                dbConnection.UpdateRecord("proc_SS_UpdateJobState", jobInfo.JobID, (int)jobInfo.State);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Notify start date or end date
        /// </summary>
        public void SetStartDateAndEndDate(Guid jobId, DateTime date, bool isStartDate)
        {
            var dbConnection = new DBConnection();
            try
            {
                // The isStartDate flag is passed through so the single procedure can tell which of
                // the two dates to write.
                dbConnection.UpdateRecord("proc_SS_UpdateJobDate", jobId, date, isStartDate);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Check is deleted job or not
        /// </summary>
        public bool IsDeletedJob(Guid jobId)
        {
            var dbConnection = new DBConnection();
            try
            {
                // The direct cast requires the procedure to return a non-null bool. Any failure,
                // including a failed cast, is logged and falls through to false, so an error reads
                // as "not deleted".
                return (bool)dbConnection.GetValue("proc_SS_IsDeletedJob", jobId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Call all stored procedures to Update Jobs related statistics
        /// </summary>
        public void CalculateJobsStatistics()
        {
            // A single UTC timestamp is taken once and passed to all four procedures so they share
            // the same reference time.
            DateTime? lastTime = DateTime.UtcNow;
            var dbConnection = new DBConnection();

            // Each procedure has its own try block, so one failure is logged, wrapped with a
            // message naming that statistic, and the remaining procedures still run.
            try
            {
                dbConnection.UpdateRecordUsingCommand("proc_WS_CalculateRegexMatchCount", lastTime);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception("Error while updating Regex match related statistics", ex));
            }

            try
            {
                dbConnection.UpdateRecordUsingCommand("proc_WS_CalculateThresholdCount", lastTime);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception("Error while updating Threshold related statistics", ex));
            }

            try
            {
                dbConnection.UpdateRecordUsingCommand("proc_WS_CalculateHighRiskSearchTermsCount", lastTime);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception("Error while updating high risk Search term related statistics", ex));
            }

            try
            {
                dbConnection.UpdateRecordUsingCommand("proc_WS_CalculateFilesCount", lastTime);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception("Error while updating file count related statistics", ex));
            }
        }

        /// <summary>
        /// Call stored procedure to add new system status
        /// </summary>
        public void UpsertSystemHealthStatus(string systemStatus, string statusMessage)
        {
            DBConnection dbConnection = new DBConnection();
            try
            {
                // The returned value is ignored. Errors are logged but not thrown, so a failed
                // health write does not stop the caller.
                dbConnection.InsertRecord("proc_SS_UpsertSystemHealthStatus", systemStatus, statusMessage);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Call stored procedure to get system status
        /// </summary>
        public SystemHealthInfo GetSystemHealthStatus()
        {
            DBConnection dbConnection = new DBConnection();
            IDataReader dr = null;
            // info starts as a fresh object and is returned unchanged when there is no row or an
            // error occurs, so callers get an object rather than null.
            SystemHealthInfo info = new SystemHealthInfo();
            try
            {
                dr = dbConnection.GetDataReader("proc_GetSystemHealth");

                // Only the first row is read; any further rows are ignored.
                if (dr != null && dr.Read())
                {
                    info.Health = dr["Health"].ConvertToString();
                    info.Message = dr["Message"].ConvertToString();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            finally
            {
                // Closes and disposes the reader whether reading succeeded or threw.
                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                }
            }
            return info;
        }

        public void UpdateSettings(Dictionary<string, string> settingsList)
        {
            var dbConnection = new DBConnection();
            try
            {
                // All settings are sent in one call as rows of string KeyName/KeyValue pairs. The
                // column names and types must match what the procedure's table parameter expects.
                using (var dt = new DataTable())
                {
                    dt.Columns.Add(new DataColumn("KeyName", typeof(string)));
                    dt.Columns.Add(new DataColumn("KeyValue", typeof(string)));
                    // An empty dictionary still makes the call, with a table that has no rows.
                    foreach (var item in settingsList)
                    {
                        DataRow dr = dt.NewRow();
                        dr["KeyName"] = item.Key;
                        dr["KeyValue"] = item.Value;
                        dt.Rows.Add(dr);
                    }
                    dbConnection.UpsertRecordUsingDataTable("proc_UpdateSettingByKey", dt, "CA_Settings", null);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                // Unlike most update methods here, this one rethrows after logging, so callers
                // learn the settings were not saved.
                throw;
            }

        }

        /// <summary>
        /// GetFileCountForMetricService
        /// </summary>
        public Dictionary<string, int> GetFileCountForMetricService()
        {
            var dbConnection = new DBConnection();
            IDataReader dr = null;
            var dict = new Dictionary<string, int>();
            try
            {
                dr = dbConnection.GetDataReader("proc_WS_GetFileCountForMetric");
                if (dr != null)
                {
                    while (dr.Read())
                    {
                        // Dictionary.Add throws on a repeated TenantID. That exception is caught
                        // below and logged, and the entries added so far are returned. For
                        // example, rows (A,5) then (A,7) give a dictionary holding only A→5.
                        dict.Add(dr["TenantID"].ConvertToString(), dr["FileAnalyzed"].ConvertToInt32());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                }
            }
            return dict;
        }

        public List<TenatWiseJobInfo> GetTenantWiseJobs()
        {
            var dbConnection = new DBConnection();
            IDataReader dr = null;
            var jobsInfo = new List<TenatWiseJobInfo>();
            try
            {
                // Uses the command-based reader variant. The loop condition also covers a null
                // reader, which yields an empty list.
                dr = dbConnection.GetDataReaderUsingCommand("proc_SS_GetTenantWiseJobs");
                while (dr != null && dr.Read())
                {
                    var info = new TenatWiseJobInfo();
                    info.TenantId = dr["TenantId"].ConvertToString();
                    info.TenantJobId = dr["TenantJobId"].ConvertToString();
                    info.Count = dr["Count"].ConvertToInt32();
                    jobsInfo.Add(info);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                }
            }
            return jobsInfo;
        }

        public void UpdateSupendResumeJobs(Guid jobId, int status)
        {
            var dbConnection = new DBConnection();

            try
            {
                // status is passed as a raw int. Failures are logged and rethrown so the caller
                // sees them.
                dbConnection.UpdateRecordUsingCommand("proc_SS_UpdateSuspendResumeJobs", jobId, status);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Get jobs for which lease expiry date needs to be extended
        /// </summary>
        public List<JobsInfo> GetJobsForLeaseExtend()
        {
            var dbConnection = new DBConnection();
            List<JobsInfo> jobs = new List<JobsInfo>();

            // There is no try/catch, so reader errors reach the caller. Each row fills the id,
            // custom fields, core job id, tenant and created date; the other fields keep their
            // defaults.
            using (var dataReader = dbConnection.GetDataReader("proc_SS_GetJobsForLeaseExtend"))
            {
                while (dataReader != null && dataReader.Read())
                {
                    JobsInfo jobInfo = new JobsInfo();
                    jobInfo.JobID = dataReader["JobID"].ConvertToGuid();
                    jobInfo.CustomFields = dataReader["CustomFields"].ConvertToString();
                    jobInfo.CoreJobId = dataReader["CoreJobId"].ConvertToGuid();
                    jobInfo.Tenant = dataReader["Tenant"].ConvertToString();
                    jobInfo.CreatedDate = dataReader["CreatedDate"].ConvertToDateTime();
                    jobs.Add(jobInfo);
                }
            }
            return jobs;
        }

        /// <summary>
        /// Get job status
        /// </summary>
        public int GetJobStatus(Guid jobId)
        {
            var dbConnection = new DBConnection();
            // The value is converted with ConvertToInt16 and widened to int. There is no
            // try/catch, so errors reach the caller.
            return dbConnection.GetValue("proc_SS_GetJobStatus", jobId).ConvertToInt16();
        }

        /// <summary>
        /// Extend lease expiry time for jobs
        /// </summary>
        public void UpdateLeaseExpiryDate(List<JobsInfo> leaseExtendedJobs)
        {
            // An empty list skips the database call entirely, while a null list throws from Any.
            if (leaseExtendedJobs.Any())
            {
                var dbConnection = new DBConnection();
                var jobs = GenerateJobs(leaseExtendedJobs);
                List<KeyValuePair<string, DataTable>> tableList = new List<KeyValuePair<string, DataTable>>();
                // The table is bound by the name @Jobs, which must match the procedure's
                // table-valued parameter name.
                tableList.Add(new KeyValuePair<string, DataTable>("@Jobs", jobs));
                dbConnection.UpsertRecordUsingDataTables("proc_SS_UpdateLeaseExpiryDate", tableList, null);
            }
        }

        /// <summary>
        /// Builds one row per job holding its JobID and LeaseExpiryDate. The columns are declared
        /// without a type, so DataTable makes them string columns.
        /// </summary>
        private DataTable GenerateJobs(List<JobsInfo> leaseExtendedJobs)
        {
            using (DataTable dt = new DataTable("Jobs"))
            {
                dt.Columns.Add(new DataColumn("JobID"));
                dt.Columns.Add(new DataColumn("LeaseExpiryDate"));
                foreach (var job in leaseExtendedJobs)
                {
                    DataRow dr = dt.NewRow();
                    dr["JobID"] = job.JobID;
                    dr["LeaseExpiryDate"] = job.LeaseExpiryDate;
                    dt.Rows.Add(dr);
                }
                return dt;
            }
        }

        private JobsInfo GetJob(IDataReader dataReader)
        {
            // Reads only the first row and returns null when the reader is null or has no rows.
            if(dataReader != null && dataReader.Read())
            {
                JobsInfo job = new JobsInfo();
                job.JobID = dataReader["JobID"].ConvertToGuid();
                // The Code column's integer is cast straight to JobCode without checking that it
                // is a defined member.
                job.Code = (JobCode)dataReader["Code"].ConvertToInt32();
                job.CustomFields = dataReader["CustomFields"].ConvertToString();
                job.IsDeleted = dataReader["IsDeleted"].ConvertToBoolean();
                job.TenantJob = dataReader["TenantJob"].ConvertToString();
                // CoreJobId and LeaseExpiryDate are read with the nullable converters, while
                // GetJobsForLeaseExtend reads CoreJobId with the non-nullable one.
                job.CoreJobId = dataReader["CoreJobId"].ConvertToNullableGuid();
                job.LeaseExpiryDate = dataReader["LeaseExpiryDate"].ConvertToNullableDateTime();
                return job;
            }
            return null;
        }
    }
}
