using System;
using System.Diagnostics;

namespace Brabefen.Logger
{
    /// <summary>The framework's warning log: written to the trace listeners of the process.</summary>
    public static class Warning
    {
        public static void Write(string message, Exception exception)
        {
            Trace.TraceWarning(exception == null ? message : message + ": " + exception);
        }
    }
}
