using System;
using System.Windows.Forms;
using Brabefen.UI.WinForms;

namespace Brabefen.GlobalServices
{
    /// <summary>Reports an error to the user.</summary>
    public static class ErrorHandler
    {
        public static void HandleException(Exception exception)
        {
            HandleException("Error", exception.Message, exception);
        }

        public static void HandleException(string title, string message, Exception exception)
        {
            System.Diagnostics.Trace.TraceError(title + ": " + exception);
            FlatXtraMessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
