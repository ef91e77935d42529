/*
 * Returns per-tag results to the caller over OData: a paged, filterable list of results for one
 * tag, and a detail report for one tag. Each action first passes the tag id and user context to
 * Helper.TagHelper.CheckTag. The paged action also checks the license before building a query. Its
 * query is built from the caller's OData options plus fixed TagId and UserName criteria, and it is
 * run twice: once for the page and once for the total count. Results are scoped to the current
 * tenant and user name.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.ViewModels;
using Brabefen.ContentAnalysis.CloudHelper;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.OData.Utilities;
using System.Linq;
using Brabefen.Cloud.Core.OData;
using System;
using System.Net;
using Brabefen.ContentAnalysis.Common.Mapper;
using Logger = Brabefen.ContentAnalysis.Utility.Logger;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.Common.Models;
using Brabefen.ContentAnalysis.Common.Entities;

namespace ResultsService.Controllers
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Sonar Bug", "S3216:\"ConfigureAwait(false)\" should be used", Justification = "Cannot use ConfigureAwait in controller method ", Scope = "type", Target = "~T:ResultsService.Controllers.TagResultController")]
    public class TagResultController : ODataController
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ICrudService<TagResultInfo> _tagReportService;
        private readonly IUserContextProvider _userContext;
        /// <summary>
        /// All three dependencies are injected; the user context is held for the lifetime of the
        /// controller rather than fetched per call.
        /// </summary>
        public TagResultController(ICoreServiceFactory factory, ICrudService<TagResultInfo> tagReportService, IUserContextProvider userContext)
        {
            _factory = factory;
            _tagReportService = tagReportService;
            _userContext = userContext;
        }

        [ODataRoute("TagResult({key})")]
        [ODataErrorFilter("Unable to retrieve Tag Result information.")]
        [HttpGet]
        public async Task<IHttpActionResult> GetTagResultInfo([FromODataUri] int key, ODataQueryOptions<TagResultDto> options, System.Threading.CancellationToken ct)
        {
            // CheckTag runs before the license check, so its outcome takes precedence over a
            // license failure.
            Helper.TagHelper.CheckTag(key, _userContext);
            // When the license check fails, the action returns 403 with a message and no query is
            // run.
            bool isValid = await LicenseHelper.ValidateLicense(_factory).ConfigureAwait(false);
            if (!isValid)
            {
                return new ForbiddenActionResult(Request, "Client Access Licenses exceeded.");
            }
            // The caller's $filter, paging and ordering are converted into the service's query
            // options, and then two criteria are added.
            IQueryOptions queryOptions = ODataHelper.GetQueryOptions(options);
            var criterias = new Dictionary<string, string>()
                {
                    { "TagId", key.ConvertToString() },
                    {"UserName", _userContext.UserName}
                };

            // TagId and UserName are added on the server, so a client cannot widen the query
            // beyond its own results for this tag.
            queryOptions = ResultServiceHelper.AddFilterCriteria(criterias, queryOptions);
            var fileData = await _tagReportService.GetsAsync(queryOptions, ct);
            var totalCount = 0;
            var files = new List<TagResultDto>();
            if (fileData != null && fileData.Any())
            {
                foreach (var file in fileData)
                {
                    files.Add(new TagResultDto(file));
                }
            }
            // The count uses the same criteria as the page, so totalCount covers every matching
            // row, not just the rows returned.
            totalCount = await _tagReportService.CountAsync(queryOptions, ct);
            // The next-page link is null, so clients page using the total count.
            return Ok(new PageResult<TagResultDto>(files.AsEnumerable(), null, totalCount));
        }

        [ODataRoute("TagResult/CAService.TagReportDetail(id={tagId})")]
        [ODataErrorFilter("Unable to retrieve Tag Report Data.")]
        [HttpGet]
        public IHttpActionResult TagReportDetail([FromODataUri] int tagId)
        {
            Helper.TagHelper.CheckTag(tagId, _userContext);
            var tagData = new TagData();

            // The tag must belong to the current tenant; an id outside the tenant's tags is
            // rejected with NotAcceptable.
            TagInfo tagInfo = tagData.GetTenantTags(_userContext.CurrentTenant).FirstOrDefault(x => x.TagId == tagId);
            if (tagInfo == null)
            {
                ResponseHelper.ThrowError("Data Not Found", new Exception("Data Not Found"), System.Net.HttpStatusCode.NotAcceptable);
            }
            // The detail is read for this tenant, tag and user, and then mapped to its DTO.
            var data = tagData.GetTagResultDetail(_userContext.CurrentTenant, tagId, _userContext.UserName);
            return Ok(TagMapper.ConvertToDto(data));
        }

    }
}
