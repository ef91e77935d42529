/*
 * Serves the results of one tenant job as an OData page. It first checks the license, then adds
 * the caller's user name and the job key as filter criteria to the client's query options. It
 * fetches the matching file results and their total count from the tenant files service and wraps
 * both in a PageResult. Both service calls use the same filtered options, so the list and the
 * count describe the same set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.OData;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Query;
using Brabefen.Cloud.Core.OData;
using Brabefen.Cloud.Core.OData.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.DataContract;
using Brabefen.ContentAnalysis.Common.Models;

namespace ResultsService.Controllers
{
    [SuppressMessage("Sonar Bug", "S3216:\"ConfigureAwait(false)\" should be used",
        Justification = "Cannot use ConfigureAwait in controller method ", Scope = "type",
        Target = "~T:ResultsService.Controllers.ResultsODataController")]
    public class ResultsODataController : ODataController
    {
        private readonly ITenantFilesService _tenantFilesService;
        private readonly IUserContextProvider _userContext;
        private readonly ICoreServiceFactory _factory;

        public ResultsODataController(ICoreServiceFactory factory, ITenantFilesService tenantFilesService, IUserContextProvider userContext)
        {
            _factory = factory;
            _tenantFilesService = tenantFilesService;
            _userContext = userContext;
        }

        [ODataRoute("ResultsOData({key})")]
        [ODataErrorFilterAttribute("Unable to retrieve Files Result.")]
        [HttpGet]
        public async Task<IHttpActionResult> GetJobResultInfo([FromODataUri] string key, ODataQueryOptions<AnalysisJobDetailDto> options, CancellationToken ct)
        {
            // A failed license check returns 403 before any query runs, so no result data is read
            // for that request.
            if (!await LicenseHelper.ValidateLicense(_factory).ConfigureAwait(false))
            {
                return new ForbiddenActionResult(Request, "Client Access Licenses exceeded.");
            }

            IQueryOptions queryOptions = ODataHelper.GetQueryOptions(options);

            var vTempCriteria = new Dictionary<string, string>
            {
                {"UserName", _userContext.UserName},
                {"TenantJobID", key}
            };

            // For key "42" the criteria are UserName set to the caller's name and TenantJobID set
            // to "42". The helper's result replaces queryOptions, and both service calls below use
            // that replaced value.
            queryOptions = ResultServiceHelper.AddFilterCriteria(vTempCriteria, queryOptions);
            var totalCount = 0;
            var jobs = new List<AnalysisJobDetailDto>();
            var contents = await _tenantFilesService.GetFilesResultAsync(queryOptions, ct);
            // A null or empty result leaves jobs empty, yet the count call below still runs.
            if (contents != null && contents.Any())
            {
                foreach (var content in contents)
                {
                    jobs.Add(new AnalysisJobDetailDto(content));
                }
            }
            totalCount = await _tenantFilesService.FilesResultCountAsync(queryOptions, ct);

            // No next-page link is given; the total count alone tells the client how many rows
            // match.
            var pageResult = new PageResult<AnalysisJobDetailDto>(jobs, null, totalCount);

            return Ok(pageResult);
        }
    }
}
