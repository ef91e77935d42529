/*
 * Serves analysis jobs over OData in two ways: as a paged list built with AnalysisJobManager, and
 * as a single job's detail built with FileAnalysisJobService. GetJobs converts the incoming OData
 * query options into the manager's own options. It maps each returned job to a DTO and then asks
 * the manager separately for the total count, so the client gets one page plus the overall number.
 * GetJob looks up one job by key together with the current user name. It reduces the result to a
 * zero-or-one queryable that the OData layer turns into the body or a not-found. Both paths rely
 * on the factory passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Query;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.OData.Utilities;

using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Data.Managers;
using Brabefen.Cloud.Scm.Data.Models;
using Brabefen.Cloud.Scm.Portal.Controllers.ViewModels;
using Brabefen.Cloud.Scm.Portal.Models;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using Microsoft.Data.OData;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class JobsController : ODataController
    {
        /// <summary>
        /// GetJobs hands this factory to AnalysisJobManager, and GetJob reads the current user's
        /// context from it.
        /// </summary>
        private readonly ICoreServiceFactory _factory;

        public JobsController(ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        public IHttpActionResult GetJobs(ODataQueryOptions<AnalysisJobDto> options)
        {
            int jobCount = 0;
            var dtoJobs = new List<AnalysisJobDto>();

            try
            {
                // The same converted options drive both the page query and the count query, so any
                // filter in the request narrows both.
                IQueryOptions queryOptions = ODataHelper.GetQueryOptions(options);
                AnalysisJobManager jobManager = new AnalysisJobManager(_factory);
                var jobs = jobManager.GetAnalysisJobs(queryOptions);
                // A null or empty result leaves dtoJobs empty, but the count query still runs
                // afterwards.
                if (jobs != null && jobs.Any())
                {
                    foreach (var job in jobs)
                    {
                        dtoJobs.Add(AnalysisJobDto.FromAnalysisJob(job));
                    }
                }

                jobCount = jobManager.GetAnalysisJobsCount(queryOptions);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                // A failure in either query, the count included, is logged and rethrown as a 500
                // OData error, so no partial page is ever returned.
                throw WebErrorHandling.AsODataException("Unable to retrieve Analysis Jobs.", ex, HttpStatusCode.InternalServerError);
            }

            // No next-page link is given, so paging rests on jobCount; for example, a page of 10
            // jobs may arrive with a count of 230.
            return Ok(new PageResult<AnalysisJobDto>(dtoJobs, null, jobCount));
        }

        
        /// <summary>
        ///  Returns the Job details for the given job id
        /// </summary>
        /// <param name="key">Job Id</param>
        [EnableQuery]
        public SingleResult<Job> GetJob([FromODataUri] Guid key)
        {
            string userName = _factory.GetUserContextProvider().UserName;
            // The key and the caller's user name both go to the service; a null result leaves the
            // list empty.
            FileAnalysisJobInfo jobInfo = new FileAnalysisJobService().GetJobDetail(key, userName);
            List<Job> filteredlist = new List<Job>();
            if (jobInfo != null)
            {
                filteredlist.Add(ConvertJobInfoToDTO(jobInfo));
            }
            // Under EnableQuery an empty queryable becomes a 404, while a single item becomes that
            // job with any $select applied.
            return SingleResult.Create(filteredlist.AsQueryable<Job>());
        }

        /// <summary>
        /// Copies every field one to one; the six timestamps pass through ConvertToDateTimeFormat,
        /// while counts, names and status are copied unchanged.
        /// </summary>
        private Job ConvertJobInfoToDTO(FileAnalysisJobInfo jobInfo)
        {
            return new Job()
            {
                JobId = jobInfo.JobId,
                TenantJobId = jobInfo.TenantJobId,
                Submitted = jobInfo.Submitted.ConvertToDateTimeFormat(),
                Completed = jobInfo.Completed.ConvertToDateTimeFormat(),
                ExecutionTime = jobInfo.ExecutionTime,
                FileSubmitted = jobInfo.FileSubmitted,
                ScoreMatchesCount = jobInfo.ScoreMatchesCount,
                RegexMatchesCount = jobInfo.RegexMatchesCount,
                InProcessFileCount = jobInfo.InProcessFileCount,
                ErrorCount = jobInfo.ErrorCount,
                FilesAnalyzed = jobInfo.FilesAnalyzed,
                FirstFileStarted = jobInfo.FirstFileStarted.ConvertToDateTimeFormat(),
                LastFileUploaded = jobInfo.LastFileUploaded.ConvertToDateTimeFormat(),
                FirstFileUploaded = jobInfo.FirstFileUploaded.ConvertToDateTimeFormat(),
                LastFileCompleted = jobInfo.LastFileCompleted.ConvertToDateTimeFormat(),
                UserName = jobInfo.UserName,
                JobStatus = jobInfo.JobStatus
            };
        }
    }
}
