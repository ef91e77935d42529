/*
 * Serves the TenantFiles OData query. The client's query options are converted once into
 * IQueryOptions and passed to ITenantFilesService for both the page of rows and the total count,
 * and the result comes back as a PageResult of TenantFilesDto.
 */
using Brabefen.Cloud.Core.OData;
using Brabefen.Cloud.Core.OData.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.WebApi;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;

namespace ResultsService.Controllers
{
    [SuppressMessage("Sonar Bug", "S3216:\"ConfigureAwait(false)\" should be used", Justification = "Cannot use ConfigureAwait in controller method ", Scope = "type", Target = "~T:ResultsService.Controllers.TenantFilesController")]
    public class TenantFilesController : ODataController
    {
        private readonly ITenantFilesService _tenantFilesService;
        public TenantFilesController(ITenantFilesService tenantFilesService)
        {
            _tenantFilesService = tenantFilesService;
        }
        /// <summary>
        /// Do not remove comment line for attribute : BrabefenAuthorizationAttribute
        /// </summary>
        [BrabefenAuthorizationAttribute("1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58")]
        [ODataErrorFilter("Unable to retrieve Tenant Files.")]
        [ODataRoute("TenantFiles")]
        [HttpGet]
        public async Task<IHttpActionResult> GetTenantFiles(ODataQueryOptions<TenantFilesDto> options, CancellationToken ct)
        {
            int totalCount = 0;
            List<TenantFilesDto > tenantFiles = new List<TenantFilesDto>();
            IQueryOptions queryOptions = options.GetQueryOptions();
            // The converted options are passed to the service unchanged, so paging and filtering
            // are done by the service, not in this controller.
            IEnumerable<Brabefen.ContentAnalysis.Common.Models.TenantFilesInfo> response = await _tenantFilesService.GetsAsync(queryOptions, ct);
            // A null or empty response leaves the list empty and still returns a page with the
            // count.
            if (response != null && response.Any())
            {
                foreach (var tenantFile in response)
                {
                    tenantFiles.Add(new TenantFilesDto(tenantFile));
                }
            }
            // The count uses the same options as the fetch, so it reflects the client's filter.
            totalCount = await _tenantFilesService.CountAsync(queryOptions, ct);

            // No next-page link is supplied. The client pages by $skip/$top against the count.
            return Ok(new PageResult<TenantFilesDto>(
                      tenantFiles,
                      null,
                      totalCount));
        }
    }
}
