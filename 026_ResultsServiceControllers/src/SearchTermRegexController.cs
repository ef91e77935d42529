/*
 * Returns, as an OData collection, the regular expressions and search terms available to the
 * current tenant, and only to tenant admins or ScmAdmin users. Regex entries and tenant search
 * terms are loaded through Generic and converted to SearchTermRegexDto by a type-specific
 * overload. They are appended to one in-memory list, regex entries first. An HttpResponseException
 * is logged and rethrown; any other exception is logged and rethrown as an OData exception with
 * status 500 and the original message.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using ResultsService.Helper;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.ContentAnalysis.Utility;
using Microsoft.AspNet.OData;
using Brabefen.Cloud.Core;

namespace ResultsService.Controllers
{
	public class SearchTermRegexController : ODataController
	{
		private readonly ICoreServiceFactory _factory;
		private readonly ITraceEventProvider _logger;

		public SearchTermRegexController(ICoreServiceFactory factory)
		{
			_factory = factory;
			// The trace provider is looked up by name from the factory rather than injected.
			_logger = _factory.GetTraceEventProvider("WebAppComponent");
		}

		[HttpGet]
		public System.Linq.IQueryable<SearchTermRegexDto> Get()
		{
			// The user context comes from the factory on each request and is passed to both
			// Generic loaders.
			IUserContextProvider userContext = this._factory.GetUserContextProvider();

			try
			{
				if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) &&
				!userContext.IsUserInRole(AppRoles.ScmAdmin))
				{
					throw WebErrorHandling.AsODataException("Permission not granted.", new Exception("Permission not granted."),
						HttpStatusCode.Forbidden);
				}

				List<SearchTermRegexDto> allSearchTermRegex = new List<SearchTermRegexDto>();
				List<ProfileRegexInfo> tenantRegex = Generic.GetTenantRegex(userContext);
				List<SearchTermRegexDto> regexCollection = GetSearchTermRegexCollection(tenantRegex);
				allSearchTermRegex.AddRange(regexCollection);

				var tenantSearchTermFromFile = Generic.GetTenantSearchTerms(userContext);
				// Search terms are narrowed to the current tenant by a case-insensitive ID match;
				// the regex list is used as returned.
				tenantSearchTermFromFile = tenantSearchTermFromFile.FindAll(x => x.TenantId.Equals(userContext.CurrentTenant, StringComparison.OrdinalIgnoreCase));
				List<SearchTermRegexDto> searchTermCollection = GetSearchTermRegexCollection(tenantSearchTermFromFile);
				allSearchTermRegex.AddRange(searchTermCollection);

				// The result is an in-memory list exposed as IQueryable, so any further querying
				// runs over objects that are already built.
				return allSearchTermRegex.AsQueryable();
			}
			catch(HttpResponseException hex)
{
				Logger.Instance.Error(hex);
				_logger.TraceError(hex);
				throw;
			}
			catch (System.Exception ex)
			{
				Logger.Instance.Error(ex);
				this._logger.TraceError(ex);
				throw WebErrorHandling.AsODataException(ex.Message, ex, HttpStatusCode.InternalServerError);
			}
		}

		private SearchTermRegexDto ConvertProfileRegexInfoToSearchTermRegexDto(ProfileRegexInfo regexInfo)
		{
			// Regex entries take their type label from the enum member name through ToString,
			// while search terms use the enum description, so the two labels can differ in form.
			SearchTermRegexDto searchTermRegexDto = new SearchTermRegexDto()
			{
				SearchTermRegexId = regexInfo.RegexId,
				Title = regexInfo.Name,
				Description = regexInfo.RegularExpression,
				SearchTermRegexType = Brabefen.ContentAnalysis.Common.Enumerations.SearchTermRegexType.Regex.ToString()
			};

			return searchTermRegexDto;
		}

		private SearchTermRegexDto ConvertSubQuestionInfoToSearchTermRegexDto(SubQuestionsInfo searchTermInfo)
		{
			SearchTermRegexDto searchTermRegexDto = new SearchTermRegexDto()
			{
				SearchTermRegexId = searchTermInfo.SubQuestionID,
				Title = searchTermInfo.Title,
				Description = searchTermInfo.SubQuestionDesc,
				SearchTermRegexType = EnumHelper.GetEnumDescription(Brabefen.ContentAnalysis.Common.Enumerations.SearchTermRegexType.SearchTerm)
			};

			return searchTermRegexDto;
		}

		/// <summary>
		/// The overload is chosen by list element type. Each overload maps items one to one, keeps
		/// the source order, and returns an empty result for an empty list.
		/// </summary>
		private List<SearchTermRegexDto> GetSearchTermRegexCollection(List<ProfileRegexInfo> tenantRegex)
		{
			List<SearchTermRegexDto> searchTermRegexDtoCollection = new List<SearchTermRegexDto>();
			foreach (var regexInfo in tenantRegex)
			{
				searchTermRegexDtoCollection.Add(ConvertProfileRegexInfoToSearchTermRegexDto(regexInfo));
			}

			return searchTermRegexDtoCollection;
		}

		private List<SearchTermRegexDto> GetSearchTermRegexCollection(List<SubQuestionsInfo> tenantSearchTermInfo)
		{
			List<SearchTermRegexDto> searchTermRegexDtoCollection = new List<SearchTermRegexDto>();
			foreach (var searchTermInfo in tenantSearchTermInfo)
			{
				searchTermRegexDtoCollection.Add(ConvertSubQuestionInfoToSearchTermRegexDto(searchTermInfo));
			}

			return searchTermRegexDtoCollection;
		}
	}
}
