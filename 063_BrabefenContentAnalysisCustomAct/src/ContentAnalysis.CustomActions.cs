/*
 * Installer custom action that copies the PowerShellPackage folder found under the
 * CONFIGFILELOCATION property into Constants.BrabefenPath, reporting status through Utility and
 * Logger.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.IO;
using ActionResult = Microsoft.Deployment.WindowsInstaller.ActionResult;

namespace Brabefen.ContentAnalysis.CustomActions
{
    public static class InstallerPackageAction
    {
        [CustomAction]
        public static ActionResult CopyPowerShellPackage(Session session)
        {
            try
            {
                Utility.DisplayActionData(session, "Copying files...");

                session.Log("Begin PowerShellPackage Custom Action");

                string sourcePath = session["CONFIGFILELOCATION"];
                sourcePath = Path.Combine(sourcePath, "PowerShellPackage");
                // Copies recursively and overwrites existing files; a missing source folder throws
                // FileNotFoundException, which the catch below turns into Failure.
                Utility.CopyFiles(sourcePath, Constants.BrabefenPath);

                Logger.Instance.Info("Copying files completed.");

                return ActionResult.Success;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error(string.Format("Error while copying files, Message : {0}, Stack trace: {1}", e.Message, e.StackTrace), e);
                return ActionResult.Failure;
            }
            finally
            {
                // Runs after success and failure alike, so the progress bar moves one tick either
                // way.
                Utility.IncrementProgress(session, 1);
            }
        }
    }
}
