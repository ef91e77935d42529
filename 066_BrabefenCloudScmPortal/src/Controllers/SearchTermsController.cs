/*
 * Exposes attribute-routed Web API endpoints under api/v1.0/SearchTerms. They return a search
 * term's report summary, the regex matches and content types of a file, and add a search term. The
 * report endpoint looks the term up by exact title among the tenant's terms and then asks
 * SearchTermsService for the summary by its id. The file endpoints pass the file id and the
 * current tenant straight to SearchTermsService. AddSearchTerm checks the new title against the
 * terms the caller can see, saves the term, writes an audit entry that holds the saved term as
 * JSON, and returns the new id.
 */
using System;
using System.Collections.Generic;
using Microsoft.Practices.Unity.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Interception.Unity;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Portal.Helper;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.CloudHelper;
using Newtonsoft.Json;
using Brabefen.Cloud.Audit;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class SearchTermsController : ApiController
    {
        /// <summary>
        /// Built once in the constructor from the core and audit factories; AddSearchTerm writes
        /// through it only after a successful save.
        /// </summary>
        private readonly IAuditServiceClient _auditClient;
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;


        public SearchTermsController(ICoreServiceFactory factory, IAuditServiceFactory auditFactory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
            _auditClient = CloudCoreHelper.GetAuditClient(_factory, auditFactory);
        }

        /// <summary>
        /// Method to return search term report summary.
        /// </summary>
        [HttpGet]
        [Route("api/v1.0/SearchTerms/Report/{searchTerm}")]
        public SearchTermsInfo GetSearchTermsReport(string searchTerm)
        {
            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                string token = userContext.CurrentTenant;
                string userName = userContext.UserName;
                SearchTermsService searchTermsService = new SearchTermsService();
                // The title must match exactly, case included; if several terms share the title,
                // the first one wins.
                SubQuestionsInfo searchTermObj = Generic.GetTenantSearchTerms(userContext, false)
                    .FirstOrDefault(x => x.Title.Equals(searchTerm));
                // An unknown title is reported with status NotAcceptable (406), not NotFound.
                if (searchTermObj == null)
                {
                    throw "Data Not Found".AsODataException(new Exception("Data Not Found"), HttpStatusCode.NotAcceptable);
                }
                return searchTermsService.GetSearchTermsSummary(token, searchTermObj.SubQuestionId, userName);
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
                _logger.TraceError(ex);
                // Other failures get a fixed message with status 500, unlike the content-type
                // endpoint, which reports ex.Message.
                throw "An error occured while retrieving data".AsODataException(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Method to return search term regex matches.
        /// </summary>
        [HttpGet]
        [Route("api/v1.0/SearchTerms/Regex/{fileId}")]
        public List<RegexMatchInfo> GetSearchTermsRegexDetail(int fileId)
        {
            // There is no try/catch or logging here, so any exception from the service reaches Web
            // API's default handling unlogged.
            SearchTermsService searchTermsService = new SearchTermsService();
            return searchTermsService.GetSearchTermsRegexDetail(fileId, _factory.GetUserContextProvider().CurrentTenant);
        }

        /// <summary>
        /// Method to return content types of searchedterm in particular filter.
        /// </summary>
        [HttpGet]
        [Route("api/v1.0/SearchTerms/ContentType/{fileId}")]
        public IHttpActionResult GetSearchTermsContentTypes(int fileId)
        {
            try
            {
                SearchTermsService searchTermsService = new SearchTermsService();
                // The tenant comes from the caller's context, not from the request.
                List<string> contentTypes = searchTermsService.GetFileContentTypes(fileId, _factory.GetUserContextProvider().CurrentTenant);
                return Ok(contentTypes);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                // HttpResponseException is not caught separately here, so one thrown inside the
                // try is also rewrapped with status 500.
                throw ex.Message.AsODataException(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// This endpoint is deprecated because it moved to result service.
        /// </summary>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [HttpPost]
        [Route("api/v1.0/SearchTerms/Add")]

        public IHttpActionResult AddSearchTerm(SubQuestionsInfo searchTermInfo)
        {
            IUserContextProvider userContext = _factory.GetUserContextProvider();
            // CreatedBy is overwritten with the caller's name, whatever value the client sent.
            searchTermInfo.CreatedBy = userContext.UserName;
            // Holds the duplicate message in case that exception reaches the generic handler. On
            // every other path it stays empty, and the handler falls back to ex.Message.
            string errRespMsg = string.Empty;
            QuestionsManager questionsManager = new QuestionsManager();
            SearchTermsService searchTermsService = new SearchTermsService();
            try
            {
                // Users without an admin role are checked only against the list that
                // ProfileHelper.FilterSearchTerms narrows for their user name, so titles outside
                // that list do not count as duplicates for them.
                List<SubQuestionsInfo> subQuestions = questionsManager.GetTenantSubQuestions(userContext.CurrentTenant);
                if (!userContext.IsUserInRole(Constants.SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    subQuestions = ProfileHelper.FilterSearchTerms(subQuestions, userContext.UserName);
                }
                // A duplicate title is refused with NotAcceptable before anything is saved.
                if (searchTermsService.CheckDuplicateSubQuestion(searchTermInfo.Title, subQuestions))
                {
                    errRespMsg = string.Format("Duplicate search term '{0}' found. Please create with different title.", searchTermInfo.Title);
                    throw errRespMsg.AsODataException(new Exception(errRespMsg), HttpStatusCode.NotAcceptable);
                }

                int searchTermId = searchTermsService.AddTenantSearchTerm(searchTermInfo, userContext.CurrentTenant);
                // The new id is copied onto the input so the audit JSON below records it.
                searchTermInfo.SubQuestionId = searchTermId;

                Dictionary<string, string> auditFacts = new Dictionary<string, string>();
                auditFacts.Add("SearchTerm", JsonConvert.SerializeObject(searchTermInfo));
                // The audit entry is written after the save. If writing it throws, the term stays
                // saved but the caller still gets a 500.
                CloudCoreHelper.WriteAuditEntry(_auditClient, auditFacts, _factory, "SearchTerm", "SearchTerm", "Added", WellKnownAuditId.SearchTermAdded);
                return Ok(searchTermId);
            }
            catch (HttpResponseException hre)
            {
                Logger.Instance.Error(hre);
                // This handler logs only to Logger.Instance; it does not call _logger.TraceError.
                throw;
            }
            catch (Exception ex)
            {
                if (string.IsNullOrEmpty(errRespMsg))
                    errRespMsg = ex.Message;
                Logger.Instance.Error(ex);
                // Status 500 carries either the stored duplicate message or the exception's own
                // message.
                throw errRespMsg.AsODataException(ex, HttpStatusCode.InternalServerError);
            }
        }
    }
}
