/*
 * A contract for writing categorized trace messages under a product name, filtered by a settable
 * severity threshold. The shorter overload supplies a default severity.
 */
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    public interface IUlsTraceLogger
    {
        void WriteLog(string category, string message, UlsLoggingSeverity severity = UlsLoggingSeverity.Verbose);

        void WriteLog(string category, string message, UlsLoggingSeverity severity, string productName);


        string LoggingProductName { get; set; }

        UlsLoggingSeverity LoggingThreshold { get; set; }
    }
}
