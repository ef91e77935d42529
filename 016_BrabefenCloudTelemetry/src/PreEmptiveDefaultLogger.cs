/*
 * Writes PreEmptive library messages to System.Diagnostics.Trace, with the same TelemetryClient
 * level prefixes as the core adapter; the telemetry client uses it when no trace provider is
 * given.
 */
using System.Diagnostics;
using PreEmptive.Analytics.Common;

namespace Brabefen.Cloud.Telemetry
{
    internal class PreEmptiveDefaultLogger : ILogger
    {
        public PreEmptiveDefaultLogger()
        {
        }

        public void LogError(string message)
        {
            Trace.TraceError("TelemetryClient ERROR: {0}", message);
        }

        public void LogInfo(string message)
        {
            Trace.TraceInformation("TelemetryClient INFO:{0}", message);
        }

        public void LogWarning(string message)
        {
            Trace.TraceWarning("TelemetryClient WARN:{0}", message);
        }
    }
}
