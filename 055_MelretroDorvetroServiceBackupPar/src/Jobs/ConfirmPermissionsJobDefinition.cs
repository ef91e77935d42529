using System;
using System.Linq;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint.Administration;

namespace Melretro.Dorvetro.SharePoint.Jobs
{
    /// <summary>
    /// The "Confirm Backup Service Permissions" timer job. The provider installs it on a server running the timer
    /// service and runs it from there: the timer service runs it as the farm account, which may change the web
    /// application policies, and it grants the backup service user full control of every web application of the farm.
    /// </summary>
    internal sealed class ConfirmPermissionsJobDefinition : SPJobDefinition
    {
        /// <summary>Key of the job property holding the account to grant the permissions to.</summary>
        private const string UserNameProperty = "BackupServiceUserName";

        /// <summary>For the timer service, which loads the job from the configuration.</summary>
        public ConfirmPermissionsJobDefinition()
        {
        }

        private ConfirmPermissionsJobDefinition(string name, string userName, SPServer server)
            : base(name, SPFarm.Local.TimerService, server, SPJobLockType.Job)
        {
            Title = name;
            Properties[UserNameProperty] = userName;
        }

        /// <summary>The backup service user the job grants full control to.</summary>
        internal string UserName
        {
            get { return Properties[UserNameProperty] as string; }
        }

        /// <summary>Grants the backup service user full control of each web application (one failure does not stop the rest).</summary>
        public override void Execute(Guid targetInstanceId)
        {
            string userName = UserName;
            if (string.IsNullOrEmpty(userName))
            {
                Logger.Instance.Warn(string.Format("Timer job \"{0}\" has no backup service user to grant permissions to.", Name));
                return;
            }

            foreach (SPWebService webService in new SPWebServiceCollection(SPFarm.Local))
            {
                foreach (SPWebApplication webApplication in webService.WebApplications)
                {
                    try
                    {
                        webApplication.GrantAccessToProcessIdentity(userName, SPPolicyRoleType.FullControl);
                        Logger.Instance.Verbose(string.Format("Timer job \"{0}\" granted full control of web application {1} to {2}", Name, webApplication.Name, userName));
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warn(string.Format("Timer job \"{0}\" could not grant full control of web application {1} to {2} because of: {3}", Name, webApplication.Name, userName, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Installs the job under the given name on the server, on the schedule, for the backup service user; a job
        /// already installed under that name is replaced.
        /// </summary>
        /// <returns><see langword="true"/> once the job is saved in the farm.</returns>
        internal static bool InstallJob(string name, string userName, SPServer server, SPSchedule schedule)
        {
            UninstallJob(name);
            var job = new ConfirmPermissionsJobDefinition(name, userName, server) { Schedule = schedule };
            job.Update();
            return true;
        }

        /// <summary>Deletes every job definition of the farm's timer service that has the given name.</summary>
        internal static void UninstallJob(string name)
        {
            if (SPFarm.Local == null)
            {
                return;
            }
            foreach (SPJobDefinition job in SPFarm.Local.TimerService.JobDefinitions.Where(job => string.Equals(job.Name, name, StringComparison.Ordinal)).ToList())
            {
                job.Delete();
                Logger.Instance.Verbose(string.Format("Uninstalled timer job \"{0}\"", name));
            }
        }
    }
}
