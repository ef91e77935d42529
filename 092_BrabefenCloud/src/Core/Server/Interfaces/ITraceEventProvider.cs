using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>A named trace source of the cloud core (one per component).</summary>
    public interface ITraceEventProvider
    {
        void TraceInfo(string format, params object[] parameters);
        void TraceInfo(string message);
        void TraceInfo(Func<string> expensiveDataProvider);
        void TraceDetails(string format, params object[] parameters);
        void TraceDetails(Func<string> expensiveDataProvider);
        void TraceWarning(string format, params object[] parameters);
        void TraceWarning(string message);
        void TraceError(string format, params object[] parameters);
        void TraceError(string message);
        void TraceError(Exception ex);
        void TraceError(Exception ex, Guid callToken);
        void TraceError(Exception ex, bool includeStackTrace);
        void TraceError(Exception ex, bool includeStackTrace, Guid callToken);
        Guid TraceIn(params object[] parameters);
        Guid TraceIn();
        void TraceIn(Guid callToken);
        void TraceOut(params object[] outParameters);
        void TraceOut();
        void TraceOut(Guid callToken, params object[] outParameters);
        long TraceStartScope(string scope, params object[] parameters);
        long TraceStartScope(string scope);
        long TraceStartScope(string scope, Guid callToken);
        long TraceEndScope(string scope, long startTicks);
        long TraceEndScope(string scope, long startTicks, Guid callToken);
    }

    /// <summary>The trace sources of a process, by component name.</summary>
    public interface ITraceManager
    {
        ITraceEventProvider this[string key] { get; }
        void Add(ITraceEventProvider provider);
        bool HasTraceSourceProvider(string sourceName);
        void ListenForDiagnosticConfigChanges();
        ITraceEventProvider ConfigurationComponent { get; }
        ITraceEventProvider EntityStorageComponent { get; }
        ITraceEventProvider FileStorageComponent { get; }
        ITraceEventProvider IdentityComponent { get; }
        ITraceEventProvider StorageValetComponent { get; }
        ITraceEventProvider WebAppComponent { get; }
        ITraceEventProvider WorkerRoleComponent { get; }
        ITraceEventProvider WorkflowComponent { get; }
        ITraceEventProvider PlatformComponent { get; }
        ITraceEventProvider ResiliencyComponent { get; }
    }
}
