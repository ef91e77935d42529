/*
 * Serves job and file analysis results over Web API for the caller's tenant. Each read action
 * checks the client access licence first and answers 403 with a fixed message through
 * PrepareForbiddenResponse when the check fails. It then validates its route or body input and
 * reads data scoped by the current tenant and, for job reads, the user name. All read actions
 * share one error shape: an HttpResponseException is logged to both the utility logger and the
 * trace provider and rethrown as is, while any other exception is traced wrapped in a fixed
 * message and passed to ResponseHelper.ThrowError. Job deletion has no licence check and is gated
 * by admin roles instead.
 */
using Brabefen.ContentAnalysis.BusinessLogic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Brabefen.ContentAnalysis.Common.DataContract;
using Newtonsoft.Json;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.Data;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace ResultsService.Controllers
{
	public partial class ResultsController : ApiController
	{
		/// <summary>
		/// Used only for the licence check; the service and data objects are created per call with
		/// new.
		/// </summary>
		private readonly ICoreServiceFactory _factory;
		private readonly ITraceEventProvider _logger;
		private readonly IUserContextProvider _userContext;
		public ResultsController(ICoreServiceFactory factory, ITraceManager traceManager, IUserContextProvider userContext)
		{
			_factory = factory;
			// Traces go to the web app component channel of the trace manager, and each catch
			// block also writes to the static utility logger.
			this._logger = traceManager.WebAppComponent;
			_userContext = userContext;
		}

		[Route("api/v1.0/Results/{tenantJobID}/{summaryOption}")]
		public async Task<HttpResponseMessage> GetJobResults(string tenantJobId, int summaryOption)
		{
			// Created before the try, so its construction is outside the error handling below.
			FileAnalysisService fileAnalysisService = new FileAnalysisService();
			try
			{
				{

					// The licence check runs before input validation, so a caller who fails it
					// gets 403 even when the job ID is empty.
					if (!await LicenseHelper.ValidateLicense(_factory).ConfigureAwait(false))
					{
						return PrepareForbiddenResponse();
					}

					if (string.IsNullOrEmpty(tenantJobId))
					{
						ResponseHelper.ThrowError("An invalid request.", HttpStatusCode.Forbidden);
					}

					// The result is serialized with null properties dropped and parsed back into a
					// JToken, so Request.CreateResponse returns the trimmed JSON through content
					// negotiation instead of the raw object.
					string response = JsonConvert.SerializeObject(fileAnalysisService
					 .GetJobResults(_userContext.CurrentTenant, tenantJobId, summaryOption, _userContext.UserName), new JsonSerializerSettings()
					 { NullValueHandling = NullValueHandling.Ignore }); return Request.CreateResponse(Newtonsoft.Json.Linq.JToken.Parse(response));
				}
			}
			catch (HttpResponseException hex)
			{
				Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(hex);
				_logger.TraceError(hex);
				// A bare throw keeps the original stack trace and the status code already set on
				// the exception.
				throw;
			}
			catch (Exception ex)
			{
				_logger.TraceError(new Exception("Unable to retrieve Job Result.", ex));
				Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
				ResponseHelper.ThrowError("Unable to retrieve Job Result.", ex);
			}
			return new HttpResponseMessage(HttpStatusCode.OK);
		}

		[Route("api/v1.1/Results/{tenantJobID}/{summaryOption}")]
		public async Task<HttpResponseMessage> GetJobResultsWithContentType(string tenantJobId, int summaryOption)
		{
			try
			{
				// A caller in the Core tenant who holds the system components role is treated as a
				// health probe. It gets 200 with no body before the licence check, so probes are
				// not subject to that check.
				if (string.Equals(_userContext.CurrentTenant, "Core", StringComparison.CurrentCultureIgnoreCase)
					&& _userContext.IsUserInRole(SystemRoles.SystemComponents))
				{
					//Health Check of the service
					return new HttpResponseMessage(HttpStatusCode.OK);
				}

				if (!await LicenseHelper.ValidateLicense(_factory).ConfigureAwait(false))
				{
					return PrepareForbiddenResponse();
				}

				if (string.IsNullOrEmpty(tenantJobId))
				{
					ResponseHelper.ThrowError("An Invalid request.", HttpStatusCode.Forbidden);
				}

				// Result building for this version goes through JobResult with the same tenant job
				// ID and summary option.
				return JobResult(tenantJobId, summaryOption);
			}
			catch (HttpResponseException hex)
			{
				Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(hex);
				_logger.TraceError(hex);
				throw;
			}
			catch (Exception ex)
			{
				_logger.TraceError(new Exception("Unable to retrieve Job Result.", ex));
				Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
				ResponseHelper.ThrowError("Unable to retrieve Job Result.", ex);
			}
			return new HttpResponseMessage(HttpStatusCode.OK);
		}

		[HttpPost]
		[Route("api/v1.0/FileResults")]
		public async Task<HttpResponseMessage> GetFileResult(List<string> tenantFileId)
		{
			try
			{
				{
					if (!await LicenseHelper.ValidateLicense(_factory).ConfigureAwait(false))
					{
						return PrepareForbiddenResponse();
					}

					if (tenantFileId == null || tenantFileId.Count == 0)
					{
						ResponseHelper.ThrowError("An invalid request.", HttpStatusCode.Forbidden);
					}

					// Duplicates are removed before the limit check, using the default
					// case-sensitive string comparison. For example, 10,001 entries with one
					// repeat give 10,000 distinct IDs and pass, while "a" and "A" count as two
					// IDs.
					IEnumerable<string> distictFileIds = tenantFileId.Distinct();
					if (distictFileIds.Count() > 10000)
					{
						ResponseHelper.ThrowError("More than 10K tenant File IDs are not supported.", HttpStatusCode.Forbidden);
					}

					return SubFilesResult(distictFileIds);
				}
			}
			catch (HttpResponseException hex)
			{
				Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(hex);
				_logger.TraceError(hex);
				throw;
			}
			catch (Exception ex)
			{
				_logger.TraceError(new Exception("Unable to retrieve File Result.", ex));
				Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
				ResponseHelper.ThrowError("Unable to retrieve File Result.", ex);
			}
			return new HttpResponseMessage(HttpStatusCode.OK);
		}

		[Route("api/v1.1/JobSummary/{tenantJobID}")]
		public async Task<HttpResponseMessage> GetJobResultsSummary(string tenantJobId)
		{
			// Filled only on the success path; the final return parses it into a JToken.
			string output = string.Empty;
			try
			{
				{
					if (!await LicenseHelper.ValidateLicense(_factory).ConfigureAwait(false))
					{
						return PrepareForbiddenResponse();
					}

					if (string.IsNullOrEmpty(tenantJobId))
					{
						ResponseHelper.ThrowError("An invalid tenant Job Id.", HttpStatusCode.Forbidden);
					}

					FileAnalysisData fileAnalysisData = new FileAnalysisData();
					// Unlike the other reads, this summary comes straight from the data layer
					// class instead of FileAnalysisService.
					JobResultInfo jobResult = fileAnalysisData.GetJobResultsSummary(_userContext.CurrentTenant, tenantJobId, _userContext.UserName);

					output = JsonConvert.SerializeObject(jobResult, new JsonSerializerSettings()
					{ NullValueHandling = NullValueHandling.Ignore });
				}
			}
			catch (HttpResponseException hex)
			{
				Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(hex);
				_logger.TraceError(hex);
				throw;
			}
			catch (Exception ex)
			{
				_logger.TraceError(new Exception("Unable to retrieve Job Summary.", ex));
				Brabefen.ContentAnalysis.Utility.Logger.Instance.Error(ex);
				ResponseHelper.ThrowError("Unable to retrieve Job Summary.", ex);
			}
			return Request.CreateResponse(Newtonsoft.Json.Linq.JToken.Parse(output));

		}

		[HttpDelete]
		[Route("api/v1.1/DeleteJobs/{tenantJobIDs}")]
		public HttpResponseMessage DeleteJobsByJobIds(string tenantJobIds)
		{
			// Tenant admins or users with the ScmAdmin role may delete; anyone else gets 403 with
			// no body. The route string is passed unparsed to the service, which also receives the
			// current tenant.
			if (_userContext.IsUserInRole(SystemRoles.TenantAdmins) || _userContext.IsUserInRole(AppRoles.ScmAdmin))
			{
				var fileAnalysisService = new FileAnalysisService();
				fileAnalysisService.DeleteJobsByJobIds(_userContext.CurrentTenant, tenantJobIds);
				return Request.CreateResponse(HttpStatusCode.OK);
			}
			return Request.CreateResponse(HttpStatusCode.Forbidden);
		}
		/// <summary>
		/// Shared 403 reply for failed licence checks, carrying a fixed message body.
		/// </summary>
		private HttpResponseMessage PrepareForbiddenResponse()
		{
			return Request.CreateResponse(HttpStatusCode.Forbidden, "Client Access Licenses exceeded.");
		}
	}
}
