/*
 * Exposes an OData GET that returns retention details for one file by numeric ID. The request's
 * OData query options are rebuilt against the FileRetentionDto model and passed, together with the
 * ID and the cancellation token, to the injected retention service. A found result is wrapped in a
 * FileRetentionDto.
 */
using Brabefen.Cloud.Core.OData;
using Brabefen.Cloud.Core.OData.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.WebApi;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.ViewModels;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;

namespace ResultsService.Controllers
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Sonar Bug", "S3216:\"ConfigureAwait(false)\" should be used", Justification = "Cannot use ConfigureAwait in controller method ", Scope = "type", Target = "~T:ResultsService.Controllers.RetentionController")]
    public class RetentionController : ODataController
    {
        private readonly IRetentionService<Brabefen.ContentAnalysis.Common.Models.FileRetentionViewInfo> _retentionService;
        private readonly ITraceEventProvider _logger;

        public RetentionController(ITraceManager traceManager, IRetentionService<Brabefen.ContentAnalysis.Common.Models.FileRetentionViewInfo> retentionService)
        {
            _retentionService = retentionService;
            _logger = traceManager.WebAppComponent;
        }

        [HttpGet]
        [ODataRoute("Retention({fileId})")]
        [ResponseType(typeof(Task<IHttpActionResult>))]
        [ValidateModel]
        [ODataErrorFilter("Unable to get Retention Information")]
        public async Task<IHttpActionResult> GetRetentionInfoAsync([FromODataUri]int fileId, CancellationToken ct)
        {
            // Zero and negative IDs are rejected here, before any query options are built or the
            // service is called.
            Guard.ArgumentNotZeroOrNegativeValue(fileId, nameof(fileId));

            var properties = Request.ODataProperties();
            // Query options are typed on FileRetentionDto using the request's EDM model and OData
            // path, then ODataHelper converts them into the form the service takes.
            var queryOptions = ODataHelper.GetQueryOptions(new ODataQueryOptions<FileRetentionDto>(new ODataQueryContext(Request.GetModel(), typeof(FileRetentionDto), properties.Path), Request));

            var fileRetentionInfo = await _retentionService.GetAsync(fileId, queryOptions, ct);
            // A null result means the file was not found; it is traced as a warning and answered
            // with 400 rather than 404.
            if (fileRetentionInfo == null)
            {
                _logger.TraceWarning($"File '{fileId}' doesn’t exist");
                return BadRequest("File doesn’t exist");
            }
            var fileRetentionDto = new FileRetentionDto(fileRetentionInfo);
            return Ok(fileRetentionDto);
        }
    }
}
