/*
 * Sends tracing calls to an Application Insights client. Each public method builds a message
 * string, picks a severity and passes it to TrackTrace, or for exceptions to TrackException. Those
 * helpers wrap the payload in a TraceDTO or ExceptionDTO, and PopulateProperties adds a
 * correlation id plus an optional call token, duration, AppName and SourceName before the client
 * sends it. TraceIn hands out a Guid token that callers can pass back to TraceOut or the scope
 * methods, so related records share a CallToken property. TraceStartScope returns a tick count
 * that must be given to TraceEndScope, which turns it into the elapsed milliseconds it logs and
 * returns.
 */
using Brabefen.Cloud.AppInsights;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Brabefen.Cloud.Core.Server.Instrumentation
{
    public class AppInsightTraceEventProvider : ITraceEventProvider
    {
        /// <summary>
        /// Receives every DTO this provider builds. The constructor rejects null, so the track
        /// helpers call it without checking.
        /// </summary>
        private readonly IAppInsightsClient _appInsightsClient;

        /// <summary>
        /// sourceName is not validated. When it is null or empty, PopulateProperties leaves out the
        /// SourceName property.
        /// </summary>
        public AppInsightTraceEventProvider(string sourceName, IAppInsightsClient appInsightsClient)
        {
            Guard.ArgumentNotNull(appInsightsClient, "appInsightsClient");

            _appInsightsClient = appInsightsClient;
            SourceName = sourceName;
        }

        /// <summary>
        /// AppName is read each time an event is tracked, so setting it affects only events tracked
        /// afterwards.
        /// </summary>
        public string AppName { get; set; }
        public string SourceName { get; private set; }
        
        [DebuggerStepThrough]
        public void TraceInfo(string format, params object[] parameters)
        {
            // string.Format throws FormatException when the format names more placeholders than
            // there are parameters, for example "{0} {1}" with one argument. Nothing catches it,
            // so it reaches the caller and nothing is tracked.
            string outputMessage = string.Format(format, parameters);
            TrackTrace(outputMessage, SeverityLevel.Information);
        }

        [DebuggerStepThrough]
        public void TraceInfo(string message)
        {
            TrackTrace(message, SeverityLevel.Information);
        }

        [DebuggerStepThrough]
        public void TraceInfo(Func<string> expensiveDataProvider)
        {
            // The delegate is invoked on every call. No severity filtering happens before it here,
            // so its cost is always paid.
            var outputMessage = expensiveDataProvider();
            TrackTrace(outputMessage, SeverityLevel.Information);
        }

        [DebuggerStepThrough]
        public void TraceDetails(string format, params object[] parameters)
        {
            var outputMessage = string.Format(format, parameters);
            // Detail traces are sent at Verbose severity, the same level as the IN and OUT
            // records.
            TrackTrace(outputMessage, SeverityLevel.Verbose);
        }

        [DebuggerStepThrough]
        public void TraceDetails(Func<string> expensiveDataProvider)
        {
            var outputMessage = expensiveDataProvider();
            TrackTrace(outputMessage, SeverityLevel.Verbose);
        }

        [DebuggerStepThrough]
        public void TraceWarning(string format, params object[] parameters)
        {
            var outputMessage = string.Format(format, parameters);
            TrackTrace(outputMessage, SeverityLevel.Warning);
        }

        [DebuggerStepThrough]
        public void TraceWarning(string message)
        {
            TrackTrace(message, SeverityLevel.Warning);
        }

        [DebuggerStepThrough]
        public void TraceError(string format, params object[] parameters)
        {
            var outputMessage = string.Format(format, parameters);
            TrackTrace(outputMessage, SeverityLevel.Error);
        }

        [DebuggerStepThrough]
        public void TraceError(string message)
        {
            TrackTrace(message, SeverityLevel.Error);
        }

        [DebuggerStepThrough]
        public void TraceError(Exception ex)
        {
            // With no token, TrackException falls back to Guid.Empty, so the record carries no
            // CallToken.
            TrackException(ex);
        }

        [DebuggerStepThrough]
        public void TraceError(Exception ex, Guid callToken)
        {
            TrackException(ex, callToken);
        }

        [DebuggerStepThrough]
        public void TraceError(Exception ex, bool includeStackTrace)
        {
            TrackException(ex);
        }

        [DebuggerStepThrough]
        public void TraceError(Exception ex, bool includeStackTrace, Guid callToken)
        {
            TrackException(ex, callToken);
        }

        [DebuggerStepThrough]
        public Guid TraceIn(params object[] parameters)
        {
            // A fresh token is made on each call and returned. Passing it to TraceOut,
            // TraceStartScope or TraceEndScope gives those records the same CallToken.
            var traceCallToken = Guid.NewGuid();
            // The method name comes from InstrumentationUtility's view of the calling method, not
            // from any argument.
            string methodFullName = InstrumentationUtility.GetFullMethodName(InstrumentationUtility.GetCallingMethod());
            var parameterList = InstrumentationUtility.GetParameterList(parameters);
            var inputMessage = string.Format("IN =>{0}({1})", methodFullName, parameterList);

            TrackTrace(inputMessage, SeverityLevel.Verbose, traceCallToken);

            return traceCallToken;
        }

        [DebuggerStepThrough]
        public Guid TraceIn()
        {
            Guid traceCallToken = Guid.NewGuid();
            string methodFullName = InstrumentationUtility.GetFullMethodName(InstrumentationUtility.GetCallingMethod());
            var inputMessage = string.Format("IN =>{0}()", methodFullName);

            TrackTrace(inputMessage, SeverityLevel.Verbose, traceCallToken);

            return traceCallToken;
        }

        [DebuggerStepThrough]
        public void TraceIn(Guid callToken)
        {
            // This overload reuses a token the caller already holds instead of creating one, and
            // logs no parameter values.
            var methodFullName = InstrumentationUtility.GetFullMethodName(InstrumentationUtility.GetCallingMethod());
            var inputMessage = string.Format("IN =>{0}()", methodFullName);

            TrackTrace(inputMessage, SeverityLevel.Verbose, callToken);
        }

        [DebuggerStepThrough]
        public void TraceOut(params object[] outParameters)
        {
            var methodFullName = InstrumentationUtility.GetFullMethodName(InstrumentationUtility.GetCallingMethod());
            var parameterList = InstrumentationUtility.GetParameterList(outParameters);
            // OUT records put the values before the arrow and the method name after it, eliding
            // its arguments as "(...)".
            var outputMessage = string.Format("OUT {0}<={1}(...)", parameterList, methodFullName);

            // Without a token, this record has no CallToken and cannot be linked to a TraceIn
            // record by token.
            TrackTrace(outputMessage, SeverityLevel.Verbose);
        }

        [DebuggerStepThrough]
        public void TraceOut()
        {
            var methodFullName = InstrumentationUtility.GetFullMethodName(InstrumentationUtility.GetCallingMethod());
            var outputMessage = string.Format("OUT <={0}(...)", methodFullName);

            TrackTrace(outputMessage, SeverityLevel.Verbose);
        }

        [DebuggerStepThrough]
        public void TraceOut(Guid callToken, params object[] outParameters)
        {
            var methodFullName = InstrumentationUtility.GetFullMethodName(InstrumentationUtility.GetCallingMethod());
            var parameterList = InstrumentationUtility.GetParameterList(outParameters);
            var outputMessage = string.Format("OUT {0}<={1}(...)", parameterList, methodFullName);

            TrackTrace(outputMessage, SeverityLevel.Verbose, callToken);
        }

        [DebuggerStepThrough]
        public long TraceStartScope(string scope, params object[] outParameters)
        {
            string outputParameterList = InstrumentationUtility.GetParameterList(outParameters);
            var outputMessage = string.Format("SCOPE START {0}({1})", scope, outputParameterList);
            TrackTrace(outputMessage, SeverityLevel.Information);
            
            // The returned tick count is the start mark that TraceEndScope needs.
            return HighResolutionTimer.CurrentTickCount;
        }

        [DebuggerStepThrough]
        public long TraceStartScope(string scope)
        {
            var outputMessage = string.Format("SCOPE START {0}", scope);
            TrackTrace(outputMessage, SeverityLevel.Information);
            
            return HighResolutionTimer.CurrentTickCount;
        }

        [DebuggerStepThrough]
        public long TraceStartScope(string scope, Guid callToken)
        {
            var outputMessage = string.Format("SCOPE START {0}", scope);
            TrackTrace(outputMessage, SeverityLevel.Information, callToken);
            
            return HighResolutionTimer.CurrentTickCount;
        }

        [DebuggerStepThrough]
        public long TraceEndScope(string scope, long startTicks)
        {
            // startTicks must be a value from HighResolutionTimer.CurrentTickCount, such as the
            // one TraceStartScope returns, because the same timer measures the elapsed time from
            // it.
            long durationInMilliseconds = HighResolutionTimer.Current.GetElapsedMilliseconds(startTicks);
            var outputMessage = string.Format("SCOPE END {0}: {1}ms", scope, durationInMilliseconds);

            // Guid.Empty means no CallToken is added. A scope that takes under 1ms yields a
            // duration of 0, so the message reads "0ms" but no Duration property is added.
            TrackTrace(outputMessage, SeverityLevel.Information, Guid.Empty, durationInMilliseconds);

            return durationInMilliseconds;
        }

        [DebuggerStepThrough]
        public long TraceEndScope(string scope, long startTicks, Guid callToken)
        {
            long durationInMilliseconds = HighResolutionTimer.Current.GetElapsedMilliseconds(startTicks);
            var outputMessage = string.Format("SCOPE END {0}: {1}ms", scope, durationInMilliseconds);

            TrackTrace(outputMessage, SeverityLevel.Information, callToken, durationInMilliseconds);

            return durationInMilliseconds;
        }

        /// <summary>
        /// The default new Guid() equals Guid.Empty. Together with a duration of 0, these defaults
        /// mean "absent" to PopulateProperties.
        /// </summary>
        private void TrackTrace(string message, SeverityLevel severityLevel, Guid callToken = new Guid(), long duration = 0)
        {
            var traceDto = new TraceDTO(message, severityLevel);
            PopulateProperties(traceDto.Properties, callToken, duration);
            _appInsightsClient.TrackTrace(traceDto);
        }

        private void TrackException(Exception ex, Guid callToken = new Guid())
        {
            var exceptionDto = new ExceptionDTO(ex);
            PopulateProperties(exceptionDto.Properties, callToken);
            _appInsightsClient.TrackException(exceptionDto);
        }

        /// <summary>
        /// Dictionary Add throws if a key is already present, so the DTO's Properties must not
        /// already hold any of these keys.
        /// </summary>
        private void PopulateProperties(IDictionary<string, string> properties, Guid callToken = new Guid(), long duration = 0)
        {
            // CorrelationId is added to every event. The other properties are added only when they
            // have a value.
            properties.Add("CorrelationId", InstrumentationUtility.GetCorrelationId());

            // Guid.Empty serves as the "no token" marker, so an all-zero token passed in
            // explicitly is dropped as well.
            if (callToken != new Guid())
            {
                properties.Add("CallToken", callToken.ToString());
            }

            // For example, a 250ms scope adds Duration "250", while plain traces pass the default
            // 0 and get no Duration.
            if (duration != 0)
            {
                properties.Add("Duration", duration.ToString());
            }

            if (!string.IsNullOrEmpty(AppName))
            {
                properties.Add("AppName", AppName);
            }

            if (!string.IsNullOrEmpty(SourceName))
            {
                properties.Add("SourceName", SourceName);
            }
        }
    }
}
