/*
 * Builds an opened runspace pool whose sessions load the SharePoint PowerShell snap-in, and
 * PowerShell instances that run their commands on such a pool.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Melretro.Dorvetro.Service.Backup.VSS.Helpers
{
    internal static class PowerShellHelper
    {
        #region Methods

        internal static RunspacePool CreateSharePointRunspacePool(int minPoolSize, int maxPoolSize)
        {
            InitialSessionState state = InitialSessionState.CreateDefault();
            PSSnapInException ex;
            state.ImportPSSnapIn("Microsoft.SharePoint.PowerShell", out ex);
            // A failed snap-in import is reported through the out parameter rather than thrown, so
            // it is raised here before any pool is built.
            if (ex != null)
            {
                throw ex;
            }

            state.ThreadOptions = PSThreadOptions.Default;
            RunspacePool pool = RunspaceFactory.CreateRunspacePool(state);
            pool.SetMinRunspaces(minPoolSize);
            pool.SetMaxRunspaces(maxPoolSize);
            pool.Open();

            return pool;
        }

        internal static PowerShell CreateNewSharePointPowerShell(RunspacePool runspacePool)
        {
            PowerShell powerShell = PowerShell.Create();
            // Binding the instance to the pool makes its commands run in runspaces created from
            // the snap-in session state built above.
            powerShell.RunspacePool = runspacePool;

            return powerShell;
        }
        #endregion
    }
}
