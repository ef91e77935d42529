/*
 * Works with core platform services over HTTP. It creates, looks up, updates and deletes service
 * incidents through REST calls under an endpoint root supplied by the caller, and it renews job
 * leases through a job service client. Each incident method builds its own request with an access
 * token from CloudCoreHelper and accepts only specific status codes as success. Any exception
 * becomes a logged error plus a false or Guid.Empty result, so callers get a value rather than an
 * exception. ConstructIncidentMessage builds a JSON body of the ServiceIncident type that
 * RetrieveIncidenceEntry reads back. ExtendJobLeaseDuration groups jobs by tenant, builds one
 * client per tenant from a user context stored in a job's custom fields, and renews only leases
 * close to expiry, sized by GetExtendedLeaseDuration.
 */
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Client.Interfaces;
using Brabefen.Cloud.Client.Models;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Web;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server;
using Brabefen.ContentAnalysis.Common.Enumerations;

namespace Brabefen.ContentAnalysis.CloudHelper
{
    /// <summary>
    /// Every method creates its own CloudCoreHelper, request handler and clients, so nothing is
    /// shared between calls.
    /// </summary>
    public static class CloudCoreServiceHelper
    {
        #region Public Methods

        /// <summary>
        /// Posts an incident to the ServiceIncidents collection under the endpoint. Returns true
        /// for 200 or 201, and false for any other status or any exception.
        /// </summary>
        public static async Task<bool> WriteIncidenceEntry(string endPoint, string content = null)
        {
            try
            {
                var serviceUrl = string.Format("{0}/{1}", endPoint, "api/v1.0/ServiceIncidents");

                IRequestHandler requestHandler = new RequestHandler();

                CloudCoreHelper cloudCoreHelper = new CloudCoreHelper();

                IRequest coreRequest = new Request(new Uri(serviceUrl));

                coreRequest.Authorization = cloudCoreHelper.GetAccessToken();

                coreRequest.Method = HttpMethod.Post;

                coreRequest.ContentType = "application/json";

                // Without content the POST carries no body, although the JSON content type is
                // still set.
                if (!string.IsNullOrEmpty(content))
                {
                    coreRequest.Content = new StringContent(content);
                }

                var response = await requestHandler.ExecuteAsync<HttpResponseMessage>(coreRequest).ConfigureAwait(false);

                if (response.StatusCode.Equals(System.Net.HttpStatusCode.OK) || response.StatusCode.Equals(System.Net.HttpStatusCode.Created))
                {
                    // Awaiting Task.FromResult just yields the value; the task is already
                    // complete, so ConfigureAwait has no effect on it.
                    return await System.Threading.Tasks.Task.FromResult(true).ConfigureAwait(false);
                }
                else
                {
                    return await System.Threading.Tasks.Task.FromResult(false).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Only the message is wrapped into a new exception, so the logged entry carries
                // neither the original exception type nor its stack trace.
                Logger.Instance.Error(new Exception(ex.Message));
                return await System.Threading.Tasks.Task.FromResult(false).ConfigureAwait(false);
            }
        }

        public static async Task<System.Guid> RetrieveIncidenceEntry(string serviceName, string endPoint)
        {
            try
            {
                var requestHandler = new RequestHandler();

                // The service name is quoted as an OData string key, so a name of Foo gives
                // "ServiceCatalog('Foo')/Incidents". The name is inserted as is, without escaping.
                string serviceIncidenceListUrl = string.Format("{0}/{1}", endPoint, "api/v1.0/ServiceCatalog({key})/Incidents").Replace("{key}", string.Format("'{0}'", serviceName));

                CloudCoreHelper cloudCoreHelper = new CloudCoreHelper();

                IRequest coreRequest = new Request(new Uri(serviceIncidenceListUrl));

                coreRequest.Authorization = cloudCoreHelper.GetAccessToken();

                coreRequest.Method = HttpMethod.Get;

                var response = await ((IRequestHandler)requestHandler).ExecuteAsync<HttpResponseMessage>(coreRequest).ConfigureAwait(false);

                if (response.StatusCode.Equals(HttpStatusCode.OK))
                {
                    var coreResponseHelper = JsonConvert.DeserializeObject<ODataResponseHelper<ServiceIncident>>(response.ContentString);
                    // Only the first incident of the list is used. An empty list, a null body or
                    // any non-200 status yields Guid.Empty, which is also the result after an
                    // exception, so Guid.Empty means "none found" in every case.
                    if (coreResponseHelper != null && coreResponseHelper.Value.Any())
                    {
                        return await System.Threading.Tasks.Task.FromResult(coreResponseHelper.Value[0].Id).ConfigureAwait(true);
                    }
                }

                return await System.Threading.Tasks.Task.FromResult(System.Guid.Empty).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception(ex.Message));
                return await System.Threading.Tasks.Task.FromResult(System.Guid.Empty).ConfigureAwait(true);
            }
        }

