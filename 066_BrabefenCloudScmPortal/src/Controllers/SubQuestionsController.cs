/*
 * Exposes the tenant's sub-questions, called search terms in messages and helpers, as an OData
 * entity set that supports list, single get, update and delete. Reads go through
 * GetTenantSearchTerms, which loads the list via Generic.GetTenantSearchTerms and maps each
 * SubQuestionsInfo to a SubQuestion DTO. GetSearchTerm finds one id in that list and strips a "
 * (Private)" title suffix from private entries. Get, Put and Delete first require the TenantAdmins
 * or ScmAdmin role, then check the id against a tenant list before acting. In these three, an
 * HttpResponseException is logged and rethrown as is, and other exceptions become status 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Portal.Helper;
using SubQuestion = Brabefen.ContentAnalysis.Common.ViewModels.SubQuestionDto;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    /// <summary>
    /// Search terms controller
    /// </summary>
    public class SubQuestionsController : ODataController
    {
        /// <summary>
        /// Visibility value that marks a sub-question as private; GetSearchTerm strips the "
        /// (Private)" suffix only when Visibility equals this value.
        /// </summary>
        private const int PrivateVisibility = 1;

        private readonly ICoreServiceFactory _factory;
        /// <summary>
        /// Trace provider for "WebAppComponent", fetched from the factory once per controller
        /// instance. The catch blocks of Get, Put and Delete write to it as well as to
        /// Logger.Instance.
        /// </summary>
        private readonly ITraceEventProvider _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SubQuestionsController"/> class.
        /// </summary>
        /// <param name="factory">The factory.</param>
        public SubQuestionsController(ICoreServiceFactory factory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }


        /// <summary>
        /// Gets the search terms.
        /// </summary>
        /// <returns>list of search terms deails</returns>
        [EnableQuery]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public IQueryable<SubQuestion> GetSubQuestions()
        {
            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                // The list is built in memory and returned as IQueryable, so EnableQuery can apply
                // OData options such as $filter or $top to it.
                return GetTenantSearchTerms(userContext).AsQueryable();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw WebErrorHandling.AsODataException(ex.Message, ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Gets a SubQuestion.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        /// <exception cref="Exception">Permission not granted.</exception>
        [EnableQuery]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public SingleResult<SubQuestion> Get([FromODataUri] int key)
        {
            IUserContextProvider userContext = _factory.GetUserContextProvider();
            string errorMessage = string.Empty;
            try
            {
                // Holding either role is enough; any other user gets 403 before the lookup runs.
                if (!(userContext.IsUserInRole(SystemRoles.TenantAdmins) || userContext.IsUserInRole(AppRoles.ScmAdmin)))
                {
                    errorMessage = "Permission not granted.";
                    throw WebErrorHandling.AsODataException(errorMessage, new Exception(errorMessage), HttpStatusCode.Forbidden);
                }

                // Looked up in the list that GetTenantSearchTerms returns; an id that is not in
                // that list gives 404.
                SubQuestion searchTerm = GetSearchTerm(userContext, key);
                if (searchTerm == null)
                {
                    errorMessage = "Not found.";
                    throw WebErrorHandling.AsODataException(errorMessage, new Exception(errorMessage), HttpStatusCode.NotFound);
                }
                // Wrapping the single item in a queryable lets EnableQuery apply options such as
                // $select to that one result.
                return SingleResult.Create(new List<SubQuestion> { searchTerm }.AsQueryable());
            }
            catch (HttpResponseException httpResponseException)
            {
                // An HttpResponseException is logged and rethrown unchanged, so its status code
                // reaches the client; every other exception falls through to the 500 handler
                // below.
                Logger.Instance.Error(httpResponseException);
                _logger.TraceError(httpResponseException);
                throw;
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
                _logger.TraceError(exception);
                // errorMessage keeps whatever text was set before the failure, and that text goes
                // out with the 500.
                throw WebErrorHandling.AsODataException(errorMessage, exception, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Updates the search term.
        /// </summary>
        /// <param name="key">The profile identifier.</param>
        /// <param name="patch">The patch.</param>
        /// <returns></returns>
        [HttpPut]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public IHttpActionResult Put([FromODataUri] int key, Delta<SubQuestion> patch)
        {
            string errorMessage = string.Empty;
            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                if (!(userContext.IsUserInRole(SystemRoles.TenantAdmins) || userContext.IsUserInRole(AppRoles.ScmAdmin)))
                {
                    throw WebErrorHandling.AsODataException("Permission not granted.", new Exception("Permission not granted."), HttpStatusCode.Forbidden);
                }

                // GetInstance returns the DTO with the values sent in the body. A request that
                // changes no property, or that leaves Title blank, is rejected with 400.
                var searchTerm = patch.GetInstance();
                if (!patch.GetChangedPropertyNames().Any() || string.IsNullOrWhiteSpace(searchTerm.Title))
                {
                    throw WebErrorHandling.AsODataException("Not valid parameters.", new ArgumentNullException(), HttpStatusCode.BadRequest);
                }

                // The id from the URL replaces any SubQuestionId in the body, so the record that
                // is updated is always the one named by the key.
                searchTerm.SubQuestionId = key;

                QuestionsManager questionsManager = new QuestionsManager();
                List<SubQuestionsInfo> tenantSearchTerms = questionsManager.GetTenantSubQuestions(userContext.CurrentTenant);
                // Existence is checked against the current tenant's list from QuestionsManager. An
                // unknown key gives 417 here, whereas Get and Delete answer 404.
                if (!tenantSearchTerms.Exists(x => x.SubQuestionId == key))
                {
                    errorMessage = string.Format("Could not found the search term with Id {0}", key);
                    throw WebErrorHandling.AsODataException(errorMessage, new Exception(errorMessage), HttpStatusCode.ExpectationFailed);
                }

                // The same tenant list is reused for the duplicate-title check, with the key
                // passed along so the record can be told apart from the others.
                if (ProfileHelper.IsDuplicateSearchTerm(tenantSearchTerms, key, searchTerm.Title))
                {
                    errorMessage = string.Format("SearchTerm name '{0}' is already in-used. Please try different name.", searchTerm.Title);
                    throw WebErrorHandling.AsODataException(errorMessage, new Exception(errorMessage), HttpStatusCode.ExpectationFailed);
                }

                SubQuestionsInfo searchTermInfo = ConvertSubQuestionDtoToInfo(searchTerm);

                SearchTermsService searchTermsService = new SearchTermsService();
                // The sub-question is saved before profiles are touched, so the profile refresh
                // below runs only after the new values are stored.
                questionsManager.UpdateSearchTerm(searchTermInfo);

                // Only a search term that IsProfileSearchTerm reports as used by a profile
                // triggers UpdateProfileBySearchTerm.
                if (searchTermsService.IsProfileSearchTerm(key))
                {
                    ProfileService profileService = new ProfileService();
                    profileService.UpdateProfileBySearchTerm(key);
                }
            }
            catch (HttpResponseException httpResponseException)
            {
                _logger.TraceError(httpResponseException);
                Logger.Instance.Error(httpResponseException);
                throw;
            }
            catch (Exception exception)
            {
                _logger.TraceError(exception);
                Logger.Instance.Error(exception);
                throw WebErrorHandling.AsODataException(exception.Message, exception, HttpStatusCode.InternalServerError);
            }
            // Reached only when the try block completes, because every failure path above throws.
            return Ok();
        }

        /// <summary>
        /// Deletes the search term.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>an OK result when the search term was deleted</returns>
        [HttpDelete]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public IHttpActionResult Delete([FromODataUri] int key)
        {
            string message = string.Empty;
            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                if (!(userContext.IsUserInRole(SystemRoles.TenantAdmins) || userContext.IsUserInRole(AppRoles.ScmAdmin)))
                {
                    message = "Permission not granted.";
                    throw WebErrorHandling.AsODataException(message, new Exception(message), HttpStatusCode.Forbidden);
                }

                SearchTermsService searchTermsService = new SearchTermsService();
                // The profile-association check runs before the existence check, so an associated
                // id is refused with 417 before it is looked up.
                if (searchTermsService.IsProfileSearchTerm(key))
                {
                    message = "Search Term is already associated with analysis profile.";
                    throw WebErrorHandling.AsODataException(message, new Exception(message), HttpStatusCode.ExpectationFailed);
                }

                // GetSearchTerm serves here only as an existence test; a key it does not return
                // gives 404 and nothing is deleted.
                if (GetSearchTerm(userContext, key) == null)
                {
                    message = "Not found.";
                    throw WebErrorHandling.AsODataException(message, new Exception(message), HttpStatusCode.NotFound);
                }

                searchTermsService.DeleteSearchTerm(key);

                return Ok();
            }
            catch (System.Data.SqlClient.SqlException sqlException)
            {
                // Database errors are logged in full but answered with a fixed message, and the
                // SqlException itself is not passed to AsODataException.
                Logger.Instance.Error(sqlException);
                _logger.TraceError(sqlException);

                message = "An error occurred while deleting searchterm.";
                throw WebErrorHandling.AsODataException(message, new Exception(message), HttpStatusCode.InternalServerError);
            }
            catch (HttpResponseException httpResponseException)
            {
                // This handler sits after the SqlException handler and before the general one, so
                // the 403, 404 and 417 responses built above are rethrown unchanged.
                Logger.Instance.Error(httpResponseException);
                _logger.TraceError(httpResponseException);
                throw;
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
                _logger.TraceError(exception);
                throw WebErrorHandling.AsODataException(message, exception, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Converts the search term information to dto.
        /// </summary>
        /// <param name="subQuestionsInfo">The information.</param>
        /// <returns>search term dto</returns>
        private SubQuestion ConvertSubQuestionInfoToDto(SubQuestionsInfo subQuestionsInfo)
        {
            // Description is mapped from SubQuestionDesc. ConvertSubQuestionDtoToInfo below does
            // the reverse mapping, so a field added to one method needs adding to the other.
            return new SubQuestion
            {
                SubQuestionId = subQuestionsInfo.SubQuestionId,
                Title = subQuestionsInfo.Title,
                Description = subQuestionsInfo.SubQuestionDesc,
                Visibility = subQuestionsInfo.Visibility
            };
        }

        /// <summary>
        /// Converts the search terms DTO to information.
        /// </summary>
        /// <param name="subQuestionsDto">The search term dto.</param>
        /// <returns>
        /// search term entity
        /// </returns>
        private SubQuestionsInfo ConvertSubQuestionDtoToInfo(SubQuestion subQuestionsDto)
        {
            return new SubQuestionsInfo
            {
                SubQuestionId = subQuestionsDto.SubQuestionId,
                Title = subQuestionsDto.Title,
                SubQuestionDesc = subQuestionsDto.Description,
                Visibility = subQuestionsDto.Visibility
            };
        }

        /// <summary>
        /// Gets the tenant search terms.
        /// </summary>
        /// <param name="userContext">The user context.</param>
        /// <returns>collection of search terms</returns>
        private List<SubQuestion> GetTenantSearchTerms(IUserContextProvider userContext)
        {
            // Always returns a list, which is empty when Generic.GetTenantSearchTerms yields null,
            // so callers need no null check.
            List<SubQuestion> subQuestions = new List<SubQuestion>();
            List<SubQuestionsInfo> subcategoryCollection = Generic.GetTenantSearchTerms(userContext);
            if (subcategoryCollection != null)
            {
                foreach (var subQuestionsInfo in subcategoryCollection)
                {
                    subQuestions.Add(ConvertSubQuestionInfoToDto(subQuestionsInfo));
                }
            }

            return subQuestions;
        }

        private SubQuestion GetSearchTerm(IUserContextProvider userContext, int searchTermId)
        {
            List<SubQuestion> foundSearchTerms = GetTenantSearchTerms(userContext);
            string privateNameSeparation = " (Private)";
            // FirstOrDefault returns null for an unknown id, and callers turn that null into 404.
            SubQuestion foundSearchTerm = foundSearchTerms.FirstOrDefault((x) => x.SubQuestionId.Equals(searchTermId));
            //Check for If subQuestionTerm is Private so remove private string
            if (foundSearchTerm != null && foundSearchTerm.Title.EndsWith(privateNameSeparation, StringComparison.OrdinalIgnoreCase))
            {
                // For example, a private entry titled "Invoices (Private)" (18 characters) loses
                // the 10-character suffix and becomes "Invoices". The suffix match ignores case,
                // and an entry that is not private keeps its full title.
                if (foundSearchTerm.Visibility == PrivateVisibility)
                {
                    // The DTO comes from a list built on this call, so trimming its title changes
                    // only what this request returns.
                    foundSearchTerm.Title = foundSearchTerm.Title.Substring(0, foundSearchTerm.Title.Length - privateNameSeparation.Length);
                }
            }
            return foundSearchTerm;
        }
    }
}
