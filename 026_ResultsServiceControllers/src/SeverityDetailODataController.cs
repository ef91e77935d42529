/*
 * Returns, as an OData page, the severity detail records for one score level and the calling user.
 * It first checks the license, then adds the key and the user name as filter criteria to the
 * client's query options. The same options feed both the record fetch and the count from the CRUD
 * service. Each record's end date is passed through ConvertToNullableUtcDateTime before the record
 * is mapped to a SeverityDetailDto.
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
using Brabefen.ContentAnalysis.Utility;

namespace ResultsService.Controllers
{
    [SuppressMessage("Sonar Bug", "S3216:\"ConfigureAwait(false)\" should be used",
        Justification = "Cannot use ConfigureAwait in controller method ", Scope = "type",
        Target = "~T:ResultsService.Controllers.SeverityDetailODataController")]
    public class SeverityDetailODataController : ODataController
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ICrudService<SeverityDetailInfo> _severityReportService;
        private readonly IUserContextProvider _userContext;

        public SeverityDetailODataController(ICoreServiceFactory factory,
            ICrudService<SeverityDetailInfo> severityReportService, IUserContextProvider userContext)
        {
            _factory = factory;
            _severityReportService = severityReportService;
            _userContext = userContext;
        }

        [ODataRoute("SeverityDetailOData({key})")]
        [ODataErrorFilterAttribute("Unable to retrieve Severity information.")]
        [HttpGet]
        public async Task<IHttpActionResult> GetSeverityDetailInfo([FromODataUri] string key, ODataQueryOptions<SeverityDetailDto> options, CancellationToken ct)
        {
            // A failed license check returns 403 before any record is read.
            if (!await LicenseHelper.ValidateLicense(_factory).ConfigureAwait(false))
            {
                return new ForbiddenActionResult(Request, "Client Access Licenses exceeded.");
            }

            IQueryOptions queryOptions = ODataHelper.GetQueryOptions(options);

            var vTempCriteria = new Dictionary<string, string>
            {
                {"ScoreLevel", key},
                {"UserName", _userContext.UserName}
            };

            // For key "3" the criteria are ScoreLevel "3" and UserName set to the caller. The key
            // is passed on as text and is not parsed here.
            queryOptions = ResultServiceHelper.AddFilterCriteria(vTempCriteria, queryOptions);
            IEnumerable<SeverityDetailInfo> severities = await _severityReportService.GetsAsync(queryOptions, ct);

            // The count runs whether or not any records came back, so an empty page can still
            // report a nonzero total.
            var totalCount = await _severityReportService.CountAsync(queryOptions, ct);
            var files = new List<SeverityDetailDto>();
            if (severities != null && severities.Any())
            {
                foreach (SeverityDetailInfo file in severities)
                {
                    // The converted date is written back onto the entity itself before the DTO is
                    // built from it.
                    file.EndDate = file.EndDate.ConvertToNullableUtcDateTime();
                    files.Add(new SeverityDetailDto(file));
                }
            }

            var pageResult = new PageResult<SeverityDetailDto>(files, null, totalCount);

            return Ok(pageResult);
        }
    }
}