        public static async Task<bool> DeleteIncidenceEntry(Guid incidenceId, string endPoint, string content = null)
        {
            try
            {
                var requestHandler = new RequestHandler();

                // The incident id is inserted unquoted in Guid's default hyphenated format.
                string serviceIncidenceIdentityUrl = string.Format("{0}/{1}", endPoint, "api/v1.0/ServiceIncidents({guid})").Replace("{guid}", string.Format("{0}", incidenceId));

                IRequest coreRequest = new Request(new Uri(serviceIncidenceIdentityUrl));

                CloudCoreHelper cloudCoreHelper = new CloudCoreHelper();

                coreRequest.Authorization = cloudCoreHelper.GetAccessToken();

                // Unlike the POST and PUT calls, this request sets no content type, even when
                // content is given.
                coreRequest.Method = HttpMethod.Delete;

                if (!string.IsNullOrEmpty(content))
                {
                    coreRequest.Content = new StringContent(content);
                }

                var response = await ((IRequestHandler)requestHandler).ExecuteAsync<HttpResponseMessage>(coreRequest).ConfigureAwait(false);

                // A delete counts as done on 204 or 200; any other status returns false.
                if (response.StatusCode.Equals(HttpStatusCode.NoContent) || response.StatusCode.Equals(HttpStatusCode.OK))
                {
                    return await System.Threading.Tasks.Task.FromResult(true).ConfigureAwait(true);
                }
                else
                {
                    return await System.Threading.Tasks.Task.FromResult(false).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception(ex.Message));
                return await System.Threading.Tasks.Task.FromResult(false).ConfigureAwait(true);
            }
        }

