/*
 * The launcher's start: the WPF application and its main window, which MainWindowViewModel holds as
 * the bootstrapper window and which shows MainWindowViewModel.Content. Once the window is shown the
 * prerequisite checks run in a SystemCheckForm; Next launches the setup file named on the command
 * line through BootStrapperExecutionCode, whose progress window stays up until the setup shows its
 * window or ends, while the bootstrapper window is hidden until the setup ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Brabefen.ShareDorveTro.BootStrapper.ViewModels;

namespace Brabefen.ShareDorveTro.BootStrapper
{
    public static class Program
    {
        /// <summary>
        /// Brabefen.ShareDorveTro.BootStrapper.exe [setup file] [/backupservice]: /backupservice runs
        /// the backup service's checks instead of the management service's.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var application = new Application();
            var window = new MainWindow();
            MainWindowViewModel.Instance.Bootstrapper = window;
            string setupFile = args.FirstOrDefault(arg => !arg.StartsWith("/"));
            window.ContentRendered += (sender, e) =>
            {
                using (var checkForm = new SystemCheckForm(args.Contains("/backupservice")))
                {
                    if (checkForm.ShowDialog() == System.Windows.Forms.DialogResult.OK && setupFile != null)
                    {
                        new BootStrapperExecutionCode().SetupBackgroundWorker(Path.GetFileName(setupFile), true, Path.GetFullPath(setupFile));
                    }
                }
            };
            application.Run(window);
        }
    }
}
