/*
 * Passes the PreEmptive library's error, info and warning messages to an injected
 * ITraceEventProvider. Each message gets a TelemetryClient tag and its level, so it stands out in
 * the host's trace output.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using PreEmptive.Analytics.Common;

namespace Brabefen.Cloud.Telemetry
{
    /// <summary>
    /// Adapts any <see cref="ITraceEventProvider"/> to the PreEmptive
    /// <see cref="ILogger"/> interface.
    /// </summary>
    /// <exclude />
    public class PreEmptiveCoreLogger : ILogger
    {
        private ITraceEventProvider _logger;

        /// <summary>
        /// Guard rejects a null provider here, so the three log methods can forward without
        /// checking.
        /// </summary>
        internal PreEmptiveCoreLogger(ITraceEventProvider logger)
        {
            Guard.ArgumentNotNull(logger, "logger");
            this._logger = logger;
        }

        public void LogError(string message)
        {
            _logger.TraceError("TelemetryClient ERROR: {0}", message);
        }

        public void LogInfo(string message)
        {
            _logger.TraceInfo("TelemetryClient INFO:{0}", message);
        }

        public void LogWarning(string message)
        {
            _logger.TraceWarning("TelemetryClient WARN:{0}", message);
        }
    }
}
