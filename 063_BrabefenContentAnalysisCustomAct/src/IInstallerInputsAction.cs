/*
 * Contract for installer actions that write out and read back installer inputs for a session.
 */
using Microsoft.Deployment.WindowsInstaller;

namespace Brabefen.ContentAnalysis.CustomActions
{
    internal interface IInstallerInputsAction
    {
        ActionResult WriteInputs(Session session);

        ActionResult ReadInputs(Session session);
    }
}
