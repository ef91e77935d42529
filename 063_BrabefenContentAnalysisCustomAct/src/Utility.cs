/*
 * Helpers shared by installer custom actions, covering status, progress and error messages sent to
 * the Windows Installer session, recursive folder copying, and small file and string tasks.
 * ResetProgress sets the progress bar total from installer properties before IncrementProgress
 * calls advance it.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;

namespace Brabefen.ContentAnalysis.CustomActions
{
    internal static class Utility
    {
        internal static void DisplayActionData(Session session, string message)
        {
            using (Record actionData = new Record(1))
            {
                actionData[1] = message;
                session.Message(InstallMessage.ActionData, actionData);
            }
            Logger.Instance.Info(message);
        }

        internal static void ResetProgress(Session session)
        {
            using (Record progressData = new Record(4))
            {
                // Field 1 of 0 resets the bar, field 2 holds its total ticks, field 3 of 0 moves
                // it forward, and field 4 of 0 marks execution in progress.
                progressData[1] = "0";
                progressData[2] = GetProgressbarStepsCount(session);
                progressData[3] = "0";
                progressData[4] = "0";
                session.Message(InstallMessage.Progress, progressData);
            }
        }

        internal static void IncrementProgress(Session session, int ticks)
        {
            using (Record progressData = new Record(2))
            {
                // Field 1 of 2 tells Windows Installer to advance the bar by the tick count in
                // field 2.
                progressData[1] = "2";
                progressData[2] = ticks.ToString();
                session.Message(InstallMessage.Progress, progressData);
            }
        }

        /// <summary>
        /// Strips only \r\n pairs, so a lone \n or \r stays.
        /// </summary>
        internal static string RemoveNewLine(this string text) => text.Replace("\r\n", string.Empty);

        internal static string JoinPath(params string[] path) => string.Join(@"\", path);

        /// <summary>
        /// Works depth-first. Files at this level overwrite same-named target files, and then each
        /// subfolder recurses into a same-named target subfolder, which is created when absent. A
        /// missing source is logged and raises FileNotFoundException.
        /// </summary>
        internal static void CopyFiles(string sourcePath, string targetPath)
        {
            if (Directory.Exists(sourcePath))
            {
                if (!Directory.Exists(targetPath))
                {
                    Directory.CreateDirectory(targetPath);
                }
                foreach (string files in Directory.GetFiles(sourcePath))
                {
                    File.Copy(files, Path.Combine(targetPath, Path.GetFileName(files)), true);
                }
                foreach (string dirs in Directory.GetDirectories(sourcePath))
                {
                    CopyFiles(dirs, Path.Combine(targetPath, Path.GetFileName(dirs)));
                }
            }
            else
            {
                Logger.Instance.Error(sourcePath);
                throw new FileNotFoundException(sourcePath);
            }
        }

        internal static void DeleteInstallerLog()
        {
            // Any failure while building the path or deleting the file is swallowed, so this
            // cleanup never stops the installer.
            try
            {
                string logFile = JoinPath(Constants.BrabefenPath, $"Installer.log");
                if (File.Exists(logFile))
                    File.Delete(logFile);
            }
            catch (Exception) { }
        }
        internal static void DisplayErrorMessage(Session session, string message) => session.Message(InstallMessage.Error, new Record() { FormatString = message });

        internal static void EnsureAppDataFolder()
        {
            if (!Directory.Exists(Constants.AppDataFolder))
                Directory.CreateDirectory(Constants.AppDataFolder);
        }

        private static int GetProgressbarStepsCount(Session session)
        {
            int ticksSteps = 0;
            // The checks are exclusive and run in this order, so FROM_DATABASE_AND_PORTAL takes
            // precedence, and if no flag is set the total is 0. For example, redaction and HSS
            // with both services selected gives 5 + 4 + 2 = 11 ticks.
            if (session["FROM_DATABASE_AND_PORTAL"].ConvertToString() == "1")
                ticksSteps = 15;
            else if (session["FROM_ANALYSIS_SERVICE"].ConvertToString() == "1")
                ticksSteps = 6;
            else if (session["FROM_REDACTION_AND_HSS"].ConvertToString() == "1")
            {
                ticksSteps = 5;

                if (session["INSTALL_HIERARCHICAL_STORAGE_SERVICE"].ConvertToBoolean())
                    ticksSteps += 4;

                if (session["INSTALL_REDACTION_SERVICE"].ConvertToBoolean())
                    ticksSteps += 2;
            }

            return ticksSteps;
        }
    }
}
