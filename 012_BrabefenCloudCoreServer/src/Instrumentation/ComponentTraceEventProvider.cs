using System;
using System.Diagnostics;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Instrumentation
{
    /// <summary>Traces a component's events through the System.Diagnostics trace source of its name (on-premises services).</summary>
    public class ComponentTraceEventProvider : ITraceEventProvider
    {
        private readonly TraceSource _source;

        public ComponentTraceEventProvider(string sourceName)
        {
            SourceName = sourceName;
            _source = new TraceSource(sourceName ?? "Component", SourceLevels.Warning);
        }

        public string AppName { get; set; }
        public string SourceName { get; private set; }

        private void Trace(TraceEventType type, string message) => _source.TraceEvent(type, 0, "{0} {1}: {2}", AppName, SourceName, message);

        public void TraceInfo(string format, params object[] parameters) => Trace(TraceEventType.Information, string.Format(format, parameters));
        public void TraceInfo(string message) => Trace(TraceEventType.Information, message);
        public void TraceInfo(Func<string> expensiveDataProvider) { if (_source.Switch.ShouldTrace(TraceEventType.Information)) TraceInfo(expensiveDataProvider()); }
        public void TraceDetails(string format, params object[] parameters) => Trace(TraceEventType.Verbose, string.Format(format, parameters));
        public void TraceDetails(Func<string> expensiveDataProvider) { if (_source.Switch.ShouldTrace(TraceEventType.Verbose)) Trace(TraceEventType.Verbose, expensiveDataProvider()); }
        public void TraceWarning(string format, params object[] parameters) => Trace(TraceEventType.Warning, string.Format(format, parameters));
        public void TraceWarning(string message) => Trace(TraceEventType.Warning, message);
        public void TraceError(string format, params object[] parameters) => Trace(TraceEventType.Error, string.Format(format, parameters));
        public void TraceError(string message) => Trace(TraceEventType.Error, message);
        public void TraceError(Exception ex) => TraceError(ex, true);
        public void TraceError(Exception ex, Guid callToken) => TraceError(ex, true, callToken);
        public void TraceError(Exception ex, bool includeStackTrace) => Trace(TraceEventType.Error, includeStackTrace ? ex.ToString() : ex.Message);
        public void TraceError(Exception ex, bool includeStackTrace, Guid callToken) => Trace(TraceEventType.Error, callToken + " " + (includeStackTrace ? ex.ToString() : ex.Message));
        public Guid TraceIn(params object[] parameters) { var token = Guid.NewGuid(); Trace(TraceEventType.Start, token + " in " + string.Join(", ", parameters)); return token; }
        public Guid TraceIn() => TraceIn(new object[0]);
        public void TraceIn(Guid callToken) => Trace(TraceEventType.Start, callToken + " in");
        public void TraceOut(params object[] outParameters) => Trace(TraceEventType.Stop, "out " + string.Join(", ", outParameters));
        public void TraceOut() => TraceOut(new object[0]);
        public void TraceOut(Guid callToken, params object[] outParameters) => Trace(TraceEventType.Stop, callToken + " out " + string.Join(", ", outParameters));
        public long TraceStartScope(string scope, params object[] parameters) { Trace(TraceEventType.Start, scope + " " + string.Join(", ", parameters)); return Stopwatch.GetTimestamp(); }
        public long TraceStartScope(string scope) => TraceStartScope(scope, new object[0]);
        public long TraceStartScope(string scope, Guid callToken) => TraceStartScope(scope, callToken);
        public long TraceEndScope(string scope, long startTicks) => TraceEndScope(scope, startTicks, Guid.Empty);
        public long TraceEndScope(string scope, long startTicks, Guid callToken)
        {
            long elapsed = Stopwatch.GetTimestamp() - startTicks;
            Trace(TraceEventType.Stop, scope + " " + callToken + " " + TimeSpan.FromTicks(elapsed * TimeSpan.TicksPerSecond / Stopwatch.Frequency));
            return elapsed;
        }
    }
}
