/*
 * OWIN middleware that gives each request a correlation id and logs the start and end of its
 * processing. Invoke gets a logger, runs the begin step, awaits the rest of the pipeline and then
 * runs the completion step, so the end log is written only after downstream middleware finishes.
 * The begin step reuses the first value of the x-mcs-correlation request header or creates a GUID,
 * writes the id to both the request and response headers, and stores it through
 * InstrumentationUtility. The completion step reads the id back from InstrumentationUtility, not
 * from the headers.
 */
using Owin;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Identity.Middleware;
using Brabefen.Cloud.Core.Identity.Utilities;

namespace Brabefen.Cloud.Core.Identity.Middleware
{
    internal class BrabefenCorrelationMiddleware<TOptions> : OwinMiddleware
        where TOptions : BrabefenCorrelationOptions
    {
        private readonly BrabefenCorrelationOptions _options;

        public BrabefenCorrelationMiddleware(OwinMiddleware next, TOptions options) : base(next)
        {
            _options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
			// MiddlewareLoggerHelper falls back to a console logger when the service factory is
			// missing or the lookup fails.
			var _logger = MiddlewareLoggerHelper.GetLogger(context, "CorrelationBehaviorMiddleware");
			_logger.TraceInfo("Invoking task");
            ImplementBeginCorrelationBehavior(context, _logger);
            await this.Next.Invoke(context);
            // Not reached if the next middleware throws, so a failed request gets no completion
            // log.
            ImplementCompleteCorrelationBehavior(context, _logger);
        }

        private void ImplementBeginCorrelationBehavior(IOwinContext context, ITraceEventProvider _logger)
        {
			_logger.TraceInfo("Begin correlation behavior");
            //Get Header Correlation..
            const string SFSCorrelationKey = "x-mcs-correlation";
            bool containsRequestKey = context.Request.Headers.ContainsKey(SFSCorrelationKey);
            string correlationValue = "";
            bool isNew = false;
            if (containsRequestKey)
            {
                string[] correlations;
				_logger.TraceInfo("Fetching correlation values from headers");
                context.Request.Headers.TryGetValue(SFSCorrelationKey, out correlations);
                // TryGetValue may leave the array null or empty even when the key exists, so both
                // cases are checked; when there are several values, only the first is used.
                if (correlations != null && correlations.Length >= 1)
                {
					_logger.TraceInfo("Found " + correlations.Length + " correlation values.");
                    correlationValue = correlations[0];
                }
                else
                {
					_logger.TraceWarning("No correlation values found");
                }
            }
            // Also covers a header that is present with an empty first value: that request gets a
            // new id.
            if (string.IsNullOrEmpty(correlationValue))
            {
                isNew = true;
                correlationValue = Guid.NewGuid().ToString();
				_logger.TraceInfo("Create a new correlation id" + correlationValue);
                // The generated id is written back into the request headers, so later middleware
                // that reads the header sees the same value.
                context.Request.Headers.Set(SFSCorrelationKey, correlationValue);
            }
            // The response carries the id whether it came from the client or was generated here.
            context.Response.Headers.Set(SFSCorrelationKey, correlationValue);
            InstrumentationUtility.SetCorrelationId(correlationValue);
            if (context.IsDependencyContainerSupported())
            {
                // The placeholders are filled out of order: {3} is the method and {2} is the URL,
                // giving for example "Begin Correlation, '<id>' for GET at Url: " followed by the
                // request URI.
                var state = string.Format("{0} Correlation, '{1}' for {3} at Url: {2}", isNew ? "Begin" : "Continue", correlationValue, context.Request.Uri, context.Request.Method);
                MiddlewareLoggerHelper.GetLogger(context, "WebAppComponent").TraceInfo(state);
				_logger.TraceInfo(state);
            }
        }

        private void ImplementCompleteCorrelationBehavior(IOwinContext context, ITraceEventProvider _logger)
        {
			_logger.TraceInfo("Implement complete correlation behavior");
			// Taken from InstrumentationUtility, where the begin step stored it, rather than from
			// the headers.
			var correlationValue = InstrumentationUtility.GetCorrelationId();
			if (context.IsDependencyContainerSupported())
			{
				var state = string.Format("Completed processing for Correlation '{0}' for {2} at Url: {1}", correlationValue, context.Request.Uri, context.Request.Method);
                MiddlewareLoggerHelper.GetLogger(context, "WebAppComponent").TraceInfo(state);
				_logger.TraceInfo(state);
			}
        }
    }
}
