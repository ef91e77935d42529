/*
 * Serves an OData collection that merges a tenant's regular-expression patterns and its search
 * terms into one list of SearchTermRegex DTOs, and only tenant admins or SCM admins may read it.
 * Get fetches regex entries through Generic.GetTenantRegex and search terms through
 * Generic.GetTenantSearchTerms, and keeps only the terms that belong to the current tenant. Each
 * source list goes through its own GetSearchTermRegexCollection overload, which calls the matching
 * Convert method for each item. Regex entries always come before term entries in the result. HTTP
 * errors are logged and rethrown as they are; any other exception is logged and rethrown with
 * status 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Interception.Unity;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Common.Enumerations;
using Brabefen.Cloud.Scm.Portal.Helper;
using SearchTermRegex = Brabefen.ContentAnalysis.Common.ViewModels.SearchTermRegexDto;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using Microsoft.Practices.Unity.Configuration;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class SearchTermRegexController : ODataController
    {
        /// <summary>
        /// Kept from the constructor; the user context is fetched from it on each call to Get
        /// rather than stored.
        /// </summary>
        private readonly ICoreServiceFactory _factory;
        /// <summary>
        /// Trace provider obtained once under the "WebAppComponent" name; failures are written both
        /// to it and to Logger.Instance.
        /// </summary>
        private readonly ITraceEventProvider _logger;


        public SearchTermRegexController(ICoreServiceFactory factory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        /// <summary>
        /// This endpoint is deprecated because it moved to result service.
        /// </summary>
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        [HttpGet]
        public IQueryable<SearchTermRegex> Get()
        {
            IUserContextProvider userContext = _factory.GetUserContextProvider();
            try
            {
                // Either role is enough; a user holding neither is refused with status Forbidden.
                if (!userContext.IsUserInRole(Constants.SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin))
                {
                    throw "Permission not granted.".AsODataException(new Exception("Permission not granted."), HttpStatusCode.Forbidden);
                }
                List<SearchTermRegex> searchTermRegexCollection = new List<SearchTermRegex>();
                List<ProfileRegexInfo> tenantRegex = Generic.GetTenantRegex(userContext);
                List<SearchTermRegex> regexDtoCollection = GetSearchTermRegexCollection(tenantRegex);
                searchTermRegexCollection.AddRange(regexDtoCollection);

                List<SubQuestionsInfo> tenantSearchTermInfo = Generic.GetTenantSearchTerms(userContext);
                // Keeps only terms whose TenantId equals the current tenant, ignoring case; the
                // regex list above gets no such filter.
                tenantSearchTermInfo = tenantSearchTermInfo.FindAll(x => x.TenantId.Equals(userContext.CurrentTenant, StringComparison.OrdinalIgnoreCase));
                List<SearchTermRegex> tenantSearchTermInfoDtoCollection = GetSearchTermRegexCollection(tenantSearchTermInfo);
                searchTermRegexCollection.AddRange(tenantSearchTermInfoDtoCollection);

                // The query runs over the list already built in memory; every item has been loaded
                // and converted by this point.
                return searchTermRegexCollection.AsQueryable();
            }
            catch (HttpResponseException hre)
            {
                Logger.Instance.Error(hre);
                _logger.TraceError(hre);
                // A bare throw keeps the original exception and its stack trace, so its status is
                // not replaced by the 500 in the next handler.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);
                // Any other failure is reported with its own message and status 500.
                throw ex.Message.AsODataException(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// The type string here is the enum member name from ToString, while term entries use
        /// EnumHelper.GetEnumDescription, so the two kinds may not be written alike. The pattern
        /// text is carried in Description.
        /// </summary>
        private SearchTermRegex ConvertProfileRegexInfoToSearchTermRegexDto(ProfileRegexInfo regexInfo)
        {
            return new SearchTermRegex
            {
                SearchTermRegexId = regexInfo.RegexId,
                Title = regexInfo.Name,
                Description = regexInfo.RegularExpression,
                SearchTermRegexType = SearchTermRegexType.RegularExpression.ToString()
            };
        }

        /// <summary>
        /// SubQuestionId fills the same id field that regex entries use, so the two sources are
        /// told apart only by SearchTermRegexType.
        /// </summary>
        private SearchTermRegex ConvertSubQuestionInfoToSearchTermRegexDto(SubQuestionsInfo searchTermInfo)
        {
            return new SearchTermRegex
            {
                SearchTermRegexId = searchTermInfo.SubQuestionId,
                Title = searchTermInfo.Title,
                Description = searchTermInfo.SubQuestionDesc,
                SearchTermRegexType = EnumHelper.GetEnumDescription(SearchTermRegexType.Term)
            };
        }

        /// <summary>
        /// Converts each regex entry in order. An empty list gives an empty list; a null list would
        /// throw on GetEnumerator, and Get's generic handler would turn that into a 500.
        /// </summary>
        private List<SearchTermRegex> GetSearchTermRegexCollection(List<ProfileRegexInfo> tenantRegex)
        {
            using (List<ProfileRegexInfo>.Enumerator iter = tenantRegex.GetEnumerator())
            {
                List<SearchTermRegex> profileRegexCollection = new List<SearchTermRegex>();

                while (iter.MoveNext())
                {
                    profileRegexCollection.Add(ConvertProfileRegexInfoToSearchTermRegexDto(iter.Current));
                }
                return profileRegexCollection;
            }
        }

        /// <summary>
        /// Same loop as the regex overload but over search terms; the compiler picks the overload
        /// from the element type of the list passed in.
        /// </summary>
        private List<SearchTermRegex> GetSearchTermRegexCollection(List<SubQuestionsInfo> tenantSearchTermInfo)
        {
            using (List<SubQuestionsInfo>.Enumerator iter = tenantSearchTermInfo.GetEnumerator())
            {
                List<SearchTermRegex> subQuestionCollection = new List<SearchTermRegex>();

                while (iter.MoveNext())
                {
                    subQuestionCollection.Add(ConvertSubQuestionInfoToSearchTermRegexDto(iter.Current));
                }
                return subQuestionCollection;
            }
        }
    }
}
