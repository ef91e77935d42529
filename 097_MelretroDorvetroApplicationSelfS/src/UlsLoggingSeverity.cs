/*
 * Log severities; their declared order gives the numbers that are compared against a logging
 * threshold.
 */
using System;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    public enum UlsLoggingSeverity
    {
        Undefined,
        Exception,
        Critical,
        Warning,
        Informational
    }
}
