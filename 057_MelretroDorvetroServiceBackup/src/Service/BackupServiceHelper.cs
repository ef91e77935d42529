/*
 * Checks that the Windows services VSS backups depend on are running before VSS work begins.
 * IsServiceStarted reports false only for a service that appears in BackupServer's installed
 * services, is stopped and is not disabled. ConfirmVssServicesAreStarted turns a false into an
 * exception, checking the SQL Server writer first and then the SharePoint writer.
 */
using System;
using System.Linq;
using System.Runtime.Remoting;
using System.Diagnostics;
using Melretro.Dorvetro.Shared.Helpers;
using System.ServiceProcess;
using Melretro.Dorvetro.Shared;
using System.Net.Sockets;

namespace Melretro.Dorvetro.Service.Backup.Service
{
    static class BackupServiceHelper
    {
        /// <summary>
        /// An uninstalled service, a disabled one, any state other than Stopped (pending states
        /// included) and any error during the check all count as started. Only a service that is
        /// definitely stopped and enabled blocks operations.
        /// </summary>
        internal static bool IsServiceStarted(string serviceName)
        {
            try
            {
                if (BackupServer.Instance.InstalledServices.Contains(serviceName))
                {
                    using (ServiceController serviceController = new ServiceController(serviceName))
                    {
                        if (serviceController.Status == ServiceControllerStatus.Stopped)
                        {
                            // check if Service is Disabled
                            if (WmiHelper.IsServiceDisabled(serviceName))
                            {
                                return true;
                            }

                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(string.Format("Could not check whether service {0} is started because of: {1}", serviceName, e.Message), e);
                return true;
            }

            Logger.Instance.Debug(string.Format("Service {0} is started", serviceName));
            return true;
            
        }

        internal static void ConfirmVssServicesAreStarted()
        {
            if(!IsServiceStarted("SQLWriter"))
            {
                throw new PBException(string.Format("The SQL Server VSS Writer service must be started on this server ({0}) before VSS operations can run.", Environment.MachineName));
            }

            if(!IsServiceStarted("SPWriterV4"))
            {
                // The SharePoint writer failure raises VssWriterNotStarted, while the SQL writer
                // failure above raises the general PBException.
                throw new VssWriterNotStarted(string.Format("The SharePoint VSS Writer service must be started on this server ({0}) before VSS operations can run.", Environment.MachineName));
            }
        }
    }
}
