using System;

namespace Melretro.WebHelp
{
    internal static class ExceptionLogger
    {
        /// <summary>Writes the message and the exception to the application log as an error.</summary>
        public static void Log(string message, Exception ex)
        {
            Logger.Error(message + Environment.NewLine + ex);
        }
    }
}
