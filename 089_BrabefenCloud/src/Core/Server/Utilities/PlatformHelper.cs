/*
 * Sends one metric value through a retry policy and, when sending fails, raises a
 * PlatformException whose message names the metric and, when known, how many retries were made.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;

using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Metrics;
using Brabefen.Cloud.Platform.Contracts;
using Brabefen.Cloud.Core.Interfaces;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public class PlatformHelper
    {
        public const string METRIC_SERVICE_FAILED_ERROR_MESSAGE = "Error: Could not complete call to Metrics end point.";

        /// <summary>
        /// Example: metric cpu with a RetryExhaustedException reporting 3 retries yields the base
        /// message, then "For Metric Name : cpu. " and "Retried 3 time(s)."; any other exception
        /// type, or zero retries, leaves out the retry sentence.
        /// </summary>
        public static string GetMetricFailedErrorMessage(Exception ex, string metricName)
        {
            string errorMessage = string.Format("{0} For Metric Name : {1}. ", METRIC_SERVICE_FAILED_ERROR_MESSAGE, metricName);
            RetryExhaustedException retryEx = ex as RetryExhaustedException;
            int retriesAttempted = 0;

            if (retryEx != null)
            {
                retriesAttempted = retryEx.RetriesAttempted;
            }

            if (retriesAttempted > 0)
            {
                errorMessage += string.Format("Retried {0} time(s).", retriesAttempted);
            }
            return errorMessage;
        }


        /// <summary>
        /// Every failure becomes a PlatformException: an exhausted retry is unwrapped so the last
        /// underlying error becomes the inner exception, while any other exception is wrapped
        /// directly. A PlatformException thrown from the first catch is not caught again by the
        /// second.
        /// </summary>
        public static async Task LogMetricsDetailsAsync(IRetryPolicy metricRetry, IMetricServiceClient metricClient, Guid metricId, string metricName, double metricValue)
        {
            try
            {
                await metricRetry.ExecuteAsync(async () =>
                {
                    await metricClient.SendMetricAsync(metricId, metricValue);
                }).ConfigureAwait(false);
            }
            catch (RetryExhaustedException retryEx)
            {
                string errMessage = GetMetricFailedErrorMessage(retryEx, metricName);
                var requestUri = new Uri("http://unknown");
                ResponseException responseEx = retryEx.InnerException as ResponseException;
                HttpRequestException httpHandlerException = retryEx.InnerException as HttpRequestException;
                if (responseEx != null)
                {
                    requestUri = responseEx.Response.RequestUri;
                }
                else if (httpHandlerException != null)
                {
                    System.Net.WebException webEx = httpHandlerException.InnerException as System.Net.WebException;
                    if (webEx != null && webEx.Response != null)
                    {
                        requestUri = webEx.Response.ResponseUri;
                    }
                }
                throw new PlatformException(errMessage, retryEx.InnerException);
            }
            catch (Exception retryEx)
            {
                throw new PlatformException(GetMetricFailedErrorMessage(retryEx, metricName), retryEx);
            }
        }
    }
}
