/*
 * Lists, links and unlinks regular expressions on a search term through OData endpoints, and only
 * callers in the TenantAdmins or ScmAdmin role may use them. Each action reads the caller's roles
 * from a user-context provider fetched from the shared factory before it touches RegexData. The
 * two write actions then call ProfileService.UpdateProfileBySearchTerm for the affected search
 * term. Failures are logged twice, to Logger.Instance and to the component trace provider. An
 * HttpResponseException is rethrown unchanged, while any other exception is rewrapped as a 500
 * OData error that carries its message.
 */
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Scm.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;
using Brabefen.Cloud.Scm.BusinessLogic;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using ModelRegexDto = Brabefen.ContentAnalysis.Common.ViewModels.ModelRegexDto;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.Cloud.Scm.Common.Entities;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class ModelRegexController : ODataController
    {
        /// <summary>
        /// Factory that supplies the trace provider built in the constructor and a new user-context
        /// provider on every call.
        /// </summary>
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;

        public ModelRegexController(ICoreServiceFactory factory)
        {
            _factory = factory;
            // The trace provider is created once per controller instance under the
            // "WebAppComponent" name and is shared by every catch block.
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        #region Get
        /// <summary>
        /// Get Model Regex by Term Id
        /// </summary>
        [HttpGet, ODataRoute("ModelRegex({key})")]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public IQueryable<ModelRegexDto> GetRegexModel([FromODataUri] int key)
        {
            try
            {
                var userContext = _factory.GetUserContextProvider();

                // A caller holding neither role gets a 403 before any data is read.
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) &&
                    !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    throw WebErrorHandling.AsODataException("Permission not granted.",
                        new Exception("Permission not granted."), HttpStatusCode.Forbidden);
                }

                var modelRegexList = new List<ModelRegexDto>();

                // key is the search term id; the list is reassigned to its ApplyModelRegexSuffix
                // result, so the conversion loop sees only the suffixed rows.
                var regexList = new RegexData().GetRegexModel(key);
                regexList = regexList.ApplyModelRegexSuffix();
                foreach (var modelRegexInfo in regexList)
                {
                    // Each row becomes a DTO carrying only the five fields copied in
                    // ConvertModelRegexInfoToDto.
                    modelRegexList.Add(ConvertModelRegexInfoToDto(modelRegexInfo));
                }

                // AsQueryable wraps the list that is already in memory, so no further data call
                // happens after this point.
                return modelRegexList.AsQueryable();
            }
            catch (HttpResponseException e)
            {
                // Errors that already carry an HTTP response are logged and rethrown with a bare
                // throw, which keeps their status code and stack trace.
                Logger.Instance.Error(e);
                _logger.TraceError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                _logger.TraceError(e);
                // Any other failure becomes a 500 whose message is the original exception text.
                throw WebErrorHandling.AsODataException(e.Message, e, HttpStatusCode.InternalServerError);
            }
        }

        #endregion

        #region Post
        /// <summary>
        /// Delete A ModelRegex from a SearchTerm passing Id of Term and Id of ModelRegex
        /// </summary>
        /// <response code="200">Success Response</response>
        /// <response code="500">Internal Server Error</response>
        /// <returns>Model Regex Delete Status</returns>
        [HttpPost, ODataRoute("ModelRegex")]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public IHttpActionResult DeleteModelRegex(Delta<ModelRegexDto> patch)
        {
            try
            {
                var userContext = _factory.GetUserContextProvider();

                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) &&
                    !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    throw WebErrorHandling.AsODataException("Permission not granted.",
                        new Exception("Permission not granted."), HttpStatusCode.Forbidden);
                }

                ModelRegexDto modelRegexDto = new ModelRegexDto();
                // GetInstance returns the entity the patch wraps, so only the ModelRegexId and
                // SearchTermId sent in the body matter below; properties the client left out keep
                // their defaults, such as 0 for an int id.
                modelRegexDto = patch.GetInstance();


                // Deletion is keyed by the current tenant and the association id ModelRegexId, not
                // by RegexId.
                new RegexData().DeleteModelRegex(userContext.CurrentTenant, modelRegexDto.ModelRegexId);
                // The profile refresh runs only after the delete returns; if the delete throws,
                // this step is skipped and the caller gets a 500.
                new ProfileService().UpdateProfileBySearchTerm(modelRegexDto.SearchTermId);

                return Ok();
            }
            catch (HttpResponseException e)
            {
                Logger.Instance.Error(e);
                _logger.TraceError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                _logger.TraceError(e);
                throw WebErrorHandling.AsODataException(e.Message, e, HttpStatusCode.InternalServerError);
            }
        }

        #endregion

        #region Post
        /// <summary>
        /// Associate ModelRegex to A SearchTerm passing Id of Term and Id of ModelRegex
        /// </summary>
        /// <response code="200">Success Response</response>
        /// <response code="400">Bad Request - When The Parameters Dictionary Is Null Or Some Their Kets Are Missing</response>
        /// <response code="500">Internal Server Error</response>
        /// <returns>Link Model Regex Status</returns>
        [ResponseType(typeof(bool))]
        [HttpPost, ODataRoute("ModelRegex/ScmService.PostModelRegex")]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public IHttpActionResult PostModelRegex(ODataActionParameters parameters)
        {
            try
            {
                // The body is checked before the roles, so an empty body gets a 400 even from a
                // caller who holds neither role.
                if (parameters == null)
                {
                    throw WebErrorHandling.AsODataException("Request Content is invalid.",
                        new Exception("Request Content is invalid."), HttpStatusCode.BadRequest);
                }

                var userContext = _factory.GetUserContextProvider();

                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) &&
                    !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    throw WebErrorHandling.AsODataException("Permission not granted.",
                        new Exception("Permission not granted."), HttpStatusCode.Forbidden);
                }
                
                // Both keys must be present, because the dictionary indexer throws on a missing
                // key and the generic catch turns that into a 500.
                int searchTermId = ExtensionMethods.ConvertToInt32(parameters["SearchTermId"]);
                int regexId = ExtensionMethods.ConvertToInt32(parameters["RegexId"]);

                // check for existing model regex
                RegexData regexDataService = new RegexData();
                // Existing links for the term are loaded so that a duplicate is refused; e.g. if
                // term 7 already links regex 3, posting SearchTermId 7 and RegexId 3 returns 417
                // Expectation Failed and adds nothing. A null list counts as no existing links.
                List<RegexInfo> modelRegexList = regexDataService.GetRegexModel(searchTermId);
                if (modelRegexList != null && modelRegexList.Any(x=> x.RegexId == regexId))
                {
                    throw WebErrorHandling.AsODataException("Regex already associated with search term.",
                        new Exception("Regex already associated with search term."), HttpStatusCode.ExpectationFailed);
                }
                // The link is stored before the profile refresh, so if the refresh throws, the new
                // row remains and the caller still sees a 500.
                regexDataService.AddModelRegex(searchTermId, regexId);
                new ProfileService().UpdateProfileBySearchTerm(searchTermId);

                return Ok();
            }
            catch (HttpResponseException e)
            {
                Logger.Instance.Error(e);
                _logger.TraceError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                _logger.TraceError(e);
                throw WebErrorHandling.AsODataException(e.Message, e, HttpStatusCode.InternalServerError);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Copies five fields one to one from the data row; no other RegexInfo member reaches the
        /// DTO.
        /// </summary>
        private ModelRegexDto ConvertModelRegexInfoToDto(RegexInfo modelRegexInfo)
        {
            return new ModelRegexDto
            {
                ModelRegexId = modelRegexInfo.ModelRegexId,
                RegexId = modelRegexInfo.RegexId,
                Name = modelRegexInfo.Name,
                RegularExpression = modelRegexInfo.RegularExpression,
                Visibility = modelRegexInfo.Visibility
            };
        }
        #endregion
    }
}
