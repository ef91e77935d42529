/*
 * Wraps the Valet HTTP API with typed async methods that provision, check and remove service bus
 * namespaces and storage accounts, issue SAS tokens, and manage subscription associations. Each
 * public method follows the same path: it validates arguments, fills a route template from
 * API_URIS, and builds a Request through CreateRequestAsync, which first refreshes the shared
 * token state on _requestConfig. It then sends the request through _handler with one of two retry
 * policies and calls ThrowOnError before it parses ContentString with JSON. Overloads without a
 * CancellationToken forward CancellationToken.None to the full overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;
using Brabefen.Cloud.Valet.Contracts;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Valet
{
	public class ValetClient : IValetClient
	{
		public const string ServiceName = "Valet";

		//Api URIs
		private readonly Dictionary<string, string> API_URIS = new Dictionary<string, string>
		{
			{"GetSasToken","/api/v1.0/buses('{0}')/valet.new-token"},
			{"ProvisionNamespace", "/api/v1.0/buses"},
			{"DeprovisionNamespace", "/api/v1.0/buses('{0}')"},
			{"EnsureNamespace", "/api/v1.0/buses('{0}')/valet.ensure"},
			{"NamespaceExists", "/api/v1.0/buses('{0}')/valet.exists"},
			{"ProvisionStorageAccount", "/api/v1.0/storageaccounts"},
			{"DeprovisionStorageAccount", "/api/v1.0/storageaccounts('{0}')"},
			{"StorageAccountExists", "/api/v1.0/storageaccounts('{0}')/valet.exists"},
			{"StorageAccountSas", "/api/v1.0/storageaccounts('{0}')/valet.new-token"},
			{"GetStorageAccountLocations", "/api/v1.0/storageaccountlocations"},
			{"AddAzureSubscription", "/api/v1.0/azuresubscriptions" },
			{"AssociateAzureSubscription", "/api/v1.0/azuresubscriptions/valet.associate" },
			{ "GetAzureSubscriptionByTenant", "/api/v1.0/azuresubscriptions/valet.getassociatedsubscription(tenantName='{0}')"},
			{ "DissociateAzureSubscription", "/api/v1.0/azuresubscriptions/valet.dissociate"},
			{ "GetSubscriptionUsageInfo", "/api/v1.0/azuresubscriptions/valet.subscriptionusageinfo" },
			{ "ClaimSubscription", "api/v1.0/azuresubscriptions/valet.claimsubscription" }
		};

		private readonly IRequestHandler _handler;
		private readonly ITraceEventProvider _logger;
		private readonly IRequestConfig _requestConfig;
		private readonly ITokenProvider _tokenProvider;
		private readonly IRetryPolicy _retryPolicy;
		/// <summary>
		/// Used only by the SAS calls; in addition to the shared transient rules, it treats a
		/// TimeoutException as retryable.
		/// </summary>
		private readonly IRetryPolicy _retryWithTimeout;
		//ValetService will return one of these errors, if the thing being checked on
		//does not exist. In this case these are all catchable/expected errors.
		private readonly List<HttpStatusCode> StorageAccountNotExistsCodes = new List<HttpStatusCode>
		{
			HttpStatusCode.BadRequest,
			HttpStatusCode.NotFound
		};

		public ValetClient(ValetClientOptions options)
		{
			// The options constructor needs options.BaseUri and falls back to a default
			// RequestHandler when no InnerHandler is given.
			_requestConfig = new RequestConfig(options.BaseUri);
			_requestConfig.AddApiUris(API_URIS);
			_handler = options.InnerHandler ?? new RequestHandler();
			_tokenProvider = options.TokenProvider;
			_logger = options.Logger;

			// Without a retry factory, both policies are NoRetryPolicy, so each call is sent once
			// and the transient handlers are never attached.
			if (options.RetryFactory == null)
			{
				_retryPolicy = new NoRetryPolicy();
				_retryWithTimeout = new NoRetryPolicy();
			}
			else
			{
				// Sums three ints, and GetHashCode of an int is the int itself, so RetryCount 3,
				// InitialInterval 500 ms and Increment 200 ms give 703 and the policy name
				// "ValetClient703". Clients with equal settings therefore ask the factory for the
				// same name.
				var hash = (options.RetryCount + options.InitialInterval.Milliseconds + options.Increment.Milliseconds).GetHashCode();

				_retryPolicy = options.RetryFactory.GetRetryPolicy(
					$"{nameof(ValetClient)}{hash}",
					options.RetryCount,
					options.InitialInterval,
					options.Increment,
					TimeSpan.FromSeconds(1),
					TimeSpan.FromSeconds(2),
					TimeSpan.FromSeconds(3)
					);
				// Decides which failures the policy may retry; see the handler below for the
				// status codes that are left out.
				_retryPolicy.OnIsTransient += _retryPolicy_OnIsTransient;

				_retryWithTimeout = options.RetryFactory.GetRetryPolicy(
					$"{nameof(ValetClient)}{hash}",
					options.RetryCount,
					options.InitialInterval,
					options.Increment,
					TimeSpan.FromSeconds(1),
					TimeSpan.FromSeconds(2),
					TimeSpan.FromSeconds(3)
					);
				_retryWithTimeout.OnIsTransient += _retryPolicy_OnIsTransient;

				//NOTE: Valet will return 400, 404 and 409 on NamespaceExists Checks. Since these
				//are perfectly legit responses from NamespaceExists we do not want to retry them,
				//but since Getting a storage account SAS involves calling Valet as well you have
				//to check for a timeout of valet itself before returning. 
				_retryWithTimeout.OnIsTransient += _retryWithTimeout_OnIsTransient;
			}
		}

		/// <summary>
		/// Only sets Result for TimeoutException; for any other exception it leaves whatever the
		/// shared handler decided.
		/// </summary>
		private void _retryWithTimeout_OnIsTransient(object sender, OnIsTransientEventArgs e)
		{
			if (e.Exception is TimeoutException)
				e.Result = true;
		}

		/// <summary>
		/// A ResponseException is transient unless its status is 409, 400, 404 or 302. For example,
		/// a 503 sets Result to true and a 404 sets it to false, which lets
		/// ServiceBusNamespaceExistsAsync read a 404 at once as "missing". Socket and connection
		/// exceptions are always transient, and other exceptions leave Result unchanged.
		/// </summary>
		private void _retryPolicy_OnIsTransient(object sender, OnIsTransientEventArgs e)
		{
			HttpStatusCode[] errorCodesToIgnore = { HttpStatusCode.Conflict, HttpStatusCode.BadRequest, HttpStatusCode.NotFound, HttpStatusCode.Found };
			
			if (e.Exception is ResponseException)
			{
				var response = ((ResponseException)e.Exception).Response;
				e.Result = !errorCodesToIgnore.Contains(response.StatusCode);
			}
			else if (e.Exception.IsSocketException() || e.Exception.IsConnectionException())
			{
				e.Result = true;
			}
		}

		/// <summary>
		/// The legacy constructor has no token provider, so CreateRequestAsync uses whatever
		/// AccessToken serviceContext already holds; it also never retries.
		/// </summary>
		[Obsolete("Use ValetClient(ValetClientOptions options) constructor instead")]
		public ValetClient(IRequestConfig serviceContext, IRequestHandler customHandler, ITraceEventProvider logger)
		{
			if (serviceContext == null)
				throw new ArgumentNullException("serviceContext is required when constructing an instance of the ValetClient.");

			_requestConfig = serviceContext;
			_requestConfig.AddApiUris(API_URIS);
			_retryPolicy = new NoRetryPolicy();
			_retryWithTimeout = new NoRetryPolicy();
			_handler = customHandler ?? new RequestHandler();
			_logger = logger;
		}


		public Task<string> GetSasTokenAsync(string busId, string appliesTo, TimeSpan timeout)
		{
			return GetSasTokenAsync(busId, appliesTo, timeout, CancellationToken.None);
		}

		public async Task<string> GetSasTokenAsync(string busId, string appliesTo, TimeSpan timeout, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(busId, nameof(busId));
			Guard.ArgumentNotNull(appliesTo, nameof(appliesTo));
			Guard.ArgumentNotNull(timeout, nameof(timeout));

			//Create request data body that contains the uri and how long SAS token should exist
			string body = string.Format("{{tokenRequest: {{" +
											"forResourceUri:\"{0}\"," +
											"lifespanInSeconds:{1}" +
											"}} }}",
										new Uri(appliesTo),
										timeout.TotalSeconds);

			Uri requestUri = new Uri(string.Format(_requestConfig.GetUri("GetSasToken").ToString(), busId));
			var req = await CreateRequestAsync(requestUri, HttpMethod.Post, new StringContent(body), "application/json")
				.ConfigureAwait(false);
			// Uses the timeout-aware policy, like the storage SAS calls.
			var response = (await _handler.ExecuteAsync<string>(req, _retryWithTimeout, cancellationToken).ConfigureAwait(false));
			response.ThrowOnError();
			// The reply must be a JSON object whose "value" entry holds the token. A missing
			// "value" key throws KeyNotFoundException, and any double quotes inside the value are
			// stripped before it is returned.
			var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.ContentString);
			return dict["value"].Replace("\"", "");
		}

		public Task<string> ProvisionServiceBusNamespaceAsync(string busId)
		{
			return ProvisionServiceBusNamespaceAsync(busId, CancellationToken.None);

		}
		
		public async Task<string> ProvisionServiceBusNamespaceAsync(string busId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(busId, nameof(busId));

			//Create JSON request body
			string body = string.Format("{{BusId:\"{0}\"}}", busId);

			Uri requestUri = _requestConfig.GetUri("ProvisionNamespace");
			var req = await CreateRequestAsync(requestUri, HttpMethod.Post, new StringContent(body), "application/json")
				.ConfigureAwait(false);
			// Provisioning gets a five-minute request timeout, much longer than the five seconds
			// allowed for SAS requests.
			req.Timeout = TimeSpan.FromMinutes(5);
			var response = (await _handler.ExecuteAsync<string>(req, _retryPolicy, cancellationToken).ConfigureAwait(false));
			response.ThrowOnError();
			// Returns the raw response body, not a parsed object; EnsureServiceBusNamespaceAsync
			// passes it straight on.
			return response.ContentString;
		}

		public Task DeprovisionServiceBusNamespaceAsync(string busId)
		{
			return DeprovisionServiceBusNamespaceAsync(busId, CancellationToken.None);
		}

		public async Task DeprovisionServiceBusNamespaceAsync(string busId, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(busId, nameof(busId));

			Uri requestUri = new Uri(string.Format(_requestConfig.GetUri("DeprovisionNamespace").ToString(), busId));
			var req = await CreateRequestAsync(requestUri, HttpMethod.Delete).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(req, _retryPolicy, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();
		}

		public Task<string> EnsureServiceBusNamespaceAsync(string busId, bool forceRemoteCheck)
		{
			return EnsureServiceBusNamespaceAsync(busId, forceRemoteCheck, CancellationToken.None);
		}

		/// <summary>
		/// Makes two calls in order: an existence check, then a provision only when the check says
		/// the namespace is missing. It returns the provision response body in that case, and busId
		/// unchanged when the namespace already exists. Two callers racing can both see "missing"
		/// and both provision.
		/// </summary>
		public async Task<string> EnsureServiceBusNamespaceAsync(string busId, bool forceRemoteCheck, CancellationToken cancellationToken)
		{
			if(!await ServiceBusNamespaceExistsAsync(busId, forceRemoteCheck, cancellationToken).ConfigureAwait(false))
				return await ProvisionServiceBusNamespaceAsync(busId, cancellationToken).ConfigureAwait(false);

			return busId;
		}

		public Task<bool> ServiceBusNamespaceExistsAsync(string busId, bool forceRemoteCheck)
		{
			return ServiceBusNamespaceExistsAsync(busId, forceRemoteCheck, CancellationToken.None);
		}

		public async Task<bool> ServiceBusNamespaceExistsAsync(string busId, bool forceRemoteCheck, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(busId, nameof(busId));
			// bool.ToString gives "True"/"False", so ToLower is needed to produce a JSON literal
			// such as {forceRemoteCheck:true}.
			string body = string.Format("{{forceRemoteCheck:{0}}}", forceRemoteCheck.ToString().ToLower());

			Uri requestUri = new Uri(string.Format(_requestConfig.GetUri("NamespaceExists").ToString(), busId));
			var req = await CreateRequestAsync(requestUri, HttpMethod.Post, new StringContent(body), "application/json").ConfigureAwait(false);
			var result = await _handler.ExecuteAsync<string>(req, _retryPolicy, cancellationToken).ConfigureAwait(false);			

			// 404 is checked before ThrowOnError so that it becomes false instead of an exception.
			// Any other error status throws, and every other success counts as existing.
			if (result.StatusCode == HttpStatusCode.NotFound)
				return false;

			result.ThrowOnError();
			return true;
		}

		public Task<StorageAccountDTO> ProvisionStorageAccountAsync(StorageAccountDTO storageAccountDTO)
		{
			return ProvisionStorageAccountAsync(storageAccountDTO, CancellationToken.None);
		}

		public async Task<StorageAccountDTO> ProvisionStorageAccountAsync(StorageAccountDTO storageAccountDTO, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(storageAccountDTO, nameof(storageAccountDTO));

			// The whole DTO is sent as the request body, and the server's reply is parsed into a
			// new DTO rather than updating the one passed in.
			var serializedDto = JsonConvert.SerializeObject(storageAccountDTO);

			Uri requestUri = _requestConfig.GetUri("ProvisionStorageAccount");
			var req = await CreateRequestAsync(requestUri, HttpMethod.Post, new StringContent(serializedDto), "application/json").ConfigureAwait(false);
			req.Timeout = TimeSpan.FromMinutes(5);
			var response = (await _handler.ExecuteAsync<StorageAccountDTO>(req, _retryPolicy, cancellationToken).ConfigureAwait(false));
			response.ThrowOnError();

			// Stores the parsed DTO on the response as well as returning it.
			response.ResponseObject = JsonConvert.DeserializeObject<StorageAccountDTO>(response.ContentString);
			return response.ResponseObject;
		}

		public Task DeprovisionStorageAccountAsync(string accountName)
		{
			return DeprovisionStorageAccountAsync(accountName, CancellationToken.None);
		}

		public async Task DeprovisionStorageAccountAsync(string accountName, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(accountName, nameof(accountName));
			Uri requestUri = new Uri(string.Format(_requestConfig.GetUri("DeprovisionStorageAccount").ToString(), accountName));
			var req = await CreateRequestAsync(requestUri, HttpMethod.Delete).ConfigureAwait(false);
			var result = await _handler.ExecuteAsync<string>(req, _retryPolicy, cancellationToken).ConfigureAwait(false);
			result.ThrowOnError();
		}

		public Task<bool> StorageAccountExistsAsync(string accountName)
		{
			return StorageAccountExistsAsync(accountName, CancellationToken.None);
		}

		public async Task<bool> StorageAccountExistsAsync(string accountName, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(accountName, nameof(accountName));
			Uri requestUri = new Uri(string.Format(_requestConfig.GetUri("StorageAccountExists").ToString(), accountName));

			// POST with no body and no content type; the account name travels only in the route.
			var req = await CreateRequestAsync(requestUri, HttpMethod.Post).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(req, _retryPolicy, cancellationToken).ConfigureAwait(false);

			// A 400 or 404 is treated as a normal "does not exist" answer, so the body is still
			// parsed instead of throwing; any other error status throws.
			if (!StorageAccountNotExistsCodes.Contains(response.StatusCode))
				response.ThrowOnError();

			var result = JsonConvert.DeserializeObject<CheckStorageAccountNameAvailabilityResult>(response.ContentString);

			// The reply is a name-availability check, so "exists" means the name is not available.
			// A null parse result counts as not existing.
			return result != null && !result.NameAvailable;
		}

		public Task<List<AzureResourceLocation>> GetStorageAccountLocationsAsync()
		{
			return GetStorageAccountLocationsAsync(CancellationToken.None);
		}

		public async Task<List<AzureResourceLocation>> GetStorageAccountLocationsAsync(CancellationToken cancellationToken)
		{
			Uri requestUri = _requestConfig.GetUri("GetStorageAccountLocations");
			var req = await CreateRequestAsync(requestUri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(req, _retryPolicy, cancellationToken).ConfigureAwait(false);

			response.ThrowOnError();

			// Returns whatever list the body holds; the list is not checked or filtered.
			return JsonConvert.DeserializeObject<List<AzureResourceLocation>>(response.ContentString);
		}

		public async Task<SasDTO> GetStorageAccountSasAsync(string accountName, long lifespanInSeconds, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(accountName, nameof(accountName));
			// The lifespan is cast to int before the guard, so only values that remain positive
			// after the cast pass.
			Guard.ArgumentNotZeroOrNegativeValue((int)lifespanInSeconds, nameof(lifespanInSeconds));

			// Serializes to {"lifespanInSeconds":<n>}; the anonymous member's name becomes the
			// JSON key.
			string body = JsonConvert.SerializeObject(new
			{
				lifespanInSeconds,
			});

			Uri requestUri = new Uri(string.Format(_requestConfig.GetUri("StorageAccountSas").ToString(), accountName));

			var req = await CreateRequestAsync(requestUri, HttpMethod.Post, new StringContent(body), "application/json").ConfigureAwait(false);
			// A five-second request timeout paired with _retryWithTimeout means a slow reply
			// raises TimeoutException and is then retried by that policy's extra handler.
			req.Timeout = TimeSpan.FromSeconds(5);
			var response = await _handler.ExecuteAsync<SasDTO>(req, _retryWithTimeout, cancellationToken).ConfigureAwait(false);

			response.ThrowOnError();
			
			return JsonConvert.DeserializeObject<SasDTO>(response.ContentString);
		}

		public async Task<SasDTO> GetBlobServiceSasAsync(
			string accountName,
			string resource,
			string permissions,
			long lifespanInSeconds,
			CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(accountName, nameof(accountName));
			Guard.ArgumentNotZeroOrNegativeValue((int)lifespanInSeconds, nameof(lifespanInSeconds));
			Guard.ArgumentNotNull(resource, nameof(resource));
			Guard.ArgumentNotNull(permissions, nameof(permissions));
			// Permissions must be one or more of the letters a, c, d, l, r, w in any order, with
			// repeats allowed. So "rw" and "rrw" pass, while "" or "rx" throws ArgumentException
			// before any request is made.
			Regex regex = new Regex("^[acdlrw]+$");
			if(!regex.Match(permissions).Success)
				throw new ArgumentException("Validation permission specified.", nameof(permissions));

			// Uses the same storage SAS route as GetStorageAccountSasAsync, but the body also
			// names the service type, resource and permissions, which produces a blob-scoped
			// token.
			string body = JsonConvert.SerializeObject(new
			{
				lifespanInSeconds,
				ServiceType = "ServiceBlob",
				Resource = resource,
				Permissions = permissions
			});
			Uri requestUri = new Uri(string.Format(_requestConfig.GetUri("StorageAccountSas").ToString(), accountName));

			var req = await CreateRequestAsync(requestUri, HttpMethod.Post, new StringContent(body), "application/json").ConfigureAwait(false);
			req.Timeout = TimeSpan.FromSeconds(5);
			var response = await _handler.ExecuteAsync<SasDTO>(req, _retryWithTimeout, cancellationToken).ConfigureAwait(false);

			response.ThrowOnError();

			return JsonConvert.DeserializeObject<SasDTO>(response.ContentString);
		}

		public async Task<SasDTO> GetQueueServiceSasAsync(
			string accountName,
			string queueName,
			string permissions,
			long lifespanInSeconds,
			CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(accountName, nameof(accountName));
			Guard.ArgumentNotZeroOrNegativeValue((int)lifespanInSeconds, nameof(lifespanInSeconds));
			Guard.ArgumentNotNull(queueName, nameof(queueName));
			Guard.ArgumentNotNull(permissions, nameof(permissions));
			// Queue permissions accept only the letters r, a, u, p; for example "rp" passes and
			// "rw" throws.
			Regex regex = new Regex("^[raup]+$");
			if (!regex.Match(permissions).Success)
				throw new ArgumentException("Validation permission specified.", nameof(permissions));

			// Same request shape as the blob variant, but with ServiceType "ServiceQueue" and the
			// queue name as Resource.
			string body = JsonConvert.SerializeObject(new
			{
				lifespanInSeconds,
				ServiceType = "ServiceQueue",
				Resource = queueName,
				Permissions = permissions
			});
			Uri requestUri = new Uri(string.Format(_requestConfig.GetUri("StorageAccountSas").ToString(), accountName));

			var req = await CreateRequestAsync(requestUri, HttpMethod.Post, new StringContent(body), "application/json").ConfigureAwait(false);
			req.Timeout = TimeSpan.FromSeconds(5);
			var response = await _handler.ExecuteAsync<SasDTO>(req, _retryWithTimeout, cancellationToken).ConfigureAwait(false);

			response.ThrowOnError();

			return JsonConvert.DeserializeObject<SasDTO>(response.ContentString);
		}
		
		public Task<AzureSubscriptionDTO> AddAzureSubscriptionAsync(Guid subscriptionId)
		{
			return AddAzureSubscriptionAsync(subscriptionId, CancellationToken.None);
		}

		public async Task<AzureSubscriptionDTO> AddAzureSubscriptionAsync(Guid subscriptionId, CancellationToken cancellationToken)
		{
			// Rejects Guid.Empty as well as any other default value before building the body.
			Guard.ArgumentNotDefaultValue(subscriptionId, nameof(subscriptionId));

			// The JSON body is {"AzureSubscriptionId":"<guid>"}; only the id is sent.
			var body = JsonConvert.SerializeObject(new
			{
				AzureSubscriptionId = subscriptionId
			});

			var requestUri = _requestConfig.GetUri("AddAzureSubscription");
			var request = await CreateRequestAsync(requestUri, HttpMethod.Post, new StringContent(body), "application/json").ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<AzureSubscriptionDTO>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);

			response.ThrowOnError();

			response.ResponseObject = JsonConvert.DeserializeObject<AzureSubscriptionDTO>(response.ContentString);
			return response.ResponseObject;
		}

		public Task<AzureSubscriptionDTO> AssociateAzureSubscriptionAsync(AzureSubscriptionDTO azureSubscriptionRequestParameters)
		{
			return AssociateAzureSubscriptionAsync(azureSubscriptionRequestParameters, CancellationToken.None);
		}

		public async Task<AzureSubscriptionDTO> AssociateAzureSubscriptionAsync(
			AzureSubscriptionDTO azureSubscriptionRequestParameters,
			CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(azureSubscriptionRequestParameters, nameof(azureSubscriptionRequestParameters));

			// Only SubscriptionId and TenantName are copied from the DTO into the body, so any
			// other DTO fields are not sent. This body uses JavaScriptSerializer with camelCase
			// dictionary keys, while the other bodies use JsonConvert.
			var parameters = new Dictionary<string, object>
			{
				{ "subscriptionId", azureSubscriptionRequestParameters.SubscriptionId },
				{ "tenantName", azureSubscriptionRequestParameters.TenantName }
			};
			var body = new JavaScriptSerializer().Serialize(parameters);

			var requestUri = _requestConfig.GetUri("AssociateAzureSubscription");
			var request = await CreateRequestAsync(requestUri, HttpMethod.Post, new StringContent(body), "application/json").ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<AzureSubscriptionDTO>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);

			response.ThrowOnError();

			// The reply is parsed into a fresh DTO, separate from the parameters object.
			response.ResponseObject = JsonConvert.DeserializeObject<AzureSubscriptionDTO>(response.ContentString);
			return response.ResponseObject;
		}

		public Task<bool> DissociateAzureSubscriptionAsync(string tenantName)
		{
			return DissociateAzureSubscriptionAsync(tenantName, CancellationToken.None);
		}

		public async Task<bool> DissociateAzureSubscriptionAsync(string tenantName, CancellationToken cancellationToken)
		{
			// Unlike the plain null guards elsewhere, this one also rejects an empty tenant name.
			Guard.ArgumentNotNullOrEmptyString(tenantName, nameof(tenantName));

			string body = JsonConvert.SerializeObject(new
			{
				TenantName = tenantName
			});

			// The tenant name is sent in the JSON body; the route template has no placeholder for
			// it to fill.
			var uri = new Uri(string.Format(_requestConfig.GetUri("DissociateAzureSubscription").ToString(), tenantName));

			var request = await CreateRequestAsync(uri, HttpMethod.Post, new StringContent(body), "application/json").ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);

			response.ThrowOnError();

			// Returns true only for 204 No Content. A different success status such as 200 passes
			// ThrowOnError but returns false.
			return response.StatusCode == HttpStatusCode.NoContent;
		}

		public Task<AzureSubscriptionDTO> GetAzureSubscriptionByTenantAsync(string tenantName)
		{
			return GetAzureSubscriptionByTenantAsync(tenantName, CancellationToken.None);
		}

		public async Task<AzureSubscriptionDTO> GetAzureSubscriptionByTenantAsync(string tenantName, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNullOrEmptyString(tenantName, nameof(tenantName));

			// The tenant name is placed inside the tenantName='{0}' function argument of the route
			// as given.
			Uri requestUri = new Uri(string.Format(_requestConfig.GetUri("GetAzureSubscriptionByTenant").ToString(), tenantName));
			var req = await CreateRequestAsync(requestUri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<AzureSubscriptionDTO>(req, _retryPolicy, cancellationToken).ConfigureAwait(false);

			response.ThrowOnError();

			// Only a success status reaches the parse step; a tenant with no associated
			// subscription surfaces as an exception from ThrowOnError.
			response.ResponseObject = JsonConvert.DeserializeObject<AzureSubscriptionDTO>(response.ContentString);
			return response.ResponseObject;
		}

		public Task<AzureSubscriptionsClaimStatusDTO> GetSubscriptionUsageInfoAsync()
		{
			return GetSubscriptionUsageInfoAsync(CancellationToken.None);
		}

		/// <summary>
		/// GET with no parameters; the whole claim status comes from the response body.
		/// </summary>
		public async Task<AzureSubscriptionsClaimStatusDTO> GetSubscriptionUsageInfoAsync(CancellationToken cancellationToken)
		{
			var uri = _requestConfig.GetUri("GetSubscriptionUsageInfo");
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			
			var response = await _handler.ExecuteAsync<AzureSubscriptionsClaimStatusDTO>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);
			response.ThrowOnError();

			response.ResponseObject = JsonConvert.DeserializeObject<AzureSubscriptionsClaimStatusDTO>(response.ContentString);
			return response.ResponseObject;
		}

		public Task ClaimSubscriptionAsync(string tenantName)
		{
			return ClaimSubscriptionAsync(tenantName, CancellationToken.None);
		}

		public async Task ClaimSubscriptionAsync(string tenantName, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNullOrEmptyString(tenantName, nameof(tenantName));

			string body = JsonConvert.SerializeObject(new
			{
				TenantName = tenantName
			});

			// Sends the tenant name in the body of a POST. The method returns nothing, so success
			// is shown only by the lack of an exception.
			var uri = _requestConfig.GetUri("ClaimSubscription");

			var request = await CreateRequestAsync(uri, HttpMethod.Post, new StringContent(body), "application/json").ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);

			response.ThrowOnError();
		}

		/// <summary>
		/// Every request is built here, so each call picks up the current token. When a token
		/// provider is set, its token, refresh token and client id overwrite the fields on the
		/// shared _requestConfig before Authorization is read. Concurrent calls therefore write
		/// into the same config object. Without a provider, the config's existing AccessToken and
		/// SessionId are used as they are.
		/// </summary>
		private async Task<Request> CreateRequestAsync(Uri requestUri, HttpMethod method, HttpContent content = null, string contentType = null)
		{
			if (_tokenProvider != null)
			{
				var token = await _tokenProvider.RetrieveTokenAsync().ConfigureAwait(false);
				_requestConfig.AccessToken = token.Token;
				_requestConfig.RefreshToken = token.RefreshToken;
				_requestConfig.ClientId = token.ClientId;
			}
			// Authorization and SessionId are read after the token refresh above, so the request
			// carries the newly retrieved access token.
			return new Request(requestUri)
			{
				Authorization = _requestConfig.AccessToken,
				SessionId = _requestConfig.SessionId,
				Method = method,
				Content = content,
				ContentType = contentType
			};
		}
	}
}
