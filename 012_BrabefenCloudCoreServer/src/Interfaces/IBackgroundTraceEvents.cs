using System;
using System.Collections;
using System.Diagnostics;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>The context captured when a trace event is raised, for writing it later.</summary>
    public interface IDispatchTraceEventCache
    {
        string ThreadId { get; }
        string Callstack { get; }
        string CorrelationId { get; }
        System.Collections.Generic.Stack<object> LogicalOperationStack { get; }
        long Timestamp { get; }
        DateTime DateTime { get; }
        int ProcessId { get; }
    }

    /// <summary>A trace event handed to a background writer.</summary>
    public class OnDispatchTraceEventArgs : EventArgs
    {
        public object FromProvider { get; set; }
        public IDispatchTraceEventCache EventCache { get; set; }
        public TraceEventType EventType { get; set; }
        public string EventCategory { get; set; }
        public int EventId { get; set; }
        public string Format { get; set; }
        public object[] Args { get; set; }
    }

    /// <summary>A trace provider whose events are written on a background thread.</summary>
    public interface IBackgroundTraceEvents
    {
        /// <summary>True once the provider writes its events itself (no dispatcher needed).</summary>
        bool IsInitialized();
        event EventHandler<OnDispatchTraceEventArgs> DispatchTraceEvent;
        void CommitTraceEvent(IDispatchTraceEventCache eventCache, TraceEventType eventType, string eventCategory, int eventId, string format, object[] args);
    }
}
