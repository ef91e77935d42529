/*
 * Logs the caller's message with the process working set in bytes, only when the MemoryUsageLog
 * setting converts to true; any failure is logged as an error instead of thrown.
 */
using System;
using System.Diagnostics;

namespace Brabefen.ContentAnalysis.Utility
{
    public static class MemoryUsageHelper
    {
        public static void LogUsage(string message)
        {
            try
            {
                if (SettingHelper.GetSettingValue("MemoryUsageLog").ConvertToBoolean())
                {
                    Logger.Instance.Info(string.Format("{0}, Memory usage: {1} bytes", message, Process.GetCurrentProcess().WorkingSet64));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }
    }
}
