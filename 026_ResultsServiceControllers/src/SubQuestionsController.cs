/*
 * Serves a tenant's search terms (sub-questions) through OData: listing them, listing the shared
 * default set, reading one, renaming or redescribing one, and deleting one. Single-item reads,
 * updates and deletes require the caller to be in the tenant admin or SCM admin role. All tenant
 * lookups go through GetTenantSearchTerms, and GetSearchTerm strips the " (Private)" title suffix
 * before the item is returned or audited. Data-layer objects are mapped to and from SubQuestionDto
 * by the two Convert helpers. Errors are logged, and any HttpResponseException is rethrown
 * unchanged; most other exceptions are wrapped as OData errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Net;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Brabefen.Cloud.Core;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.ViewModels;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;
using Logger = Brabefen.ContentAnalysis.Utility.Logger;
using Brabefen.Cloud.Core.Server.WebApi;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.ContentAnalysis.Common.Entities;

namespace ResultsService.Controllers
{
    public class SubQuestionsController : ODataController
    {

        private readonly ICoreServiceFactory _factory;
        /// <summary>
        /// Trace provider for the "WebAppComponent" source, created once per controller from the
        /// injected factory.
        /// </summary>
        private readonly ITraceEventProvider _logger;
        private readonly IAuditService _auditService;

        public SubQuestionsController(ICoreServiceFactory factory, IAuditService auditService)
        {
            _factory = factory;
            _auditService = auditService;
            // The factory must be non-null here, because the trace provider is taken from it
            // during construction.
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        /// <summary>
        /// EnableQuery applies the caller's OData query options ($filter, $orderby and so on) to
        /// the in-memory list returned below.
        /// </summary>
        [EnableQuery]
        public IQueryable<SubQuestionDto> GetSubQuestions()
        {
            try
            {
                var userContext = _factory.GetUserContextProvider();

                // Search terms are scoped by the current user context, so each tenant sees only
                // its own list.
                var result = GetTenantSearchTerms(userContext);
                return result.AsQueryable();
            }
            catch (Exception exe)
            {

                Logger.Instance.Error(exe);
                throw WebErrorHandling.AsODataException(exe.Message, exe, HttpStatusCode.InternalServerError);
            }
        }
        /// <summary>
        /// Bound function that lists the default search terms, which do not depend on the caller's
        /// tenant.
        /// </summary>
        [ODataRoute("SubQuestions/CAService.GetDefaultSearchterms")]
        [BrabefenAuthorization(new[] { "1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58", "1E52EDB5-4F0E-49C7-AE65-6D7BAF87628C" })]
        [EnableQuery]
        public IQueryable<SubQuestionDto> GetDefaultSubQuestions()
        {
            var subQuestions = new List<SubQuestionDto>();

            try
            {
                // A null list is treated as "nothing to return" and reported as NoContent; an
                // empty list simply yields an empty result.
                var tagList = new QuestionsData().GetDefaultSubQuestionsList();

                if (tagList != null)
                    foreach (var subQuestionsInfo in tagList)
                    {
                        subQuestions.Add(ConvertSubQuestionInfoToDto(subQuestionsInfo));
                    }
                else
                    ResponseHelper.ThrowError("No Default search term found", HttpStatusCode.NoContent);
            }
            catch (HttpResponseException exe)
            {
                Logger.Instance.Error(exe);
                _logger.TraceError(exe);
                throw;
            }
            catch (Exception exe)
            {
                Logger.Instance.Error(exe);
                _logger.TraceError(exe);
                // Any other failure is reported with a generic retrieval message that wraps the
                // original exception.
                ResponseHelper.ThrowError("Unable to retrieve default Search Terms", exe);
            }
            return subQuestions.AsQueryable();
        }

        /// <summary>
        /// Returns one search term by id, looked up only within the caller's tenant list.
        /// </summary>
        [EnableQuery]
        public SingleResult<SubQuestionDto> Get([FromODataUri] int key)
        {
            var userContext = _factory.GetUserContextProvider();
            // Stays empty unless a permission or not-found check sets it, so an unexpected failure
            // is reported with an empty message.
            var strErrMsg = string.Empty;
            try
            {
                //Check permission
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    strErrMsg = "Permission not granted.";
                    throw WebErrorHandling.AsODataException(strErrMsg, new Exception(strErrMsg), HttpStatusCode.Forbidden);
                }
                // A key belonging to another tenant is not in the tenant list, so it is reported
                // as not found rather than forbidden.
                var searchTerm = GetSearchTerm(userContext, key);

                if (searchTerm == null)
                {
                    strErrMsg = "Not found.";
                    throw WebErrorHandling.AsODataException(strErrMsg, new Exception(strErrMsg), HttpStatusCode.NotFound);
                }
                return new SingleResult<SubQuestionDto>(
                    new List<SubQuestionDto>() { searchTerm }.AsQueryable());
            }
            catch (HttpResponseException exe)
            {
                Logger.Instance.Error(exe);
                _logger.TraceError(exe);
                throw;
            }
            catch (Exception exe)
            {
                Logger.Instance.Error(exe);
                _logger.TraceError(exe);
                throw WebErrorHandling.AsODataException(strErrMsg, exe, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Update SubQuestion information/terms to metadata in database.
        /// </summary>
        /// <param name="key">SearchTermId</param>
        /// <param name="patch">changed search term values</param>
        /// <returns></returns>
        [System.Web.Http.HttpPut]
        public IHttpActionResult Put([FromODataUri] int key, Delta<SubQuestionDto> patch)
        {
            // Updates the title, description and visibility of one tenant search term, after the
            // checks below have all passed.
            var errMsg = string.Empty;
            try
            {
                var userContext = _factory.GetUserContextProvider();
                if (!(userContext.IsUserInRole(SystemRoles.TenantAdmins) || userContext.IsUserInRole(AppRoles.ScmAdmin)))
                {
                    var errMessage = "Permission not granted.";
                    throw WebErrorHandling.AsODataException(errMessage, new Exception(errMessage), HttpStatusCode.Forbidden);
                }
                // GetInstance returns the entity behind the delta, where properties the client did
                // not send keep their default values.
                var searchTerm = patch.GetInstance();

                // A request with no changed properties, or with a blank title, is rejected before
                // any data is read.
                if (!patch.GetChangedPropertyNames().Any() || string.IsNullOrWhiteSpace(searchTerm.Title))
                {
                    throw WebErrorHandling.AsODataException("Not valid parameters.", new ArgumentNullException(), HttpStatusCode.BadRequest);
                }
                else
                {

                    // The URL key overrides any id in the body, so the update always targets the
                    // addressed item.
                    searchTerm.SubQuestionId = key;
                    // Default search terms are shared, so an attempt to change one is refused
                    // before the tenant list is loaded.
                    ThorwIfDefaultSearchTerms(key);
                    var searchTermsCollection = new QuestionsData();
                    var allSearchTermsList = searchTermsCollection.GetTenantSubQuestionsList(userContext.CurrentTenant);

                    // Membership in the tenant list confirms the id exists and belongs to this
                    // tenant.
                    if (!allSearchTermsList.Exists(x => x.SubQuestionID == key))
                    {
                        errMsg = string.Format("Could not found the search term with Id {0}", key);
                        throw WebErrorHandling.AsODataException(errMsg, new Exception(errMsg), HttpStatusCode.ExpectationFailed);
                    }
                    // The uniqueness check takes the key so that the term being renamed is not
                    // compared against itself.
                    if (ProfileHelper.IsDuplicateSearchTerm(allSearchTermsList, key, searchTerm.Title))
                    {

                        errMsg = string.Format("SearchTerm name '{0}' is already in-used. Please try different name.", searchTerm.Title);
                        throw WebErrorHandling.AsODataException(errMsg, new Exception(errMsg), HttpStatusCode.ExpectationFailed);
                    }

                    // The whole converted object is written, so description and visibility are
                    // saved from the instance whether or not they were sent.
                    var searchTermInfo = ConvertSubQuestionDtoToInfo(searchTerm);
                    var searchTermData = new SearchTermsData();
                    searchTermsCollection.UpdateSearchTerm(searchTermInfo);
                    // Profiles that reference this search term are refreshed after the update so
                    // they pick up the new values.
                    if (searchTermData.IsProfileSearchTerm(key))
                        new ProfileData().UpdateProfileBySearchTerm(key);

                }

            }
            catch (HttpResponseException exe)
            {
                _logger.TraceError(exe);
                Logger.Instance.Error(exe);
                throw;
            }
            catch (Exception exe)
            {
                _logger.TraceError(exe);
                Logger.Instance.Error(exe);
                throw WebErrorHandling.AsODataException(exe.Message, exe, HttpStatusCode.InternalServerError);
            }
            return Ok();
        }


        /// <summary>
        /// Delete SearchTerm.
        /// </summary>
        /// <param name="key">SearchTermId</param>
        /// <returns></returns>
        [System.Web.Http.HttpDelete]
        public IHttpActionResult Delete([FromODataUri] int key)
        {
            // Deletes one search term, but only if no analysis profile and no tag references it,
            // then writes an audit entry.
            var strErrMsg = string.Empty;
            try
            {
                var userContext = _factory.GetUserContextProvider();

                if (!(userContext.IsUserInRole(SystemRoles.TenantAdmins) ||
                      userContext.IsUserInRole(AppRoles.ScmAdmin)))
                {
                    strErrMsg = "Permission not granted.";
                    throw WebErrorHandling.AsODataException(strErrMsg, new Exception(strErrMsg), HttpStatusCode.Forbidden);
                }

                var searchTermsCollection = new SearchTermsData();

                // Both association checks run before the existence check, so a referenced term is
                // refused even before the not-found test.
                if (searchTermsCollection.IsProfileSearchTerm(key))
                {
                    strErrMsg = "Search Term is already associated with analysis profile.";
                    throw WebErrorHandling.AsODataException(strErrMsg, new Exception(strErrMsg), HttpStatusCode.ExpectationFailed);
                }

                if (searchTermsCollection.IsTagSearchTerm(key))
                {
                    strErrMsg = "Search Term is already associated with tag.";
                    throw WebErrorHandling.AsODataException(strErrMsg, new Exception(strErrMsg), HttpStatusCode.ExpectationFailed);
                }

                // The term is loaded before deletion so that its details can still be written to
                // the audit entry afterwards.
                var searchTerm = GetSearchTerm(userContext, key);

                if (searchTerm == null)
                {
                    strErrMsg = "Not found.";
                    throw WebErrorHandling.AsODataException(strErrMsg, new Exception(strErrMsg), HttpStatusCode.NotFound);
                }
                searchTermsCollection.DeleteSearchTerm(key);
                //logging searchterm information
                var serializedResult = JsonConvert.SerializeObject(searchTerm);

                var auditData = new Dictionary<string, string>();
                auditData.Add("SearchTerm", serializedResult);
                _auditService.WriteAuditEntry(auditData, "SearchTerm", "SearchTerm", "Deleted",
                    WellKnownAuditId.SearchTermDeleted);

                return Ok();
            }
            catch (System.Data.SqlClient.SqlException exe)
            {
                Logger.Instance.Error(exe);
                _logger.TraceError(exe);
                strErrMsg = "An error occurred while deleting searchterm.";
                throw WebErrorHandling.AsODataException(strErrMsg, new Exception(strErrMsg), HttpStatusCode.InternalServerError);
            }
            catch (HttpResponseException exe)
            {
                Logger.Instance.Error(exe);
                _logger.TraceError(exe);
                throw;
            }
            catch (Exception exe)
            {
                Logger.Instance.Error(exe);
                _logger.TraceError(exe);
                // strErrMsg is still empty at this point unless an earlier check set it.
                throw WebErrorHandling.AsODataException(strErrMsg, exe, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Maps data-layer SubQuestionDesc to the DTO's Description; id, title and visibility are
        /// copied directly.
        /// </summary>
        private SubQuestionDto ConvertSubQuestionInfoToDto(SubQuestionsInfo subQuestionsInfo)
        {
            return new SubQuestionDto
            {
                SubQuestionId = subQuestionsInfo.SubQuestionID,
                Title = subQuestionsInfo.Title,
                Description = subQuestionsInfo.SubQuestionDesc,
                Visibility = subQuestionsInfo.Visibility
            };
        }
        /// <summary>
        /// Reverse of the mapping above, used to build the object passed to UpdateSearchTerm.
        /// </summary>
        private SubQuestionsInfo ConvertSubQuestionDtoToInfo(SubQuestionDto subQuestionsDto)
        {
            return new SubQuestionsInfo
            {
                SubQuestionID = subQuestionsDto.SubQuestionId,
                Title = subQuestionsDto.Title,
                SubQuestionDesc = subQuestionsDto.Description,
                Visibility = subQuestionsDto.Visibility
            };
        }

        /// <summary>
        /// Gets the tenant's search terms.
        /// </summary>
        /// <returns>List of SearchTerms.</returns>
        private List<SubQuestionDto> GetTenantSearchTerms(IUserContextProvider userContext)
        {
            var subQuestions = new List<SubQuestionDto>();
            // A null result from the helper produces an empty list, never null, so callers can use
            // LINQ on it directly.
            var tenantSearchTermList = Helper.Generic.GetTenantSearchTerms(userContext);

            if (tenantSearchTermList != null)
                foreach (var tenantSearchTerm in tenantSearchTermList)
                {
                    subQuestions.Add(ConvertSubQuestionInfoToDto(tenantSearchTerm));
                }
            return subQuestions;
        }

        /// <summary>
        /// Returns null when the id is not in the tenant list; otherwise the DTO comes from a
        /// freshly built list, so changing its title affects only this call.
        /// </summary>
        private SubQuestionDto GetSearchTerm(IUserContextProvider userContext, int searchTermId)
        {
            var allSearchTermsList = GetTenantSearchTerms(userContext);
            const string tag = " (Private)";
            var searchTerm = allSearchTermsList.FirstOrDefault(x => x.SubQuestionId.Equals(searchTermId));
            // Only terms with visibility 1 have the suffix removed, and the match ignores case;
            // for example "Budget (Private)" becomes "Budget".
            if (searchTerm != null && searchTerm.Title.EndsWith(tag, StringComparison.OrdinalIgnoreCase) && searchTerm.Visibility == 1)
            {
                // Removes the last tag.Length characters: with the 10-character tag, the
                // 16-character "Budget (Private)" keeps its first 6.
                searchTerm.Title = searchTerm.Title.Remove(searchTerm.Title.Length - tag.Length);
            }
            return searchTerm;
        }

        /// <summary>
        /// Throws Forbidden when the id is one of the default search terms; otherwise it returns
        /// without doing anything.
        /// </summary>
        private void ThorwIfDefaultSearchTerms(int searchTermId)
        {
            var allSearchTermsList = new QuestionsData().GetDefaultSubQuestionsList();

            if (allSearchTermsList.Exists(x => x.SubQuestionID == searchTermId))
            {
                ResponseHelper.ThrowError("Default search terms are not allowed to update.", new Exception("Default search terms are not allowed to update."), HttpStatusCode.Forbidden);
            }

        }
    }
}
