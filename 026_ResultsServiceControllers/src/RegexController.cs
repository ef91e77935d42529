/*
 * Offers create, read, update and delete over OData for a tenant's named regular expressions, and
 * writes audit entries when one is added or deleted. Reads, deletes and updates require the
 * TenantAdmins or ScmAdmin role. Create is open to every user, but its duplicate-name check runs
 * against the regexes visible to that user. Each action follows the same order: role check,
 * validation against ProfileData or RegexData, the write, then the audit entry. An
 * HttpResponseException that is thrown passes through unchanged, while every other exception is
 * logged to both loggers and turned into a 500 OData error.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.ViewModels;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;
using Newtonsoft.Json;
using ResultsService.Helper;

namespace ResultsService.Controllers
{
    public class RegexController : ODataController
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;
        /// <summary>
        /// Used by Post and Delete to record the affected regex as JSON.
        /// </summary>
        private readonly IAuditService _auditService;

        public RegexController(ICoreServiceFactory factory, IAuditService auditService)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
            _auditService = auditService;
        }

        [HttpPost]
        public IHttpActionResult Post([FromBody]RegexDto regexInfo)
        {
            // Rejects a missing body before any tenant data is loaded.
            Guard.ArgumentNotNull(regexInfo, "RegexDto");

            // Kept outside the try so the final catch can reuse the duplicate-name message. It
            // stays empty when the failure happens anywhere else.
            var errorMsg = string.Empty;
            try
            {
                var userContext = _factory.GetUserContextProvider();
                var searchTermsService = new SearchTermsService();

                var regex = new ProfileData().GetTenantRegex(userContext.CurrentTenant);
                
                // Callers who are not admins are checked for duplicates only against the regexes
                // that FilterRegexs leaves for their user name, not against the whole tenant.
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    regex = ProfileHelper.FilterRegexs(regex, userContext.UserName);
                }

                if (searchTermsService.CheckDuplicateRegex(regexInfo.Name, regex))
                {
                    errorMsg = string.Format("Duplicate regex '{0}' found. Please create with different title.", regexInfo.Name);
                    ResponseHelper.ThrowError(errorMsg, HttpStatusCode.NotAcceptable);
                }

                // The stored record gets the caller as CreatedBy. The returned ID is copied back
                // onto the DTO so the audit JSON includes it.
                var regexId = searchTermsService.AddTenantRegex(ConvertRegexDtoToInfo(regexInfo, userContext.UserName), userContext.CurrentTenant);
                regexInfo.RegexId = regexId;
                var auditEntry = new Dictionary<string, string> { { "Regex", JsonConvert.SerializeObject(regexInfo) } };
                // The audit entry is written only after the insert has succeeded, under
                // WellKnownAuditId.RegexAdded.
                _auditService.WriteAuditEntry(auditEntry, "Regex", "Regex", "Added", WellKnownAuditId.RegexAdded);
                return Ok(regexId);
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
                throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(errorMsg, ex, HttpStatusCode.InternalServerError);
            }
        }

        [HttpGet]
        public IQueryable<RegexDto> Get()
        {
            try
            {
                var userContext = _factory.GetUserContextProvider();
                // Non-admins are refused with 403 here. That exception is rethrown or wrapped by
                // the catches below depending on its runtime type.
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    var permissionDeniedException="Permission not granted.";
                    throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(permissionDeniedException, new Exception(permissionDeniedException), HttpStatusCode.Forbidden);
                }

                // The list comes from Generic.GetTenantRegex, and names keep any " (Private)"
                // suffix because only GetRegex strips it.
                var regexCollection = GetTenantRegex(userContext);
                return regexCollection.AsQueryable();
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
                throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException("An error occured while retrieving regex.", ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// EnableQuery applies query options such as $select to the single-item queryable that
        /// SingleResult wraps.
        /// </summary>
        [EnableQuery]
        public SingleResult<RegexDto> Get([FromODataUri] int key)
        {
            var userContext = _factory.GetUserContextProvider();
            // Each failure path sets errorMsg before throwing, so the final catch reports the same
            // text even if it has to wrap the exception.
            var errorMsg= string.Empty;
            try
            {
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    errorMsg = "Permission not granted.";
                    throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(errorMsg, new Exception(errorMsg), HttpStatusCode.Forbidden);
                }

                // GetRegex searches the tenant list by ID and returns null when nothing matches,
                // which becomes a 404 below.
                var regex = GetRegex(userContext, key);
                if (regex == null)
                {
                    errorMsg = "Not found.";
                    throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(errorMsg, new Exception(errorMsg), HttpStatusCode.NotFound);
                }

                return new SingleResult<RegexDto>(new List<RegexDto> { regex }.AsQueryable());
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
                throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(errorMsg, ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// The checks run in a fixed order: role, profile association, existence, then delete and
        /// audit.
        /// </summary>
        [HttpDelete]
        public IHttpActionResult Delete([FromODataUri] int key)
        {
            var errorMsg = string.Empty;
            try
            {
                var userContext = _factory.GetUserContextProvider();
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    errorMsg = "Permission not granted.";
                    throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(errorMsg, new Exception(errorMsg), HttpStatusCode.Forbidden);
                }
                var regexData = new RegexData();
                // A regex still used by an analysis profile is refused with 417 before the
                // existence lookup, so this check runs even for an ID that may not exist.
                if (regexData.IsRegexAssociatedWithProfile(key))
                {
                    errorMsg = "Expression is already associated with analysis profile.";
                    throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(errorMsg, new Exception(errorMsg), HttpStatusCode.ExpectationFailed);
                }
                // The DTO is fetched before the row is deleted so that the audit entry can still
                // record its contents afterwards.
                var regex = GetRegex(userContext, key);
                if (regex == null)
                {
                    errorMsg = "Not found.";
                    throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(errorMsg, new Exception(errorMsg), HttpStatusCode.NotFound);
                }
                regexData.DeleteRegex(key);
                // The audit JSON holds the name after GetRegex has stripped any " (Private)"
                // suffix.
                var selfRegex = JsonConvert.SerializeObject(regex);
                var auditEntry = new Dictionary<string, string> { { "Regex", selfRegex } };
                _auditService.WriteAuditEntry(auditEntry, "Regex", "Regex", "Deleted", WellKnownAuditId.RegexDeleted);

            }
            catch (SqlException ex)
            {
                // Database errors are logged in full, but the client receives only a fixed message
                // and a fresh exception that does not carry the SQL details.
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                errorMsg = "An error occurred while deleting regex.";
                throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(errorMsg, new Exception(errorMsg), HttpStatusCode.InternalServerError);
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
                throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(errorMsg, ex, HttpStatusCode.InternalServerError);
            }
            return Ok();
        }

        
        [HttpPut]
        public IHttpActionResult Put([FromODataUri] int key, Delta<RegexDto> patch)
        {
            Guard.ArgumentNotNull(patch, "RegexDto");
            var errorMsg = string.Empty;
            try
            {
                var userContext = _factory.GetUserContextProvider();
                if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException("Permission not granted.", new Exception("Permission not granted."), HttpStatusCode.Forbidden);
                }

                // GetInstance gives a RegexDto built from only the properties the client sent. The
                // check below needs at least one changed property plus a non-blank Name and
                // RegularExpression.
                var regexDto = patch.GetInstance();
                if (!patch.GetChangedPropertyNames().Any() || string.IsNullOrWhiteSpace(regexDto.Name) || string.IsNullOrWhiteSpace(regexDto.RegularExpression))
                {
                    throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException("Not valid parameters.", new ArgumentNullException(), HttpStatusCode.BadRequest);
                }
                // The URL key always wins over any RegexId in the body, so the update targets the
                // addressed row.
                regexDto.RegexId = key;

                var profileData = new ProfileData();
                // Existence and duplicate checks use the whole tenant list, unlike Post, which
                // narrows the list for non-admins.
                var existingRegex = profileData.GetTenantRegex(userContext.CurrentTenant);
                if (!existingRegex.Exists(x => x.RegexId == key))
                {
                    errorMsg = string.Format("Could not found the Expression with Id {0}", key);
                    throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(errorMsg, new Exception(errorMsg), HttpStatusCode.ExpectationFailed);
                }
                // The current key is passed to IsDuplicateRegex together with the new name. A
                // clash answers 417 with the rejected name.
                if (ProfileHelper.IsDuplicateRegex(existingRegex, key, regexDto.Name))
                {
                    errorMsg = string.Format("Expression name '{0}' is already in-used. Please try different name.", regexDto.Name);
                    throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(errorMsg, new Exception(errorMsg), HttpStatusCode.ExpectationFailed);
                }

                var regexData = new RegexData();
                var regexInfo = ConvertRegexDtoToInfo(regexDto, userContext.UserName);
                // The update is written first, and then any profile that uses this regex is
                // refreshed through UpdateProfileByRegex with the same key.
                regexData.UpdateRegex(regexInfo);
                if (regexData.IsRegexAssociatedWithProfile(key))
                {
                    profileData.UpdateProfileByRegex(key);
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
                throw Brabefen.Cloud.Core.WebErrorHandling.AsODataException(ex.Message, ex, HttpStatusCode.InternalServerError);
            }
            return Ok();
        }

        /// <summary>
        /// The caller's user name always fills CreatedBy, and this holds for both inserts and
        /// updates.
        /// </summary>
        private ProfileRegexInfo ConvertRegexDtoToInfo(RegexDto regexInfo, string userName)
        {
            return new ProfileRegexInfo
            {
                RegexId = regexInfo.RegexId,
                Name = regexInfo.Name,
                RegularExpression = regexInfo.RegularExpression,
                Visibility = regexInfo.Visibility,
                
                CreatedBy = userName
            };
        }
        /// <summary>
        /// Only the ID, name, pattern and visibility are copied back, so CreatedBy is never exposed
        /// to clients.
        /// </summary>
        private RegexDto ConvertRegexInfoToDto(ProfileRegexInfo regexInfo)
        {
            return new RegexDto
            {
                RegexId = regexInfo.RegexId,
                Name = regexInfo.Name,
                RegularExpression = regexInfo.RegularExpression,
                Visibility = regexInfo.Visibility,
            };
        }

        private List<RegexDto> GetTenantRegex(IUserContextProvider userContext)
        {
            var result = new List<RegexDto>();
            foreach (var regex in Generic.GetTenantRegex(userContext))
            {
                result.Add(ConvertRegexInfoToDto(regex));
            }
            return result;
        }

        /// <summary>
        /// The lookup runs in memory over the whole converted tenant list instead of querying by
        /// ID.
        /// </summary>
        private RegexDto GetRegex(IUserContextProvider userContext, int regexId)
        {
            var regexCollection = GetTenantRegex(userContext);
            const string visibility = " (Private)";
            var regex = regexCollection.FirstOrDefault(x => x.RegexId.Equals(regexId));
            // The suffix is removed only when visibility is 1 and the name ends with " (Private)",
            // ignoring case. For example, "Cards (Private)" has 15 characters, and Remove(15 - 10)
            // leaves "Cards".
            if (regex != null && regex.Name.EndsWith(visibility, StringComparison.OrdinalIgnoreCase)
                && regex.Visibility == 1)
            {
                regex.Name = regex.Name.Remove(regex.Name.Length - visibility.Length);
            }
            return regex;
        }
    }
}