        public static async Task<bool> UpdateIncidenceEntry(Guid incidenceId, string endPoint, string content = null)
        {
            try
            {
                var requestHandler = new RequestHandler();

                CloudCoreHelper cloudCoreHelper = new CloudCoreHelper();

                string serviceIncidentUrl = string.Format("{0}/{1}", endPoint, "api/v1.0/ServiceIncidents({key})").Replace("{key}", string.Format("{0}", incidenceId));

                IRequest coreRequest = new Request(new Uri(serviceIncidentUrl));

                coreRequest.Authorization = cloudCoreHelper.GetAccessToken();

                coreRequest.ContentType = "application/json";

                // Replaces the incident with a PUT, using the same success rule as the delete (204
                // or 200).
                coreRequest.Method = HttpMethod.Put;

                if (!string.IsNullOrEmpty(content))
                {
                    coreRequest.Content = new StringContent(content);
                }

                var response = await ((IRequestHandler)requestHandler).ExecuteAsync<HttpResponseMessage>(coreRequest).ConfigureAwait(false);

                if (response.StatusCode.Equals(HttpStatusCode.NoContent) || response.StatusCode.Equals(HttpStatusCode.OK))
                {
                    return await System.Threading.Tasks.Task.FromResult(true).ConfigureAwait(true);
                }
                else
                {
                    return await System.Threading.Tasks.Task.FromResult(false).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception(ex.Message));
                return await System.Threading.Tasks.Task.FromResult(false).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// get core service endpoint to extend collector lease duration
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static string GetCoreServiceEndpoint(string serviceName)
        {
            // Outside cloud mode, or when the catalog has no entry for the name, an empty string
            // comes back instead of null.
            if (Utility.SettingHelper.IsCloudMode())
            {
                var cloudCoreHelper = new CloudCoreHelper();
                var serviceModel = cloudCoreHelper.GetCoreServiceFactory().GetServiceCatalogProvider().GetService(serviceName);
                if (serviceModel != null)
                {
                    return serviceModel.Url;
                }
            }
            return string.Empty;
        }

        public static string ConstructIncidentMessage(string serviceName, string serviceStatus, string description, System.Guid incidenceId)
        {
            // Guid.Empty is taken to mean "no existing incident", so a new id is generated, while
            // a real id such as one from RetrieveIncidenceEntry is kept. Tenant is always "core",
            // Created is the current UTC time, and null fields such as a missing description are
            // left out of the JSON.
            return JsonConvert.SerializeObject(new ServiceIncident()
            {
                Id = incidenceId == System.Guid.Empty ? System.Guid.NewGuid() : incidenceId,
                ServiceName = serviceName,
                Status = serviceStatus,
                Description = description,
                Tenant = "core",
                Created = System.DateTime.UtcNow
            }, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
        }
        #endregion

        /// <summary>
        /// Extends leases durartion of active jobs in bulk upon recieving next batch of collector policies
        /// </summary>
        /// <param name="leaseCollection"></param>
        /// <returns></returns>
        public static async Task<List<JobsInfo>> ExtendJobLeaseDuration(List<JobsInfo> leaseCollection)
        {
            // Tenants are lowercased before Distinct, so "TenantA" and "tenanta" form one group.
            IEnumerable<string> distinctTenantCollection = leaseCollection.Select(x => x.Tenant.ToLowerInvariant()).Distinct();
            List<JobsInfo> leaseExtendedJobs = new List<JobsInfo>();
            var cloudCoreHelper = new CloudCoreHelper();
            var coreServiceFactory = cloudCoreHelper.GetCoreServiceFactory();
            // This URL is both the job client's base address and the ActivityUrl stored on every
            // renewed lease.
            var serviceUrl = coreServiceFactory.GetServiceCatalogProvider().GetService("JobsService").Url;

            int totalLeaseBatchSize = leaseCollection.Count;
            // One lease duration is computed from the size of the whole batch and applied to all
            // tenants.
            TimeSpan extendedDuration = GetExtendedLeaseDuration(totalLeaseBatchSize);
            var tenancyWiseErrors = new Dictionary<string, List<string>>();

            if (distinctTenantCollection != null && distinctTenantCollection.Any())
            {
                IJobServiceClient jobServiceClient = null;
                // Only leases expiring within this window are renewed; leases with more time left
                // are not touched.
                var updateInterval = TimeSpan.FromMinutes(15);
                foreach (var tenant in distinctTenantCollection)
                {
                    // Jobs are ordered newest first, so the tenant's newest job supplies the user
                    // context used for the whole group.
                    var sortedLeaseCollection = leaseCollection.Where(y => y.Tenant.ToLowerInvariant().Equals(tenant.ToLowerInvariant())).OrderByDescending(p => p.CreatedDate);
                    var userContext = GetUserContext(sortedLeaseCollection.FirstOrDefault());
                    // Building the user context and the client sits outside the per-job try. A
                    // failure there propagates out of this method instead of being recorded as a
                    // tenant error.
                    jobServiceClient = GetJobServiceClient(userContext, serviceUrl);

                    if (jobServiceClient != null)
                    {
                        List<string> errorCollection = new List<string>();
                        foreach (var jobInfo in sortedLeaseCollection)
                        {
                            try
                            {
                                // The correlation id from the job's custom fields is the key that
                                // identifies its lease in the job service.
                                var customFields = CustomFieldsHelper.RetriveCustomFields(jobInfo.CustomFields, new string[] { CustomFields.CorrelationID.ToString() });
                                var leaseDto = new JobActivityLeaseDTO();
                                leaseDto.CorrelationId = customFields[CustomFields.CorrelationID.ToString()];

                                var existingLease = await jobServiceClient.GetJobActivityLeaseAsync(leaseDto.CorrelationId).ConfigureAwait(false);

                                // Expiration is compared with local DateTime.Now plus 15 minutes:
                                // a lease ending in 10 minutes is renewed, one ending in 20 is
                                // not, and a null lease is skipped.
                                if (existingLease != null && existingLease.Expiration < DateTime.Now.Add(updateInterval))
                                {
                                    leaseDto.JobId = jobInfo.CoreJobId.ConvertToGuid();
                                    leaseDto.ActivityUrl = serviceUrl;
                                    leaseDto.LeaseDuration = extendedDuration;

                                    var updatedLease = await jobServiceClient.UpdateJobActivityLeaseAsync(leaseDto).ConfigureAwait(false);

                                    if (updatedLease != null)
                                    {
                                        // The expiration is rebuilt from its ticks with an
                                        // unspecified Kind, so ToUniversalTime treats it as local
                                        // time when converting. Only jobs whose update returned a
                                        // lease reach the result list.
                                        jobInfo.LeaseExpiryDate = new DateTime(updatedLease.Expiration.Value.Ticks).ToUniversalTime();
                                        leaseExtendedJobs.Add(jobInfo);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing job is recorded with its JobID and message, and the
                                // loop goes on with the tenant's next job.
                                string error = string.Format("JobId: {0} with Error: {1}", jobInfo.JobID, ex.Message);
                                errorCollection.Add(error);
                            }
                        }

                        if (errorCollection.Any())
                        {
                            // Tenant keys come from Distinct, so each tenant is added at most once
                            // and Add can't collide.
                            tenancyWiseErrors.Add(tenant, errorCollection);
                        }
                    }
                }

                // All tenants' errors go into a single log entry, as a JSON object keyed by
                // lowercased tenant, each holding an array of error strings.
                if (tenancyWiseErrors.Any())
                {
                    var errorsJson = JsonConvert.SerializeObject(tenancyWiseErrors);
                    Logger.Instance.Error(new Exception("An error occured while updating lease duration in system.", new Exception(errorsJson)));
                }
            }

            return leaseExtendedJobs;
        }

        #region Private Methods
        /// <summary>
        /// Returns JobServiceClient
        /// </summary>
        /// <param name="userContext"></param>
        /// <param name="jobServiceUrl"></param>
        /// <returns></returns>
        private static IJobServiceClient GetJobServiceClient(UserContext userContext, string jobServiceUrl)
        {
            // The auth root comes from the configuration of the given user context and is read
            // synchronously with .Result. The resulting client logs through a "WebAppComponent"
            // trace provider.
            var coreServiceFactory = CoreFactory.Instance.GetCoreFactory(userContext);
            var configurationManager = coreServiceFactory.GetConfigurationManager();
            var userContextProvider = coreServiceFactory.GetUserContextProvider();
            var options = new AuthenticationClientOptions(new Uri(configurationManager.GetSettingAsync("AuthRoot").Result), userContext.ClientId)
            {
                UserContext = userContextProvider
            };

            var authClient = new AuthenticationServiceClient(options);
            var traceEventProvider = coreServiceFactory.GetTraceEventProvider("WebAppComponent");
            IJobServiceFactory coreFactory = new JobServiceFactory(authClient);
            var coreOptions = new JobServiceClientOptions(new Uri(jobServiceUrl))
            {
                Logger = traceEventProvider
            };

            return coreFactory.CreateClient(coreOptions);
        }

        /// <summary>
        /// Return TimeSpan extended lease duration
        /// </summary>
        /// <param name="queuedSize"></param>
        /// <returns></returns>
        private static TimeSpan GetExtendedLeaseDuration(int queuedSize)
        {
            // The duration in minutes is the batch size capped at 120, but never below the
            // configured "LeaseExpiryDuration". With 30 configured, 50 jobs give 50 minutes, 500
            // jobs give 120 and 10 jobs give 30; a configured 180 wins over any batch size.
            int maximumQueuedSize = 120;
            int proposedLeaseDuration = queuedSize > maximumQueuedSize ? maximumQueuedSize : queuedSize;
            int configuredLeaseDuration = SettingHelper.GetSettingValue("LeaseExpiryDuration").ConvertToInt32();

            int extendedDuration = proposedLeaseDuration > configuredLeaseDuration ? proposedLeaseDuration : configuredLeaseDuration;
            // The arguments are hours, minutes and seconds, so the value counts minutes and larger
            // values roll into hours; 120 gives 2 hours.
            return new TimeSpan(0, extendedDuration, 0);
        }

        /// <summary>
        /// Retrieve user context from custom fields
        /// </summary>
        /// <param name="jobInfo"></param>
        /// <returns></returns>
        private static UserContext GetUserContext(JobsInfo jobInfo)
        {
            // The UserContext custom field holds the context as JSON, which is deserialized as is.
            var customFields = CustomFieldsHelper.RetriveCustomFields(jobInfo.CustomFields, new string[] { CustomFields.UserContext.ToString() });
            return JsonConvert.DeserializeObject<UserContext>(customFields[CustomFields.UserContext.ToString()].ConvertToString());
        }
        #endregion
    }
}
