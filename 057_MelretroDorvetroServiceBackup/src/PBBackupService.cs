/*
 * Hosts the backup server as a Windows service, and when given arguments runs a one-off
 * command-line mode instead. With no arguments the service control manager drives OnStart and
 * OnStop, which only initialize and shut down the BackupServer singleton. A first argument of true
 * runs that same start and stop pair from the console. Configure, SuspendBackupService and
 * UninstallTimerJobs each do one job and return. An assembly resolve handler is attached before
 * anything else, so that requests for other versions of PBShared bind to the copy beside the
 * executable.
 */
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Licensing;
using Melretro.Dorvetro.Shared.Service.Backup;
using System;
using System.Collections.Generic;
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using Melretro.IO.TSM;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting;
using System.Reflection;
using System.ComponentModel;

namespace Melretro.Dorvetro.Service.Backup
{
    internal sealed class PBBackupService : ServiceBase
    {
        #region Private fields

        /// <summary>
        /// Container created by InitializeComponent and released in Dispose.
        /// </summary>
        private IContainer components = null;
        #endregion

        #region Main method

        /// <summary>
        /// Any first argument other than the four handled below does nothing and the process simply
        /// ends; exceptions from every mode are printed to the console rather than logged.
        /// </summary>
        internal static void Main(string[] args)
        {
            // Attached before any other code runs so that every later assembly load in this
            // process can be redirected.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            // If the call looks like a service start:
            if (args.Length == 0)
            {
                // We are running as a service so we should start the service.
                ServiceBase[] servicesToRun = new ServiceBase[] { new PBBackupService() };
                ServiceBase.Run(servicesToRun);
            }
            else
            {
                // This can be a console mode or SharePoint timer job mode call.
                try
                {
                    // ToLower makes the check case-insensitive, so True or TRUE also selects
                    // console mode.
                    if (args[0].ToLower().Equals("true"))
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(5));

                        // Start the backup service directly (from the console).
                        using (PBBackupService dorveTroService = new PBBackupService())
                        {
                            try
                            {
                                // OnStart receives the console arguments but ignores them and only
                                // initializes the backup server.
                                dorveTroService.OnStart(args);
                                Console.WriteLine(Environment.NewLine + "Press Enter to exit...");
                                Console.ReadLine();
                            }
                            finally
                            {
                                // OnStop runs even when OnStart throws, and Environment.Exit then
                                // ends the process from inside the finally block, whether startup
                                // succeeded or not.
                                dorveTroService.OnStop();
                                Environment.Exit(0);
                            }
                        }
                    }
                    else if (args[0].Equals("Configure", StringComparison.OrdinalIgnoreCase))
                    {
                        // This instance is being run through the install wizard to configure the service for use.
                        ConfigureBackupService(args);
                    }
                    else if (args[0].Equals("SuspendBackupService", StringComparison.OrdinalIgnoreCase))
                    {
                        SuspendBackupService();
                    }
                    else if (args[0].Equals("UninstallTimerJobs", StringComparison.OrdinalIgnoreCase))
                    {
                        // This instance is being run from a timer job during the farm uninstall.
                        UninstallTimerJobs();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.StartsWith("PBShared, Version=") && !args.Name.StartsWith("PBShared, Version=1.0.0.0,"))
            {
                try
                {
                    string appPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "PBShared.dll");
                    return Assembly.LoadFrom(appPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
            }
            return null;
        }

        #endregion

        #region Constructor

        internal PBBackupService()
        {
            InitializeComponent();
        }

        #endregion

        #region Event handling methods

        /// <summary>
        /// Startup does all its work through BackupServer.Instance; the service arguments are not
        /// used.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            BackupServer.Instance.Initialize();
        }

        /// <summary>
        /// Errors from shutting down the backup server are logged and not rethrown.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                BackupServer.Instance.Shutdown();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// On system shutdown, Stop makes ServiceBase run OnStop, so both paths share one teardown.
        /// </summary>
        protected override void OnShutdown()
        {
            Stop();
        }

        #endregion

        #region Support methods

