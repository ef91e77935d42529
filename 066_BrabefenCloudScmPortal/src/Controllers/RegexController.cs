/*
 * Manages a tenant's regular expressions over OData: adding, listing, fetching one, deleting and
 * updating, each based on the caller's user context from the injected factory. Listing, fetching,
 * deleting and updating are limited to tenant admins and SCM admins. Adding is open to other
 * users, but their name-duplicate check runs only against the regexes FilterRegexs leaves for
 * them. Each action catches HttpResponseException, logs it to both loggers and rethrows it
 * unchanged; any other exception is logged and wrapped as a 500 OData error. Reads go through
 * GetTenantRegex and GetRegex, which map ProfileRegexInfo to RegexDto and may trim a private-name
 * suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Brabefen.Cloud.Audit;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Enumerations;
using RegexDto = Brabefen.ContentAnalysis.Common.ViewModels.RegexDto;
using Brabefen.Cloud.Scm.Common.Entities;
using System.Data.SqlClient;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.CloudHelper;
using Microsoft.Data.OData;
using Microsoft.AspNet.OData.Extensions;
using Brabefen.Cloud.Scm.Portal.Helper;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class RegexController : ODataController
    {
        private readonly ICoreServiceFactory _factory;
        /// <summary>
        /// Trace provider for the "WebAppComponent" component; every catch block writes to it as
        /// well as to Logger.Instance.
        /// </summary>
        private readonly ITraceEventProvider _logger;
        /// <summary>
        /// Used only by Post, to record an audit entry for each added regex.
        /// </summary>
        private readonly IAuditServiceClient _auditClient;

        public RegexController(ICoreServiceFactory factory, IAuditServiceFactory auditFactory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
            _auditClient = _factory.GetAuditClient(auditFactory);
        }

        /// <summary>
        /// Adds a regular expression for the current tenant.
        /// </summary>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [HttpPost]
        public IHttpActionResult Post([FromBody] RegexDto regexInfo)
        {
            string message = string.Empty;
            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                SearchTermsService searchService = new SearchTermsService();
                // For non-admins, FilterRegexs narrows the tenant list by user name, so their new
                // name is compared only with that subset.
                List<ProfileRegexInfo> profileRegexInfoList = new ProfileService().GetTenantRegex(userContext.CurrentTenant);
                
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    profileRegexInfoList = ProfileHelper.FilterRegexs(profileRegexInfoList, userContext.UserName);
                }

                if (searchService.CheckDuplicateRegex(regexInfo.Name, profileRegexInfoList))
                {
                    message = $"Duplicate regex '{regexInfo.Name}' found. Please create with different title.";
                    // A duplicate name stops the insert with 406 Not Acceptable before anything is
                    // stored or audited.
                    throw WebErrorHandling.AsODataException(message, new Exception(message), HttpStatusCode.NotAcceptable);
                }

                // The DTO is converted with the caller as CreatedBy, and the new id is written
                // back into it, so both the audit entry and the response carry that id.
                int id = searchService.AddTenantRegex(this.ConvertRegexDtoToInfo(regexInfo, userContext.UserName), userContext.CurrentTenant);
                regexInfo.RegexId = id;

                var auditData = new Dictionary<string, string>();
                // The whole DTO, id included, is serialized to JSON as the audit payload under the
                // key "Regex".
                auditData.Add("Regex", JsonConvert.SerializeObject(regexInfo));                
                CloudCoreHelper.WriteAuditEntry(_auditClient, auditData, _factory, "Regex", "Regex", "Added", WellKnownAuditId.RegexAdded);

                return Ok(id);
            }
            catch (HttpResponseException ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                // message is assigned only in the duplicate branch, so other failures arrive here
                // with an empty string as the error text.
                throw WebErrorHandling.AsODataException(message, ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// GET: api/Regex
        /// </summary>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [HttpGet]
        public IQueryable<RegexDto> Get()
        {
            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                // Only tenant admins and SCM admins may list regexes; anyone else gets 403 before
                // any data is read.
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    throw WebErrorHandling.AsODataException("Permission not granted.", new Exception("Permission not granted."), HttpStatusCode.Forbidden);
                }

                // No FilterRegexs step is applied here; the list comes straight from
                // Helper.Generic.GetTenantRegex for the caller's context.
                return GetTenantRegex(userContext).AsQueryable();
            }
            catch (HttpResponseException ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw WebErrorHandling.AsODataException("An error occured while retrieving regex.", ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// GET: api/Regex/5
        /// </summary>
        /// <param name="key"></param>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [EnableQuery]
        public SingleResult<RegexDto> Get([FromODataUri] int key)
        {
            // The user context is read outside the try, so a failure at this point is not logged
            // by these catch blocks.
            IUserContextProvider userContext = _factory.GetUserContextProvider();
            string errMessage = string.Empty;
            try
            {
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    errMessage = "Permission not granted.";
                    throw WebErrorHandling.AsODataException(errMessage, new Exception(errMessage), HttpStatusCode.Forbidden);
                }

                // GetRegex returns null when the id is not in the caller's tenant list, and that
                // null becomes a 404 here.
                var result = GetRegex(userContext, key);
                if (result == null)
                {
                    errMessage = "Not found.";
                    throw WebErrorHandling.AsODataException(errMessage, new Exception(errMessage), HttpStatusCode.NotFound);
                }

                List<RegexDto> regexList = new List<RegexDto>() { result };
                // Wrapping the single DTO in a SingleResult lets EnableQuery apply query options
                // such as $select to it.
                return SingleResult.Create(regexList.AsQueryable());
            }
            catch (HttpResponseException ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                // errMessage is empty here unless one of the two guarded branches above set it
                // first.
                throw WebErrorHandling.AsODataException(errMessage, ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// DELETE: api/Regex/5
        /// </summary>
        /// <param name="key"></param>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [HttpDelete]
        public IHttpActionResult Delete([FromODataUri] int key)
        {
            string message = string.Empty;
            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    message = "Permission not granted.";
                    throw WebErrorHandling.AsODataException(message, new Exception(message), HttpStatusCode.Forbidden);
                }

                RegexService regexService = new RegexService();
                // The profile-link check runs before the tenant lookup, so a regex still used by a
                // profile is refused with 417 Expectation Failed whether or not GetRegex would
                // find it.
                if (regexService.IsProfileRegex(key))
                {
                    message = "Expression is already associated with analysis profile.";
                    throw WebErrorHandling.AsODataException(message, new Exception(message), HttpStatusCode.ExpectationFailed);
                }

                // Only ids present in the caller's tenant list reach DeleteRegex; any other id
                // gets 404.
                if (GetRegex(userContext, key) == null)
                {
                    message = "Not found.";
                    throw WebErrorHandling.AsODataException(message, new Exception(message), HttpStatusCode.NotFound);
                }

                regexService.DeleteRegex(key);

                return Ok();
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                // The database error is logged in full, but the client receives only this fixed
                // message, not the SQL details.
                message = "An error occurred while deleting regex.";
                throw WebErrorHandling.AsODataException(message, new Exception(message), HttpStatusCode.InternalServerError);
            }
            catch (HttpResponseException ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                throw WebErrorHandling.AsODataException(message, ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// PUT: api/Regex/5
        /// </summary>
        /// <param name="key"></param>
        /// <param name="patch"></param>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [HttpPut]
        public IHttpActionResult Put([FromODataUri] int key, Delta<RegexDto> patch)
        {
            var message = string.Empty;
            try
            {
                IUserContextProvider userContext = _factory.GetUserContextProvider();
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    throw WebErrorHandling.AsODataException("Permission not granted.", new Exception("Permission not granted."), HttpStatusCode.Forbidden);
                }

                RegexDto destRegex = patch.GetInstance();
                // GetInstance yields a RegexDto with the sent properties set and defaults
                // everywhere else. So a PUT that leaves out Name or RegularExpression fails this
                // check with 400, even when the stored regex already has them.
                if (!patch.GetChangedPropertyNames().Any() || string.IsNullOrWhiteSpace(destRegex.Name) || string.IsNullOrWhiteSpace(destRegex.RegularExpression))
                {
                    throw WebErrorHandling.AsODataException("Not valid parameters.", new ArgumentNullException(), HttpStatusCode.BadRequest);
                }

                // The id from the URI overrides any RegexId sent in the body.
                destRegex.RegexId = key;

                ProfileService profileService = new ProfileService();
                List<ProfileRegexInfo> regexList = profileService.GetTenantRegex(userContext.CurrentTenant);

                // Existence is checked against the unfiltered tenant list, and an absent id
                // answers 417 rather than 404.
                if (!regexList.Exists((x => x.RegexId == key)))
                {
                    message = $"Could not found the Expression with Id {key}";
                    throw WebErrorHandling.AsODataException(message, new Exception(message), HttpStatusCode.ExpectationFailed);

                }

                // IsDuplicateRegex gets the list, the key and the new name; a true result stops
                // the update with 417 before anything is saved.
                if (ProfileHelper.IsDuplicateRegex(regexList, key, destRegex.Name))
                {
                    message = $"Expression name '{destRegex.Name}' is already in-used. Please try different name.";
                    throw WebErrorHandling.AsODataException(message, new Exception(message), HttpStatusCode.ExpectationFailed);
                }

                RegexService regexService = new RegexService();
                // Name, pattern and Visibility come from the patched instance, and the caller is
                // written as CreatedBy on the updated record too.
                ProfileRegexInfo toUpdate = ConvertRegexDtoToInfo(destRegex, userContext.UserName);

                regexService.UpdateRegex(toUpdate);
                // Only after the regex itself is saved are the profiles using it updated through
                // UpdateProfileByRegex; a regex used by no profile skips this step.
                if (regexService.IsProfileRegex(key))
                {
                    profileService.UpdateProfileByRegex(key);
                }
            }
            catch (HttpResponseException ex)
            {
                _logger.TraceError(ex);
                Logger.Instance.Error(ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                // Unlike Post and Delete, this wrapper reuses the original exception's message as
                // the error text.
                throw WebErrorHandling.AsODataException(ex.Message, ex, HttpStatusCode.InternalServerError);
            }

            return Ok();
        }

        /// <summary>
        /// CreatedBy is always the calling user, and RegexId is copied from the DTO unchanged.
        /// </summary>
        private ProfileRegexInfo ConvertRegexDtoToInfo(RegexDto regexInfo, string userName)
        {
            return new ProfileRegexInfo() { RegexId = regexInfo.RegexId, Name = regexInfo.Name, RegularExpression = regexInfo.RegularExpression, Visibility = regexInfo.Visibility, CreatedBy = userName };
        }

        /// <summary>
        /// The reverse mapping leaves out CreatedBy, so responses never carry who created a regex.
        /// </summary>
        private RegexDto ConvertRegexInfoToDto(ProfileRegexInfo regexInfo)
        {
            return new RegexDto() { RegexId = regexInfo.RegexId, Name = regexInfo.Name, RegularExpression = regexInfo.RegularExpression, Visibility = regexInfo.Visibility };
        }

        private List<RegexDto> GetTenantRegex(IUserContextProvider userContext)
        {
            List<RegexDto> regexList = new List<RegexDto>();
            // Helper.Generic.GetTenantRegex supplies the source list, and this method only maps
            // each entry to a DTO.
            foreach (ProfileRegexInfo regexInfo in Helper.Generic.GetTenantRegex(userContext))
            {
                regexList.Add(ConvertRegexInfoToDto(regexInfo));
            }

            return regexList;
        }

        /// <summary>
        /// Searches the mapped tenant list for regexId and returns null when it is absent. If the
        /// match's name ends with " (Private)" in any letter case and Visibility is 1, that suffix
        /// is cut off, so "Card (Private)" becomes "Card". With any other Visibility the name is
        /// returned unchanged.
        /// </summary>
        private RegexDto GetRegex(IUserContextProvider userContext, int regexId)
        {
            var regexl = GetTenantRegex(userContext);
            var suffix = " (Private)";
            var regex = regexl.FirstOrDefault(x => x.RegexId.Equals(regexId));
            if (regex != null && regex.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                if (regex.Visibility == 1)
                {
	                // Remove drops the last suffix.Length characters, which is 10 here; because
	                // only the length is used, this works for any casing of the suffix.
	                regex.Name = regex.Name.Remove(regex.Name.Length - suffix.Length);
                }
            }

            return regex;
        }
	}
}
