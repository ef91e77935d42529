/*
 * Launches an installer file on a background worker and reports progress until the launched
 * program shows its main window or exits. SetupBackgroundWorker stores the file details on a worker held in
 * a static field and starts it. bw_DoWork resolves the path, picks how to start the file from its
 * extension, starts it, polls for its window, then reads its standard output as the result. The
 * progress and completion handlers update a progress window, hide or show the bootstrapper window
 * through MainWindowViewModel, and rethrow any worker error. Cleanup is separate and only tests
 * whether a file can be opened exclusively.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Brabefen.ShareDorveTro.BootStrapper.ViewModels;

namespace Brabefen.ShareDorveTro.BootStrapper
{
    public class BootStrapperExecutionCode
    {
        /// <summary>
        /// Static, so it is shared by all instances. Each call to SetupBackgroundWorker replaces
        /// it, and bw_DoWork reports progress through this field rather than through sender.
        /// </summary>
        private static BackgroundWorkerExt _bw;
        private ProgressForm _progressForm;

        /// <summary>
        /// Returns false when the file exists but cannot be opened for exclusive read-write access,
        /// for example while another process still holds it open. Returns true when the file opens
        /// or does not exist. The file is neither changed nor deleted.
        /// </summary>
        public bool Cleanup(string installerFile)
        {
            try
            {
                string file = installerFile;
                if (File.Exists(file))
                {
                    FileStream fileStream = File.Open(file, FileMode.Open, FileAccess.ReadWrite,
                                                      FileShare.None);
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// fullFilePath, when given, overrides the default location of the temp folder plus
        /// fileName, but fileName is still used for the extension test in bw_DoWork. The work runs on
        /// a thread-pool thread; this returns when the progress window closes.
        /// </summary>
        public void SetupBackgroundWorker(string fileName, bool isSetupLaunch, string fullFilePath = null)
        {
            _bw = new BackgroundWorkerExt
                      {
                          WorkerReportsProgress = true,
                          WorkerSupportsCancellation = true,
                          FileName = fileName,
                          FullFilePath = fullFilePath,
                          IsSetupLaunch = isSetupLaunch
                      };
            _bw.DoWork += bw_DoWork;
            _bw.ProgressChanged += bw_ProgressChanged;
            _bw.RunWorkerCompleted += bw_RunWorkerCompleted;
            _progressForm = new ProgressForm();
            // The string becomes e.Argument, which bw_DoWork does not read.
            _bw.RunWorkerAsync("Do Install");
            // A dialog, because the handlers close it by setting its DialogResult.
            _progressForm.ShowDialog();
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var progressCount = 1;

            var worker = (BackgroundWorkerExt)sender;
            _bw.ReportProgress(progressCount);

            // Example: FileName "Setup.msi" with no FullFilePath resolves to Setup.msi in the
            // current user's temp folder.
            var fileToRun = (worker.FullFilePath ?? Path.Combine(Path.GetTempPath(), worker.FileName));

            Assembly.GetExecutingAssembly();

            progressCount = 100;
            _bw.ReportProgress(progressCount);


            // Thrown on the worker thread, so it arrives as e.Error in the completion handler
            // rather than at the caller of SetupBackgroundWorker.
            if (!File.Exists(fileToRun))
            {
                throw new FileNotFoundException(string.Format("'{0}' file not found", fileToRun));
            }

            bool showWindow;
            Process proc;

            //if the file selected ends with ".exe"
            if (worker.FileName.EndsWith(".exe"))
            {
                // The extension tests are case-sensitive, so "SETUP.EXE" falls through to the
                // shell-execute branch. The exe gets a debug-log argument with a log file name,
                // and stream redirection needs UseShellExecute false.
                showWindow = true;
                proc = new Process
                           {
                               StartInfo =
                                   {
                                       WindowStyle = ProcessWindowStyle.Normal,
                                       CreateNoWindow = true,
                                       RedirectStandardError = true,
                                       RedirectStandardOutput = true,
                                       RedirectStandardInput = true,
                                       UseShellExecute = false,
                                       FileName = fileToRun,
                                       Arguments = @"/debuglog""ShareDorveTroLog.log"""
                                   }
                           };
                
            }
            else if (worker.FileName.EndsWith(".msi"))
            {
                showWindow = true;
                // An MSI package cannot be started directly with UseShellExecute false, so msiexec
                // is run with /i and the quoted path. The quotes keep a path containing spaces as
                // one argument.
                proc = new Process
                           {
                               StartInfo =
                                   {
                                       WindowStyle = ProcessWindowStyle.Normal,
                                       CreateNoWindow = true,
                                       RedirectStandardError = true,
                                       RedirectStandardOutput = true,
                                       RedirectStandardInput = true,
                                       UseShellExecute = false,
                                       FileName = "MSIEXEC.EXE",
                                       Arguments = @"/i " + "\"" + fileToRun + "\""
                                   }
                           };

            }
            else
            {
                // Any other file is opened through its shell association. With showWindow false,
                // DoWork neither waits for a window nor reads output.
                showWindow = false;
                proc = new Process
                           {
                               StartInfo =
                                   {
                                       WindowStyle = ProcessWindowStyle.Normal,
                                       CreateNoWindow = true,
                                       RedirectStandardError = false,
                                       RedirectStandardOutput = false,
                                       RedirectStandardInput = false,
                                       UseShellExecute = true,
                                       FileName = fileToRun
                                   }
                           };
            }

            proc.Start();
            
            if (showWindow)
            {
                // Polls every 100 ms until a running process with this id has a non-zero main
                // window handle, or the process has exited.
                int procId = proc.Id;
                var try_again = true;
                do
                {
                    // Update the progress bar here
                    // Wait for the window to finish loading.

                    if (Process.GetProcesses().Where(p => p.MainWindowHandle != IntPtr.Zero && p.Id == procId).Count() == 1)
                    {
                        try_again = false;
                    }

                    progressCount++;

                    System.Threading.Thread.Sleep(100);

                    if (progressCount < 100)
                    {
                        _bw.ReportProgress(progressCount);
                    }

                } while (try_again && !proc.HasExited);
            }

            //setting progress complete
            _bw.ReportProgress(100);

            // ReadToEnd blocks until the child closes its standard output, normally when it exits,
            // so the worker completes only after the installer ends. The trimmed text becomes
            // e.Result.
            e.Result = showWindow ? proc.StandardOutput.ReadToEnd().Trim() : "";


        }

        /// <summary>
        /// Sets the bar to the reported percentage. At 100, for .exe and .msi launches it hides the
        /// bootstrapper window, then closes the progress window with a true dialog result and
        /// clears the field.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var worker = (BackgroundWorkerExt)sender;
            _progressForm?.SetPercent(e.ProgressPercentage);
            if (e.ProgressPercentage == 100)
            {
                if (worker.FileName.EndsWith(".exe") || worker.FileName.EndsWith(".msi"))
                {
                    HideShowForm(false);
                }

                if (_progressForm != null)
                {
                    _progressForm.DialogResult = true;
                    _progressForm.Close();
                    _progressForm = null;
                }

            }
        }

        /// <summary>
        /// Runs when DoWork ends. For setup launches it shows and focuses the bootstrapper window
        /// again, closes the progress window if it is still open, and traces the outcome. A worker
        /// error is rethrown here, on the thread that raises the completion event.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var worker = (BackgroundWorkerExt)sender;
            if (worker.IsSetupLaunch)
            {
                HideShowForm(true);
            }

            if (_progressForm != null)
            {
                _progressForm.DialogResult = true;
                _progressForm.Close();
                _progressForm = null;
            }

            if (e.Cancelled)
            {
                Trace.WriteLine("You canceled!");
            }
            else if (e.Error != null)
            {
                Trace.WriteLine(string.Format("Error: {0}", e.Error.Message));
                throw e.Error;
            }
            else
            {
                Trace.WriteLine(string.Format("Complete: {0}", e.Result));
            }
        }

        /// <summary>
        /// true shows and focuses the window held by MainWindowViewModel.Instance.Bootstrapper;
        /// false hides it.
        /// </summary>
        private void HideShowForm(bool show)
        {
            if (show)
            {
                MainWindowViewModel.Instance.Bootstrapper.Show();
                MainWindowViewModel.Instance.Bootstrapper.Focus();
            }
            else
            {
                MainWindowViewModel.Instance.Bootstrapper.Hide();
            }
        }

        /// <summary>
        /// Carries the launch details from SetupBackgroundWorker to the handlers, which read them
        /// by casting sender.
        /// </summary>
        private class BackgroundWorkerExt : BackgroundWorker
        {
            public string FileName { get; set; }

            public string FullFilePath { get; set; }

            public bool IsSetupLaunch { get; set; }
        }
    }
}
