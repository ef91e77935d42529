/*
 * Serves tenant job queries and two job-changing actions over OData. The three GET actions share
 * one pattern: convert the client's query options, fetch rows and a count from an ICrudService,
 * map each row to a DTO, and wrap them in a PageResult with no next link. GetPendingJobs adds a
 * fixed filter before fetching, and GetTenantWiseJobs caps the page size and returns a page count
 * in place of a row count. The POST actions read named values from ODataActionParameters: one
 * passes a suspend or resume state to SupportJobService, and the other inserts a job for the
 * current tenant through JobsData.
 */
using Brabefen.Cloud.Core.OData;
using Brabefen.Cloud.Core.OData.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.WebApi;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Models;
using Brabefen.ContentAnalysis.Common.ViewModels;
using Brabefen.ContentAnalysis.Data.SupportService;
using Brabefen.ContentAnalysis.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;

namespace ResultsService.Controllers
{
    [SuppressMessage("Sonar Bug", "S3216:\"ConfigureAwait(false)\" should be used", Justification = "Cannot use ConfigureAwait in controller method ", Scope = "type", Target = "~T:ResultsService.Controllers.TenantJobsController")]
    public class TenantJobsController : ODataController
    {
        /// <summary>
        /// This service backs GetTenantJobs and GetPendingJobs. The next one backs
        /// GetTenantWiseJobs only.
        /// </summary>
        private readonly ICrudService<TenantJobsInfo> _tenantJobsService;
        private readonly ICrudService<TenantwiseJobInfo> _tenantwiseJobService;
        private readonly IUserContextProvider _userContext;

        public TenantJobsController(ICrudService<TenantJobsInfo> tenantJobsService, ICrudService<TenantwiseJobInfo> tenantwiseJobService, IUserContextProvider userContext)
        {
            _tenantJobsService = tenantJobsService;
            _tenantwiseJobService = tenantwiseJobService;
            _userContext = userContext;
        }

        /// <summary>
        /// Do not remove comment line for attribute : BrabefenAuthorizationAttribute
        /// </summary>
        [ODataRoute("TenantJobs")]
        [BrabefenAuthorizationAttribute("1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58")]
        [ODataErrorFilter("Unable to retrieve Tenant jobs.")]
        [HttpGet]
        public async Task<IHttpActionResult> GetTenantJobs(ODataQueryOptions<TenantJobsDto> options, CancellationToken ct)
        {
            int totalCount = 0;
            List<TenantJobsDto> tenantJobs = new List<TenantJobsDto>();
            IQueryOptions queryOptions = options.GetQueryOptions();
            // The client's options reach the service unchanged, and the same options are used for
            // the count below.
            IEnumerable<TenantJobsInfo> response = await _tenantJobsService.GetsAsync(queryOptions, ct);
            if (response != null && response.Any())
            {
                foreach (var tenantJob in response)
                {
                    tenantJobs.Add(new TenantJobsDto(tenantJob));
                }
            }
            totalCount = await _tenantJobsService.CountAsync(queryOptions, ct);

            return Ok(new PageResult<TenantJobsDto>(
                      tenantJobs,
                      null,
                      totalCount));
        }

        /// <summary>
        /// Do not remove comment line for attribute : BrabefenAuthorizationAttribute
        /// </summary>
        [ODataRoute("TenantJobs/CAService.GetPendingJobs")]
        [BrabefenAuthorizationAttribute("1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58")]
        [ODataErrorFilter("Unable to retrieve pending jobs.")]
        [HttpGet]
        public async Task<IHttpActionResult> GetPendingJobs(ODataQueryOptions<TenantJobsDto> options, CancellationToken ct)
        {
            int totalCount = 0;
            List<TenantJobsDto> tenantJobs = new List<TenantJobsDto>();
            IQueryOptions queryOptions = options.GetQueryOptions();
            List<Tuple<string, string, FilterOption>> searchCriteria = new List<Tuple<string, string, FilterOption>>();
            // The criterion requires PendingFilesCount to equal "0". The value is passed as a
            // string together with an Equal operator.
            Tuple<string, string, FilterOption> jobStatus = new Tuple<string, string, FilterOption>("PendingFilesCount", "0", FilterOption.Equal);
            searchCriteria.Add(jobStatus);
            // AddFilterCriteria combines the fixed criterion with the client's options, and the
            // result replaces queryOptions. The fetch and the count that follow both use the
            // combined filter.
            queryOptions = ResultServiceHelper.AddFilterCriteria(searchCriteria, queryOptions);
            IEnumerable<TenantJobsInfo> response = await _tenantJobsService.GetsAsync(queryOptions, ct);
            if (response != null && response.Any())
            {
                foreach (var tenantJob in response)
                {
                    tenantJobs.Add(new TenantJobsDto(tenantJob));
                }
            }
            totalCount = await _tenantJobsService.CountAsync(queryOptions, ct);

            return Ok(new PageResult<TenantJobsDto>(
                      tenantJobs,
                      null,
                      totalCount));
        }

