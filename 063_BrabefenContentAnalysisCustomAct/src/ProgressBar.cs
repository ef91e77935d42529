/*
 * Provides a custom action that deletes the installer log, resets the progress bar through Utility
 * and then advances it by one step.
 */
using System;
using WindowsInstaller = Microsoft.Deployment.WindowsInstaller;

namespace Brabefen.ContentAnalysis.CustomActions
{
    /// <summary>
    /// It provides methods to increment Progress Bar.
    /// </summary>
    public static class ProgressBar
    {
        /// <summary>
        /// Resets the progress bar.
        /// </summary>
        /// <param name="session"></param>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult ResetProgressBar(WindowsInstaller.Session session)
        {
            try
            {
                Utility.DeleteInstallerLog();
                Utility.ResetProgress(session);
                Utility.ResetProgress(session);
                Utility.IncrementProgress(session, 1);
                return WindowsInstaller.ActionResult.Success;
            }
            catch (Exception ex)
            {
                // Unlike the certificate and input actions, this one reports Failure to Windows
                // Installer after logging the error.
                Logger.Instance.Error("Error while reset progress bar", ex);
                return WindowsInstaller.ActionResult.Failure;
            }
        }
    }
}
