/*
 * Wraps the job service's REST endpoints for jobs, job definitions, schedules, journal entries and
 * job activity leases behind async methods that all follow one path: resolve a named path template
 * from the shared request config, fill in an id or an OData query, build the request through
 * CreateRequestAsync, run it with one of two retry policies, then check the status and deserialize
 * the JSON body with Newtonsoft.Json. CreateRequestAsync is where the bearer token, session id and
 * timeout are attached. When a token provider is set, it first copies a freshly retrieved token
 * into the shared config. Reads mostly run under the policy that also retries timeouts, and most
 * writes use the plain policy. A 404 becomes null, a quiet return or a NotFoundException,
 * depending on the method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Brabefen.Cloud.Client.Interfaces;
using Brabefen.Cloud.Client.JobService.Interfaces;
using Brabefen.Cloud.Client.JobService.Models;
using Brabefen.Cloud.Client.JobService.Models;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;
using Brabefen.Cloud.Core.Web.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brabefen.Cloud.Client.Models;
using Formatting = Newtonsoft.Json.Formatting;

namespace Brabefen.Cloud.Client
{
	/// <summary>
	/// Beyond its fields, the instance keeps no per-call state. When a token provider is set,
	/// CreateRequestAsync overwrites the token fields of the one _callContext on every request, so
	/// concurrent calls on the same instance all write into that same config object.
	/// </summary>
	public class JobServiceClient : IJobServiceClient
	{
		public const string ServiceName = "JobsService";
		/// <summary>
		/// Default timeout that CreateRequestAsync stamps on every request. ValidateJobAsync raises
		/// it for its own request after the request has been created.
		/// </summary>
		private TimeSpan _requestTimeout;
		/// <summary>
		/// Holds the service URL, the named path templates, and the access token, refresh token,
		/// client id and session id that are read or written while requests are built.
		/// </summary>
		private readonly IRequestConfig _callContext;
		private readonly IRequestHandler _handler;
		/// <summary>
		/// Plain retry policy, used mainly by the calls that change server state.
		/// </summary>
		private readonly IRetryPolicy _retry;
		/// <summary>
		/// Retry policy used mainly by reads. When it is built from a factory it also treats
		/// TimeoutException as transient, so a timed-out request is tried again.
		/// </summary>
		private readonly IRetryPolicy _retryWithTimeout;
		/// <summary>
		/// Null when the client is built through the internal constructors or when the options
		/// carry no provider; requests then send whatever access token the config already holds.
		/// </summary>
		private readonly ITokenProvider _tokenProvider;
		/// <summary>
		/// Named path templates, registered with the config in every constructor and looked up
		/// later through GetUri. A {0} placeholder is filled by string.Format, so a Guid appears in
		/// its hyphenated 36-character form, as in Jobs(&lt;guid&gt;). Some names share one path
		/// and differ only in the HTTP method their callers use, for example GetJob, UpdateJob and
		/// DeleteJob. Keys must match the GetUri calls exactly, including InvalidateJobDefiniton.
		/// </summary>
		private Dictionary<string, string> API_URIS = new Dictionary<string, string>()
		{
			{ "GetJobs", "/api/v1.0/Jobs" },
			{ "WriteJobDefinition", "/api/v1.0/JobDefinitions"},
			{ "GetJobDefinition", "/api/v1.0/JobDefinitions({0})"},
			{ "DeleteJobDefinition", "/api/v1.0/JobDefinitions({0})"},
			{ "GetJobDefinitions", "/api/v1.0/JobDefinitions"},
			{ "CascadeDeleteJobDefinition", "/api/v1.0/JobDefinitions({0})/Verb.CascadingDelete"},
			{ "SuspendJobDefinition", "/api/v1.0/JobDefinitions({0})/Verb.Suspend"},
			{ "ResumeJobDefinition", "/api/v1.0/JobDefinitions({0})/Verb.Resume"},
			{ "AbortJobDefinition", "/api/v1.0/JobDefinitions({0})/Verb.Abort"},
			{ "CloneJobDefinition", "/api/v1.0/JobDefinitions({0})/Verb.Clone"},
			{ "GetJob", "/api/v1.0/Jobs({0})" },
			{ "JobJournal","/api/v1.0/Jobs({0})/journalEntries" },
			{ "JournalEntry","/api/v1.0/JournalEntries({0})" },
			{ "SubmitJob","/api/v1.0/Jobs/Verb.Submit" },
			{ "ExportJobJournal", "/api/v1.0/Jobs({0})/Verb.Export" },
			{ "ScheduleJob", "/api/v1.0/Jobs/Verb.Schedule" },
			{ "GetJobDefinitionSchedule","/api/v1.0/JobDefinitions({0})/Schedules" },
			{ "SuspendJob", "/api/v1.0/Jobs({0})/Verb.Suspend" },
			{ "AbortJob", "/api/v1.0/Jobs({0})/Verb.Abort" },
			{ "ResumeJob", "/api/v1.0/Jobs({0})/Verb.Resume" },
			{ "JobActivityLease", "/api/v1.0/JobActivityLeases('{0}')" },
			{ "JobActivityLeases", "/api/v1.0/JobActivityLeases" },
			{ "SetAccessToken", "/api/v1.0/Jobs({0})/Verb.SetAccessToken" },
			{ "UpdateJob", "/api/v1.0/Jobs({0})" },
			{ "DeleteJob", "/api/v1.0/Jobs({0})" },
			{ "RefreshAtRiskJobTokens", "/api/v1.0/Jobs/Verb.RenewAtRiskRefreshTokens" },
			{ "RefreshAtRiskScheduleTokens", "/api/v1.0/Schedules/Verb.RenewAtRiskRefreshTokens" },
			{ "DisableTenantSchedules", "/api/v1.0/Schedules/Verb.DisableTenantSchedules" },
			{ "DisableUserSchedules", "/api/v1.0/Schedules/Verb.DisableUserSchedules" },
			{ "GetJobsCountByStatus", "/api/v1.0/Jobs/Verb.StatusCount" },
			{ "ScheduleEndpoint", "/api/v1.0/Schedules({0})" },
			{ "ScheduleCollectionEndpoint", "/api/v1.0/Schedules" },
			{ "UserHasSchedules", "/api/v1.0/Schedules/Verb.ActiveSchedules" },
			{ "InvalidateJobDefiniton", "/api/v1.0/JobDefinitions({0})/Verb.Invalidate" },
			{ "ResumeAutoSuspendedJobs", "/api/v1.0/Jobs/Verb.ResumeAutoSuspended" },
			{ "LaunchScheduledJobs", "/api/v1.0/Jobs/Verb.LaunchScheduled" },
			{ "ValidateJob", "/api/v1.0/Jobs({0})/Verb.Validate" },
		};

		/// <summary>
		/// Guard rejects null options before anything else is read. Retry setup has three cases,
		/// checked in order: an explicit policy that fills both slots, a factory that yields two
		/// policies with transient classifiers attached, or no retry at all.
		/// </summary>
		public JobServiceClient(JobServiceClientOptions options)
		{
			Guard.ArgumentNotNull(options, "options");
			_callContext = new RequestConfig(options.ServiceUrl);
			// Every request method looks up one of these names through GetUri, so the templates
			// must be registered before any request method runs.
			_callContext.AddApiUris(API_URIS);
			if (options.Retry != null)
			{
				// One instance fills both slots and no classifier handlers are attached. Timeouts
				// are therefore retried only if the supplied policy already decides so.
				_retry = options.Retry;
				_retryWithTimeout = options.Retry;
			}
			else if (options.RetryFactory != null)
			{
				// Builds a name suffix from the retry settings. int.GetHashCode returns the value
				// itself, so the suffix is just the sum. TimeSpan.Milliseconds is the 0–999
				// component, not the total: RetryCount 3, an initial interval of 1.5 s and an
				// increment of 200 ms give 3 + 500 + 200 = 703, which makes the name
				// JobServiceClient703.
				int id = (options.RetryCount + options.RetryInitialInterval.Milliseconds + options.RetryIncrement.Milliseconds).GetHashCode();
				_retry = options.RetryFactory.GetRetryPolicy($"{nameof(JobServiceClient)}{id}", options.RetryCount, options.RetryInitialInterval,
														   options.RetryIncrement, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
				// This classifier decides from the exception whether the factory policy retries.
				// HTTP errors other than 400, 403 and 404 count as transient, and so do socket and
				// connection errors.
				_retry.OnIsTransient += _retryPolicy_OnIsTransient;

				// A second policy with the same name and settings, requested separately so it can
				// carry one extra classifier.
				_retryWithTimeout = options.RetryFactory.GetRetryPolicy($"{nameof(JobServiceClient)}{id}", options.RetryCount, options.RetryInitialInterval,
																	   options.RetryIncrement, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
				_retryWithTimeout.OnIsTransient += _retryPolicy_OnIsTransient;
				// Subscribed after the shared classifier, so for a TimeoutException this handler
				// runs second and sets Result to true. It never sets false, so it can only widen
				// what the first handler allows.
				_retryWithTimeout.OnIsTransient += _retryWithTimeout_OnIsTransient;
			}
			else
			{
				// Neither a policy nor a factory was supplied, so both slots get a NoRetryPolicy
				// instance and no classifiers are attached.
				_retry = new NoRetryPolicy();
				_retryWithTimeout = new NoRetryPolicy();
			}
			_tokenProvider = options.TokenProvider;
			// A handler supplied by the caller takes precedence and replaces how requests are
			// executed; otherwise a default RequestHandler is created.
			_handler = options.InnerHandler ?? new RequestHandler();
			_requestTimeout = options.DefaultRequestTimeout;
		}

		/// <summary>
		/// Passes a null retry policy along, so the other internal constructor substitutes
		/// NoRetryPolicy. No token provider is set on this path.
		/// </summary>
		internal JobServiceClient(RequestConfig serviceContext, Guid appId, IRequestHandler customHandler = null, ITraceEventProvider logger = null)
			: this(serviceContext, (IRetryPolicy)null, customHandler, logger)
		{ }

		/// <summary>
		/// Builds the client from a ready config. Both retry slots share one policy, no timeout
		/// classifier is attached, the token provider stays null and the timeout is fixed at one
		/// minute.
		/// </summary>
		internal JobServiceClient(IRequestConfig serviceContext, IRetryPolicy retry = null, IRequestHandler customHandler = null, ITraceEventProvider logger = null)
		{
			Guard.ArgumentNotNull(serviceContext, nameof(serviceContext));
			Guard.ArgumentNotNull(serviceContext, nameof(serviceContext));
			_callContext = serviceContext;
			_retry = retry ?? new NoRetryPolicy();
			_retryWithTimeout = _retry;
			_callContext.AddApiUris(API_URIS);
			_handler = customHandler ?? new RequestHandler();
			_requestTimeout = TimeSpan.FromMinutes(1);
		}

		/// <summary>
		/// Classifier for the factory-built policies. A 400, 404 or 403 response marks the failure
		/// as not transient, so it fails at once. Any other status in a ResponseException, for
		/// example 500 or 503, is marked transient. An exception that matches none of the branches
		/// leaves e.Result untouched, so the policy's own default stands.
		/// </summary>
		private void _retryPolicy_OnIsTransient(object sender, OnIsTransientEventArgs e)
		{
			var nonRetryableCodes = new HttpStatusCode[] { HttpStatusCode.BadRequest, HttpStatusCode.NotFound, HttpStatusCode.Forbidden };
			if (e.Exception is Core.Server.Interfaces.ResponseException)
			{
				var response = ((Core.Server.Interfaces.ResponseException)e.Exception).Response;
				e.Result = !nonRetryableCodes.Contains(response.StatusCode);
			}
			else if(e.Exception.IsSocketException())
			{
				e.Result = true;
			}
			else if(e.Exception.IsConnectionException())
			{
				e.Result = true;
			}
		}

		/// <summary>
		/// Attached only to the timeout-aware policy. It marks TimeoutException as transient and
		/// leaves every other exception to the shared classifier.
		/// </summary>
		private void _retryWithTimeout_OnIsTransient(object sender, OnIsTransientEventArgs e)
		{
			if (e.Exception is TimeoutException)
			{
				e.Result = true;
			}
		}

		public Task WriteJournalEntryAsync(Guid jobId, JobJournalEntryDTO journalDTO)
		{
			return WriteJournalEntryAsync(jobId, journalDTO, CancellationToken.None);
		}

		/// <summary>
		/// Posts one journal entry to the job's journalEntries collection. Guard rejects a default
		/// Guid before any request is made. A failed status is raised by ThrowOnError, and nothing
		/// is returned on success.
		/// </summary>
		public async Task WriteJournalEntryAsync(Guid jobId, JobJournalEntryDTO journalDTO, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobId, nameof(jobId));
			Guard.ArgumentNotNull(journalDTO, nameof(journalDTO));
			var uri = new Uri(string.Format(_callContext.GetUri("JobJournal").ToString(), jobId));
			var data = JsonConvert.SerializeObject(journalDTO);
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: new StringContent(data)).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
		}

		public Task<IJobDefinitionDTO> GetJobDefinitionAsync(Guid jobDefinitionId)
		{
			return GetJobDefinitionAsync(jobDefinitionId, CancellationToken.None);
		}

		/// <summary>
		/// Fetches one job definition. A 404 means the id is unknown and yields null rather than an
		/// exception, so callers must check for null. The body is deserialized from ContentString
		/// into the concrete JobDefinitionDTO and returned through the interface.
		/// </summary>
		public async Task<IJobDefinitionDTO> GetJobDefinitionAsync(Guid jobDefinitionId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobDefinitionId, nameof(jobDefinitionId));
			var uri = new Uri(string.Format(_callContext.GetUri("GetJobDefinition").ToString(), jobDefinitionId.ToString()));
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<JobDefinitionDTO>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return null;
			}
			response.ThrowOnError();
			return JsonConvert.DeserializeObject<JobDefinitionDTO>(response.ContentString);
		}

		public Task<JobStatusDTO> GetJobStatusAsync(Guid jobId)
		{
			return GetJobStatusAsync(jobId, CancellationToken.None);
		}

		/// <summary>
		/// Fetches a reduced view of a job: the $select list limits the response to status-related
		/// fields, and ContentString is then deserialized into JobStatusDTO. A 404 yields null.
		/// </summary>
		public async Task<JobStatusDTO> GetJobStatusAsync(Guid jobId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobId, nameof(jobId));
			var originalUri = string.Format(_callContext.GetUri("GetJob").ToString(), jobId.ToString());
			// The builder sets this fixed field list as the whole query of the formatted job URL.
			// The list is not passed through SanitizeODataQueryString.
			var uri = new UriBuilder(originalUri)
			{
				Query = "$select=id,definitionId,verb,state,lastWarning,lastError,warningCount,errorCount,started,completed,scheduledFor"
			}.Uri;

			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<JobDetailsDTO>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return null;
			}
			response.ThrowOnError();
			return JsonConvert.DeserializeObject<JobStatusDTO>(response.ContentString);
		}

		/// <summary>
		/// Fetches a job with an optional OData query from the caller, normalized first by
		/// SanitizeODataQueryString. A null query leaves the builder's query empty, so the plain
		/// resource URL is requested. A 404 yields null.
		/// </summary>
		public async Task<JobDetailsDTO> GetJobAsync(Guid jobId, CancellationToken cancellationToken, string odataQueryText = null)
		{
			Guard.ArgumentNotDefaultValue(jobId, nameof(jobId));
			var uriBuilder = new UriBuilder(string.Format(_callContext.GetUri("GetJob").ToString(), jobId.ToString()));
			odataQueryText = SanitizeODataQueryString(odataQueryText);
			uriBuilder.Query = odataQueryText;
			var uri = uriBuilder.Uri;
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<JobDetailsDTO>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return null;
			}
			response.ThrowOnError();
			return JsonConvert.DeserializeObject<JobDetailsDTO>(response.ContentString);
		}

		public Task<JobDetailsDTO> GetJobAsync(Guid jobId, CancellationToken cancellationToken)
		{
			return this.GetJobAsync(jobId, cancellationToken, null);
		}

		/// <summary>
		/// Returns the job counts per status. The JSON is read by hand: each element of the
		/// top-level value array becomes one JobStatusCountDTO, so a body of value:[{...},{...}]
		/// yields two items and an empty array yields an empty list. A 404 yields null instead of a
		/// list.
		/// </summary>
		public async Task<IEnumerable<JobStatusCountDTO>> GetJobsCountByStatusAsync(CancellationToken ct, string odataQueryText = null)
		{
			var uriBuilder = new UriBuilder(_callContext.GetUri("GetJobsCountByStatus"));
			odataQueryText = SanitizeODataQueryString(odataQueryText);
			uriBuilder.Query = odataQueryText;
			var uri = uriBuilder.Uri;

			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<IEnumerable<JobStatusCountDTO>>(request, _retryWithTimeout, ct).ConfigureAwait(false);

			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return null;
			}
			response.ThrowOnError();

			var jobStatusObject = JObject.Parse(response.ContentString);
			var jobStatusCountDtos = new List<JobStatusCountDTO>();
			foreach (var jsonObj in jobStatusObject["value"].Children().ToList())
			{
				jobStatusCountDtos.Add(jsonObj.ToObject<JobStatusCountDTO>());
			}
			return jobStatusCountDtos;
		}

		public Task<int> GetJobsCountForJobdefinitionAsync(Guid jobDefinitionId)
		{
			return this.GetJobsCountForJobdefinitionAsync(jobDefinitionId, CancellationToken.None);
		}

		/// <summary>
		/// Counts a definition's jobs without downloading them: $count=true asks for the total and
		/// $top=1 caps the entries at one. The total comes from QueryResult.TotalCount; if the
		/// response carries no count, reading Value on the empty nullable throws
		/// InvalidOperationException. There is no 404 branch, so a not-found status goes straight
		/// to ThrowOnError.
		/// </summary>
		public async Task<int> GetJobsCountForJobdefinitionAsync(Guid jobDefinitionId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobDefinitionId, nameof(jobDefinitionId));
			var originalUri = _callContext.GetUri("GetJobs").ToString();
			var uri = new UriBuilder(originalUri)
			{
				Query = $"$filter=definitionId eq {jobDefinitionId}&$count=true&$top=1"
			}.Uri;

			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<QueryResult<JobDetailsDTO>>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);

			response.ThrowOnError();
			var queryResult = JsonConvert.DeserializeObject<QueryResult<JobDetailsDTO>>(response.ContentString);
			return queryResult.TotalCount.Value;
		}
		/// <summary>
		/// Runs the enumerable overload with no cancellation and copies its result into a List.
		/// </summary>
		public async Task<List<JobDetailsDTO>> GetMostRecentJobsForJobDefinitionAsync(Guid jobDefinitionId, int jobCount)
		{
			return (await GetMostRecentJobsForJobDefinitionAsync(jobDefinitionId, jobCount, CancellationToken.None).ConfigureAwait(false)).ToList();
		}

		/// <summary>
		/// Newest jobs come first: $orderby=created desc is combined with $top set to jobCount, so
		/// a jobCount of 5 asks for at most the five most recently created jobs of the definition.
		/// Guard rejects a zero or negative count before any request is made.
		/// </summary>
		public async Task<IEnumerable<JobDetailsDTO>> GetMostRecentJobsForJobDefinitionAsync(Guid jobDefinitionId, int jobCount, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobDefinitionId, nameof(jobDefinitionId));
			Guard.ArgumentNotZeroOrNegativeValue(jobCount, nameof(jobCount));
			var originalUri = _callContext.GetUri("GetJobs").ToString();
			var uri = new UriBuilder(originalUri)
			{
				Query = $"$filter=definitionId eq {jobDefinitionId}&$orderby=created desc&$top={jobCount}"
			}.Uri;

			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<QueryResult<JobDetailsDTO>>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);

			response.ThrowOnError();
			var queryResult = JsonConvert.DeserializeObject<QueryResult<JobDetailsDTO>>(response.ContentString);
			return queryResult.Entries;
		}
		public Task<IEnumerable<IJobDefinitionDTO>> GetJobDefinitionsAsync(string odataQueryText = null)
		{
			return GetJobDefinitionsAsync(CancellationToken.None, odataQueryText);
		}
		/// <summary>
		/// Lists job definitions, optionally filtered or paged by an OData query. Only the Entries
		/// of the QueryResult envelope are returned, so any total count in the response is not
		/// passed on.
		/// </summary>
		public async Task<IEnumerable<IJobDefinitionDTO>> GetJobDefinitionsAsync(CancellationToken cancellationToken, string odataQueryText = null)
		{
			var uriBuilder = new UriBuilder(_callContext.GetUri("GetJobDefinitions"));
			odataQueryText = SanitizeODataQueryString(odataQueryText);
			uriBuilder.Query = odataQueryText;
			var uri = uriBuilder.Uri;
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<QueryResult<JobDefinitionDTO>>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
			var queryResult = JsonConvert.DeserializeObject<QueryResult<JobDefinitionDTO>>(response.ContentString);
			return queryResult.Entries;
		}

		/// <summary>
		/// Same flow as GetJobDefinitionsAsync, run against the jobs collection. Only Entries are
		/// returned.
		/// </summary>
		public async Task<IEnumerable<JobDetailsDTO>> GetJobsAsync(CancellationToken cancellationToken, string odataQueryText = null)
		{
			var uriBuilder = new UriBuilder(_callContext.GetUri("GetJobs"));
			odataQueryText = SanitizeODataQueryString(odataQueryText);
			uriBuilder.Query = odataQueryText;
			var uri = uriBuilder.Uri;
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<QueryResult<JobDetailsDTO>>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
			var queryResult = JsonConvert.DeserializeObject<QueryResult<JobDetailsDTO>>(response.ContentString);
			return queryResult.Entries;
		}
		/// <summary>
		/// Runs the enumerable overload without cancellation and copies the schedules into a List.
		/// </summary>
		public async Task<List<ScheduleDTO>> GetJobSchedulesAsync(Guid jobDefinitionId)
		{
			return (await GetJobSchedulesAsync(jobDefinitionId, CancellationToken.None).ConfigureAwait(false)).ToList();
		}
		/// <summary>
		/// Lists a definition's schedules. Unlike the single-item reads, a 404 raises a
		/// NotFoundException that wraps a ResponseException built from the response and names the
		/// definition id.
		/// </summary>
		public async Task<IEnumerable<ScheduleDTO>> GetJobSchedulesAsync(Guid jobDefinitionId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobDefinitionId, nameof(jobDefinitionId));
			var uri = new Uri(string.Format(_callContext.GetUri("GetJobDefinitionSchedule").ToString(), jobDefinitionId.ToString()));
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<QueryResult<ScheduleDTO>>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Can't find JobDefinition with Id={jobDefinitionId}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();

			var scheduleCollection = JsonConvert.DeserializeObject<QueryResult<ScheduleDTO>>(response.ContentString);

			return scheduleCollection.Entries;
		}

		/// <summary>
		/// Posts an empty body to the clone verb and returns the id of the copy. The id is read
		/// from the JobDefinitionDTO in the response body, not from a Location header. Runs under
		/// the plain policy, so the extra timeout classifier does not apply.
		/// </summary>
		public async Task<Guid> CloneJobDefinitionAsync(Guid jobDefinitionId, CancellationToken ct)
		{
			Guard.ArgumentNotDefaultValue(jobDefinitionId, nameof(jobDefinitionId));
			var uri = new Uri(string.Format(_callContext.GetUri("CloneJobDefinition").ToString(), jobDefinitionId.ToString()));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: new StringContent(string.Empty)).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, ct).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Unable to find JobDefinition with Id={jobDefinitionId}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
			return JsonConvert.DeserializeObject<JobDefinitionDTO>(response.ContentString).id;
		}

		/// <summary>
		/// The DTO is serialized with EnumToODataFriendlyValueConverter for its enum values. The
		/// new id is taken from the first Location header value by the GetId extension.
		/// </summary>
		public async Task<Guid> CreateJobDefinitionAsync(IJobDefinitionDTO jobDefinition, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(jobDefinition, nameof(jobDefinition));
			var uri = _callContext.GetUri("WriteJobDefinition");
			var content = new StringContent(JsonConvert.SerializeObject(jobDefinition, new EnumToODataFriendlyValueConverter()));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content:content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
			return new Uri(response.Headers.GetValues("Location").First()).GetId();
		}

		/// <summary>
		/// Replacement targets the same collection URL as creation. The request is built as a POST,
		/// then given HttpMethod.Put through request.Method before it is executed. The id is again
		/// read from Location.
		/// </summary>
		public async Task<Guid> ReplaceJobDefinitionAsync(IJobDefinitionDTO jobDefinition, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(jobDefinition, nameof(jobDefinition));
			var uri = _callContext.GetUri("WriteJobDefinition");
			var content = new StringContent(JsonConvert.SerializeObject(jobDefinition, new EnumToODataFriendlyValueConverter()));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: content).ConfigureAwait(false);
			request.Method(HttpMethod.Put);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
			return new Uri(response.Headers.GetValues("Location").First()).GetId();
		}
		/// <summary>
		/// Deletes a definition. A 404 returns quietly, so deleting a definition that is already
		/// gone is not an error.
		/// </summary>
		public async Task DeleteJobDefinitionAsync(Guid jobDefinitionId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobDefinitionId, nameof(jobDefinitionId));
			var uri = new Uri(string.Format(_callContext.GetUri("DeleteJobDefinition").ToString(), jobDefinitionId.ToString()));
			var request = await CreateRequestAsync(uri, HttpMethod.Delete).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<JobDefinitionDTO>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return;
			}
			response.ThrowOnError();
		}

		/// <summary>
		/// Sends a DELETE to the definition's CascadingDelete verb path. A 404 returns quietly, as
		/// in DeleteJobDefinitionAsync.
		/// </summary>
		public async Task CascadeDeleteJobDefinitionAsync(Guid jobDefinitionId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobDefinitionId, nameof(jobDefinitionId));
			var uri = new Uri(string.Format(_callContext.GetUri("CascadeDeleteJobDefinition").ToString(), jobDefinitionId.ToString()));
			var request = await CreateRequestAsync(uri, HttpMethod.Delete).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<JobDefinitionDTO>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return;
			}
			response.ThrowOnError();
		}

		/// <summary>
		/// Deletes a job. A 404 returns quietly, so an already missing job is not an error.
		/// </summary>
		public async Task DeleteJobAsync(Guid jobId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobId, nameof(jobId));
			var uri = new Uri(string.Format(_callContext.GetUri("DeleteJob").ToString(), jobId.ToString()));
			var request = await CreateRequestAsync(uri, HttpMethod.Delete).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<JobDefinitionDTO>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return;
			}
			response.ThrowOnError();
		}
		public Task<Guid> SubmitJobAsync(JobSubmissionDTO jobDTO)
		{
			return SubmitJobAsync(jobDTO, CancellationToken.None);
		}
		/// <summary>
		/// Submits a job and returns the new job's id, parsed from the Location header of the
		/// response.
		/// </summary>
		public async Task<Guid> SubmitJobAsync(JobSubmissionDTO jobDTO, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(jobDTO, nameof(jobDTO));
			var uri = _callContext.GetUri("SubmitJob");
			var content = new StringContent(JsonConvert.SerializeObject(jobDTO));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
			return new Uri(response.Headers.GetValues("Location").First()).GetId();
		}
		/// <summary>
		/// Same request shape as SubmitJobAsync, posted to the schedule verb instead. The returned
		/// id is again read from Location.
		/// </summary>
		public async Task<Guid> ScheduleJobAsync(JobSubmissionDTO jobDTO, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(jobDTO, nameof(jobDTO));
			var uri = _callContext.GetUri("ScheduleJob");
			var content = new StringContent(JsonConvert.SerializeObject(jobDTO));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
			return new Uri(response.Headers.GetValues("Location").First()).GetId();
		}
		/// <summary>
		/// These overloads all pass into the full SuspendJobAsync, with resumeAfter null and
		/// CancellationToken.None unless the caller supplies them.
		/// </summary>
		public Task SuspendJob(Guid jobId, string suspendType = "", bool isAutoSuspend = false)
		{
			return SuspendJobAsync(jobId, null, CancellationToken.None, suspendType, isAutoSuspend);
		}
		public Task SuspendJobAsync(Guid jobId, string suspendType, bool isAutoSuspend, CancellationToken cancellationToken)
		{
			return SuspendJobAsync(jobId, null, cancellationToken, suspendType, isAutoSuspend);
		}
		public Task SuspendJobAsync(Guid jobId, string suspendType = "", bool isAutoSuspend = false)
		{
			return SuspendJobAsync(jobId, null, CancellationToken.None, suspendType, isAutoSuspend);
		}
		public Task SuspendJobAsync(Guid jobId, TimeSpan? resumeAfter, string suspendType = "", bool isAutoSuspend = false)
		{
			return SuspendJobAsync(jobId, resumeAfter, CancellationToken.None, suspendType, isAutoSuspend);
		}

		/// <summary>
		/// Suspends a job. The body always carries isAutoSuspend and suspendType. resumeAfter is
		/// added only when supplied, written by XmlConvert as an ISO 8601 duration, so 90 minutes
		/// becomes PT1H30M. With the defaults and no resumeAfter, the body is
		/// {"isAutoSuspend":false,"suspendType":""}. A 404 raises NotFoundException.
		/// </summary>
		public async Task SuspendJobAsync(Guid jobId, TimeSpan? resumeAfter, CancellationToken cancellationToken, string suspendType = "", bool isAutoSuspend = false)
		{
			Guard.ArgumentNotDefaultValue(jobId, nameof(jobId));
			var uri = new Uri(string.Format(_callContext.GetUri("SuspendJob").ToString(), jobId));
			// A null suspendType is sent as an empty string, so the property is never serialized
			// as JSON null.
			suspendType = suspendType ?? string.Empty;
			object suspendRequest = resumeAfter.HasValue ? new
			{
				isAutoSuspend = isAutoSuspend,
				suspendType = suspendType,
				resumeAfter = XmlConvert.ToString(resumeAfter.Value)
			} 
			: (object)new 
			{ 
				isAutoSuspend = isAutoSuspend,
				suspendType = suspendType
			};
			var body = new StringContent(JsonConvert.SerializeObject(suspendRequest));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: body).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Unable to find job with Id={jobId}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
		}

		public Task RefreshAtRiskScheduleTokensAsync(TimeSpan? expiringWithin)
		{
			return RefreshAtRiskScheduleTokensAsync(expiringWithin, CancellationToken.None);
		}

		/// <summary>
		/// Asks the service to renew at-risk refresh tokens on schedules. With expiringWithin null
		/// the body is an empty string. Otherwise it holds the window as an ISO 8601 duration, for
		/// example two days as {"expiringWithin":"P2D"}.
		/// </summary>
		public async Task RefreshAtRiskScheduleTokensAsync(TimeSpan? expiringWithin, CancellationToken cancellationToken)
		{
			var uri = _callContext.GetUri("RefreshAtRiskScheduleTokens");
			HttpContent content = new StringContent(string.Empty);
			if (expiringWithin != null)
			{
                content = new StringContent(JsonConvert.SerializeObject(new
                                                                        {
                                                                            expiringWithin = XmlConvert.ToString((TimeSpan)expiringWithin)
                                                                        }));
            }

			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
		}

		public Task RefreshAtRiskJobTokensAsync(TimeSpan? expiringWithin)
		{
			return RefreshAtRiskJobTokensAsync(expiringWithin, CancellationToken.None);
		}

		/// <summary>
		/// Job counterpart of RefreshAtRiskScheduleTokensAsync, with the same body rules and no
		/// not-found handling.
		/// </summary>
		public async Task RefreshAtRiskJobTokensAsync(TimeSpan? expiringWithin, CancellationToken cancellationToken)
		{
			var uri = _callContext.GetUri("RefreshAtRiskJobTokens");
			HttpContent content = new StringContent(string.Empty);
			if (expiringWithin != null)
			{
				content = new StringContent(JsonConvert.SerializeObject(new
				{
					expiringWithin = XmlConvert.ToString((TimeSpan)expiringWithin)
				}));
			}

			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
		}

		public Task<bool> JobActivityLeaseExistsAsync(string correlationId)
		{
			return this.JobActivityLeaseExistsAsync(correlationId, CancellationToken.None);
		}

		/// <summary>
		/// Checks whether a lease exists by fetching it. A 404 yields false and any other failure
		/// is raised by ThrowOnError. A successful body is still deserialized with
		/// TimeSpanConverter before true is returned, so a body that cannot be parsed throws from
		/// JsonConvert instead of returning true.
		/// </summary>
		public async Task<bool> JobActivityLeaseExistsAsync(string correlationId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNullOrEmptyString(correlationId, nameof(correlationId));
			// Lease keys are strings, so the template wraps the correlation id in single quotes,
			// for example JobActivityLeases('abc').
			var uri = new Uri(string.Format(_callContext.GetUri("JobActivityLease").ToString(), correlationId));
			var request = await CreateRequestAsync(uri, HttpMethod.Get);
			var response = await _handler.ExecuteAsync<JobActivityLeaseDTO>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return false;
			}
			response.ThrowOnError();
			JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.Converters.Add(new TimeSpanConverter());
			JsonConvert.DeserializeObject<JobActivityLeaseDTO>(response.ContentString, settings);
			return true;
		}

		public Task<IJobActivityLeaseDTO> GetJobActivityLeaseAsync(string correlationId)
		{
			return GetJobActivityLeaseAsync(correlationId, CancellationToken.None);
		}

		/// <summary>
		/// Fetches one lease. The body is deserialized with a TimeSpanConverter in the settings. A
		/// 404 yields null.
		/// </summary>
		public async Task<IJobActivityLeaseDTO> GetJobActivityLeaseAsync(string correlationId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNullOrEmptyString(correlationId, nameof(correlationId));
			var uri = new Uri(string.Format(_callContext.GetUri("JobActivityLease").ToString(), correlationId));
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<JobActivityLeaseDTO>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return null;
			}
			response.ThrowOnError();
			JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.Converters.Add(new TimeSpanConverter());
			return JsonConvert.DeserializeObject<JobActivityLeaseDTO>(response.ContentString, settings);
		}

		public Task<IEnumerable<IJobActivityLeaseDTO>> GetJobActivityLeasesAsync(string oDataQueryText = null)
		{
			return GetJobActivityLeasesAsync(oDataQueryText, CancellationToken.None);
		}

		/// <summary>
		/// Lists leases. The query is sanitized and applied only when it is non-null; otherwise the
		/// bare collection URL is requested.
		/// </summary>
		public async Task<IEnumerable<IJobActivityLeaseDTO>> GetJobActivityLeasesAsync(string oDataQueryText, CancellationToken cancellationToken)
		{
			var uriBuilder = new UriBuilder(_callContext.GetUri("JobActivityLeases"));
			if (oDataQueryText != null)
			{
				oDataQueryText = SanitizeODataQueryString(oDataQueryText);
				uriBuilder.Query = oDataQueryText;
			}
			var uri = uriBuilder.Uri;
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<QueryResult<JobActivityLeaseDTO>>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
			JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.Converters.Add(new TimeSpanConverter());
			QueryResult<JobActivityLeaseDTO> leaseResults = JsonConvert.DeserializeObject<QueryResult<JobActivityLeaseDTO>>(response.ContentString, settings);
			return leaseResults.Entries;
		}

		public Task<IJobActivityLeaseDTO> CreateJobActivityLeaseAsync(IJobActivityLeaseDTO jobActivityLeaseDTO)
		{
			return CreateJobActivityLeaseAsync(jobActivityLeaseDTO, CancellationToken.None);
		}

		/// <summary>
		/// Creates a lease by posting it to the collection and returns the copy the server sends
		/// back. Serializing and deserializing use the same settings with TimeSpanConverter, so
		/// both directions share one TimeSpan format.
		/// </summary>
		public async Task<IJobActivityLeaseDTO> CreateJobActivityLeaseAsync(IJobActivityLeaseDTO jobActivityLeaseDTO, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(jobActivityLeaseDTO, nameof(jobActivityLeaseDTO));

			var uri = _callContext.GetUri("JobActivityLeases");

			JsonSerializerSettings serializerSettings = new JsonSerializerSettings();
			serializerSettings.Converters.Add(new TimeSpanConverter());
			var content = new StringContent(JsonConvert.SerializeObject(jobActivityLeaseDTO, serializerSettings));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<JobActivityLeaseDTO>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();

			IJobActivityLeaseDTO newLease = JsonConvert.DeserializeObject<JobActivityLeaseDTO>(response.ContentString, serializerSettings);
			return newLease;
		}

		public Task<IJobActivityLeaseDTO> UpdateJobActivityLeaseAsync(IJobActivityLeaseDTO jobActivityLeaseDTO)
		{
			return UpdateJobActivityLeaseAsync(jobActivityLeaseDTO, CancellationToken.None);
		}

		/// <summary>
		/// Replaces a lease, found by correlation id, with a PUT. Guard rejects a null DTO and a
		/// null or empty CorrelationId, because that id forms the URL. A 404 raises
		/// NotFoundException naming the correlation id.
		/// </summary>
		public async Task<IJobActivityLeaseDTO> UpdateJobActivityLeaseAsync(IJobActivityLeaseDTO jobActivityLeaseDTO, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(jobActivityLeaseDTO, nameof(jobActivityLeaseDTO));
			Guard.ArgumentNotNullOrEmptyString(jobActivityLeaseDTO.CorrelationId, "CorrelationId");

			JsonSerializerSettings serializerSettings = new JsonSerializerSettings();
			serializerSettings.Converters.Add(new TimeSpanConverter());
			var uri = new Uri(string.Format(_callContext.GetUri("JobActivityLease").ToString(), jobActivityLeaseDTO.CorrelationId));
			var content = new StringContent(JsonConvert.SerializeObject(jobActivityLeaseDTO, serializerSettings));
			var request = await CreateRequestAsync(uri, HttpMethod.Put, "application/json", content).ConfigureAwait(false);
			request.ContentType = "application/json";
			var response = await _handler.ExecuteAsync<JobActivityLeaseDTO>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Unable to find JobActivityLease with CorrelationId={jobActivityLeaseDTO.CorrelationId}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
			IJobActivityLeaseDTO updatedLease = JsonConvert.DeserializeObject<JobActivityLeaseDTO>(response.ContentString, serializerSettings);
			return updatedLease;
		}

		public Task DisableTenantSchedulesAsync(string tenantName)
		{
			return DisableTenantSchedulesAsync(tenantName, CancellationToken.None);
		}

		/// <summary>
		/// Posts {"name":tenantName} to the tenant verb. The path has no placeholder, so
		/// string.Format only turns the template into a string for the new Uri.
		/// </summary>
		public async Task DisableTenantSchedulesAsync(string tenantName, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNullOrEmptyString(tenantName, nameof(tenantName));
			var content = new StringContent(JsonConvert.SerializeObject(new
			{
				name = tenantName
			}));
			var uri = new Uri(string.Format(_callContext.GetUri("DisableTenantSchedules").ToString()));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
		}

		/// <summary>
		/// Same as DisableTenantSchedulesAsync, but it sends the user name as the name property and
		/// targets the user verb path.
		/// </summary>
		public async Task DisableUserSchedulesAsync(string userName, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNullOrEmptyString(userName, nameof(userName));
			var content = new StringContent(JsonConvert.SerializeObject(new
			{
				name = userName
			}));
			var uri = new Uri(string.Format(_callContext.GetUri("DisableUserSchedules").ToString()));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
		}

		/// <summary>
		/// Partly updates a schedule with PATCH. Null properties are left out when serializing, so
		/// only the properties set on the DTO are sent. The schedule Id must not be the default
		/// Guid, because it fills the URL.
		/// </summary>
		public async Task UpdateScheduleAsync(ScheduleDTO scheduleDTO, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(scheduleDTO, nameof(scheduleDTO));
			Guard.ArgumentNotDefaultValue(scheduleDTO.Id, nameof(scheduleDTO.Id));
			var uri = new Uri(string.Format(_callContext.GetUri("ScheduleEndpoint").ToString(), scheduleDTO.Id));
			HttpContent content = new StringContent(JsonConvert.SerializeObject(scheduleDTO, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
			var request = await CreateRequestAsync(uri, new HttpMethod("PATCH"), content: content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
		}

		/// <summary>
		/// Overload without a cancellation token. It calls ExecuteAsync without one, has no 404
		/// branch, so a missing lease goes to ThrowOnError, and it returns the raw response to the
		/// caller.
		/// </summary>
		public async Task<IResponse<string>> DeleteJobActivityLeaseAsync(string correlationId)
		{
			Guard.ArgumentNotNullOrEmptyString(correlationId, nameof(correlationId));
			var uri = new Uri(string.Format(_callContext.GetUri("JobActivityLease").ToString(), correlationId));
			var request = await CreateRequestAsync(uri, HttpMethod.Delete).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry).ConfigureAwait(false);
			response.ThrowOnError();
			return response;
		}

		/// <summary>
		/// Unlike the overload above, a 404 here returns quietly and no response is handed back.
		/// </summary>
		public async Task DeleteJobActivityLeaseAsync(string correlationId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNullOrEmptyString(correlationId, nameof(correlationId));
			var uri = new Uri(string.Format(_callContext.GetUri("JobActivityLease").ToString(), correlationId));
			var request = await CreateRequestAsync(uri, HttpMethod.Delete).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return;
			}
			response.ThrowOnError();
		}

		public Task<IEnumerable<IJobActivityLeaseDTO>> GetExpiredJobActivityLeasesAsync()
		{
			return GetExpiredJobActivityLeasesAsync(CancellationToken.None);
		}

		/// <summary>
		/// Lists leases whose Expiration is at or before the client's current UTC time. The $filter
		/// parameter is added to the request through Param after the request is created, not
		/// through UriBuilder. The timestamp uses the round-trip o format, which keeps full
		/// precision and the trailing Z of a UTC value.
		/// </summary>
		public async Task<IEnumerable<IJobActivityLeaseDTO>> GetExpiredJobActivityLeasesAsync(CancellationToken cancellationToken)
		{
			var uriBuilder = new Uri(_callContext.GetUri("JobActivityLeases").ToString());
			var request = await CreateRequestAsync(uriBuilder, HttpMethod.Get).ConfigureAwait(false);
			request.Param("$filter", $"Expiration le {DateTime.UtcNow.ToString("o")}");
			var response = await _handler.ExecuteAsync<QueryResult<JobActivityLeaseDTO>>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
			var leaseResults = JsonConvert.DeserializeObject<QueryResult<JobActivityLeaseDTO>>(response.ContentString, new TimeSpanConverter());
			return leaseResults.Entries;
		}

		public Task SetAccessTokenAsync(Guid jobId, IAccessToken accessToken)
		{
			return SetAccessTokenAsync(jobId, accessToken, CancellationToken.None);
		}

		/// <summary>
		/// Posts the serialized access token to the job's SetAccessToken verb. A 404 raises
		/// NotFoundException naming the job.
		/// </summary>
		public async Task SetAccessTokenAsync(Guid jobId, IAccessToken accessToken, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(jobId, nameof(jobId));
			Guard.ArgumentNotNull(accessToken, nameof(accessToken));
			var uri = new Uri(string.Format(_callContext.GetUri("SetAccessToken").ToString(), jobId.ToString()));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: new StringContent(JsonConvert.SerializeObject(accessToken))).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Unable to find job with Id={jobId}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
		}

		public Task AbortJobAsync(Guid jobId)
		{
			return AbortJobAsync(jobId, CancellationToken.None);
		}

		/// <summary>
		/// Posts an empty string body to the job's abort verb. A 404 raises NotFoundException
		/// naming the job id.
		/// </summary>
		public async Task AbortJobAsync(Guid jobId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobId, nameof(jobId));
			var uri = new Uri(string.Format(_callContext.GetUri("AbortJob").ToString(), jobId));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: new StringContent(string.Empty)).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Unable to find job with Id={jobId}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
		}

		/// <summary>
		/// Aborts at definition level, with the same empty body and 404 handling as AbortJobAsync.
		/// </summary>
		public async Task AbortJobDefinitionAsync(Guid jobDefinitionId, CancellationToken ct)
		{
			Guard.ArgumentNotDefaultValue(jobDefinitionId, nameof(jobDefinitionId));
			var uri = new Uri(string.Format(_callContext.GetUri("AbortJobDefinition").ToString(), jobDefinitionId));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: new StringContent(string.Empty)).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, ct).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Unable to find JobDefinition with Id={jobDefinitionId}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
		}

		public Task ResumeJobAsync(Guid jobId)
		{
			return ResumeJobAsync(jobId, CancellationToken.None);
		}

		/// <summary>
		/// Posts an empty body to the job's resume verb. A 404 raises NotFoundException, as in
		/// AbortJobAsync.
		/// </summary>
		public async Task ResumeJobAsync(Guid jobId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobId, nameof(jobId));
			var uri = new Uri(string.Format(_callContext.GetUri("ResumeJob").ToString(), jobId));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: new StringContent(string.Empty)).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Unable to find job with Id={jobId}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
		}

		/// <summary>
		/// Resumes at definition level, with the same empty body and 404 handling as
		/// ResumeJobAsync.
		/// </summary>
		public async Task ResumeJobDefinitionAsync(Guid jobDefinitionId, CancellationToken ct)
		{
			Guard.ArgumentNotDefaultValue(jobDefinitionId, nameof(jobDefinitionId));
			var uri = new Uri(string.Format(_callContext.GetUri("ResumeJobDefinition").ToString(), jobDefinitionId));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: new StringContent(string.Empty)).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, ct).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Unable to find JobDefinition with Id={jobDefinitionId}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
		}

		public Task UpdateJobAsync(Guid jobId, JobUpdateDTO jobUpdateDTO)
		{
			return UpdateJobAsync(jobId, jobUpdateDTO, CancellationToken.None);
		}

		/// <summary>
		/// Patches a job, sending only the non-null properties of the update DTO as
		/// application/json. There is no 404 branch, so a missing job is raised by ThrowOnError.
		/// </summary>
		public async Task UpdateJobAsync(Guid jobId, JobUpdateDTO jobUpdateDTO, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobId, nameof(jobId));
			Guard.ArgumentNotNull(jobUpdateDTO, nameof(jobUpdateDTO));
			var uri = new Uri(string.Format(_callContext.GetUri("UpdateJob").ToString(), jobId));
			HttpContent content = new StringContent(string.Empty);
			if (jobUpdateDTO != null)
			{
				content = new StringContent(JsonConvert.SerializeObject(jobUpdateDTO, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
			}
			var request = await CreateRequestAsync(uri, new HttpMethod("PATCH"), "application/json", content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
		}
		/// <summary>
		/// Suspends a definition with the fixed body {"isAutoSuspend":false,"suspendType":""}. A
		/// 404 raises NotFoundException.
		/// </summary>
		public async Task SuspendJobDefinitionAsync(Guid jobDefinitionId, CancellationToken ct)
		{
			Guard.ArgumentNotDefaultValue(jobDefinitionId, nameof(jobDefinitionId));
			var uri = new Uri(string.Format(_callContext.GetUri("SuspendJobDefinition").ToString(), jobDefinitionId));
			var content = new StringContent(JsonConvert.SerializeObject(new
			{
				isAutoSuspend = false,
				suspendType = ""
			}));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content:content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, ct).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Unable to find job with Id={jobDefinitionId}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
		}
		/// <summary>
		/// Reads one journal entry by its own id, not by the job id. A 404 yields null.
		/// </summary>
		public async Task<JobJournalEntryDTO> GetJournalEntryAsync(Guid entyId,  CancellationToken cancellationToken)
		{
			var uri = new Uri(string.Format(_callContext.GetUri("JournalEntry").ToString(), entyId));
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return null;
			}
			response.ThrowOnError();
			return JsonConvert.DeserializeObject<JobJournalEntryDTO>(response.ContentString);
		}

		/// <summary>
		/// Deletes one journal entry by its own id. A missing entry returns quietly.
		/// </summary>
		public async Task DeleteJournalEntryAsync(Guid entyId, CancellationToken cancellationToken)
		{
			var uri = new Uri(string.Format(_callContext.GetUri("JournalEntry").ToString(), entyId));
			var request = await CreateRequestAsync(uri, HttpMethod.Delete).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return;
			}
			response.ThrowOnError();
		}

		/// <summary>
		/// Lists a job's journal entries, where id is the job id. The whole QueryResult envelope is
		/// returned, so TotalCount stays available next to Entries. A null query requests the bare
		/// journal URL.
		/// </summary>
		public async Task<QueryResult<JobJournalEntryDTO>> GetJournalEntriesAsync(Guid id, CancellationToken cancellationToken, string oDataQueryText = null)
		{
			var uriBuilder = new UriBuilder(string.Format(_callContext.GetUri("JobJournal").ToString(), id));
			if (oDataQueryText != null)
			{
				oDataQueryText = SanitizeODataQueryString(oDataQueryText);
				uriBuilder.Query = oDataQueryText;
			}
			var uri = uriBuilder.Uri;
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
			return JsonConvert.DeserializeObject<QueryResult<JobJournalEntryDTO>>(response.ContentString);
		}

		/// <summary>
		/// Normalizes a caller's OData query before it is set on a UriBuilder. Leading question
		/// marks and spaces are removed, because the builder supplies its own separator. Each regex
		/// then rewrites a system option and anything after it up to the first equals sign into the
		/// bare option plus equals sign, so "?$top =5&amp;$filter  =state eq 1" becomes
		/// "$top=5&amp;$filter=state eq 1". A null query is returned unchanged.
		/// </summary>
		private static string SanitizeODataQueryString(string odataQueryText)
		{
			if (odataQueryText != null)
			{
				odataQueryText = odataQueryText.TrimStart(new char[] { '?', ' ' });
				// In a .NET replacement string, a $ followed by a letter is not a substitution, so
				// $filter= is inserted literally. The [^=]* part stops at the first equals sign,
				// which leaves the option's value untouched.
				odataQueryText = Regex.Replace(odataQueryText, @"\$filter[^=]*=", @"$filter=");
				odataQueryText = Regex.Replace(odataQueryText, @"\$skip[^=]*=", @"$skip=");
				odataQueryText = Regex.Replace(odataQueryText, @"\$top[^=]*=", @"$top=");
				odataQueryText = Regex.Replace(odataQueryText, @"\$count[^=]*=", @"$count=");
				odataQueryText = Regex.Replace(odataQueryText, @"\$orderby[^=]*=", @"$orderby=");
				odataQueryText = Regex.Replace(odataQueryText, @"\$select[^=]*=", @"$select=");
				odataQueryText = Regex.Replace(odataQueryText, @"\$expand[^=]*=", @"$expand=");
				odataQueryText = Regex.Replace(odataQueryText, @"\$search[^=]*=", @"$search=");
				odataQueryText = Regex.Replace(odataQueryText, @"\$format[^=]*=", @"$format=");
				
			}
			return odataQueryText;
		}

		/// <summary>
		/// Builds the request for every call in this class. With a token provider, a token is
		/// fetched on each call, and its access token, refresh token and client id are written into
		/// the shared _callContext before Authorization is read from it. Without a provider,
		/// whatever token the context already holds is sent. The timeout comes from
		/// _requestTimeout, and contentType defaults to application/json.
		/// </summary>
		private async Task<IRequest> CreateRequestAsync(Uri uri, HttpMethod method, string contentType = "application/json", HttpContent content = null)
		{
			if (_tokenProvider != null)
			{
				// If RetrieveTokenAsync throws, no request is built and the calling method fails
				// before any HTTP traffic.
				IAccessToken token = await _tokenProvider.RetrieveTokenAsync().ConfigureAwait(false);
				_callContext.AccessToken = token.Token;
				_callContext.RefreshToken = token.RefreshToken;
				_callContext.ClientId = token.ClientId;
			}
			return new Core.Web.Request(uri)
			{
				Method = method,
				Content = content,
				Authorization = _callContext.AccessToken,
				Timeout = _requestTimeout,
				SessionId = _callContext.SessionId,
				ContentType = contentType
			};
		}

		/// <summary>
		/// Overload that adds a sanitized OData query, such as $expand, to the single-definition
		/// URL. Null and 404 handling match the plain overload.
		/// </summary>
		public async Task<IJobDefinitionDTO> GetJobDefinitionAsync(Guid jobDefinitionId, string odataQueryText, CancellationToken ct)
		{
			Guard.ArgumentNotDefaultValue(jobDefinitionId, nameof(jobDefinitionId));
			var baseUriBuilder = new UriBuilder(string.Format(_callContext.GetUri("GetJobDefinition").ToString(), jobDefinitionId));
			odataQueryText = SanitizeODataQueryString(odataQueryText);
			baseUriBuilder.Query = odataQueryText;
			var uri = baseUriBuilder.Uri;
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<JobDefinitionDTO>(request, _retryWithTimeout, ct).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return null;
			}
			response.ThrowOnError();
			return JsonConvert.DeserializeObject<JobDefinitionDTO>(response.ContentString);
		}

		/// <summary>
		/// Posts to the export verb and returns the response object as a Stream, without parsing
		/// any JSON. A 404 raises NotFoundException.
		/// </summary>
		public async Task<Stream> ExportJobJournalAsync(Guid jobId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(jobId, nameof(jobId));
			var uri = new Uri(string.Format(_callContext.GetUri("ExportJobJournal").ToString(), jobId));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: new StringContent(string.Empty)).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<Stream>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Unable to find job with Id={jobId}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
			return response.ResponseObject;
		}

		/// <summary>
		/// Replaces a schedule with PUT and serializes the whole DTO, null properties included,
		/// unlike the PATCH in UpdateScheduleAsync. A 404 raises NotFoundException.
		/// </summary>
		public async Task ReplaceScheduleAsync(ScheduleDTO scheduleDTO, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(scheduleDTO, nameof(scheduleDTO));
			var uri = new Uri(string.Format(_callContext.GetUri("ScheduleEndpoint").ToString(), scheduleDTO.Id));
			var content = new StringContent(JsonConvert.SerializeObject(scheduleDTO));
			var request = await CreateRequestAsync(uri, new HttpMethod("PUT"), content: content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Unable to find schedule with Id={scheduleDTO.Id}", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
		}

		/// <summary>
		/// Deletes a schedule. A 404 returns quietly.
		/// </summary>
		public async Task DeleteScheduleAsync(Guid scheduleId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(scheduleId, nameof(scheduleId));
			var uri = new Uri(string.Format(_callContext.GetUri("ScheduleEndpoint").ToString(), scheduleId));
			var request = await CreateRequestAsync(uri, HttpMethod.Delete).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return;
			}

			response.ThrowOnError();
		}

		/// <summary>
		/// Posts {"name":userName} and reads the Value of a ScalarResult&lt;bool&gt; from the body
		/// to tell whether the user has active schedules.
		/// </summary>
		public async Task<bool> UserHasActiveSchedulesAsync(string userName, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNullOrEmptyString(userName, nameof(userName));
			var content = new StringContent(JsonConvert.SerializeObject(new
			{
				name = userName
			}));
			var uri = _callContext.GetUri("UserHasSchedules");
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
			var result = JsonConvert.DeserializeObject<ScalarResult<bool>>(response.ContentString);

			return result.Value;
		}

		/// <summary>
		/// Returns the whole QueryResult for schedules. A null query requests the bare collection
		/// URL.
		/// </summary>
		public async Task<QueryResult<ScheduleDTO>> GetSchedulesAsync(CancellationToken cancellationToken, string oDataQueryText = null)
		{
			var uriBuilder = new UriBuilder(_callContext.GetUri("ScheduleCollectionEndpoint"));
			if (oDataQueryText != null)
			{
				oDataQueryText = SanitizeODataQueryString(oDataQueryText);
				uriBuilder.Query = oDataQueryText;
			}
			var uri = uriBuilder.Uri;
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<QueryResult<ScheduleDTO>>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
			return JsonConvert.DeserializeObject<QueryResult<ScheduleDTO>>(response.ContentString);
		}

		/// <summary>
		/// Fetches one schedule; a 404 yields null. This read runs under the plain policy, so the
		/// extra timeout classifier does not apply.
		/// </summary>
		public async Task<ScheduleDTO> GetScheduleAsync(Guid scheduleId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(scheduleId, nameof(scheduleId));
			var uri = new Uri(string.Format(_callContext.GetUri("ScheduleEndpoint").ToString(), scheduleId));
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<ScheduleDTO>(request, _retry, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return null;
			}
			response.ThrowOnError();
			return JsonConvert.DeserializeObject<ScheduleDTO>(response.ContentString);
		}

		/// <summary>
		/// Posts a required non-empty reason as {"reason":...} to the definition's invalidate verb.
		/// This write runs under the timeout-aware policy. A 404 raises NotFoundException.
		/// </summary>
		public async Task InvalidateJobDefinitionAsync(Guid definitionId, string reason, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotDefaultValue(definitionId, nameof(definitionId));
			Guard.ArgumentNotNullOrEmptyString(reason, nameof(reason));

			var uri = new Uri(string.Format(_callContext.GetUri("InvalidateJobDefiniton").ToString(), definitionId));
			var content = new StringContent(JsonConvert.SerializeObject(new
			{
				reason = reason
			}));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: content).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Job definition {definitionId} was not found", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();
		}

		/// <summary>
		/// Posts to the launch verb with no content. Errors are raised by ThrowOnError, and there
		/// is no 404 branch.
		/// </summary>
		public async Task LaunchScheduledJobsAsync(CancellationToken cancellationToken)
		{
			var uri = _callContext.GetUri("LaunchScheduledJobs");
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: null).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
		}

		/// <summary>
		/// Posts to the resume-auto-suspended verb with no content. Errors are raised by
		/// ThrowOnError, and there is no 404 branch.
		/// </summary>
		public async Task ResumeAutoSuspendedJobsAsync(CancellationToken cancellationToken)
		{
			var uri = _callContext.GetUri("ResumeAutoSuspendedJobs");
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: null).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
		}

		/// <summary>
		/// Validates a job and returns the bool Value of a ScalarResult from the body. The timeout
		/// is raised to 20 minutes after CreateRequestAsync has stamped the default, so only this
		/// call waits longer. When the policy comes from a factory, a request that still times out
		/// counts as transient and is retried. A 404 raises NotFoundException.
		/// </summary>
		public async Task<bool> ValidateJobAsync(Guid jobId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(jobId, nameof(jobId));

			var uri = new Uri(string.Format(_callContext.GetUri("ValidateJob").ToString(), jobId));
			var request = await CreateRequestAsync(uri, HttpMethod.Post, content: null).ConfigureAwait(false);
			request.Timeout = TimeSpan.FromMinutes(20);
			var response = await _handler.ExecuteAsync<string>(request, _retryWithTimeout, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				throw new NotFoundException($"Job {jobId} was not found", new Core.Server.Interfaces.ResponseException(response));
			}
			response.ThrowOnError();

			var result = JsonConvert.DeserializeObject<ScalarResult<bool>>(response.ContentString);

			return result.Value;
		}

    }
}
