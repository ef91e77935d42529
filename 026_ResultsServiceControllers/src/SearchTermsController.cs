/*
 * Adds a tenant search term after checking its title against existing terms, then records an audit
 * entry. The caller's user name and tenant come from the factory's user context. Storage goes
 * through QuestionsData, and the duplicate test goes through SearchTermsService.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using ResultsService.Helper;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core;

namespace ResultsService.Controllers
{
	public class SearchTermsController : ApiController
	{
		private readonly ICoreServiceFactory _factory;
		private readonly ITraceEventProvider _logger;
		private readonly IAuditService _auditService;

		public SearchTermsController(ICoreServiceFactory factory, IAuditService auditService)
		{
			_factory = factory;
			_logger = _factory.GetTraceEventProvider("WebAppComponent");
			_auditService = auditService;
		}

		[HttpPost]
		[Route("api/v1.0/SearchTerms/Add")]
		public IHttpActionResult AddSearchTerm(SubQuestionsInfo searchTermInfo)
		{
			IUserContextProvider userContext = this._factory.GetUserContextProvider();

			// A missing body gets 400 before any data access.
			if (searchTermInfo == null)
			{
				return BadRequest("Search term details are required.");
			}

			// The creator is always stamped from the signed-in user, overwriting any value sent in
			// the body.
			searchTermInfo.CreatedBy = userContext.UserName;
			QuestionsData questionsData = new QuestionsData();
			SearchTermsService searchTermsService = new SearchTermsService();

			try
			{
				var tenantSearchTermList = questionsData.GetTenantSubQuestionsList(userContext.CurrentTenant);

				// Admins are checked against every tenant term, while other users are checked only
				// against the list ProfileHelper filters for their user name, so the duplicate set
				// depends on the caller's role.
				if (!userContext.IsUserInRole(SystemRoles.TenantAdmins) &&
				!userContext.IsUserInRole(AppRoles.ScmAdmin))
				{
					tenantSearchTermList = ProfileHelper.FilterSearchTerms(tenantSearchTermList, userContext.UserName);
				}

				if (searchTermsService.CheckDuplicateSubQuestion(searchTermInfo.Title, tenantSearchTermList))
				{
					var errorMessage = $"Duplicate search term '{searchTermInfo.Title}' found. Please create with different title.";
					// A duplicate title is refused with 406 Not Acceptable.
					throw WebErrorHandling.AsODataException(errorMessage, new Exception(errorMessage), HttpStatusCode.NotAcceptable);
				}

				int searchTermId = questionsData.AddTenantSubQuestions(searchTermInfo, userContext.CurrentTenant);
				// The new ID is set on the object before auditing so the serialized audit record
				// includes it.
				searchTermInfo.SubQuestionID = searchTermId;

				var details = new Dictionary<string, string>();
				details.Add("SearchTerm", JsonConvert.SerializeObject(searchTermInfo));
				// Auditing runs after the insert, so if it throws, the term stays stored while the
				// client receives the 500 error.
				_auditService.WriteAuditEntry(details, "SearchTerm", "SearchTerm", "Added", WellKnownAuditId.SearchTermAdded);

				return Ok(searchTermId);
			}
			catch (HttpResponseException hex)
			{
				Logger.Instance.Error(hex);
				_logger.TraceError(hex);
				throw;
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex);
				this._logger.TraceError(ex);
				throw WebErrorHandling.AsODataException("An error occured while adding SearchTerm.", ex, HttpStatusCode.InternalServerError);
			}
		}

	}
}
