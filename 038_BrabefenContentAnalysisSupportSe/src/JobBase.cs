using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Common.Models;
using Brabefen.ContentAnalysis.SupportService.Jobs.Unity;
using Brabefen.ContentAnalysis.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    /// <summary>
    /// <para>
    /// <strong>Base class which is implemented by all Job classes</strong>
    /// </para>
    /// <para>
    /// Includes abstract method <see cref="ExecuteJob"/>,which must be implemented by derived method.<br />
    /// The abstract method calls will be used in UnderlyingJobService.
    /// </para>
    /// </summary>
    public abstract class JobBase : IJob, IDisposable
    {
        private JobState _state;
        private DateTime _startDate;
        private DateTime _endDate;

        /// <summary>
        /// To detect unnecessary method calls.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// The unique Id which identifies the job in publisher table
        /// </summary>
        public Guid JobID { get; set; }
        /// <summary>
        /// Unique code which defines the job (Model Id in JobCode table)
        /// </summary>
        public JobCode JobCode { get; set; }
        /// <summary>
        /// Denotes whether the job is currently in use or not
        /// </summary>
        public bool InUse { get; set; }
        /// <summary>
        /// Denotes the date when the job was created
        /// </summary>
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// Contains all the input related to job, also output related to the Job
        /// </summary>
        public  string CustomFieldsValue { get; set; }
        /// <summary>
        /// Tenant the job is created for
        /// </summary>
        public string TenantJob { get; set; }
        /// <summary>
        /// Denotes the Job which created this job
        /// </summary>
        public Guid? CoreJobId { get; set; }
        /// <summary>
        /// The lease expiry date :
        /// intially it is equal to the JobCode.LeaseDuration + 2 minutes.  By renewing, it should be extended by adding additional 2 minutes, 
        /// similar to intial creation by adding if less than current time with 2 minutes.
        /// intentionally renewal is before the operation lease ends, then job code duration should be added to the lease current date/time/
        /// </summary>
        public DateTime? LeaseExpiryDate { get; set; }
        public Exception FailedException { get; set; }

        public JobState State
        {
            set
            {
                try
                {
                    _state = value;
                    JobManager.UpdateJobStatus(JobID, _state);
                    if (_state == JobState.Failed)
                    {
                        JobManager.SubmitErrorCode(this);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex);
                    throw;
                }
            }
            get
            {
                return _state;
            }
        }

        /// <summary>
        /// Denotes the Start Date of the Job
        /// </summary>
        public DateTime StartDate
        {
            set
            {
                _startDate = value;
                JobManager.SetStartDateAndEndDate(JobID, _startDate, true);
            }
            get
            {
                return _startDate;
            }
        }
        /// <summary>
        /// Denotes the End Date of the Job
        /// </summary>
        public DateTime EndDate
        {
            set
            {
                _endDate = value;
                JobManager.SetStartDateAndEndDate(JobID, _endDate, false);
            }
            get
            {
                return _endDate;
            }
        }

        /// <summary>
        /// Denotes the Server entity of the Job (<see cref="Common.Interfaces.IServer"/>)
        /// </summary>
        public IServer Server { get; set; }
        /// <summary>
        /// The <see cref="Common.Interfaces.IServerActivity"/> (Cloud Core) which  contains the update status methods, the account id and account name
        /// </summary>
        public IServerActivity ServerActivity { get; set; }
        /// <summary>
        /// Denotes whether the job is deleted or not
        /// </summary>
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Provides the service to save Bookmark state per job
        /// </summary>
        public IJobBookmarkService BookmarkManager { get; set; }
        
        /// <summary>
        /// The method is responsible for executing specific Job.<br /> 
        /// </summary>
        /// <remarks>This method is called by UnderlyingJob Service.</remarks>
        public abstract void ExecuteJob();

        protected void ThrowErrorIfInvalidInput(Dictionary<string, string> customFieldsList, Dictionary<string, List<string>> keys)
        {
            foreach (var keyPair in keys)
            {
                foreach (var key in keyPair.Value)
                {
                    string value = string.Empty;
                    if (customFieldsList.ContainsKey(key))
                    {
                        value = customFieldsList[key].ConvertToString();
                    }
                    
                    if (keyPair.Key.Equals("int", StringComparison.OrdinalIgnoreCase))
                    {
                        if (value.ConvertToInt32() == 0)
                        {
                            ThrowError(string.Format("Could not find '{0}' in custom field", key));
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(value))
                    {
                        ThrowError(string.Format("Could not find '{0}' in custom field", key));
                    }
                }
            }
        }

        protected void ThrowError(string message)
        {
            Logger.Instance.Info(message);
            throw new Exception(message);
        }

        public JobBookmarkInfo SaveBookmarkState(JobBookmarkInfo bookmarkInfo)
        {
            bookmarkInfo.BookmarkState = JsonConvert.SerializeObject(bookmarkInfo.BookmarkStateObj);
            // used result to perform async function synchronously:
            var task = BookmarkManager.UpdateAsync(bookmarkInfo, CancellationToken.None);
            return task.Result;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        ~JobBase()
        {
            Logger.Instance.Info(string.Format("JobId: {0}, dispose from ~JobBase()", JobID));
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Logger.Instance.Info(string.Format("JobId: {0}, dispose from Dispose()", JobID));
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
