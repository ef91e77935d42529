namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    public interface IUlsTraceLogger
    {
        void WriteLog(string category, string message, UlsLoggingSeverity severity);

        void WriteLog(string category, string message, UlsLoggingSeverity severity, string productName);


        string LoggingProductName { get; set; }

        UlsLoggingSeverity LoggingThreshold { get; set; }
    }
}
