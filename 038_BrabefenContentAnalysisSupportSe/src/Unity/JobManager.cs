using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Microsoft.Practices.Unity;
using System;
using System.Threading;

namespace Brabefen.ContentAnalysis.SupportService.Jobs.Unity
{
    /// <summary>
    /// Class for handling all Job Activity which is related to activity service and Unity.
    /// </summary> 
    public static class JobManager
    {
        /// <summary>
        /// This method will create an instance of a Job and will return the IJob instance
        /// </summary>
        /// <param name="jobCode">jobCode</param>
        /// <returns>IJob</returns>
        public static IJob GetJobCommand(string jobCode)
        {
            return GetJob(jobCode, 0);
        }       

        /// <summary>
        /// Submits job error and error code to DB
        /// </summary>
        /// <param name="job"></param>
        public static void SubmitErrorCode(IJob job)
        {
            //Object contains job id, error message and stack trace
            JobsHistoryInfo jobHistoryInfo = new JobsHistoryInfo();
            jobHistoryInfo.JobID = job.JobID;
            jobHistoryInfo.Message = job.FailedException.Message;
            jobHistoryInfo.StackTrace = job.FailedException.StackTrace;
            //Insert into DB
            new SupportJobService().InsertJobHistory(jobHistoryInfo);
        }

        /// <summary>
        /// Updates job status in DB
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="state"></param>
        public static void UpdateJobStatus(Guid jobId, JobState state)
        {
            //Job details in object
            JobsInfo jobsInfo = new JobsInfo();
            jobsInfo.JobID = jobId;
            jobsInfo.State = state;
            //Update into DB
            new SupportJobService().UpdateJobStatus(jobsInfo);
        }

        /// <summary>
        /// Sets job start or end date in DB
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="date"></param>
        /// <param name="isStartDate"></param>
        public static void SetStartDateAndEndDate(Guid jobId, DateTime date, bool isStartDate)
        {
            //Start or end date is modified
            new SupportJobService().SetStartDateAndEndDate(jobId, date, isStartDate);
        }
        /// <summary>
        /// Sets the job status to failed with given exception.
        /// </summary>
        /// <param name="failedMessage">Failed message</param>
        /// <param name="job">JobBase object</param>
        public static void FailedJobException(string failedMessage, IJob job)
        {
            //Set Failed details in JobBase Object   
            job.FailedException = new Exception(failedMessage);
            job.State = JobState.Failed;
        }

        /// <summary>
        /// Gets the job.
        /// </summary>
        /// <param name="jobCode">The job code.</param>
        /// <param name="retry">The retry.</param>
        /// <returns></returns>
        private static IJob GetJob(string jobCode, int retry)
        {
            IJob job = null;
            for (int i = retry; i < 3; i++)
            {
                try
                {
                    job = Unity.Container.Resolve<IJob>(jobCode);
                }
                catch
                {
                    //Last attempt failed, pass the cause to the caller
                    if (i >= 2)
                    {
                        throw;
                    }

                    //Wait for sometime before retry
                    Thread.Sleep(new TimeSpan(0, 0, 2));
                    return GetJob(jobCode, i + 1);
                }

                if (job != null)
                {
                    return job;
                }
            }

            return job;
        }        
    }
}