        /// <summary>
        /// Reads the current settings, from the file named after -importconfigsettings when given
        /// or from the default source otherwise. It then overlays any host, port and workflow
        /// history limit passed on the command line and writes the result back. Empty or missing
        /// options keep the value that was read; a non-numeric port or limit makes int.Parse throw
        /// before WriteValues, so nothing is saved and Main prints the error.
        /// </summary>
        private static void ConfigureBackupService(string[] args)
        {
            Logger.Instance.Initialize("Brabefen SharePoint Backup Service");

            // The first argument is the mode name, so only the options after it are parsed.
            List<string> remainingArgs = new List<string>(args.Length);
            for (int i = 1; i < args.Length; ++i)
            {
                remainingArgs.Add(args[i]);
            }

            /* Process these argumnets off of which other processes depend */
            BackupServiceConfig config;
            List<string> importConfigArguments = ArgumentHelper.ProcessMultipleArguments(remainingArgs, "-importconfigsettings");
            if (importConfigArguments.Count > 0)
            {
                string configFile = importConfigArguments[0];
                
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = configFile;

                // OpenMappedExeConfiguration reads an arbitrary .config file as if it were the
                // executable's own configuration, so imported settings come from that file instead
                // of the service's.
                Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                config = new BackupServiceConfig();
                config.ReadValues(configuration);
            }
            else
            {
                config = new BackupServiceConfig();
                config.ReadValues();
            }

            /* Management Service Host*/
            string host = ArgumentHelper.ProcessSingleArgument(remainingArgs, "-managementservice");
            Logger.Instance.Debug(string.Format("Configuring Management service host '{0}'", host));
            if (!string.IsNullOrEmpty(host))
            {
                config.ManagementService = host;
            }

            /* Management Service Port*/
            string port = ArgumentHelper.ProcessSingleArgument(remainingArgs, "-managementserviceport");
            Logger.Instance.Debug(string.Format("Configuring Management service port '{0}'", port));
            if (!string.IsNullOrEmpty(port))
            {
                config.ManagementServiceTcpPort = int.Parse(port);
            }
            
            /* Backup Service Port*/
            string servicePort = ArgumentHelper.ProcessSingleArgument(remainingArgs, "-backupserviceport");
            Logger.Instance.Debug(string.Format("Configuring Backup service port '{0}'", servicePort));
            if (!string.IsNullOrEmpty(servicePort))
            {
                config.BackupServiceTcpPort = int.Parse(servicePort);
            }

            /* Max Number of Items in Workflow History List */
            string maxNumItems = ArgumentHelper.ProcessSingleArgument(remainingArgs, "-maxnumworkflowhistorylistitems");
            if (!string.IsNullOrEmpty(maxNumItems))
            {
                config.MaxNumWorkflowHistoryListItems = int.Parse(maxNumItems);
            }

            config.WriteValues();

            Logger.Instance.Debug(config.ToString());
        }

        /// <summary>
        /// Asks every management service known to ManagementServiceManager to suspend backups for
        /// this machine, identified by its machine name. The calls run one after another, so an
        /// exception from one service stops the loop and the rest are not contacted.
        /// </summary>
        private static void SuspendBackupService()
        {
            Logger.Instance.Initialize("Brabefen SharePoint Backup Service");

            BackupServiceConfig config = new BackupServiceConfig();
            config.ReadValues();
            // The management services are the configured ones; the manager learns them from the settings.
            BackupServer.Instance.ServiceConfig = config;
            ManagementServiceManager.Instance.Initialize();

            ManagementServiceInfo[] managementServicesInfo = ManagementServiceManager.Instance.GetAllServices();
            foreach (ManagementServiceInfo info in managementServicesInfo)
            {
                info.ManagementService.SuspendBackupService(Environment.MachineName);
            }
        }

        /// <summary>
        /// Removes the timer jobs through the Main provider. If that provider cannot be loaded the
        /// method returns silently, and an uninstall failure is only logged at debug level, so
        /// neither failure reaches Main's catch.
        /// </summary>
        private static void UninstallTimerJobs()
        {
            ISPProtectionProvider timerJobManager;
            try
            {
                timerJobManager = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Main);
            }
            catch
            {
                return;
            }

            try
            {
                timerJobManager.UninstallTimerJobs();
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(string.Format("Could not uninstall timer jobs because of: {0}", e.Message), e);
            }
        }

        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "PBBackupService";
        }

        #region IDisposable implementation

        /// <summary>
        /// Releases the designer container only on explicit disposal, then lets ServiceBase release
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            
            base.Dispose(disposing);
        }

        #endregion
        #endregion
    }
}
