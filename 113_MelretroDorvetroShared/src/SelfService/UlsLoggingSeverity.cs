using System;

namespace Melretro.Dorvetro.Shared.SelfService
{
    /// <summary>Severity of the self-service pages' ULS log entries (the members of the self-service part's copy).</summary>
    public enum UlsLoggingSeverity
    {
        Undefined,
        Exception,
        Critical,
        Warning,
        Informational,
        Off = Undefined,
        Error = Exception,
        ERROR = Exception,
        Unexpected = Exception,
        Fail = Exception,
        CRITICAL = Critical,
        Warn = Warning,
        WARN = Warning,
        WARNING = Warning,
        Medium = Warning,
        INFO = Informational,
        Verbose = Informational,
        Debug = Informational,
        DEBUG = Informational,
        Trace = Informational
    }
}
