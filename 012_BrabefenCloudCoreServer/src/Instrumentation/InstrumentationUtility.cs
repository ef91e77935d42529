using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;

namespace Brabefen.Cloud.Core.Server.Instrumentation
{
    /// <summary>Correlation id of the current logical call, and names of traced methods and parameters.</summary>
    public static class InstrumentationUtility
    {
        private const string CorrelationIdSlot = "Brabefen.CorrelationId";

        /// <summary>The correlation id of the current logical call; a new one when none was set.</summary>
        public static string GetCorrelationId()
        {
            var id = CallContext.LogicalGetData(CorrelationIdSlot) as string;
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                CallContext.LogicalSetData(CorrelationIdSlot, id);
            }
            return id;
        }

        /// <summary>Sets the correlation id of the current logical call and returns the one it replaces.</summary>
        public static string SetCorrelationId(string correlationId)
        {
            var old = CallContext.LogicalGetData(CorrelationIdSlot) as string;
            CallContext.LogicalSetData(CorrelationIdSlot, correlationId);
            return old;
        }

        /// <summary>The method that called the method calling this one.</summary>
        public static MethodBase GetCallingMethod()
        {
            return new StackFrame(2, false).GetMethod();
        }

        public static string GetFullMethodName(MethodBase method)
        {
            if (method == null) return "unknown";
            return (method.DeclaringType == null ? string.Empty : method.DeclaringType.FullName + ".") + method.Name;
        }

        public static string GetParameterList(object[] parameters)
        {
            if (parameters == null || parameters.Length == 0) return string.Empty;
            return string.Join(", ", parameters.Select(p => p == null ? "null" : p.ToString()));
        }
    }

    /// <summary>Stopwatch ticks for timing traced scopes.</summary>
    public class HighResolutionTimer
    {
        public static readonly HighResolutionTimer Current = new HighResolutionTimer();

        public static long CurrentTickCount => Stopwatch.GetTimestamp();

        public long GetElapsedMilliseconds(long startTicks)
        {
            return (Stopwatch.GetTimestamp() - startTicks) * 1000 / Stopwatch.Frequency;
        }
    }
}