        /// <summary>
        /// Get tenant wise jobs
        /// </summary>
        /// <param name="options"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        [ODataRoute("TenantJobs/CAService.GetTenantWiseJobs")]
        [BrabefenAuthorizationAttribute("1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58")]
        [ODataErrorFilter("Unable to retrieve jobs.")]
        [HttpGet]
        public async Task<IHttpActionResult> GetTenantWiseJobs(ODataQueryOptions<TenantwiseJobsDto> options, CancellationToken ct)
        {
            int numberOfPages = 0;
            List<TenantwiseJobsDto> tenantJobs = new List<TenantwiseJobsDto>();
            IQueryOptions queryOptions = options.GetQueryOptions();
            // A value of 0 from the MaxPageSize setting falls back to 1000.
            int maxSize = SettingHelper.GetSettingValue("MaxPageSize").ConvertToInt32();
            maxSize = (maxSize == 0) ? 1000 : maxSize;
            // Top is clamped. Example: with max 1000, a client $top of 5000 or an absent $top (0)
            // becomes 1000, while $top=50 stays 50.
            if (queryOptions.Top > maxSize || queryOptions.Top == 0)
            {
                queryOptions.Top = maxSize;
            }
            IEnumerable<TenantwiseJobInfo> response = await _tenantwiseJobService.GetsAsync(queryOptions, ct);
            if (response != null && response.Any())
            {
                foreach (var tenantJob in response)
                {
                    tenantJobs.Add(new TenantwiseJobsDto(tenantJob));
                }
            }
            int totalCount = await _tenantwiseJobService.CountAsync(queryOptions, ct);
            // The cast to double keeps the fraction so Ceiling can round up. Example: 2501 rows
            // with Top 1000 gives 2.501, which becomes 3 pages.
            double totalCountFraction = (double)totalCount / queryOptions.Top;
            numberOfPages = (int)Math.Ceiling(totalCountFraction);

            // The PageResult count slot carries the number of pages here, not the number of rows
            // as in the other actions.
            return Ok(new PageResult<TenantwiseJobsDto>(
                      tenantJobs,
                      null,
                      numberOfPages));
        }

        /// <summary>
        /// Suspend/Full Resume job for Pause/Stopped job
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        [ODataRoute("TenantJobs/CAService.PostSuspendResume")]
        [BrabefenAuthorizationAttribute("1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58")]
        [ODataErrorFilter("Unable to suspend/resume job.")]
        [HttpPost]
        public async Task<IHttpActionResult> PostSuspendResume(ODataActionParameters parameters)
        {
            if (parameters == null)
                return new ForbiddenActionResult(Request, "Request Content is invalid.");
       
            // Indexing ODataActionParameters, a dictionary, throws KeyNotFoundException when JobId
            // or Status is absent from the body.
            Guid jobId = parameters["JobId"].ConvertToGuid();
            // Enum.Parse matches the Status text against JobState member names or numeric strings
            // and throws ArgumentException when nothing matches.
            var updatedStatus = (JobState)Enum.Parse(typeof(JobState), parameters["Status"].ConvertToString());

            // Only Suspend and Resume are forwarded, as their integer values. Any other parsed
            // state gets 400 (BadRequest) and changes nothing.
            if (updatedStatus == JobState.Suspend || updatedStatus == JobState.Resume)
            {
                new SupportJobService().UpdateSupendResumeJobs(jobId, (int)updatedStatus);
            }
            else
            {
                return BadRequest("Only support paused and resumed jobs");
            }
            
            return Ok();
        }

        /// <summary>
        /// Inserts a record in Jobs and RetentionPolicyJobDetails tables for a Tenant/Group.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        [ODataRoute("TenantJobs/CAService.JobSubmit")]
        [BrabefenAuthorizationAttribute("1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58")]
        [HttpPost]
        [ODataErrorFilter("Error while submitting job.")]
        public async Task<IHttpActionResult> Post(ODataActionParameters parameters)
        {
            if (parameters == null)
                return new ForbiddenActionResult(Request, "Request Content is invalid.");

            // The job name is read from the parameter named tenantJobId. A null or empty value is
            // refused with 403 before anything is inserted.
            string jobName = parameters["tenantJobId"].ConvertToString(); 
            if (string.IsNullOrEmpty(jobName))
            {
                return Content(HttpStatusCode.Forbidden, "Invalid job name provided.");
            }

            // The job is created for the caller's current tenant with type ManualAndAutomatic as
            // an int. The Guid returned by InsertJob is logged at debug level and sent back in the
            // 200 response.
            Guid JobId = new JobsData().InsertJob(_userContext.CurrentTenant, ((int)AnalysisJobType.ManualAndAutomatic).ConvertToInt32(), jobName);
            Logger.Instance.Debug($"Job with JobId : {JobId} is inserted into WS-Jobs table");

            return Ok(JobId);
        }
    }
}
