/*
 * Serves OData reads of search terms. Get returns the tenant's saved terms as SubQuestion DTOs.
 * GetSearchTerms takes one term by title and returns a page of matching FileResult rows with a
 * total count. It turns $skip and $top into skip/take values, resolves the title to its
 * SubQuestionId, and then asks SearchTermsService for the page and, in a separate call, for the
 * count. Failures are logged and rethrown with status 500, except that HTTP errors in
 * GetSearchTerms pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Portal.Helper;
using SubQuestion = Brabefen.ContentAnalysis.Common.ViewModels.SubQuestionDto;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class SearchTermsODataController : ODataController
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;

        public SearchTermsODataController(ICoreServiceFactory factory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        /// <summary>
        /// Method to return search terms data.
        /// </summary>
        [ODataRoute("SearchTermsOData({key})")]
        [ResponseType(typeof(List<FileResult>))]
        [HttpGet]
        public IHttpActionResult GetSearchTerms([FromODataUri] string key, ODataQueryOptions<FileResult> options)
        {
            string searchTerm = key;
            // If options is null both stay 0 and are passed on as they are; only the options
            // branch turns take into Int32.MaxValue.
            int skip = 0;
            int take = 0;
            if (options != null)
            {
                skip = (options.Skip != null) ? options.Skip.Value : 0;
                // A missing $top means no limit, and $top=0 is also read as no limit. Example:
                // $skip=20&$top=10 gives skip 20 and take 10, while $top=0 gives take
                // Int32.MaxValue.
                take = (options.Top != null) ? options.Top.Value : Int32.MaxValue;
                if (take == 0)
                {
                    take = Int32.MaxValue;
                }
            }

            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                // With no context or an empty user name, no return is reached inside the try, and
                // the empty page with count 0 at the end is returned.
                if (userContext != null && !string.IsNullOrEmpty(userContext.UserName))
                {
                    string token = userContext.CurrentTenant;
                    string userName = userContext.UserName;
                    SearchTermsService searchTermsService = new SearchTermsService();
                    SubQuestionsInfo searchTermObj = Generic.GetTenantSearchTerms(userContext, false)
                        .FirstOrDefault(x => x.Title.Equals(searchTerm));
                    if (searchTermObj == null)
                    {
                        throw "Data Not Found".AsODataException(new Exception("Data Not Found"), HttpStatusCode.NotAcceptable);
                    }
                    // The page is fetched by SubQuestionId, but the count is fetched by the raw
                    // title string, so the two calls look the term up by different fields.
                    List<FileResult> searchTerms = searchTermsService.GetSearchTerms(token, searchTermObj.SubQuestionId, userName, skip, take);
                    int searchTermsInfo = searchTermsService.GetSearchTermsFilesCountForPaging(token, searchTerm, userName);

                    // The next-page link is null, and the count is the total from the separate
                    // call, so the client sees the full total alongside a single page.
                    PageResult<FileResult> pageResult = new PageResult<FileResult>(searchTerms, null, searchTermsInfo);
                    return Ok(pageResult);
                }
            }
            catch (HttpResponseException hre)
            {
                Logger.Instance.Error(hre);
                _logger.TraceError(hre);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                // Unlike the HTTP handler, this one does not trace to _logger.
                throw "An error occured while retrieving data".AsODataException(ex, HttpStatusCode.InternalServerError);
            }
            return Ok(new PageResult<FileResult>(new List<FileResult>(), null, 0));
        }

        /// <summary>
        /// Method to return all saved search terms.
        /// </summary>
        [ResponseType(typeof(List<SubQuestion>))]
        [HttpGet]
        public IQueryable<SubQuestion> Get()
        {
            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                List<SubQuestion> searchTerms = new List<SubQuestion>();
                List<SubQuestionsInfo> searchTermsInfo = Generic.GetTenantSearchTerms(userContext);
                // Converts each term in the order returned; an empty tenant list gives an empty
                // query.
                using (List<SubQuestionsInfo>.Enumerator iter = searchTermsInfo.GetEnumerator())
                {
                    while (iter.MoveNext())
                    {
                        searchTerms.Add(ConvertSearchTermInfoToDto(iter.Current));
                    }
                }
                return searchTerms.AsQueryable();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                // Status 500 with an empty message; the cause is logged and passed along as the
                // exception argument.
                throw string.Empty.AsODataException(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Method to convert SubQuestionsInfo to SubQuestion.
        /// </summary>
        private SubQuestion ConvertSearchTermInfoToDto(SubQuestionsInfo searchTermInfo)
        {
            // Also copies Visibility, which the term mapping in SearchTermRegexController does not
            // carry.
            return new SubQuestion
            {
                SubQuestionId = searchTermInfo.SubQuestionId,
                Title = searchTermInfo.Title,
                Description = searchTermInfo.SubQuestionDesc,
                Visibility = searchTermInfo.Visibility
            };
        }
    }
}
